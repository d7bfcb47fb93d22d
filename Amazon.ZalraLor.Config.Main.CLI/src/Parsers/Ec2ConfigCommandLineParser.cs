/*
 * Extends FluentCommandLineParser so that options can carry help-layout metadata. The derived
 * Setup overloads record an extent for each long name before delegating to the base Setup.
 * BuildHelpText walks the registered options and looks up each extent by long name. Options
 * registered through base overloads have no recorded extent and get a default one: visible and not
 * nested.
 */
using Fclp;
using Fclp.Internals;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Amazon.ZalraLor.Config.Main.CLI.Parsers
{
    class Ec2ConfigCommandLineParser : FluentCommandLineParser
    {
        private readonly List<CommandLineOptionExtent> commandExtents = new List<CommandLineOptionExtent>();

        public string BuildHelpText()
        {
            var builder = new StringBuilder();
            builder.AppendLine();
            foreach (var option in Options)
            {
                // The extent lookup is keyed on the long name, so any option without one makes
                // help generation throw.
                if (!option.HasLongName)
                {
                    throw new ArgumentException("Command line must have long option");
                }

                var extent = GetCommandLineOptionExtent(option.LongName);

                if (extent.IsExcludeFromHelp)
                {
                    continue;
                }
                // A nested option gets one space before its description, and a top-level option
                // gets two tabs. For a level-1 option x with description D, the line is tab, tab,
                // "--x D"; for a top-level option it is tab, "--x", tab, tab, "D".
                var format = (extent.IsNestedCommand) ? "{0}\t--{1} {2}" : "{0}\t--{1}\t\t{2}";
                builder.AppendFormat(format, extent.Indent, option.LongName,
                    option.Description).AppendLine().AppendLine(); //line spacing for improved readability
            }
            return builder.ToString();
        }

        public ICommandLineOptionFluent<T> Setup<T>(string longOption, bool excludeFromHelp)
        { 
            return Setup<T>(longOption, 0, excludeFromHelp);
        }

        public ICommandLineOptionFluent<T> Setup<T>(string longOption, int nestedLevel, bool excludeFromHelp = false)
        {
            var dic = new CommandLineOptionExtent
                {
                    LongName = longOption,
                    IsExcludeFromHelp = excludeFromHelp,
                    NestedLevel = nestedLevel
                };
            
            // If a long name is registered twice, the lookup uses the first extent added.
            commandExtents.Add(dic);
            return base.Setup<T>(longOption);
        }

        private CommandLineOptionExtent GetCommandLineOptionExtent(string longName)
        {
            var extent = commandExtents.FirstOrDefault(c => c.LongName == longName);
            if (extent == null)
            {
                // The fallback extent is not stored; a new one is built on each lookup.
                extent = new CommandLineOptionExtent
                {
                    LongName = longName
                };
            }
            return extent;
        }
    }
}
