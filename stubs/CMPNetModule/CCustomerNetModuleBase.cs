// Stand-in for the host program's module library: only the base class and the
// attributes that the module uses. The host's variables live in Variables.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CMPNetModule
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PSPClassAttribute : Attribute
    {
        public PSPClassAttribute(string description)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class PSPMethodAttribute : Attribute
    {
        public PSPMethodAttribute(string description)
        {
        }
    }

    public class CCustomerNetModuleBase
    {
        /// <summary>
        /// The host's variables, by name; #(EXPR) macros look up the whole EXPR.
        /// </summary>
        public static Dictionary<string, string> Variables = new Dictionary<string, string>();

        // $(NAME), $(NAME:modifier) or #(EXPR), where EXPR may hold one level of parentheses
        private static readonly Regex m_macro = new Regex(@"([$#])\(((?:[^()]|\([^()]*\))*)\)");

        /// <summary>
        /// Returns the text with each macro replaced by its value.
        /// </summary>
        public string Substitute(string text)
        {
            return m_macro.Replace(text, match =>
            {
                // $(NAME:modifier) looks up NAME, #(EXPR) the whole EXPR
                string inner = match.Groups[2].Value;
                int colon = match.Groups[1].Value == "$" ? inner.IndexOf(':') : -1;
                string value;
                if (!Variables.TryGetValue(colon < 0 ? inner : inner.Substring(0, colon), out value)
                    && colon >= 0 && inner.Substring(colon + 1).StartsWith("-"))
                {
                    return inner.Substring(colon + 2);
                }
                return value ?? string.Empty;
            });
        }

        public void Substitute(string text, ref string result)
        {
            result = Substitute(text);
        }
    }
}
