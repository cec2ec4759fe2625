using System;
using System.Collections.Generic;
using System.Text;


namespace ReplicatorModule
{
    class Util
    {
        #region splitting args
        /// <summary>
        /// Takes a string of command line args and splits this string
        /// into a string array of single args. The splitting is mainly made 
        /// between spaces, but quoted substrings are treated as part of one
        /// single substring.
        /// 
        /// Example:
        /// 
        /// "-o -s mySql_Server" => 
        ///      SplittedArgList[0] = "-o"
        ///      SplittedArgList[1] = "-s"
        ///      SplittedArgList[2] = "mySql_Server"
        ///      
        ///  "   o   -s    mySql_Server" => 
        ///      SplittedArgList[0] = "o"
        ///      SplittedArgList[1] = "-s"
        ///      SplittedArgList[2] = "mySql_Server"
        ///      
        ///  "-X\"this test\" -s \"my SQL\"" => 
        ///      SplittedArgList[0] = "-X\"this test\""
        ///      SplittedArgList[1] = "-s"
        ///      SplittedArgList[2] = "\"my SQL\""
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private static List<string> SplitArgs(string args)
        {
            List<string> result = new List<string>();
            int subStrStart = 0;
            int subStrEnd = 0;
            int pos = 0;
            char[] chars = args.ToCharArray();

            while (pos < chars.Length)
            {
                // skip whitespaces

                while ((pos < chars.Length) && Char.IsWhiteSpace(chars[pos]))
                {
                    pos++;
                }

                subStrStart = pos;

                // Find end of token, which is the closing quote if a quote was opened
                char quoteChar = (char)0;
                // The first quote in a token, single or double, keeps whitespace inside the token
                // until the same quote char appears. The other quote kind is then ordinary text.
                // An unclosed quote runs to the end of the input.
                while ((pos < chars.Length) && (!Char.IsWhiteSpace(chars[pos]) || quoteChar != 0) && chars[pos] != quoteChar)
                {
                    if (quoteChar == 0)
                    {
                        if ((chars[pos] == '\'') || (chars[pos] == '\"'))
                        {
                            quoteChar = chars[pos];
                        }
                    }
                    pos++;
                }

                subStrEnd = pos;

                if (quoteChar != 0)
                {
                    // The token ends right after the closing quote. Text directly after it starts
                    // a new token, e.g. "a b"c gives "a b" (quotes kept) and c.
                    if (pos < chars.Length && chars[pos] == quoteChar)
                    {
                        // closing quote found, so extend the substring end by 1 char
                        subStrEnd++;
                    }
                }

                if (subStrStart != subStrEnd)
                {
                    // add substring if not empty
                    result.Add(new string(chars, subStrStart, subStrEnd - subStrStart));
                }

                // Steps past the closing quote or the whitespace that ended the token.
                pos++;
            }

            return result;
        }
        #endregion


        #region arglist parsing

        /// <summary>
        /// Gets an arg string and a collection of possible commands, and returns an arg-key/value pair list.
        /// Note that this container can also contain values without a command.
        /// Example usage:
        /// 
        /// ConvertToArgList("-o -s mySql_Server -wcol=1 noKey", new List &lt;string&gt;(new string[]{"s", "o", "w"}));
        /// 
        ///    will result in the following list containing 4 arg-key/value pairs:
        ///      
        ///      args[0].Command = "o"      args[0].Value = null
        ///      args[1].Command = "s"      args[1].Value = "mySql_Server"
        ///      args[2].Command = "w"      args[2].Value = "col=1"
        ///      args[3].Command = null     args[3].Value = "noKey"
        ///  
        ///  Commands that do not appear in the allowedCommands list are skipped.
        /// </summary>
        /// <param name="args"></param>
        /// <param name="allowedCommands">A string list with possible commands. For example "-r -c", a string could be an exact match or just
        /// the start of a string, i.e. "-rvalue" would be then the same as "-r value"</param>
        /// <returns>A arg key/value string list</returns>
        public static List<Arg> ConvertToArgList(string args, List<string> allowedCommands)
        {
            // this splits args by space char
            List<string> splittedArgList = SplitArgs(args);

            // create arg instances, i.e. Arg("-s", "myserver"), Arg("-o", null)
            // combine multiple args if necessary
            // i.e "-s myserver" can be given as "-smyserver"
            List<Arg> argList = new List<Arg>();
            string cmdCheck = null;

            foreach (string arg in splittedArgList)
            {
                // A token starting with '/' or '-' is always taken as a command, so such a value
                // must be attached directly, as in -W-5.
                if (arg.StartsWith("/") || arg.StartsWith("-"))
                {
                    // add last command with null value first
                    if (cmdCheck != null) 
                    {
                        argList.Add(new Arg(cmdCheck, null));
                        cmdCheck = null;
                    }

                    // get check command without the leading '/' or '-'
                    string testCmd = arg.Substring(1);
                    string val;  // left over after removing the command from testCmd 
                    string cmd;  // command that appear in the allowedCommands list

                    // Unknown commands are dropped without an entry.
                    if (IsAllowedCommand(testCmd, allowedCommands, out val, out cmd))
                    {
                        // add the key if testCmd = -o, or -osomething
                        if (val != null)
                        {
                            argList.Add(new Arg(cmd, val));
                        }
                        else
                        {
                            // cmds have null value, so wait for next arg which is the value
                            cmdCheck = cmd;
                        }
                    }
                }
                else if (cmdCheck == null || IsAllowedCommand(cmdCheck, allowedCommands, out _, out _))
                {
                    // command matches allowed ones, so create value with and without ' prefix and postfix
                    argList.Add(new Arg(cmdCheck, arg));
                    cmdCheck = null;
                }
            }

            // save the last arg if there is one
            if (cmdCheck != null && IsAllowedCommand(cmdCheck, allowedCommands, out _, out _))
            {
                argList.Add(new Arg(cmdCheck, null));
            }

            return argList;
        }

        #endregion

        #region whereclause parsing
        /// <summary>
        /// Example:
        /// Gets col1=NULL and col2=1234 and col3=5 and col6='hello world' and unicodeString=N'hello world'
        /// Creates arg list: (col1,NULL), (col2,1234), (col3,5), (col6,'hello world') and (unicodeString=N'hello world')
        /// </summary>
        /// <param name="whereClause"></param>
        /// <returns></returns>
        public static List<WhereCondition> ParseWhereClause(string whereClause)
        {
            // Never returns null. Parsing stops at the first word with no '=' after it, keeping
            // the conditions found so far.
            List<WhereCondition> whereClauseList = new List<WhereCondition>();

            int tokenStart = 0;
            int tokenEnd = 0;
            int pos = 0;

            char[] chars = whereClause.ToCharArray();

            while (pos < chars.Length)
            {
                // skip whitespaces

                while ((pos < chars.Length) && Char.IsWhiteSpace(chars[pos]))
                {
                    pos++;
                }
                tokenStart = pos;

                // get column name
                while ((pos < chars.Length) && (!Char.IsWhiteSpace(chars[pos]) && chars[pos] != '=' ))
                {
                    pos++;
                }

                tokenEnd = pos;
                string colName = whereClause.Substring(tokenStart, tokenEnd - tokenStart);

                // skip whitespaces before equal sign
                while ((pos < chars.Length) && Char.IsWhiteSpace(chars[pos]))
                {
                    pos++;
                }

                // no equal sign means that there is no valid condition left
                if (pos >= chars.Length || chars[pos] != '=')
                {
                    return whereClauseList;
                }

                // jump over '=' 
                pos++;

                // skip whitespaces after equal sign
                while ((pos < chars.Length) && Char.IsWhiteSpace(chars[pos]))
                {
                    pos++;
                }

                // A trailing '=' with no value ends parsing without adding that condition.
                if (pos >= chars.Length)
                {
                    break;
                }

                // get the column value
                tokenStart = pos;

                bool isQuote = false;
                if (chars[pos] == '\'')
                {
                    isQuote = true;
                    pos++;
                }
                // unicode quote
                else if ((pos + 1 < chars.Length) && chars[pos] == 'N' && chars[pos + 1] == '\'')
                {
                    isQuote = true;
                    pos += 2;
                }

                // quote, move forward until we reach the closing quote
                if (isQuote)
                {
                    // A quoted value ends at the next single quote, or at the end of the input if
                    // none follows.
                    while ((pos < chars.Length) && chars[pos] != '\'')
                    {
                        pos++;
                    }
                    if (pos < chars.Length)
                    {
                        // if more text then move, otherwise we will go beyond this array
                        pos++;
                    }
                    tokenEnd = pos;
                }
                // no quote, move until white space
                else
                {
                    // An unquoted value ends at the first whitespace.
                    while ((pos < chars.Length) && !Char.IsWhiteSpace(chars[pos]))
                    {
                        pos++;
                    }
                    tokenEnd = pos;
                }

                string colVal = whereClause.Substring(tokenStart, tokenEnd - tokenStart);

                // trim and create where entry
                colName = colName.Trim();
                colVal = colVal.Trim();

                // Pairs with an empty name or value are dropped silently.
                if (colName.Length > 0 && colVal.Length > 0)
                {
                    whereClauseList.Add(new WhereCondition(colName, colVal));
                }

                // check if there is another clause, i.e. jump to next AND
                // we should start at tokenEnd, but all whitespaces and tabs should have gone
                if (pos < chars.Length)
                {
                    // Skips everything up to and including the next "AND" in any case. If none is
                    // found, parsing continues at the current position and reads the next word as
                    // a column name.
                    int posAnd = whereClause.IndexOf("AND", pos, StringComparison.InvariantCultureIgnoreCase);
                    if (posAnd > pos)
                    {
                        // skip AND so set pos to A (+ 3)
                        pos = posAnd + 3;
                    }
                }
            }

            return whereClauseList;
        }

        /// <summary>
        /// Joins the pairs as "col=value AND col=value", with values inserted exactly as stored. An
        /// empty list gives an empty string.
        /// </summary>
        public static string WhereClauseToString(List<WhereCondition> whereClause)
        {
            StringBuilder clauseString = new StringBuilder();

            foreach (WhereCondition cond in whereClause)
            {
                if (clauseString.Length > 0)
                {
                    clauseString.Append(" AND ");
                }
                clauseString.Append(cond.Column + "=" + cond.Value);
            }
            return clauseString.ToString();
        }

        #endregion
        /// <summary>
        ///  only the first match is considered
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="allowedCommands"></param>
        /// <param name="remainder"></param>
        /// <param name="cmdMatch"></param>
        /// <returns></returns>
        private static bool IsAllowedCommand(string cmd, List<string> allowedCommands, out string remainder, out string cmdMatch)
        {
            // Case-sensitive prefix match in list order, so the first entry that starts cmd wins.
            // For example, "Sserver" gives "S" with remainder "server". An exact match gives a
            // null remainder, so the value comes from the next token.
            foreach (string command in allowedCommands)
            {
                if (cmd.StartsWith(command))
                {
                    cmdMatch = command;

                    // in such cases we always take the first command that match the first char from the beginning
                   
                    if (cmd.Length > command.Length)
                    {
                        remainder = cmd.Substring(command.Length);
                    }
                    else
                    {
                        remainder = null;
                    }

                    return true;
                }
            }

            remainder = null;
            cmdMatch = null;
            return false;
        }

    }

    /// <summary>
    /// Key value pair. Key = command.
    /// </summary>
    public class Arg
    {
        public string Command;
        public string Value;
        public Arg(string command, string value)
        {
            Command = command;

            // delete optional quotes for the value
            if (value != null && value.Length > 0)
            {
                // Only a matching outer pair is removed, e.g. 'my SQL' becomes my SQL. Inner
                // quotes stay.
                if (   (value.StartsWith("\"") && value.EndsWith("\"")) 
                       || (value.StartsWith("'")  && value.EndsWith("'")) )  
                {
                    value = value.Substring(1, value.Length - 2);
                }
            }
         
            Value = value;
        }
    }
}
