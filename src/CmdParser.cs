/*
 * Splits a command line into options and plain arguments: Parse matches each word against
 * rxOption, maps a matching word to one character of the caller's option list and stores it with
 * its tail, and appends every other word to the argument list in order. Option, OptionPresent,
 * Argument and ArgumentCount then read what Parse stored, and repeated calls to Parse add to the
 * same collections.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace GWUtilities.General
{
    public class CmdParser
    {
        [Flags]
        public enum EFlags { PARSE_LONGCASE = 1 };

        public class CmdLineOption
        {
            private readonly string sTail;

            public CmdLineOption(string sTail)
            {
                this.sTail = sTail;
            }

            // The text after the option's first ':', empty when there is none.
            public string Tail()
            {
                return sTail;
            }
        }

        public class CmdLineArgument
        {
            public string Item { get; private set; }

            public CmdLineArgument(string sItem)
            {
                Item = sItem;
            }
        }

        // "/name" or "/name:tail"; a word with any other shape, such as "/home/me/a.txt", is an
        // argument.
        private static readonly Regex rxOption = new Regex(@"^/([A-Za-z]+|\?)(?::(.*))?$", RegexOptions.Singleline);

        /// <summary>
        /// Keyed by the character as written in the option list, so lookups must use that spelling;
        /// a repeated option replaces the earlier entry and its tail.
        /// </summary>
        private readonly Dictionary<char, CmdLineOption> dOptions = new Dictionary<char, CmdLineOption>();
        private readonly List<CmdLineArgument> lArguments = new List<CmdLineArgument>();

        public int ArgumentCount
        {
            get { return lArguments.Count; }
        }

        /// <summary>
        /// Returns false at the first option whose name cannot be mapped, leaving the words before
        /// it already recorded; for example with sOptions "pcd?" and PARSE_LONGCASE, "/COMPRESS"
        /// maps to 'c', while without the flag it fails because the name is longer than one letter.
        /// </summary>
        public bool Parse(string[] args, string sOptions, int iFlags)
        {
            bool bLongCase = ((iFlags & (int)EFlags.PARSE_LONGCASE) != 0);

            foreach (string sWord in args)
            {
                Match lMatch = rxOption.Match(sWord);
                if (!lMatch.Success)
                {
                    lArguments.Add(new CmdLineArgument(sWord));
                    continue;
                }

                string sName = lMatch.Groups[1].Value;
                int iOption;

                // Under PARSE_LONGCASE the whole word may be written in either case and its first
                // letter picks the option; otherwise only the letter as listed counts.
                if (bLongCase)
                    iOption = sOptions.IndexOf(sName.Substring(0, 1), StringComparison.OrdinalIgnoreCase);
                else
                    iOption = (sName.Length == 1) ? sOptions.IndexOf(sName[0]) : -1;

                if (iOption < 0)
                    return false;

                dOptions[sOptions[iOption]] = new CmdLineOption(lMatch.Groups[2].Value);
            }

            return true;
        }

        public CmdLineOption Option(char cOption)
        {
            CmdLineOption lOption;
            // Gives null rather than throwing when the option was not on the command line.
            return dOptions.TryGetValue(cOption, out lOption) ? lOption : null;
        }

        public bool OptionPresent(char cOption)
        {
            return dOptions.ContainsKey(cOption);
        }

        public CmdLineArgument Argument(int iIndex)
        {
            return lArguments[iIndex];
        }
    }
}
