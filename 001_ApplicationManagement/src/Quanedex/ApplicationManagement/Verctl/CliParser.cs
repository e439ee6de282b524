using System.Collections.Generic;
using System.Linq;

namespace Quanedex.ApplicationManagement.Verctl
{
    /// <summary>
    /// The program management's command line: "--name" sets a flag, "--name=value" gives a value
    /// (repeatable); other arguments are not options.
    /// </summary>
    public class CliParser
    {
        readonly HashSet<string> _flags = new HashSet<string>();
        readonly List<KeyValuePair<string, string>> _values = new List<KeyValuePair<string, string>>();

        public CliParser(IEnumerable<string> args)
        {
            foreach (var arg in args.Where(x => x.StartsWith("--")))
            {
                var eq = arg.IndexOf('=');
                if (eq < 0)
                    _flags.Add(arg.Substring(2));
                else
                    _values.Add(new KeyValuePair<string, string>(arg.Substring(2, eq - 2), arg.Substring(eq + 1)));
            }
        }

        public bool HasFlag(string name) => _flags.Contains(name);

        /// <summary>
        /// The last value given for the option, or null.
        /// </summary>
        public string? GetOptionalValue(string name) => GetValues(name).LastOrDefault();

        public IEnumerable<string> GetValues(string name) => _values.Where(x => x.Key == name).Select(x => x.Value);
    }
}
