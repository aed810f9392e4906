/*
 * Checks a rules file line by line and builds one error string. Comments in braces are stripped,
 * even when they run across lines. Each remaining line is then matched against four rule kinds and
 * their expiry clause. A flag shared across lines limits ExpiresDefault to one use.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace CacheRightServer
{
    /// <summary>
    /// Checks the syntax of a rules.cr file. Errors are listed one an entry, each shaped
    /// "Error, Line: n, message" and ending in "\r\n", with lines counted from 1; a clean file gives
    /// the single line "No errors found.".
    /// </summary>
    class Syntaxlibrary
    {
        /// <summary>
        /// Units must match exactly and in lower case, so "Days" is rejected.
        /// </summary>
        static readonly string[] units = { "second", "seconds", "minute", "minutes", "hour", "hours", "day", "days",
                                           "week", "weeks", "month", "months", "year", "years" };

        public void SyntaxChecker(ref string errlist, string path)
        {
            string source;
            using (StreamReader sr = new StreamReader(path))
            {
                // The whole file is read at once; a missing path throws out of this method rather
                // than giving an error entry.
                source = sr.ReadToEnd();
            }
            SyntaxCheckerSource(ref errlist, source);
        }

        public void SyntaxCheckerSource(ref string errlist, string source)
        {
            StringBuilder errors = new StringBuilder();
            // Splitting on '\n' leaves a '\r' at the end of CRLF lines, which CheckRule treats as
            // a blank.
            string[] lines = source.Split('\n');
            bool incomment = false;
            // Holds the line on which the last '{' opened, used if the file ends still inside a
            // comment.
            int commentline = 0;
            bool hasdefault = false;
            for (int i = 0; i < lines.Length; i++)
            {
                // Comments are dropped from the rule text; one may run across lines.
                StringBuilder rule = new StringBuilder();
                foreach (char c in lines[i])
                {
                    if (incomment)
                    {
                        // Braces do not nest: the first '}' closes the comment and is dropped. A
                        // '}' outside any comment stays in the rule text.
                        incomment = c != '}';
                    }
                    else if (c == '{')
                    {
                        incomment = true;
                        commentline = i + 1;
                    }
                    else
                    {
                        rule.Append(c);
                    }
                }
                // hasdefault is carried across lines, so a second ExpiresDefault is flagged on its
                // own line.
                string message = CheckRule(rule.ToString(), ref hasdefault);
                if (message != null)
                    errors.Append("Error, Line: " + (i + 1) + ", " + message + "\r\n");
            }
            if (incomment)
                errors.Append("Error, Line: " + commentline + ", the comment is not closed with '}'\r\n");
            errlist = errors.Length == 0 ? "No errors found." : errors.ToString();
        }

        /// <summary>Returns null for a good rule or a blank line, otherwise what is wrong with it.</summary>
        static string CheckRule(string rule, ref bool hasdefault)
        {
            char[] blanks = { ' ', '\t', '\r' };
            if (rule.Trim(blanks).Length == 0)
                return null;
            int colon = rule.IndexOf(':');
            if (colon < 0)
                return "':' expected";
            // The rule is cut at its first ':'. Example: "ExpiresByType image/png : 2 days after
            // access public" gives head [ExpiresByType, image/png] and time [2, days, after,
            // access, public].
            string[] head = rule.Substring(0, colon).Split(blanks, StringSplitOptions.RemoveEmptyEntries);
            string[] time = rule.Substring(colon + 1).Split(blanks, StringSplitOptions.RemoveEmptyEntries);
            string keyword = head.Length > 0 ? head[0] : "";
            // Keywords are case-sensitive, and a line holding only ':' reports "unknown rule ''".
            switch (keyword)
            {
                case "BlockByPath":
                    if (head.Length != 2 || !head[1].StartsWith("/"))
                        return "BlockByPath takes one path starting with '/'";
                    return time.Length == 0 ? null : "BlockByPath takes nothing after ':'";
                case "ExpiresByPath":
                    if (head.Length != 2 || !head[1].StartsWith("/"))
                        return "ExpiresByPath takes one path starting with '/'";
                    return CheckTime(time);
                case "ExpiresByType":
                    if (head.Length != 2 || !Regex.IsMatch(head[1], "^[^/]+/[^/]+$"))
                        return "ExpiresByType takes one MIME type such as image/jpeg";
                    return CheckTime(time);
                case "ExpiresDefault":
                    if (head.Length != 1)
                        return "ExpiresDefault takes nothing before ':'";
                    if (hasdefault)
                        return "only one ExpiresDefault rule is allowed";
                    // The flag is set before the time is checked, so a default with a bad time
                    // still counts as the one allowed.
                    hasdefault = true;
                    return CheckTime(time);
                default:
                    return "unknown rule '" + keyword + "'";
            }
        }

        /// <summary>time is "immediately" or "number unit after access", then public or private at most.</summary>
        static string CheckTime(string[] time)
        {
            int used;
            uint number;
            // uint.TryParse rejects signs and fractions but accepts 0.
            if (time.Length > 0 && time[0] == "immediately")
                used = 1;
            else if (time.Length >= 4 && uint.TryParse(time[0], out number) && Array.IndexOf(units, time[1]) >= 0 &&
                     time[2] == "after" && time[3] == "access")
                used = 4;
            else
                return "expected 'immediately' or '<number> <unit> after access'";
            if (used < time.Length && (time[used] == "public" || time[used] == "private"))
                used++;
            // Example: "immediately private extra" stops with used at 2 and returns "unexpected
            // 'extra'".
            return used == time.Length ? null : "unexpected '" + time[used] + "'";
        }
    }
}
