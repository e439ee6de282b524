/*
 * Wraps a DEÜV message read into records as a file with a name and bytes. Its header data comes
 * from the first lead record, with empty values or the file name's number when there is none. The
 * constructor is private: Create either reads the records from the bytes or takes an already read
 * Message and rebuilds the bytes from its text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Deuev.Pocos;
using Eve.MeldeDaten.Abtractions;
using Quanedex.Entities;

namespace Eve.MeldeDaten
{
    /// <summary>A DEÜV message file with its records; the header data comes from its first lead record (VOSZ).</summary>
    public class MessageInfo : EveFileInfo
    {
        private MessageInfo(Message message, MessageFileName dateiname, byte[] data, EveMeldeDatenVerfahrensKuerzel verfahren)
            : base(FilePayloadType.DskoBased, dateiname, data, verfahren)
        {
            Message = message;
        }

        public Message Message { get; }

        public IReadOnlyList<VOSZ> Vorlaufsaetze => Message.Vorlaufsaetze;

        public IDskoInfo Kommunikationssatz => Message.Vorlaufsaetze.FirstOrDefault();

        /// <summary>
        /// Without a lead record these return DateTime.MinValue or null, as the base class does.
        /// </summary>
        public override DateTime Erstellungsdatum => Vorlaufsaetze.FirstOrDefault()?.Erstellungsdatum ?? DateTime.MinValue;

        public override string EmpfaengerBetriebsnummer => Vorlaufsaetze.FirstOrDefault()?.BetriebsnummerEmpfaenger;

        public override string AbsenderBetriebsnummer => Vorlaufsaetze.FirstOrDefault()?.BetriebsnummerAbsender;

        public override string AbsenderName => Vorlaufsaetze.FirstOrDefault()?.NameAbsender;

        /// <summary>The file number of the lead record, else that of the file name.</summary>
        public override int Dateinummer =>
            int.TryParse(Vorlaufsaetze.FirstOrDefault()?.Dateinummer, out var number) ? number : base.Dateinummer;

        /// <summary>A new, unsaved protocol entry for an action on this file.</summary>
        public EveMessageProtocol CreateProtocolEntry(string action)
        {
            // Timestamp is local time. Callers fill in the remaining fields, such as Mandant and
            // Response in ImportEel, and save the entry.
            return new EveMessageProtocol
            {
                Action = action,
                MessageType = Verfahren.ToString(),
                FileName = Dateiname.OriginalName,
                Timestamp = DateTime.Now,
            };
        }

        public static MessageInfo Create(Message message, string dateiname, EveMeldeDatenVerfahrensKuerzel verfahren)
        {
            // The bytes are the ISO-8859-1 encoding of the message text, so they can differ from
            // the bytes the text was first read from. A name that does not parse keeps the given
            // procedure with file number 0.
            return new MessageInfo(message, CreateName(dateiname, verfahren),
                EveConvert.GetByteArrayFromString(message.SourceData), verfahren);
        }

        public static MessageInfo Create(byte[] data, string dateiname, EveMeldeDatenVerfahrensKuerzel verfahren)
        {
            // Message.Read throws FormatException for a line with no known layout, so this throws
            // as well; ImportEel catches that and leaves the reply pending.
            return new MessageInfo(Message.Read(data), CreateName(dateiname, verfahren), data, verfahren);
        }
    }
}
