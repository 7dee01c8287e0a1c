// Stand-in for dotnetCampus.Cli, the command-line parser: a small working replacement that fills
// the properties marked with [Option] from "-a value" or "--Address value" (long names in any case).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace dotnetCampus.Cli
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class OptionAttribute : Attribute
    {
        public OptionAttribute(char shortName, string longName)
        {
            ShortName = shortName;
            LongName = longName;
        }

        public char ShortName { get; }
        public string LongName { get; }
    }

    public sealed class CommandLine
    {
        readonly Dictionary<char, string?> _shortOptions = new Dictionary<char, string?>();
        readonly Dictionary<string, string?> _longOptions = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

        public static CommandLine Parse(string[] args)
        {
            var commandLine = new CommandLine();
            for (var i = 0; i < args.Length; i++)
            {
                var name = args[i];
                var value = i + 1 < args.Length && !args[i + 1].StartsWith('-') ? args[++i] : null;
                if (name.StartsWith("--"))
                {
                    commandLine._longOptions[name[2..]] = value;
                }
                else if (name.Length == 2 && name[0] == '-')
                {
                    commandLine._shortOptions[name[1]] = value;
                }
            }
            return commandLine;
        }

        /// <summary>
        /// A new T with each option given converted to its property's type; an option not given
        /// leaves its property as it is.
        /// </summary>
        public T As<T>() where T : new()
        {
            var options = new T();
            foreach (var property in typeof(T).GetProperties())
            {
                if (property.GetCustomAttribute<OptionAttribute>() is { } option
                    && (_shortOptions.TryGetValue(option.ShortName, out var value) || _longOptions.TryGetValue(option.LongName, out value))
                    && value is not null)
                {
                    var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    property.SetValue(options, Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
                }
            }
            return options;
        }
    }
}
