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
            ds.Write("LIST.txt", "a.txt\nc.cs\n");
            ds.Run("/reg", "/d", "/dest", ds.Dir, "/output", "LIST.txt", "b.g", "d.gs");
            Assert.Equal(1, ds.ExitCode);
            Assert.Equal("2\r\nc.cs:1\n[1]bug dugs\na.txt:1\n[2]big dogs\n\r\n", ds.Read("LIST.txt"));
        }

        [Fact]
        public void RegWithDRecoversLinesHoldingWindowsPathsWhole()
        {
            Ds ds = new Ds();
            ds.Write("a.txt", "one\nsee C:\\tools_v2\\bin for the big dogs\nthree dogs\n");
            ds.Write("LIST.txt", "a.txt\n");
            ds.Run("/reg", "/d", "/dest", ds.Dir, "/output", "LIST.txt", "dogs");
            Assert.Equal("1\r\na.txt:2\n[2]see C:\\tools_v2\\bin for the big dogs\n[3]three dogs\n\r\n", ds.Read("LIST.txt"));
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
            Assert.Equal("1\r\nReadMe.txt:0\n\r\n", ds.Read("LIST.txt"));
        }
    }
}
