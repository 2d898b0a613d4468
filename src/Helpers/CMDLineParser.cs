/*
 * Registers named options, each with an optional converter, and then matches command-line
 * arguments against them in one pass. Registration order sets the order of the help text. Parse
 * stores each converted value on its Option and then checks that every required option received
 * one. Values stay on the Option objects after Parse, so callers read them from Options. Failures
 * surface as CMDLineParserException, with MissingRequiredOptionException as its subtype for an
 * absent required option.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text;

namespace PrilaRen.Drivers.Helpers
{
    /// <summary>
    /// Parses "-name value" pairs and "-name" switches against the options registered beforehand.
    /// </summary>
    public class CMDLineParser
    {
        public CMDLineParser()
        {
            Options = new ArrayList();
        }

        /// <summary>
        /// An untyped ArrayList of Option, so readers cast each element.
        /// </summary>
        public ArrayList Options
        {
            get;
            private set;
        }

        public void AddStringParameter(string name, string description, bool required)
        {
            // The converter returns the text unchanged, so even an empty string counts as supplied
            // for the required check.
            Options.Add(new Option(name, description, required, value => value));
        }

        /// <summary>
        /// The value must match the format exactly; it is kept as a boxed DateTime.
        /// </summary>
        public void AddDateTimeParameter(string name, string description, bool required, string format)
        {
            Options.Add(new Option(name, description, required, value =>
            {
                DateTime date;
                // Parsing is exact under the invariant culture with no styles, so surrounding
                // spaces or any layout other than format are rejected, with the option name in the
                // message.
                if (!DateTime.TryParseExact(value, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                    throw new CMDLineParserException("Option '" + name + "' expects a date in the format " + format + ", not '" + value + "'");
                return date;
            }));
        }

        /// <summary>
        /// A switch takes no value; it is true when given and null when absent.
        /// </summary>
        public void AddBoolSwitch(string name, string description)
        {
            Options.Add(new Option(name, description, false, null));
        }

        public void Parse(string[] args)
        {
            // A value-taking option also consumes the next argument, whatever it looks like. For
            // example, { "-method", "fly", "-hidemessagebox" } sets -method to "fly", skips index
            // 1, then sets the switch at index 2 to true. Likewise "-id -pass" makes "-pass" the
            // value of -id.
            for (int i = 0; i < args.Length; i++)
            {
                Option option = Find(args[i]);

                // Names match exactly, including the leading dash and case, so a stray value in a
                // name position is rejected here.
                if (option == null)
                    throw new CMDLineParserException("Unknown option: '" + args[i] + "'");

                if (option.Convert == null)
                {
                    option.Value = true;
                }
                else if (i + 1 < args.Length)
                {
                    // Advances i past the value. Repeating an option overwrites its earlier value,
                    // and an exception from the converter propagates unchanged.
                    option.Value = option.Convert(args[++i]);
                }
                else
                {
                    throw new CMDLineParserException("Option '" + option.Name + "' is missing its value");
                }
            }

            // Runs after all arguments are consumed, so a required option counts wherever it
            // appears. Only the first missing one is reported.
            foreach (Option option in Options)
            {
                if (option.Required && option.Value == null)
                    throw new MissingRequiredOptionException("Missing required option: '" + option.Name + "'");
            }
        }

        public string HelpMessage()
        {
            var help = new StringBuilder("Options:" + Environment.NewLine);

            foreach (Option option in Options)
            {
                // Pads each name to sixteen columns, so "-outputdir" gets six trailing spaces. A
                // longer name is not cut and pushes its description to the right.
                help.AppendFormat("  {0,-16}{1}{2}{3}", option.Name, option.Description, option.Required ? " (required)" : "", Environment.NewLine);
            }

            return help.ToString();
        }

        private Option Find(string name)
        {
            foreach (Option option in Options)
            {
                if (option.Name == name)
                    return option;
            }
            return null;
        }

        public class Option
        {
            public Option(string name, string description, bool required, Func<string, object> convert)
            {
                Name = name;
                Description = description;
                Required = required;
                Convert = convert;
            }

            public string Name { get; private set; }
            public string Description { get; private set; }
            public bool Required { get; private set; }
            /// <summary>
            /// Turns the given text into the value; null for a switch, which takes none.
            /// </summary>
            public Func<string, object> Convert { get; private set; }
            /// <summary>
            /// Stays null until Parse assigns it, which is how the required check and an absent
            /// switch are told apart. It is never reset, so a second Parse keeps values from the
            /// first.
            /// </summary>
            public object Value { get; set; }
        }

        public class CMDLineParserException : Exception
        {
            public CMDLineParserException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// Derives from CMDLineParserException, so one catch handles both parse failures and
        /// missing options.
        /// </summary>
        public class MissingRequiredOptionException : CMDLineParserException
        {
            public MissingRequiredOptionException(string message) : base(message)
            {
            }
        }
    }
}
