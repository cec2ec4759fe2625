/*
 * Exercises Replicator's PSP methods end to end. ReplTextcopy copies a file into a row with /I and
 * a blob out to a file with /O. HasFileInReplDocument answers 1, 0 or -1. The tests also cover the
 * codes 11 to 16 for missing or clashing arguments, and code 2 when the host variable says this is
 * not the replicator.
 */
using System;
using System.IO;
using Xunit;

namespace ReplicatorModule.Tests
{
    public class ReplicatorTests
    {
        [Fact]
        public void CopiesFileIntoRowThatIsNotThere()
        {
            string args = Host.CreateDatabase("copy_in");
            string file = Host.File("in.bin", 10000);

            // No row with ID 1 exists yet, so the copy must create it and fill its DATA_ATTRIB
            // column with text starting with MOD=.
            Assert.Equal(0, new Replicator().ReplTextcopy(args + "/W \"ID=1\" /F \"" + file + "\" /I"));

            Assert.Equal(File.ReadAllBytes(file), (byte[])Host.Execute("copy_in", "select DATA from DOCS where ID=1"));
            Assert.StartsWith("MOD=", (string)Host.Execute("copy_in", "select DATA_ATTRIB from DOCS where ID=1"));
        }

        [Fact]
        public void CopiesBlobOutToFile()
        {
            string args = Host.CreateDatabase("copy_out");
            byte[] data = File.ReadAllBytes(Host.File("source.bin", 9000));
            // The third column is the attribute text, and its MOD time is what the check of the
            // file's write time below expects.
            Host.Execute("copy_out", "insert into DOCS values (1, $data, 'MOD=2020-01-02 03:04:05, CREATE=2020-01-02 03:04:05, ATTRIB=128')", data);
            string file = Path.Combine(Host.WsPath, "out.bin");

            Assert.Equal(0, new Replicator().ReplTextcopy(args + "/W \"ID=1\" /F \"" + file + "\" /O"));

            Assert.Equal(data, File.ReadAllBytes(file));
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc), File.GetLastWriteTimeUtc(file));
        }

        [Fact]
        public void TellsWhetherRowHoldsFile()
        {
            string args = Host.CreateDatabase("has_file");
            Host.Execute("has_file", "insert into DOCS (ID, DATA) values (1, $data)", new byte[] { 1, 2, 3 });

            Assert.Equal(1, new Replicator().HasFileInReplDocument(args + "/W \"ID=1\""));
            Assert.Equal(0, new Replicator().HasFileInReplDocument(args + "/W \"ID=2\""));
            // A where clause on a column that does not exist gives -1, which is kept apart from 0,
            // meaning no matching row.
            Assert.Equal(-1, new Replicator().HasFileInReplDocument(args + "/W \"NOID=1\""));
        }

        /// <summary>
        /// Each case drops one of /T, /C, /W and /F, or pairs /I with /O or with /K, and expects
        /// its own code.
        /// </summary>
        [Theory]
        [InlineData("/C DATA /W \"ID=1\" /F a.bin /I", 11)]
        [InlineData("/T DOCS /W \"ID=1\" /F a.bin /I", 12)]
        [InlineData("/T DOCS /C DATA /F a.bin /I", 13)]
        [InlineData("/T DOCS /C DATA /W \"ID=1\" /I", 14)]
        [InlineData("/T DOCS /C DATA /W \"ID=1\" /F a.bin /I /O", 15)]
        [InlineData("/T DOCS /C DATA /W \"ID=1\" /F a.bin /I /K 1000", 16)]
        public void ReplTextcopyRejectsMissingOrContradictingArguments(string arguments, int code)
        {
            Assert.Equal(code, new Replicator().ReplTextcopy("/S \"" + Host.WsPath + "\" /D none " + arguments));
        }

        [Fact]
        public void ReplTextcopyNeedsTheReplicator()
        {
            string args = Host.CreateDatabase("not_replicator");
            Host.File("not_replicator.bin", 100);
            // Variables is static and shared by every test, so the finally block puts TRUE back.
            // The row count afterwards shows that nothing was written.
            CMPNetModule.CCustomerNetModuleBase.Variables["=isReplicator()"] = "FALSE";
            try
            {
                Assert.Equal(2, new Replicator().ReplTextcopy(args + "/W \"ID=1\" /F \"$(WSPATH)/not_replicator.bin\" /I"));
            }
            finally
            {
                CMPNetModule.CCustomerNetModuleBase.Variables["=isReplicator()"] = "TRUE";
            }
            Assert.Equal(0L, Host.Execute("not_replicator", "select count(*) from DOCS"));
        }
    }
}
