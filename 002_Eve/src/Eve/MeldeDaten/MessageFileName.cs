using System;
using System.IO;
using System.Text.RegularExpressions;
using Quanedex.Entities;

namespace Eve.MeldeDaten
{
    /// <summary>
    /// The name of a message file: E (real data) or T (test data), the procedure, a 0 and the
    /// running number of at least six digits, for example EDME0000042 or TGKVD110000007.txt.
    /// </summary>
    public class MessageFileName
    {
        private static readonly Regex NamePattern = new Regex(@"^(?<test>[ET])(?<method>[A-Za-z][A-Za-z0-9_]*?)0(?<number>\d{6,9})$", RegexOptions.IgnoreCase);

        internal MessageFileName(string originalName, EveMeldeDatenVerfahrensKuerzel method, int number, bool isTest)
        {
            OriginalName = originalName;
            MethodEnum = method;
            IntNumber = number;
            IsTest = isTest;
        }

        public string OriginalName { get; }

        public EveMeldeDatenVerfahrensKuerzel MethodEnum { get; }

        public int IntNumber { get; }

        public bool IsTest { get; }

        /// <summary>The name the file is transferred under: the original name without extension.</summary>
        public string TransferName => Path.GetFileNameWithoutExtension(OriginalName);

        public static bool TryParse(string fileName, out MessageFileName name)
        {
            name = null;
            if (string.IsNullOrEmpty(fileName))
                return false;

            var match = NamePattern.Match(Path.GetFileNameWithoutExtension(fileName));
            if (!match.Success
                || !Enum.TryParse(match.Groups["method"].Value, true, out EveMeldeDatenVerfahrensKuerzel method)
                || !Enum.IsDefined(typeof(EveMeldeDatenVerfahrensKuerzel), method)
                || !int.TryParse(match.Groups["number"].Value, out var number))
                return false;

            name = new MessageFileName(fileName, method, number,
                string.Equals(match.Groups["test"].Value, "T", StringComparison.OrdinalIgnoreCase));
            return true;
        }

        public override string ToString() => OriginalName;
    }
}
