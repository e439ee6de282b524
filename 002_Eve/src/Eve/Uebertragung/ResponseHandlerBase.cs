using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Eve.MeldeDaten;
using NHibernate;
using NHibernate.Linq;
using Quanedex.Common.Storage.Blob;
using Quanedex.Entities;

namespace Eve.Uebertragung
{
    /// <summary>A handler for the reply files of one procedure, from the server or from a file import.</summary>
    public interface IResponseHandler
    {
        ResponseHandlerBase.Result Process(EveFileInfo file, Mandant tenant, IReadOnlyCollection<EveDatenSendung> packageTransfers);

        ResponseHandlerBase.Result ProcessError(string fileName, string senderId, string receiverId, string error, Mandant tenant, IReadOnlyCollection<EveDatenSendung> packageTransfers);
    }

    /// <summary>What reply handlers share: the session, keeping the raw reply, and file errors.</summary>
    public abstract class ResponseHandlerBase
    {
        protected ResponseHandlerBase(ISession session)
        {
            Session = session;
        }

        protected ISession Session { get; }

        /// <summary>
        /// Keeps the raw reply in the blob store, in the given container under
        /// {procedure}/{sender}/{date and time}_{file number}/{file name}.
        /// </summary>
        protected void SaveResponseBlob(EveFileInfo file, string container, string verfahren, string fileName)
        {
            using var client = new BlobClient(Session.SessionFactory);
            var blobContainer = client.GetContainerReference(container);
            blobContainer.CreateIfNotExists();
            blobContainer.GetBlobReference($"{verfahren}/{file.AbsenderBetriebsnummer}/{DateTime.Now:yyyyMMddHHmmssfff}_{file.Dateinummer}/{fileName}")
                .UploadFromStream(new MemoryStream(file.Data));
        }

        /// <summary>
        /// A file the receiving office refused as a whole: the transmissions of the Mandant with this
        /// file name and procedure fail, each with a protocol entry holding the error.
        /// </summary>
        protected Result ProcessFileError(string name, EveMeldeDatenVerfahrensKuerzel verfahren, string fileName,
            string absenderBn, string empfaengerBn, string error, Mandant mandant)
        {
            var transmissions = Session.Query<EveDatenSendung>()
                .Where(x => x.MeldeDaten.Mandant.Id == mandant.Id && x.MeldeDaten.DateiName == fileName
                            && x.MeldeDaten.VerfahrensKuerzel == verfahren)
                .ToList()
                .Where(x => absenderBn == null || x.MeldeDaten.AbsenderBN == null || x.MeldeDaten.AbsenderBN == absenderBn)
                .ToList();

            var message = $"Die Datei {fileName} wurde von der Annahmestelle {empfaengerBn} abgewiesen: {error}";
            if (transmissions.Count == 0)
                return Result.Error($"{name}: Zur abgewiesenen Datei {fileName} wurde keine Versandmeldung gefunden. {error}");

            foreach (var transmission in transmissions)
            {
                transmission.VersandStatus = EveVersandStatus.Fehlgeschlagen;
                transmission.ProtocolEntry = transmission.CreateProtocolEntry(name, "Dateifehler", transmission.Annahmestelle, mandant);
                transmission.ProtocolEntry.Response = message;
                transmission.ProtocolEntry.IsError = true;
                Session.Save(transmission.ProtocolEntry);
                Session.Update(transmission);
            }

            return new Result(transmissions, false, new[] { message });
        }

        /// <summary>The outcome of handling one reply: the transmissions it concerns, success, the errors.</summary>
        public class Result
        {
            public Result(IEnumerable<EveDatenSendung> versandmeldungen, bool erfolg, string[] fehlermeldungen)
            {
                Versandmeldungen = versandmeldungen;
                Erfolg = erfolg;
                Fehlermeldungen = fehlermeldungen;
            }

            public IEnumerable<EveDatenSendung> Versandmeldungen { get; }

            public bool Erfolg { get; }

            public string[] Fehlermeldungen { get; }

            public static Result Error(string fehlermeldung) =>
                new Result(Array.Empty<EveDatenSendung>(), false, new[] { fehlermeldung });
        }
    }
}
