/*
 * Checks the plain text search with /d: names come from /dest (a folder, optionally followed by
 * '|' and a name) as well as from the file given to /output, and that file is rewritten with a
 * count line ending in \r\n, then name:count and [line]text entries.
 */
using Xunit;

namespace DSearch.Tests
{
    public class FindTests
    {
        [Fact]
        public void FindsLinesInNamesFromDestAndOutputFile()
        {
            Ds ds = new Ds();
            ds.Write("a.txt", "one\nbig dogs\nDOGS\n");
            ds.Write("b.txt", "cats\n");
            ds.Write("LIST.txt", "a.txt\n");
            ds.Run("/d", "/dest", ds.Dir + "|b.txt", "/output", "LIST.txt", "dogs");
            Assert.Equal(1, ds.ExitCode);
            // Without /i the DOGS line is not counted; line numbers start at 1, so "big dogs" is
            // [2], and b.txt has no match and gets no entry.
            Assert.Equal("1\r\na.txt:1\n[2]big dogs\n\r\n", ds.Read("LIST.txt"));

            ds.Write("LIST.txt", "b.txt\n");
            ds.Run("/d", "/i", "/dest", ds.Dir + "|a.txt", "/output", "LIST.txt", "dogs");
            // With /i both lines count, and a.txt now comes from /dest while LIST.txt names only
            // b.txt.
            Assert.Equal("1\r\na.txt:2\n[2]big dogs\n[3]DOGS\n\r\n", ds.Read("LIST.txt"));
        }

        [Fact]
        public void QueryRunsFromItsFirstWordToTheNextSwitch()
        {
            Ds ds = new Ds();
            ds.Write("a.txt", "dogs\nbig dogs\nsay \"big dogs\" run\nsay \"big dogs\" rum\n");
            ds.Write("LIST.txt", "a.txt\n");
            ds.Run("big", "dogs", "/d", "/dest", ds.Dir, "/output", "LIST.txt");
            Assert.Equal("1\r\na.txt:3\n[2]big dogs\n[3]say \"big dogs\" run\n[4]say \"big dogs\" rum\n\r\n", ds.Read("LIST.txt"));

            // "/d" also occurs earlier on the command line, in "/dest" and the temp folder's path.
            ds.Write("LIST.txt", "a.txt\n");
            ds.Run("/dest", ds.Dir, "/output", "LIST.txt", "/d", "big dogs", "run");
            Assert.Equal("1\r\na.txt:1\n[3]say \"big dogs\" run\n\r\n", ds.Read("LIST.txt"));
        }

        [Fact]
        public void FindGetsOneSearchStringAndNamesAsWritten()
        {
            Ds ds = new Ds();
            ds.Write("a.txt", "see b.txt\n");
            ds.Write("b.txt", "see b.txt\n");
            ds.Write("LIST.txt", "a.txt\nb.txt\n");
            ds.Run("/d", "/output", "LIST.txt", "see", "b.txt");
            // Both files match "see b.txt", and in the output b.txt comes before a.txt.
            Assert.Equal("2\r\nb.txt:1\n[1]see b.txt\na.txt:1\n[1]see b.txt\n\r\n", ds.Read("LIST.txt"));

            ds.Write("\u00e9.txt", "dogs \u00fcber\n");
            ds.Write("LIST.txt", "\u00e9.txt\n");
            ds.Run("/d", "/output", "LIST.txt", "\u00fcber");
            // Non-ASCII file names and line text come back unchanged in the rewritten list.
            Assert.Equal("1\r\n\u00e9.txt:1\n[1]dogs \u00fcber\n\r\n", ds.Read("LIST.txt"));
        }
    }
}
