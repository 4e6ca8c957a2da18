/*
 * Checks /reg: with /d each listed file that has hits gets name:count and [line]text entries,
 * without /d only name:0; the first line of the rewritten list is the number of files reported.
 */
using Xunit;

namespace DSearch.Tests
{
    public class FindstrTests
    {
        [Fact]
        public void RegWithDListsMatchingLines()
        {
            Ds ds = new Ds();
            ds.Write("a.txt", "one\nbig dogs\nbag\n");
            ds.Write("c.cs", "\uFEFFbug dugs\nclass C\n");
            ds.Write("d.cs", "dogs\n");
            ds.Write("LIST.txt", "a.txt\nc.cs\nd.cs\n");
            ds.Run("/reg", "/d", "/dest", ds.Dir, "/output", "LIST.txt", "b.g", "d.gs");
            Assert.Equal(1, ds.ExitCode);
            // Files appear in the reverse of their LIST.txt order, and the byte-order mark at the
            // start of c.cs does not show in the printed line.
            Assert.Equal("3\r\nd.cs:1\n[1]dogs\nc.cs:1\n[1]bug dugs\na.txt:1\n[2]big dogs\n\r\n", ds.Read("LIST.txt"));
        }

        [Fact]
        public void RegWithDRecoversLinesHoldingWindowsPathsWhole()
        {
            Ds ds = new Ds();
            ds.Write("a.txt", "one\nsee C:\\tools_v2\\bin for the big dogs\nthree dogs\n");
            ds.Write("LIST.txt", "a.txt\n");
            ds.Run("/reg", "/d", "/dest", ds.Dir, "/output", "LIST.txt", "dogs");
            Assert.Equal("1\r\na.txt:2\n[2]see C:\\tools_v2\\bin for the big dogs\n[3]three dogs\n\r\n", ds.Read("LIST.txt"));

            // The line names b.txt, a suffix of ab.txt, followed by a colon and words.
            ds.Write("ab.txt", "see C:\\x_v1\\b.txt: note: dogs\n");
            ds.Write("b.txt", "cats\n");
            ds.Write("LIST.txt", "ab.txt\nb.txt\n");
            ds.Run("/reg", "/d", "/dest", ds.Dir, "/output", "LIST.txt", "dogs");
            // The hit is credited to ab.txt alone; b.txt, though named inside that line, gets no
            // entry.
            Assert.Equal("1\r\nab.txt:1\n[1]see C:\\x_v1\\b.txt: note: dogs\n\r\n", ds.Read("LIST.txt"));
        }

        [Fact]
        public void RegWithoutDListsMatchingNames()
        {
            Ds ds = new Ds();
            ds.Write("ReadMe.txt", "big dogs\n");
            ds.Write("b.txt", "cats\n");
            ds.Write("LIST.txt", "ReadMe.txt\nb.txt\n");
            ds.Run("/reg", "/dest", ds.Dir, "/output", "LIST.txt", "dogs");
            Assert.Equal(1, ds.ExitCode);
            // Without /d no lines are printed and the count after the colon is 0; the mixed-case
            // name stays as written.
            Assert.Equal("1\r\nReadMe.txt:0\n\r\n", ds.Read("LIST.txt"));

            ds.Write("LIST.txt", "b.txt\n");
            ds.Run("/reg", "/dest", ds.Dir + "|ReadMe.txt", "/output", "LIST.txt", "dogs");
            // Same result when ReadMe.txt is named after '|' in /dest instead of in the list.
            Assert.Equal("1\r\nReadMe.txt:0\n\r\n", ds.Read("LIST.txt"));
        }
    }
}
