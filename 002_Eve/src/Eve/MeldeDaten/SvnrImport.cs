using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Deuev.Pocos;
using Eve.Crypt;
using Quanedex.Entities;

namespace Eve.MeldeDaten
{
    /// <summary>
    /// Reads the insurance numbers (VSNR) of a reply file: from the DSME records, the DEÜV DSVV
    /// records and the DSVV records of other procedures. A file that is not yet read into records is
    /// read here, after decryption with the given certificates unless it starts with its lead record.
    /// Every record with a number counts; only numbers of valid form with a correct check digit are
    /// taken over.
    /// </summary>
    public class SvnrImport
    {
        private readonly List<EveSvnr> _svnr = new List<EveSvnr>();

        public SvnrImport(Mandant mandant, EveFileInfo file, DatenHerkunft herkunft, string dateiname,
            EveMeldeDatenVerfahrensKuerzel verfahren, IEnumerable<X509Certificate2> certificates)
        {
            var message = file is MessageInfo info ? info.Message : ReadMessage(file.Data, certificates);

            var numbers = message.Datensaetze.OfType<DSME>().Select(x => x.VSNR)
                .Concat(message.DEUEV_DSVVV01.Select(x => x.VSNR))
                .Concat(message.DEUEV_DSVVV02.Select(x => x.VSNR))
                .Concat(message.DSVVV01.Select(x => x.VSNRVFNR))
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim());

            foreach (var number in numbers)
            {
                AnzahlDatensaetze++;
                if (!IstGueltig(number))
                    continue;

                AnzahlEingelesen++;
                _svnr.Add(new EveSvnr { Versicherungsnummer = number, DatenHerkunft = herkunft, Dateiname = dateiname });
            }
        }

        /// <summary>The records that carry an insurance number.</summary>
        public int AnzahlDatensaetze { get; }

        /// <summary>The records whose number was taken over.</summary>
        public int AnzahlEingelesen { get; }

        public IEnumerable<EveSvnr> Svnr => _svnr;

        private static Message ReadMessage(byte[] data, IEnumerable<X509Certificate2> certificates)
        {
            if (EveConvert.GetStringFromByteArray(data).StartsWith("VOSZ"))
                return Message.Read(data);

            return Message.Read(CryptSv.DecryptMessage(data, certificates));
        }

        /// <summary>
        /// The form of an insurance number: area number (2 digits), birth date (6 digits), the initial
        /// of the birth name, serial number (2 digits) and check digit. The check digit is the last
        /// digit of the sum of the cross sums of the digits (the initial as its two-digit position in
        /// the alphabet) weighted 2, 1, 2, 5, 7, 1, 2, 1, 2, 1, 2, 1.
        /// </summary>
        internal static bool IstGueltig(string vsnr)
        {
            if (vsnr.Length != 12 || !char.IsLetter(vsnr[8]) || !vsnr.Where((c, i) => i != 8).All(c => c >= '0' && c <= '9'))
                return false;

            var position = char.ToUpperInvariant(vsnr[8]) - 'A' + 1;
            if (position < 1 || position > 26)
                return false;

            var digits = vsnr.Substring(0, 8) + position.ToString("D2") + vsnr.Substring(9, 2);
            int[] weights = { 2, 1, 2, 5, 7, 1, 2, 1, 2, 1, 2, 1 };
            var sum = 0;
            for (var i = 0; i < weights.Length; i++)
            {
                var product = (digits[i] - '0') * weights[i];
                sum += product / 10 + product % 10;
            }

            return sum % 10 == vsnr[11] - '0';
        }
    }
}
