/*
 * Checks Util's splitting of option text into Arg values and its parsing and rejoining of where
 * clauses that hold quotes, spaces and mixed case.
 */
using System.Collections.Generic;
using Xunit;

namespace ReplicatorModule.Tests
{
    public class UtilTests
    {
        [Fact]
        public void ConvertToArgListSplitsOptionsAndValues()
        {
            // Five options go in and four come out, with /X absent. A value may follow its letter
            // directly, as in -smyserver, and an unclosed quote stays part of the value.
            List<Arg> args = Util.ConvertToArgList("-smyserver /W \"ID=1 AND NAME='a b'\" /X /I /F \"a b", ReplInfo.GetAllowedCommands());

            Assert.Equal(4, args.Count);
            Assert.Equal(("s", "myserver"), (args[0].Command, args[0].Value));
            Assert.Equal(("W", "ID=1 AND NAME='a b'"), (args[1].Command, args[1].Value));
            Assert.Equal(("I", (string)null), (args[2].Command, args[2].Value));
            Assert.Equal(("F", "\"a b"), (args[3].Command, args[3].Value));
        }

        [Fact]
        public void WhereClauseIsParsedAndJoinedWithAnd()
        {
            // Lower-case and is accepted and the spaces around = are dropped. Rejoining writes
            // each condition as COLUMN=value, joined by upper-case AND, with N'..' and NULL kept.
            List<WhereCondition> conditions = Util.ParseWhereClause("ID=1 and NAME = 'hello world' AND TITLE=N'x y' AND GONE=NULL");

            Assert.Equal(4, conditions.Count);
            Assert.Equal("NAME", conditions[1].Column);
            Assert.Equal("ID=1 AND NAME='hello world' AND TITLE=N'x y' AND GONE=NULL", Util.WhereClauseToString(conditions));
        }
    }
}
