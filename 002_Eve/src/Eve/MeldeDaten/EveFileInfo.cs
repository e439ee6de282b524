using System;
using Quanedex.Entities;

namespace Eve.MeldeDaten
{
    /// <summary>A message file: its content, its name and the header data read from it.</summary>
    public abstract class EveFileInfo
    {
        protected EveFileInfo(FilePayloadType payloadType, MessageFileName dateiname, byte[] data, EveMeldeDatenVerfahrensKuerzel verfahren)
        {
            PayloadType = payloadType;
            Dateiname = dateiname;
            Data = data;
            Verfahren = verfahren;
        }

        public FilePayloadType PayloadType { get; }

        public MessageFileName Dateiname { get; }

        public byte[] Data { get; }

        public EveMeldeDatenVerfahrensKuerzel Verfahren { get; }

        public virtual int Dateinummer => Dateiname.IntNumber;

        public virtual bool IstTest => Dateiname.IsTest;

        public virtual DateTime Erstellungsdatum => DateTime.MinValue;

        public virtual string EmpfaengerBetriebsnummer => null;

        public virtual string AbsenderBetriebsnummer => null;

        public virtual string AbsenderName => null;

        /// <summary>The id a file is sent under: its transfer name.</summary>
        public virtual string GetMessageId() => Dateiname.TransferName;

        /// <summary>A reply belongs to this file when it comes from this file's receiver with the same file number.</summary>
        public virtual bool MatchesResponse(EveFileInfo response)
        {
            return response != null
                   && response.AbsenderBetriebsnummer == EmpfaengerBetriebsnummer
                   && response.Dateinummer == Dateinummer;
        }

        /// <summary>
        /// Reads a file. The procedure comes from the file name; DEÜV files (starting with their lead
        /// record VOSZ) become a <see cref="MessageInfo"/>, or a <see cref="EuBp.EuBpPayloadInfo"/> when
        /// the lead record names a euBP procedure; XML of an rvBEA or eAU procedure becomes an
        /// <see cref="XmlPayloadInfo"/>; anything else becomes an <see cref="ArbitraryFileInfo"/>.
        /// </summary>
        public static EveFileInfo FromBytes(byte[] data, string name)
        {
            var fileName = CreateName(name, EveMeldeDatenVerfahrensKuerzel.Unbekannt);
            var text = EveConvert.GetStringFromByteArray(data);
            if (text.StartsWith("VOSZ", StringComparison.Ordinal))
            {
                var message = Message.Read(text);
                if (EuBp.EuBpPayloadInfo.GetPayloadType(message.Vorlaufsaetze[0].VF) != null)
                    return new EuBp.EuBpPayloadInfo(message, fileName, data, fileName.MethodEnum);
                return MessageInfo.Create(data, name, fileName.MethodEnum);
            }

            var isXml = text.TrimStart().StartsWith("<", StringComparison.Ordinal);
            if (isXml && (fileName.MethodEnum.IsRvBea() || fileName.MethodEnum.IsEau()))
                return new XmlPayloadInfo(fileName, data, fileName.MethodEnum);

            return new ArbitraryFileInfo(isXml ? FilePayloadType.XmlBased : FilePayloadType.DataOther, fileName, data, fileName.MethodEnum);
        }

        internal static MessageFileName CreateName(string name, EveMeldeDatenVerfahrensKuerzel verfahren)
        {
            return MessageFileName.TryParse(name, out var parsed)
                ? parsed
                : new MessageFileName(name, verfahren, 0, false);
        }
    }

    /// <summary>A file that is not read into records (PDF, XML, binary data).</summary>
    public class ArbitraryFileInfo : EveFileInfo
    {
        public ArbitraryFileInfo(FilePayloadType payloadType, MessageFileName dateiname, byte[] data, EveMeldeDatenVerfahrensKuerzel verfahren)
            : base(payloadType, dateiname, data, verfahren)
        {
        }

        /// <summary>A file name for storing the file: the given prefix and the original name.</summary>
        public string GeneriereDateiname(string praefix)
        {
            return praefix + "_" + Dateiname.OriginalName;
        }
    }
}
