/*
 * Runs ReplTextcopy against SQLite databases that Host creates. It checks that copying in replaces
 * the data already in a row, and that a where clause matching two rows, or a column that is
 * neither text nor image, gives -1 and writes nothing. It also checks that failed connects to one
 * server end in a logged refusal.
 */
using System.IO;
using Xunit;

namespace ReplicatorModule.Tests
{
    public class DBTests
    {
        [Fact]
        public void CopyInOverwritesRowThatIsThere()
        {
            string args = Host.CreateDatabase("overwrite");
            // The stored blob is 10000 bytes and the file only 5000, so the row must end up with
            // exactly the file's bytes and no leftover tail.
            Host.Execute("overwrite", "insert into DOCS (ID, DATA) values (1, $data)", new byte[10000]);
            string file = Host.File("shorter.bin", 5000);

            Assert.Equal(0, new Replicator().ReplTextcopy(args + "/W \"ID=1\" /F \"" + file + "\" /I"));

            Assert.Equal(File.ReadAllBytes(file), (byte[])Host.Execute("overwrite", "select DATA from DOCS where ID=1"));
        }

        [Fact]
        public void CopyInFailsWhenWhereClauseMatchesTwoRows()
        {
            string args = Host.CreateDatabase("two_rows");
            Host.Execute("two_rows", "insert into DOCS (ID, DATA) values (1, $data), (1, $data)", new byte[] { 7 });
            string file = Host.File("two_rows.bin", 100);

            Assert.Equal(-1, new Replicator().ReplTextcopy(args + "/W \"ID=1\" /F \"" + file + "\" /I"));

            // Both rows still hold the single byte 7, so neither was written.
            Assert.Equal(2L, Host.Execute("two_rows", "select count(*) from DOCS where DATA = x'07'"));
        }

        [Fact]
        public void CopyFailsOnColumnThatIsNotTextOrImage()
        {
            // Host.Execute opens SQLite in its default mode, which creates numbers.db. N is an int
            // column, so the copy out must fail before any file is made.
            Host.Execute("numbers", "create table NUMS (ID int, N int, N_ATTRIB nvarchar(100))");
            Host.Execute("numbers", "insert into NUMS values (1, 5, null)");
            string file = Path.Combine(Host.WsPath, "numbers.bin");

            Assert.Equal(-1, new Replicator().ReplTextcopy("/S \"" + Host.WsPath + "\" /D numbers /T NUMS /C N /W \"ID=1\" /F \"" + file + "\" /O"));

            Assert.False(File.Exists(file));
        }

        [Fact]
        public void ServerThatCannotBeReachedIsRefusedAfterTheConnectTries()
        {
            // a server of its own: DB counts the tries per server; Host sets REPL_CONNECTTRIES to 2
            string args = "/S \"" + Path.Combine(Host.WsPath, "unreachable") + "\" /D none /T DOCS /C DATA /W \"ID=1\" /F a.bin /O";

            Assert.Equal(-1, new Replicator().ReplTextcopy(args));
            Assert.Equal(-1, new Replicator().ReplTextcopy(args));
            Assert.DoesNotContain("Too many connect retries", Host.ErrorLog());

            // Only this third call, past the two allowed tries, writes the refusal to the .err
            // log.
            Assert.Equal(-1, new Replicator().ReplTextcopy(args));
            Assert.Contains("Too many connect retries", Host.ErrorLog());
        }
    }
}
