// Stand-in for the FluentCommandLineParser library (Fclp), which no package registry here serves.
// Only the members the project calls: options with a short and a long name, typed values, callbacks, defaults,
// help tokens and parse errors.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using Fclp.Internals;

namespace Fclp
{
    /// <summary>
    /// Setup of one option.
    /// </summary>
    public interface ICommandLineOptionFluent<T>
    {
        ICommandLineOptionFluent<T> Callback(Action<T> callback);

        ICommandLineOptionFluent<T> WithDescription(string description);

        ICommandLineOptionFluent<T> SetDefault(T value);
    }

    /// <summary>
    /// Setup of the help option.
    /// </summary>
    public interface IHelpCommandLineOptionFluent
    {
        IHelpCommandLineOptionFluent Callback(Action<string> callback);
    }

    /// <summary>
    /// The help option: the tokens that ask for help and what is done with the help text.
    /// </summary>
    public interface IHelpCommandLineOption
    {
        void ShowHelp(IEnumerable<ICommandLineOption> options);
    }

    /// <summary>
    /// The outcome of <see cref="FluentCommandLineParser.Parse"/>.
    /// </summary>
    public interface ICommandLineParserResult
    {
        bool HasErrors { get; }

        string ErrorText { get; }

        bool HelpCalled { get; }
    }

    /// <summary>
    /// Parses arguments of the forms <c>-x [value]</c>, <c>--long [value]</c> and <c>/long [value]</c> into the
    /// options set up on it, calling each option's callback with the parsed value or, when the option is absent,
    /// with its default.
    /// </summary>
    public class FluentCommandLineParser
    {
        private readonly List<ICommandLineOption> options = new List<ICommandLineOption>();
        private readonly HelpCommandLineOption helpOption = new HelpCommandLineOption();

        public FluentCommandLineParser()
        {
            IsCaseSensitive = true;
        }

        public bool IsCaseSensitive { get; set; }

        /// <summary>
        /// The options in the order they were set up.
        /// </summary>
        public IEnumerable<ICommandLineOption> Options
        {
            get { return options; }
        }

        public IHelpCommandLineOption HelpOption
        {
            get { return helpOption; }
        }

        public ICommandLineOptionFluent<T> Setup<T>(char shortOption, string longOption)
        {
            return Add(new CommandLineOption<T>(shortOption.ToString(), longOption));
        }

        public ICommandLineOptionFluent<T> Setup<T>(string longOption)
        {
            return Add(new CommandLineOption<T>(null, longOption));
        }

        public IHelpCommandLineOptionFluent SetupHelp(params string[] helpArgs)
        {
            helpOption.Tokens = helpArgs;
            return helpOption;
        }

        public ICommandLineParserResult Parse(string[] args)
        {
            var comparison = IsCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            var parsed = Tokenize(args ?? new string[0], comparison);
            var result = new CommandLineParserResult();

            if (parsed.Any(p => helpOption.Tokens.Any(t => string.Equals(t, p.Key, comparison))))
            {
                result.HelpCalled = true;
                helpOption.ShowHelp(options);
                return result;
            }

            var errors = new List<string>();
            foreach (var option in options.Cast<IParsableOption>())
            {
                var match = parsed.LastOrDefault(p => option.Matches(p.Key, comparison));
                if (match == null)
                {
                    option.BindDefault();
                }
                else if (!option.Bind(match.Value))
                {
                    errors.Add(match.Value == null
                        ? string.Format(CultureInfo.InvariantCulture, "Option '{0}' requires a value.", match.Key)
                        : string.Format(CultureInfo.InvariantCulture,
                            "Option '{0}' parse error: could not parse '{1}' as {2}.", match.Key, match.Value,
                            option.ValueTypeName));
                }
            }

            result.ErrorText = string.Join(Environment.NewLine, errors);
            return result;
        }

        private ICommandLineOptionFluent<T> Add<T>(CommandLineOption<T> option)
        {
            options.Add(option);
            return option;
        }

        /// <summary>
        /// Splits the arguments into option keys, each with the value that follows it (null if none). A token
        /// starting with '/' is a key only when it names an option or help token, so paths stay values.
        /// </summary>
        private List<ParsedOption> Tokenize(IEnumerable<string> args, StringComparison comparison)
        {
            var parsed = new List<ParsedOption>();
            ParsedOption current = null;
            foreach (var arg in args)
            {
                var key = KeyOf(arg, comparison);
                if (key != null)
                {
                    current = new ParsedOption { Key = key };
                    parsed.Add(current);
                }
                else if (current != null && current.Value == null)
                {
                    current.Value = arg;
                }
            }
            return parsed;
        }

        private string KeyOf(string arg, StringComparison comparison)
        {
            if (arg.StartsWith("--", StringComparison.Ordinal) && arg.Length > 2)
                return arg.Substring(2);
            if (arg.StartsWith("-", StringComparison.Ordinal) && arg.Length > 1)
                return arg.Substring(1);
            if (arg.StartsWith("/", StringComparison.Ordinal) && arg.Length > 1)
            {
                var key = arg.Substring(1);
                var known = helpOption.Tokens.Any(t => string.Equals(t, key, comparison))
                    || options.Cast<IParsableOption>().Any(o => o.Matches(key, comparison));
                return known ? key : null;
            }
            return null;
        }

        private class ParsedOption
        {
            public string Key { get; set; }

            public string Value { get; set; }
        }

        private class CommandLineParserResult : ICommandLineParserResult
        {
            public bool HasErrors
            {
                get { return !string.IsNullOrEmpty(ErrorText); }
            }

            public string ErrorText { get; set; }

            public bool HelpCalled { get; set; }
        }

        private class HelpCommandLineOption : IHelpCommandLineOption, IHelpCommandLineOptionFluent
        {
            private Action<string> callback;

            public HelpCommandLineOption()
            {
                Tokens = new string[0];
            }

            public string[] Tokens { get; set; }

            public IHelpCommandLineOptionFluent Callback(Action<string> action)
            {
                callback = action;
                return this;
            }

            /// <summary>
            /// Hands the help text of the given options (one line each: names and description) to the callback.
            /// </summary>
            public void ShowHelp(IEnumerable<ICommandLineOption> options)
            {
                if (callback == null)
                    return;
                var text = new StringBuilder();
                foreach (var option in options)
                {
                    var names = option.HasShortName ? option.ShortName + ":" + option.LongName : option.LongName;
                    text.AppendLine("\t" + names + "\t" + option.Description);
                }
                callback(text.ToString());
            }
        }
    }
}

namespace Fclp.Internals
{
    /// <summary>
    /// One option as set up on the parser.
    /// </summary>
    public interface ICommandLineOption
    {
        string ShortName { get; }

        string LongName { get; }

        bool HasShortName { get; }

        bool HasLongName { get; }

        string Description { get; }
    }

    internal interface IParsableOption
    {
        string ValueTypeName { get; }

        bool Matches(string key, StringComparison comparison);

        /// <summary>
        /// Parses the value (null when the option was given without one) and calls the callback; false if the
        /// value cannot be parsed.
        /// </summary>
        bool Bind(string value);

        void BindDefault();
    }

    internal class CommandLineOption<T> : ICommandLineOption, ICommandLineOptionFluent<T>, IParsableOption
    {
        private Action<T> callback;
        private T defaultValue;
        private bool hasDefault;

        public CommandLineOption(string shortName, string longName)
        {
            ShortName = shortName;
            LongName = longName;
        }

        public string ShortName { get; private set; }

        public string LongName { get; private set; }

        public bool HasShortName
        {
            get { return !string.IsNullOrEmpty(ShortName); }
        }

        public bool HasLongName
        {
            get { return !string.IsNullOrEmpty(LongName); }
        }

        public string Description { get; private set; }

        public string ValueTypeName
        {
            get { return typeof(T).Name; }
        }

        public ICommandLineOptionFluent<T> Callback(Action<T> action)
        {
            callback = action;
            return this;
        }

        public ICommandLineOptionFluent<T> WithDescription(string description)
        {
            Description = description;
            return this;
        }

        public ICommandLineOptionFluent<T> SetDefault(T value)
        {
            defaultValue = value;
            hasDefault = true;
            return this;
        }

        public bool Matches(string key, StringComparison comparison)
        {
            return (HasShortName && string.Equals(ShortName, key, comparison))
                || (HasLongName && string.Equals(LongName, key, comparison));
        }

        public bool Bind(string value)
        {
            T parsed;
            if (!TryParse(value, out parsed))
                return false;
            if (callback != null)
                callback(parsed);
            return true;
        }

        public void BindDefault()
        {
            if (hasDefault && callback != null)
                callback(defaultValue);
        }

        /// <summary>
        /// A bool option is true when given without a value; any other type needs a value its type converter reads.
        /// </summary>
        private static bool TryParse(string value, out T parsed)
        {
            parsed = default(T);
            if (typeof(T) == typeof(bool) && value == null)
            {
                parsed = (T)(object)true;
                return true;
            }
            if (value == null)
                return false;
            try
            {
                parsed = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
