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
            Assert.Equal("1\r\na.txt:1\n[2]big dogs\n\r\n", ds.Read("LIST.txt"));

            ds.Write("LIST.txt", "b.txt\n");
            ds.Run("/d", "/i", "/dest", ds.Dir + "|a.txt", "/output", "LIST.txt", "dogs");
            Assert.Equal("1\r\na.txt:2\n[2]big dogs\n[3]DOGS\n\r\n", ds.Read("LIST.txt"));
        }
    }
}
