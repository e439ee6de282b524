/*
 * Helpers for incoming and outgoing transmissions: they classify files and transmissions by
 * transfer method and payload type, build and parse data container names, look up receiver names
 * through an NHibernate session, and read feedback records and eXTra responses. GetTransferMethod
 * on a transmission falls back to GetFile and the file-based GetTransferMethod, which checks
 * IsDsrvMessage before the eXTra configuration. The container-name builders produce names like
 * "EARV0000042", which ParseDataContainerName reads back. AddTransfer and SaveRequest share the
 * "ExtraTransmissions" blob container and its step/id/request path scheme.
 * CreateAcknowledgePackages splits feedback requests into successive packages per client.
 */
using Quanedex.Common;
using static Quanedex.Common.DbUtil;
using Quanedex.Common.Storage.Blob;
using Quanedex.Entities;
using Quanedex.Oluemp.KomServer;
using Quanedex.RvBea;
using Deuev.Pocos;
using ExtraStandard;
using ExtraStandard.EuBP;
using ExtraDataType = ExtraStandard.EuBP.ExtraDataType;
using ExtraStandard.Extra13;
using Eve.MeldeDaten;
using Eve.MeldeDaten.Abtractions;
using Eve.Uebertragung.ExtraSvMeldung;
using NHibernate;
using NHibernate.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;

namespace Eve.Uebertragung
{
    public static class TransferUtilities
    {
        /// <summary>
        /// True when any record in the DSMEV02 to DSMEV10 collections has GD equal to 20. Any()
        /// stops at the first hit, so the collections after a match are not enumerated.
        /// </summary>
        public static bool IsDsrvMessage(MessageInfo mdd)
        {
            return mdd.Message.DSMEV02.Any(x => x.GD == 20) ||
                   mdd.Message.DSMEV03.Any(x => x.GD == 20) ||
                   mdd.Message.DSMEV04.Any(x => x.GD == 20) ||
                   mdd.Message.DSMEV05.Any(x => x.GD == 20) ||
                   mdd.Message.DSMEV06.Any(x => x.GD == 20) ||
                   mdd.Message.DSMEV07.Any(x => x.GD == 20) ||
                   mdd.Message.DSMEV08.Any(x => x.GD == 20) ||
                   mdd.Message.DSMEV09.Any(x => x.GD == 20) ||
                   mdd.Message.DSMEV10.Any(x => x.GD == 20);
        }

        /// <summary>
        /// Delegates to the EveMeldeDaten overload, so the file is rebuilt from the stored bytes on
        /// every call.
        /// </summary>
        public static EveFileInfo GetFile(this EveDatenSendung transmission)
        {
            return transmission.MeldeDaten.GetFile();
        }

        public static EveFileInfo GetFile(this EveMeldeDaten transmissionData)
        {
            // The stored file name is passed along with the raw bytes so that FromBytes has both
            // the content and the name.
            return EveFileInfo.FromBytes(transmissionData.Daten, transmissionData.DateiName);
        }

        /// <summary>
        /// Maps the transmission's stored procedure to its payload format. EDidEbikuSofortmeldung
        /// without the eXTra variant, and any value not listed, gives Unknown.
        /// </summary>
        public static FilePayloadType GetPayloadType(this EveDatenSendung transmission)
        {
            switch (transmission.Verfahren)
            {
                case EveUebertragungsVerfahren.EBp:
                case EveUebertragungsVerfahren.EDidEbikuSofortmeldungOverExtra:
                    return FilePayloadType.DskoBased;

                case EveUebertragungsVerfahren.KSV:
                case EveUebertragungsVerfahren.XMeldung:
                    return FilePayloadType.XmlBased;

                default:
                    return FilePayloadType.Unknown;
            }
        }

        /// <summary>
        /// The DSKO check runs first, so a code for which both IsDsko and IsXml hold is reported as
        /// DskoBased.
        /// </summary>
        public static FilePayloadType GetPayloadType(this EveMeldeDatenVerfahrensKuerzel kuerzel)
        {
            if (kuerzel.IsDsko())
                return FilePayloadType.DskoBased;
            if (kuerzel.IsXml())
                return FilePayloadType.XmlBased;

            return FilePayloadType.Unknown;
        }

        public static string GetPackageProcedure(this EveFileInfo file)
        {
            return file.Verfahren.ToString();
        }

        /// <summary>
        /// Lists the procedure codes that response packages for this file may carry. ARV and SOL
        /// each have two fixed codes, and yield break keeps the file's own code from being appended
        /// for them. Every other procedure yields only its own name, e.g. a file with procedure X
        /// yields just "X".
        /// </summary>
        public static IEnumerable<string> GetResponsePackageProcedures(this EveFileInfo file)
        {
            switch (file.Verfahren)
            {
                case EveMeldeDatenVerfahrensKuerzel.ARV:
                    yield return "ARV";
                    yield return "RVA";
                    yield break;

                case EveMeldeDatenVerfahrensKuerzel.SOL:
                    yield return "A1A";
                    yield return "A1S";
                    yield break;
            }

            yield return file.Verfahren.ToString();
        }

        /// <summary>
        /// The case order decides the result for message files: the DSRV check wins over the eXTra
        /// configuration, and only if both fail does a message become a plain
        /// EDidEbikuSofortmeldung. A null file and any file whose data cannot be recognised, or
        /// whose procedure is not listed, end up as Unknown.
        /// </summary>
        public static EveUebertragungsVerfahren GetTransferMethod(this EveFileInfo file)
        {
            switch (file)
            {
                case MessageInfo mdd when IsDsrvMessage(mdd):
                    return EveUebertragungsVerfahren.EBp;

                // The out value from the configuration check is discarded; only whether the
                // receiver's business number allows eXTra transfer matters here.
                case MessageInfo mdd when ExtraSvKonfig.UebertragungMoeglich(
                    mdd, mdd.Kommunikationssatz.BetriebsnummerEmpfaenger, out _):
                    return EveUebertragungsVerfahren.EDidEbikuSofortmeldungOverExtra;

                case MessageInfo mdd:
                    return EveUebertragungsVerfahren.EDidEbikuSofortmeldung;

                case null: break;
                default:
                    PayloadInfo info = default;
                    // Files that are not message files are classified from their raw data.
                    if (Payload.TryGetInfo(file.Data, out info))
                    {
                        switch (info.Verfahren)
                        {
                            case Verfahren.Rvbea:
                            {
                                // RV messages are fully deserialised, because the choice depends
                                // on the sender and receiver numbers in the header record.
                                var rvNachricht = Payload.GetFactory(info)
                                                    .FromXml(file.Data);
                                // A match on either the receiver or the sender number gives KSV;
                                // otherwise the message is an XMeldung.
                                if (rvNachricht.Vorlaufsatz.Empfaengernummer == "66667777" ||
                                    rvNachricht.Vorlaufsatz.Absendernummer == "66667777")
                                    return EveUebertragungsVerfahren.KSV;

                                return EveUebertragungsVerfahren.XMeldung;
                            }
                            
                            case Verfahren.Devlv1:
                            case Verfahren.Arv:
                            case Verfahren.Asvfa:
                            case Verfahren.A1S:
                            case Verfahren.ArvDe:
                            case Verfahren.RvaDe:
                            case Verfahren.Szvdtaev1:
                            case Verfahren.Szvdtaev2:
                                return EveUebertragungsVerfahren.KSV;
                        }
                    }

                    break;
            }

            return EveUebertragungsVerfahren.Unknown;
        }

        /// <summary>
        /// Only the generic EDidEbikuSofortmeldung value is re-derived from the file contents,
        /// which can yield EBp or the eXTra variant instead. Every other stored procedure is
        /// returned unchanged.
        /// </summary>
        public static EveUebertragungsVerfahren GetTransferMethod(this EveDatenSendung transmission)
        {
            if (transmission.Verfahren == EveUebertragungsVerfahren.EDidEbikuSofortmeldung)
                return transmission.GetFile().GetTransferMethod();

            return transmission.Verfahren;
        }

        /// <summary>
        /// Reads a container name built by GetDataContainerName: a 'E' or 'T' prefix for production
        /// or test, a three-letter procedure code, then the number. Example: "EARV0000042.xml"
        /// becomes "EARV0000042", gives isTest false and method ARV, and Substring(4) gives
        /// "0000042", which is trimmed to "42" and parsed as 42. Any failure returns false; the out
        /// values may already have been partly set by then.
        /// </summary>
        public static bool ParseDataContainerName(
            string fileName
          , out bool isTest
          , out EveMeldeDatenVerfahrensKuerzel method
          , out int fileNumber
        )
        {
            isTest = false;
            method = default;
            fileNumber = 0;
            // The extension is dropped and the name upper-cased, so lower-case names such as
            // "tarv0000042" are accepted too.
            var nameOnly = Path.GetFileNameWithoutExtension(fileName)?.ToUpperInvariant();
            // Eight characters is the shortest name that holds the prefix, the three-letter code
            // and at least four more characters.
            if (nameOnly == null || nameOnly.Length < 8)
                return false;
            switch (nameOnly[0])
            {
                case 'E':
                    isTest = false;
                    break;

                case 'T':
                    isTest = true;
                    break;

                default: return false;
            }

            // The name was upper-cased, so this case-sensitive parse matches enum members whose
            // names are upper case.
            if (!Enum.TryParse(nameOnly.Substring(1, 3), out method))
                return false;
            if (!int.TryParse(nameOnly.Substring(4).TrimStart('0'), out fileNumber))
                return false;

            return true;
        }

        /// <summary>
        /// Builds "E" or "T", the upper-cased procedure name, a separating 0 and the number padded
        /// to six digits. Example: ARV, 42, not test gives "EARV0000042". Numbers above 999999
        /// produce more than six digits.
        /// </summary>
        public static string GetDataContainerName(
            this EveMeldeDatenVerfahrensKuerzel method
          , int dateinummer
          , bool isTest
        )
        {
            var fileNumber = dateinummer.ToString("D6");

            return $"{(isTest ? "T" : "E")}{method.ToString().ToUpper()}0{fileNumber}";
        }

        /// <summary>
        /// String variant of the builder above: the number is trimmed and left-padded with zeros to
        /// six characters. Longer input is kept as it is, so "1234567" gives "EARV01234567" for
        /// ARV.
        /// </summary>
        public static string GetDataContainerName(
            this EveMeldeDatenVerfahrensKuerzel method
          , string fileNumber
          , bool          isTest
        )
        {
            // Trim throws on a null number, so callers must pass a string.
            fileNumber = fileNumber.Trim();
            if (fileNumber.Length < 6)
                fileNumber = new string('0', 6 - fileNumber.Length) + fileNumber;

            return $"{(isTest ? "T" : "E")}{method.ToString().ToUpper()}0{fileNumber}";
        }

        public static string GetDataContainerName(
            this IVoszInfo                   vosz
          , EveMeldeDatenVerfahrensKuerzel method
          , bool                           isTest
        )
        {
            // Uses the file number from the header record of the given record set.
            return method.GetDataContainerName(vosz.Dateinummer, isTest);
        }

        /// <summary>
        /// Normalises an existing file name to the canonical container name. Example:
        /// "tarv0000042.xml" gives isTest true and method ARV through the case-insensitive parse,
        /// Substring(5) gives "000042", and the result is "TARV0000042". Unlike
        /// ParseDataContainerName, this throws when the procedure code is unknown or the name is
        /// shorter than five characters.
        /// </summary>
        public static string GetDataContainerName(this string fileName)
        {
            var nameOnly = Path.GetFileNameWithoutExtension(fileName);

            // Any name not starting with 'T' or 't' is treated as production, without checking for
            // 'E'.
            var isTest = nameOnly.StartsWith("T", StringComparison.OrdinalIgnoreCase);
            var method = (EveMeldeDatenVerfahrensKuerzel) Enum.Parse(
                typeof(EveMeldeDatenVerfahrensKuerzel)
              , nameOnly.Substring(1, 3)
              , true
            );

            // This takes everything after the procedure code and the separating 0.
            var dateiNummer = nameOnly.Substring(5);

            return method.GetDataContainerName(dateiNummer, isTest);
        }

        public static DateTime GetCreationTimestamp(this MessageInfo file)
        {
            // The creation date comes from the communication record, not from the file system or
            // the database.
            return file.Kommunikationssatz.Erstellungsdatum;
        }

        /// <summary>
        /// Returns the Name1 of the acceptance office with the given business number. Several
        /// offices may share a number, so ordering by Id makes the lowest Id win. Any exception
        /// from the query is swallowed and gives null, the same as when no office matches.
        /// </summary>
        public static string GetName(string bn, ISession session)
        {
            string result = null;
            try
            {
                result = session.Query<Annahmestelle>()
                                .Where(annahmeStelle => annahmeStelle.Betriebsnummer == bn)
                                .OrderBy(annahmeStelle => annahmeStelle.Id)
                                .Select(annahmeStelle => annahmeStelle.Name1)
                                .FirstOrDefault();
            }
            catch
            {
                // ignored
            }

            return result;
        }

        public static string GetReceiverName(this IDskoInfo dsko, ISession session)
        {
            return GetName(dsko.BetriebsnummerEmpfaenger, session);
        }

        public static string GetReceiverName(this MessageInfo file, ISession session)
        {
            return file.Kommunikationssatz.GetReceiverName(session);
        }

        /// <summary>
        /// Only message files carry a communication record with a receiver business number; every
        /// other file type gives null.
        /// </summary>
        public static string GetReceiverName(this EveFileInfo file, ISession session)
        {
            if (file is MessageInfo messageInfo)
                return messageInfo.GetReceiverName(session);

            return null;
        }

        public static string GetMessage(this IEnumerable<ExtraFlag> errors)
        {
            // Joins the flag texts with CRLF, one per line; an empty sequence gives an empty
            // string.
            return string.Join("\r\n", errors.Select(x => x.Text));
        }

        public static ExtraMessageId GetExtraMessageId(this EveDatenSendung transmission)
        {
            return new ExtraMessageId(transmission);
        }

        public static ExtraMessageId GetExtraMessageId(this EveMeldeDaten message)
        {
            return new ExtraMessageId(message);
        }

        /// <summary>
        /// Thin wrappers that give a single record and a whole message file the same way to reach
        /// their DBFE feedback blocks; the file version flattens the blocks of all records.
        /// </summary>
        public static IEnumerable<DBFE> GetDbfeRecords(this IDatensatz record)
        {
            return record.DBFE;
        }

        public static IEnumerable<DBFE> GetDbfeRecords(this MessageInfo file)
        {
            return file.Message.Datensaetze.SelectMany(x => x.DBFE);
        }

        public static bool IsError(this DBFE block)
        {
            return !block.IsSuccess();
        }

        /// <summary>
        /// A block counts as success only when its FE value equals "NCSZH10" exactly or starts with
        /// it followed by a space. Any other value, including a longer code that merely starts with
        /// it, counts as an error through IsError.
        /// </summary>
        public static bool IsSuccess(this DBFE block)
        {
            return block.FE.StartsWith("NCSZH10 ") || block.FE == "NCSZH10";
        }

        public static IEnumerable<DBFE> GetDbfeRecordsWithErrors(this IDatensatz record)
        {
            return record.GetDbfeRecords().Where(x => x.IsError());
        }

        public static IEnumerable<DBFE> GetDbfeRecordsWithErrors(this MessageInfo file)
        {
            return file.GetDbfeRecords().Where(x => x.IsError());
        }

        /// <summary>
        /// Records one request/response exchange for a transmission and persists it through the
        /// session. Transfers of the same type that were flagged as finished are reset first, so
        /// after the call the new transfer is the only one of that type that can carry the flag.
        /// The blob names are always stored in Daten1 and Daten2, even when no blob is written.
        /// </summary>
        internal static EveUebertragung AddTransfer(
            ExtraSvStep step
          , ISession session
          , string requestId
          , EveDatenSendung transmission
          , byte[] request
          , byte[] response
          , bool isSuccess
          , EveUebertragungsArt type
          , bool isTransferStepFinished
          , bool? writeBlob = null
        )
        {
            // The collection may be null on a new or freshly loaded transmission, so it is created
            // before any use.
            if (transmission.Uebertragungen == null)
                transmission.Uebertragungen = new SortedSet<EveUebertragung>();

            foreach (var uebertragung in transmission.Uebertragungen.Where(x =>
                x.Art == type && x.UebertragungsSchrittAbgeschlossen))
                uebertragung.UebertragungsSchrittAbgeschlossen = false;

            // Paths follow step/transmission id/request id, e.g. step S, transmission 17 and
            // request "abc" give "S/17/abc/request.xml" and "S/17/abc/response.xml".
            var blobNameOrig = $"{step}/{transmission.EveDatenSendungId}/{requestId}/request.xml";
            var blobNameRes = $"{step}/{transmission.EveDatenSendungId}/{requestId}/response.xml";

            // An explicit writeBlob value overrides the logging setting; null falls back to it.
            if (writeBlob ?? DConfiguration.OluempLogExtraTransmissions)
            {
                using var client = new BlobClient(DatabaseHelper.SessionFactory);
                var blobContainer = client.GetContainerReference("ExtraTransmissions");
                blobContainer.CreateIfNotExists();
                blobContainer.GetBlobReference(blobNameOrig)
                             .UploadFromStream(new MemoryStream(request));
                blobContainer.GetBlobReference(blobNameRes)
                             .UploadFromStream(new MemoryStream(response));
            }

            var transfer = new EveUebertragung
            {
                DatenSendung = transmission
              , Timestamp = DateTime.Now
              , Daten1 = blobNameOrig
              , Daten2 = blobNameRes
              , Erfolg = isSuccess
              , Art = type
              , UebertragungsSchrittAbgeschlossen = isTransferStepFinished
            };

            transmission.Uebertragungen.Add(transfer);
            // The new transfer is saved before the transmission is saved or updated, with the
            // transfer already in its collection.
            session.Save(transfer);
            session.SaveOrUpdate(transmission);
            return transfer;
        }

        /// <summary>
        /// Stores the raw exchange without a transmission, so paths omit the transmission id, e.g.
        /// "S/abc/request.xml". Nothing is written unless forceSave is set or logging is enabled.
        /// The query blob is written only when a query is given; request and response must not be
        /// null.
        /// </summary>
        internal static void SaveRequest(
            ISession session
          , ExtraSvStep step
          , string requestId
          , byte[] request
          , byte[] response
          , [MaybeNull] byte[] query
          , bool forceSave = false
        )
        {
            if (!forceSave && !DConfiguration.OluempLogExtraTransmissions)
                return;

            var blobNameReq = $"{step}/{requestId}/request.xml";
            var blobNameQuery = $"{step}/{requestId}/query.xml";
            var blobNameRes = $"{step}/{requestId}/response.xml";

            using var client = new BlobClient(DatabaseHelper.SessionFactory);
            var blobContainer = client.GetContainerReference("ExtraTransmissions");
            blobContainer.CreateIfNotExists();
            blobContainer.GetBlobReference(blobNameReq).UploadFromStream(new MemoryStream(request));
            blobContainer.GetBlobReference(blobNameRes).UploadFromStream(new MemoryStream(response));
            if (query != null)
                blobContainer.GetBlobReference(blobNameQuery).UploadFromStream(new MemoryStream(query));
        }

        /// <summary>
        /// Splits feedback requests into successive packages. Requests are grouped by client id,
        /// and each round takes only the first chunk of at most fileLimit requests from every
        /// group; later chunks are carried into the next round. Example: with fileLimit 2, a client
        /// with five requests contributes 2, then 2, then 1 to three packages. The loop ends when
        /// nothing is left; null limits fall back to int.MaxValue.
        /// </summary>
        public static IEnumerable<IReadOnlyCollection<EveServerFeedback>> CreateAcknowledgePackages(
            this IReadOnlyCollection<EveServerFeedback>
                                    ackRequests
          , int?                    receiverLimit
          , int?                    fileLimit
        )
        {
            while (ackRequests.Any())
            {
                var requestPackage = new List<EveServerFeedback>();

                var groups = ackRequests.GroupBy(x => x.Mandant.Id);
                var remaingingRequests = new List<EveServerFeedback>();

                foreach (var mandantRequests in groups.Partition(receiverLimit ?? int.MaxValue))
                {
                    foreach (var mandant in mandantRequests)
                    {
                        var first = true;
                        foreach (var acknowledgeRequest in mandant.Buffer(fileLimit ?? int.MaxValue))
                        {
                            if (first)
                            {
                                requestPackage.AddRange(acknowledgeRequest);
                                first = false;
                            }
                            else
                            {
                                remaingingRequests.AddRange(acknowledgeRequest);
                            }
                        }
                    }
                }

                // The package is yielded before the remainder is swapped in, so each round is
                // computed only when the caller asks for the next package.
                yield return requestPackage;

                ackRequests = remaingingRequests;
            }
        }

        /// <summary>
        /// Returns the data container name from the single data source plug-in of a response
        /// package. A null package, no plug-ins or no data source gives null; more than one data
        /// source plug-in makes SingleOrDefault throw InvalidOperationException.
        /// </summary>
        public static string GetDataContainerName(this PackageResponseType package)
        {
            var responsePackagePlugIns = package?.PackagePlugIns?.Items;
            if (responsePackagePlugIns == null)
                return null;
            var responsePackageSource = responsePackagePlugIns.OfType<DataSourceType>().SingleOrDefault();
            return responsePackageSource?.DataContainer?.name;
        }

        public static string GetDataContainerName(this MessageResponseType package)
        {
            var responsePackagePlugIns = package?.MessagePlugIns?.Items;
            if (responsePackagePlugIns == null)
                return null;
            var responsePackageSource = responsePackagePlugIns.OfType<DataSourceType>().SingleOrDefault();
            return responsePackageSource?.DataContainer?.name;
        }

        /// <summary>
        /// Keeps the response packages that have body content, or whose report has at least one
        /// flag with a code other than "I002". A package with no body and only "I002" flags, flags
        /// without codes, or no flags is left out. A transport body without items gives an empty
        /// list.
        /// </summary>
        public static IEnumerable<PackageResponseType> GetPackages(this TransportResponseType response)
        {
            var returnVal = new List<PackageResponseType>();
            if (response.TransportBody.Items == null)
                return returnVal;
            returnVal.AddRange(response.TransportBody.Items.OfType<PackageResponseType>()
                                       .Where(x => x.PackageBody.Items != null
                                                || x.PackageHeader.ResponseDetails.Report.Flag.Any(
                                                    y => y.Code != null && y.Code.Value != "I002"
                                                )
                                       )
            );
            return returnVal;
        }

        /// <summary>
        /// Maps the request's data type to a payload kind. Surrounding whitespace and letter case
        /// are ignored, both PDF data types give DataPdf, and a null or unmatched type gives null.
        /// </summary>
        public static FilePayloadType? GetDataFilePayloadType(this RequestDetailsType requestDetails)
        {
            var dataType = requestDetails?.DataType?.Trim();
            if (ExtraDataType.EuBPPruefergebnisPdf.Equals(dataType, StringComparison.InvariantCultureIgnoreCase)
             || ExtraDataType.EuBPDataPdf.Equals(dataType, StringComparison.InvariantCultureIgnoreCase)
            )
                return FilePayloadType.DataPdf;
            if (ExtraDataType.EuBPDataTxt.Equals(dataType, StringComparison.InvariantCultureIgnoreCase))
                return FilePayloadType.DataText;
            if (ExtraDataType.EuBPDataBinary.Equals(dataType, StringComparison.InvariantCultureIgnoreCase))
                return FilePayloadType.DataBinary;
            if (ExtraDataType.EuBPDataOther.Equals(dataType, StringComparison.InvariantCultureIgnoreCase))
                return FilePayloadType.DataOther;

            return null;
        }

        /// <summary>
        /// Same as the Extra 1.3 version, except that Extra 1.4 holds plug-ins in the Any
        /// collection instead of Items.
        /// </summary>
        public static string GetDataContainerName(this ExtraStandard.Extra14.PackageResponseType package)
        {
            var responsePackagePlugIns = package?.PackagePlugIns?.Any;
            if (responsePackagePlugIns == null)
                return null;
            var responsePackageSource =
                responsePackagePlugIns.OfType<ExtraStandard.Extra14.DataSourceType>().SingleOrDefault();
            return responsePackageSource?.DataContainer?.name;
        }

        /// <summary>
        /// Same filter as the Extra 1.3 GetPackages, applied to Extra 1.4 types.
        /// </summary>
        public static IEnumerable<ExtraStandard.Extra14.PackageResponseType> GetPackages(
            this ExtraStandard.Extra14.TransportResponseType response
        )
        {
            var returnVal = new List<ExtraStandard.Extra14.PackageResponseType>();
            if (response.TransportBody.Items == null)
                return returnVal;
            returnVal.AddRange(response.TransportBody.Items
                                       .OfType<ExtraStandard.Extra14.PackageResponseType>()
                                       .Where(x => x.PackageBody.Items != null
                                                || x.PackageHeader.ResponseDetails.Report.Flag.Any(
                                                    y => y.Code != null && y.Code.Value != "I002"
                                                )
                                       )
            );
            return returnVal;
        }

        /// <summary>
        /// Extra 1.4 flags wrap their text, so the Value is taken; a flag whose Text is null
        /// throws.
        /// </summary>
        public static string GetMessage(this IEnumerable<ExtraStandard.Extra14.FlagType> errors)
        {
            return string.Join("\r\n", errors.Select(x => x.Text.Value));
        }

        public static string GetMessage(this IEnumerable<ExtraStandard.Extra14.FlagType1> errors)
        {
            return string.Join("\r\n", errors.Select(x => x.Text.Value));
        }

        /// <summary>
        /// Extra 1.5 counterpart; plug-ins also come from Any.
        /// </summary>
        public static string GetDataContainerName(this ExtraStandard.Extra15.PackageResponseType package)
        {
            var responsePackagePlugIns = package?.PackagePlugIns?.Any;
            if (responsePackagePlugIns == null)
                return null;
            var responsePackageSource =
                responsePackagePlugIns.OfType<ExtraStandard.Extra15.DataSourceType>().SingleOrDefault();
            return responsePackageSource?.DataContainer?.name;
        }

        /// <summary>
        /// Same filter as the other GetPackages overloads, applied to Extra 1.5 types.
        /// </summary>
        public static IEnumerable<ExtraStandard.Extra15.PackageResponseType> GetPackages(
            this ExtraStandard.Extra15.TransportResponseType response
        )
        {
            var returnVal = new List<ExtraStandard.Extra15.PackageResponseType>();
            if (response.TransportBody.Items == null)
                return returnVal;
            returnVal.AddRange(response.TransportBody.Items
                                       .OfType<ExtraStandard.Extra15.PackageResponseType>()
                                       .Where(x => x.PackageBody.Items != null
                                                || x.PackageHeader.ResponseDetails.Report.Flag.Any(
                                                    y => y.Code != null && y.Code.Value != "I002"
                                                )
                                       )
            );
            return returnVal;
        }

        /// <summary>
        /// Extra 1.5 flag texts are joined with CRLF in the same way as the other versions.
        /// </summary>
        public static string GetMessage(this IEnumerable<ExtraStandard.Extra15.FlagType> errors)
        {
            return string.Join("\r\n", errors.Select(x => x.Text.Value));
        }

        public static string GetMessage(this IEnumerable<ExtraStandard.Extra15.FlagType1> errors)
        {
            return string.Join("\r\n", errors.Select(x => x.Text.Value));
        }
    }
}
