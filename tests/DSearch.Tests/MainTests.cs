/*
 * Checks program-level behavior: usage text when no arguments are given, /addindex leaving the
 * list file untouched, and an error message written into the list file.
 */
using Xunit;

namespace DSearch.Tests
{
    public class MainTests
    {
        [Fact]
        public void NoArgumentsPrintsUsageAndExitsZero()
        {
            Ds ds = new Ds();
            ds.Run();
            Assert.Contains("DS [/s] [/n #]", ds.Stdout);
            Assert.Equal(0, ds.ExitCode);
        }

        [Fact]
        public void AddIndexExitsZeroAndLeavesOutputFile()
        {
            Ds ds = new Ds();
            ds.Write("LIST.txt", "a.txt\n");
            ds.Run("/addindex", ds.Dir, "/output", "LIST.txt");
            Assert.Equal(0, ds.ExitCode);
            // The list file still holds exactly what was written before the run.
            Assert.Equal("a.txt\n", ds.Read("LIST.txt"));
        }

        [Fact]
        public void NameListedTwiceWritesErrorIntoOutputFile()
        {
            Ds ds = new Ds();
            ds.Write("a.txt", "dogs\n");
            ds.Write("LIST.txt", "A.TXT\n");
            ds.Run("/dest", ds.Dir + "|a.txt", "/output", "LIST.txt", "dogs");
            Assert.Equal(0, ds.ExitCode);
            // A.TXT in the list and a.txt from /dest name the same file; the run still exits 0.
            Assert.Contains("same key", ds.Read("LIST.txt"));
        }
    }
}
