/*
 * Sends stored report records through transfer objects from UebertragungFactory. It also fetches
 * and acknowledges server responses for the Extra13, Extra14 and DaBPV handlers, imports response
 * files from a local folder and pending EveImport rows into the database, matches persons from
 * DSRA records, and builds ELSTER certificate info. Each thread gets its own EveMain through
 * Instance, so the abort flag and the operation id belong to that thread, while credentials and
 * the BeanIO StreamFactory are static and shared. Database work runs in DbAction units that commit
 * only when their own step succeeds. The public send, detail and import methods clear the abort
 * flag in a finally block when they finish.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BeanIO;
using static Quanedex.Common.DbUtil;
using Quanedex.Common.Logging;
using Quanedex.Common.Storage;
using Quanedex.Entities;
using Quanedex.Entities.Settings;
using ExtraStandard;
using Deuev.Pocos;
using Eve.Crypt;
using Eve.Exception;
using Eve.Exception.Elena;
using Eve.MeldeDaten;
using Eve.Uebertragung;
using Eve.Uebertragung.DaBPV;
using Eve.Uebertragung.Extra14;
using Eve.Uebertragung.Extra15;
using Eve.Uebertragung.ExtraSvMeldung;
using Eve.Uebertragung.Filters;
using Eve.Uebertragung.Gkv;
using Eve.Uebertragung.Dsrv;
using Eve.Uebertragung.Migration;
using NHibernate;
using NHibernate.Linq;
using NLog;
using Quanedex.Common;
using Eve.DB;
using Eve.MeldeDaten.Import;
using Eve.Uebertragung.Extra13;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using System.Threading;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using NLog;

namespace Eve
{
    /// <summary>
    /// The constructor is private, so instances come only from Instance (one per thread) or
    /// StaticInstance (one per process).
    /// </summary>
    public class EveMain
    {
        #region Enumerationen & Typdefinitionen

        /// <summary>
        /// EveSvSend casts UebertragungReturnCode values straight into this enum, so each number
        /// here is read as the transfer code with the same numeric value.
        /// </summary>
        public enum EveSvSendReturnCode
        {
            None = 0,
            Ok = 1,
            BibliothekNichtInitialisiert = 2,
            UebertragungsVerfahrenNichtUnterstuetzt = 11,
            EMailNichtVersendet = 12,
            HttpNichtVersendet = 13,
            UebertragungsFehler = 14
        };

        /// <summary>
        /// Callback type that decides, for a given EveImport, which ImportAction applies.
        /// </summary>
        public delegate ImportAction QueryDuplicateDataFileActionDelegate(EveImport importInfo);

        #endregion

        #region Konstanten, statische Felder, Properties

        public const string ElsterNamespace = "http://www.elster.de/elsterxml/schema/v11";

        public static readonly string ElsterDatenlieferant = "Beispiel GmbH, versand@datenlieferant.example";

        public const string ElsterHerstellerId = "00000";

        public const string ElsterTestmerkerEchtdaten = "000000000";

        public static readonly string LogRepositoryName = "QUANEDEX.Eve.Library";

        /// <summary>
        /// Every session used in this class comes from the single DatabaseHelper factory, and both
        /// GetLohnSessionFactory overloads return it too.
        /// </summary>
        public static ISessionFactory SessionFactory => DatabaseHelper.SessionFactory;

        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// One EveMain per thread, created on the thread's first access to Instance. Because _abort
        /// and _operationId are instance fields, Abort and operation ids affect only the thread
        /// that set them.
        /// </summary>
        private static readonly ThreadLocal<EveMain> _threadLocalInstance = new ThreadLocal<EveMain>(() => new EveMain());

        public static EveMain StaticInstance => _staticInstance.Value;

        /// <summary>
        /// StaticInstance is a single instance outside the per-thread ones, created once even when
        /// several threads ask for it first.
        /// </summary>
        private static readonly Lazy<EveMain> _staticInstance = new Lazy<EveMain>(() => new EveMain(), isThreadSafe: true);

        /// <summary>
        /// Code on another thread, such as a worker, gets a different object with its own abort
        /// flag and operation id.
        /// </summary>
        public static EveMain Instance => _threadLocalInstance.Value;

        /// <summary>
        /// Zeigt an, dass eine Instanz im aktuellen Thread angelegt wurde.
        /// </summary>
        public static bool HasInstance => _threadLocalInstance.IsValueCreated;

        /// <summary>
        /// Built on first access by CreateStreamFactory, which loads the DEÜV record mappings. It
        /// is then cached in the static _factory and shared by all instances and threads.
        /// </summary>
        public static StreamFactory StreamFactory => _factory ?? (_factory = CreateStreamFactory());

        /// <summary>
        /// This instance property is backed by the static _credentials field, so a value set
        /// through any EveMain on any thread is seen by all of them. The SmartCard branch of
        /// CreateElsterTransferCertificate passes it to EveCertificateInfo.
        /// </summary>
        public ICredentials Credentials
        {
            get => _credentials;
            set => _credentials = value;
        }

        /// <summary>
        /// Exposes the per-instance flag set by Abort and cleared by ResetAbort to other code in
        /// this assembly.
        /// </summary>
        internal bool IsAborted => _abort;

        #endregion

        #region Datenfelder

        private static ICredentials _credentials;

        private static StreamFactory _factory;
        private bool _abort = false;
        /// <summary>
        /// Stays Guid.Empty until CreateNewOperationId or SetOperationId runs. LoadMeldeDaten
        /// stamps it on every report record it writes.
        /// </summary>
        private Guid _operationId = Guid.Empty;

        #endregion

        #region Konstruktoren & Destruktoren

        private EveMain()
        {
        }

        #endregion

        #region Methoden

        /// <summary>
        /// Passes the record's VSNR, AZAG and DBNA fields as the rvn, personalNumber and nameBlock
        /// arguments of the client-scoped search.
        /// </summary>
        public static IReadOnlyList<Person> FindPersons(ISession session, Mandant mandant, string companyNumber,
            DSRA01 record)
        {
            return FindPersons(session, mandant, companyNumber, record.VSNR, record.AZAG, record.DBNA);
        }

        public static IReadOnlyList<Person> FindPersons(ISession session, Mandant mandant, string companyNumber,
            DSRA02 record)
        {
            return FindPersons(session, mandant, companyNumber, record.VSNR, record.AZAG, record.DBNA);
        }

        /// <summary>
        /// DSID must hold the integer id of an EntgeltErstattung. An empty or non-numeric DSID, or
        /// an id with no row, gives null instead of an exception.
        /// </summary>
        public static Person LoadPerson(ISession session, DSRA02 record)
        {
            if (string.IsNullOrEmpty(record.DSID) || !int.TryParse(record.DSID, out var entgeltErstattungId))
                return null;

            var entgeltErstattung = session.Get<EntgeltErstattung>(entgeltErstattungId);

            return entgeltErstattung?.Person;
        }

        /// <summary>
        /// Anhand der Parameter wird versucht eine bzw. mehrere Personen zu finden.
        /// </summary>
        public static IReadOnlyList<Person> FindPersons(ISession session, Mandant mandant, string companyNumber,
            string rvn,
            string personalNumber, DBNA nameBlock)
        {
            // Limits candidates to the companies of the given client and, when companyNumber is
            // non-empty, to the company with that Betriebsnummer. An empty companyNumber searches
            // all companies of the client.
            return FindPersons(session, query =>
                {
                    query = query.Where(x => x.Firma.Mandant.Id == mandant.Id);

                    if (!string.IsNullOrEmpty(companyNumber))
                        query = query.Where(x => x.Firma.Betriebsnummer == companyNumber);

                    return query;
                },
                rvn, personalNumber, nameBlock);
        }


        /// <summary>
        /// Same search, limited to a single company by its database id instead of by client and
        /// company number.
        /// </summary>
        public static IReadOnlyList<Person> FindPersons(ISession session, int companyId, string rvn,
            string personalNumber,
            DBNA nameBlock)
        {
            return FindPersons(session, query => query.Where(x => x.Firma.Id == companyId), rvn, personalNumber,
                nameBlock);
        }

        /// <summary>
        /// Narrows candidates in stages and stops as soon as at most one person remains: first in
        /// the database by the precondition and RVN, then in memory by personal number, surname and
        /// first name. Example: three persons, none with the given RVN, so the RVN is ignored; two
        /// have personal number 42, so those two remain; FMNA matches one surname, so that single
        /// person is returned.
        /// </summary>
        internal static IReadOnlyList<Person> FindPersons(ISession session,
            Func<IQueryable<Person>, IQueryable<Person>> preConditionFunc,
            string rvn,
            string personalNumber, DBNA nameBlock)
        {
            var query = session.Query<Person>();

            // A null preConditionFunc leaves the query open to every Person in the database.
            if (preConditionFunc != null)
                query = preConditionFunc(query);

            if (!string.IsNullOrEmpty(rvn))
            {
                // The RVN narrows the query only when at least one candidate carries it. An
                // unknown RVN is treated as if none were given rather than producing an empty
                // result, at the cost of one extra Any query.
                var check = query.Any(x => x.RVN == rvn);
                if (check)
                    query = query.Where(x => x.RVN == rvn);
            }

            var persons = query.ToList();

            // Zero or one candidate is final, so later criteria never reject the only match found.
            if (persons.Count <= 1)
                return persons;

            if (!string.IsNullOrEmpty(personalNumber))
            {
                var personsFilteredByPersonalNumber = persons.Where(x => x.Personalnummer == personalNumber)
                    .ToList();

                // With no personal-number match and no name block the record cannot be attributed,
                // so an empty list is returned. With a name block, the search goes on with the
                // unfiltered candidates.
                if (personsFilteredByPersonalNumber.Count == 0 && nameBlock == null)
                    return new List<Person>();

                if (personsFilteredByPersonalNumber.Count == 1)
                    return personsFilteredByPersonalNumber;

                if (personsFilteredByPersonalNumber.Count > 1)
                    persons = personsFilteredByPersonalNumber;
            }

            if (nameBlock != null)
            {
                if (!string.IsNullOrWhiteSpace(nameBlock.FMNA))
                {
                    // Surnames are compared ignoring case under the current culture. Unlike the
                    // personal number, a surname with no match leaves an empty list, and that
                    // empty list is returned.
                    persons = persons.Where(x => String.Equals(x.Nachname, nameBlock.FMNA, StringComparison.CurrentCultureIgnoreCase))
                        .ToList();

                    if (persons.Count <= 1)
                        return persons;
                }

                // The first name narrows whatever the surname step left. A blank FMNA skips
                // straight to this step.
                if (!string.IsNullOrWhiteSpace(nameBlock.VONA))
                {
                    persons = persons.Where(x => String.Equals(x.Vorname, nameBlock.VONA, StringComparison.CurrentCultureIgnoreCase))
                        .ToList();

                    if (persons.Count <= 1)
                        return persons;
                }
            }

            // More than one person can still remain here, for example two namesakes with equal
            // first names, and callers get the whole list.
            return persons; 
        }

        /// <summary>
        /// Prüft ob die Elster-Einstellungen vollständig vorhanden sind.
        /// </summary>
        public bool IsEveConfiguredFor(ISession session, AbsenderOnlineversand absender)
        {
            // A new EveInfo is built from the session and sender on every call; nothing is cached
            // here.
            var eveInfo = new EveInfo(session, absender);
            return eveInfo.IsConfigurationComplete;
        }

        /// <summary>
        /// Prüft ob das Annahmestellenzertifkat bereits seit längerem als 6 Monate veraltet ist.
        /// </summary>
        public bool IsReceivingOfficeCertificateTooOldFor(ISession session, AbsenderOnlineversand absender)
        {
            var eveInfo = new EveInfo(session, absender);
            return eveInfo.IsReceivingOfficeCertificateTooOld;
        }

        /// <summary>
        /// Uses DOffice.CompanyId and hands back the shared DatabaseHelper.SessionFactory.
        /// </summary>
        public static ISessionFactory GetLohnSessionFactory()
        {
            return GetLohnSessionFactory(Quanedex.Common.DOffice.CompanyId);
        }

        public static ISessionFactory GetLohnSessionFactory(int companyId)
        {
            return DatabaseHelper.SessionFactory;
        }

        /// <summary>
        /// Only sets the flag of this thread's instance; nothing here stops running work. The next
        /// EveSvSend, EveGetSvDetails, GetMessageInfo or LoadMeldeDaten to finish clears it again.
        /// </summary>
        public void Abort()
        {
            _abort = true;
        }

        public EveSettings GetSettings()
        {
            // Returns the EveSettings row with the lowest id, or null when the table is empty.
            using (var action = new DbAction(false))
            {
                return action.Session.Query<EveSettings>().OrderBy(x => x.EveSettingsId).FirstOrDefault();
            }
        }

        public bool HasItsgCertificateFor(ISession session, Mandant mandant)
        {
            // A client with no configured sender counts as having no certificate.
            var absender = mandant.Absender;
            if (absender == null)
                return false;

            return HasItsgCertificateForInternal(session, absender);
        }

        /// <summary>
        /// Liest vom OLGA-Server alle Anfragenantworten ab.
        /// </summary>
        public IReadOnlyCollection<ExtraQueryProcessingResult> EveSvReceiveKomServerResponses(
            ISession session,
            Mandant mandant,
            EveUebertragungsVerfahren transferMethod,
            EveMeldeDatenVerfahrensKuerzel messageType,
            string empfaengerBn = null,
            bool allowAcknowledge = true)
        {
            // The factory picks a handler by transfer method and procedure code. The switch then
            // routes it to the overload for its concrete type, and any other handler type throws
            // NotSupportedException.
            var handler = TransferHandlerFactories.GetFactory(transferMethod, messageType)
                .CreateHandler(this, session);

            switch (handler)
            {
                case Eve.Uebertragung.Extra13.TransferMethodHandler extra13Handler:
                    return EveSvReceiveKomServerResponses(session, mandant, extra13Handler, messageType, empfaengerBn,
                        allowAcknowledge);
                case Eve.Uebertragung.Extra14.TransferMethodHandler extra14Handler:
                    return EveSvReceiveKomServerResponses(session, mandant, extra14Handler, messageType, empfaengerBn,
                        allowAcknowledge);
                case DaBPVTransferMethodHandler dabpvTransferMethodHandler:
                    return EveSvReceiveKomServerResponses(session, mandant, dabpvTransferMethodHandler, messageType,
                        empfaengerBn, allowAcknowledge);
                default:
                    throw new NotSupportedException("Der Transfer-Handler wird von Olümp nicht unterstützt.");
            }
        }

        /// <summary>
        /// Liest vom OLGA-Server alle Anfragenantworten ab.
        /// </summary>
        /// <remarks>
        /// Die Methode ist synchronisiert, um zu verhindern, dass ein Fremdprozess
        /// (z.B. EVE-Versand) in diesen hineinfunkt und die Antwortdaten auslesen kann.
        /// </remarks>
        public IReadOnlyCollection<ExtraQueryProcessingResult> EveSvReceiveKomServerResponses(
            ISession session,
            Mandant mandant,
            Eve.Uebertragung.Extra13.TransferMethodHandler handler,
            EveMeldeDatenVerfahrensKuerzel messageType,
            string empfaengerBn = null,
            bool allowAcknowledge = true)
        {
            // The lock is on this EveMain object, so calls through the same instance are
            // serialized. It covers querying, saving the acknowledgement requests and sending the
            // acknowledgements as one step.
            lock (this)
            {
                // Base query arguments come from the procedure code, the client's sender and the
                // communication server's company number. A non-empty empfaengerBn adds a
                // ReceiverID operand that limits the request to that receiver.
                var dataRequestArgumentList = ExtraDataRequestArgumentFactory
                    .Verfahrenskuerzel13(
                        messageType,
                        mandant.Absender,
                        handler.KommunikationsserverBetriebsnummer)
                    .ToList();

                if (!string.IsNullOrEmpty(empfaengerBn))
                {
                    dataRequestArgumentList.Add(new ExtraStandard.Extra13.DataRequestArgumentType
                    {
                        property = ExtraPropertyName.ReceiverID,
                        type = ExtraStandard.Extra13.XSDPrefixedTypeCodes1.xs_String,
                        ItemsElementName = new ExtraStandard.Extra13.ItemsChoiceType4[]
                        {
                            ExtraStandard.Extra13.ItemsChoiceType4.Operand
                        },
                        Items = new object[]
                        {
                            new ExtraStandard.Extra13.OperandType {Value = empfaengerBn}
                        }
                    });
                }

                var dataRequest = new ExtraStandard.Extra13.DataRequestType
                {
                    version = ExtraStandard.Extra13.DataRequestTypeVersion.Item2,
                    Query = dataRequestArgumentList.ToArray()
                };

                // Lookup, keyed by tracking id, of the stored feedback rows of every client that
                // still need acknowledgement. ToLookup runs the query at once, before any new
                // request is saved, so the lookup holds only earlier rows.
                var ackRequests = session.Query<EveServerFeedback>()
                    .Where(x => x.IsAckRequired)
                    .ToLookup(x => x.TrackingId);

                var result = handler.Query(mandant, dataRequest);

                // ToList processes the result once, so the same list can be scanned for
                // acknowledgement requests and then returned.
                var queryResults = handler.ProcessQueryResult(mandant, result).ToList();

                var ackRequestsFromServer = queryResults.SelectMany(x => x.AckRequests);

                var ackRequestsToAcknowledge = new List<EveServerFeedback>();
                // For each acknowledgement request from the server, stored rows with the same
                // tracking id, transfer method and message type are acknowledged again together
                // with it, and the new request is saved. Example: tracking id T arrives while one
                // older row for T with the same method and type exists, so both go into the list,
                // giving two entries for one server request.
                foreach (var ackRequest in ackRequestsFromServer)
                {
                    // Requests the server returns without a client get the queried client before
                    // they are saved.
                    if (ackRequest.Mandant == null) ackRequest.Mandant = mandant;
                    var existingAckRequests = ackRequests[ackRequest.TrackingId]
                        .Where(x => x.TransferMethod == ackRequest.TransferMethod
                                    && x.MessageType == ackRequest.MessageType)
                        .ToList();
                    ackRequestsToAcknowledge.AddRange(existingAckRequests);
                    ackRequestsToAcknowledge.Add(ackRequest);

                    handler.Session.Save(ackRequest);
                }

                // Quittungsrequests senden
                if (allowAcknowledge && DApplicationModeInfo.IsAcknowledgeAllowed)
                {
                    // Acknowledging is skipped when the caller passes allowAcknowledge false or
                    // the application mode forbids it. Any exception from it is swallowed here, so
                    // the query results are still returned.
                    try
                    {
                        handler.AcknowledgeProcessingResult(ackRequestsToAcknowledge);
                    }
                    catch
                    {
                    }
                }

                return queryResults;
            }
        }
        
        /// <summary>
        /// Same flow as the Extra13 overload, with three differences. The stored-request lookup is
        /// limited to this client, a migration handler queries by receiver and procedure name
        /// instead of a built data request, and acknowledgement failures are logged.
        /// </summary>
        public IReadOnlyCollection<ExtraQueryProcessingResult> EveSvReceiveKomServerResponses(
            ISession session,
            Mandant mandant,
            Eve.Uebertragung.Extra14.TransferMethodHandler handler,
            EveMeldeDatenVerfahrensKuerzel messageType,
            string empfaengerBn = null,
            bool allowAcknowledge = true)
        {
            lock (this)
            {
                // Read before the query, so only rows stored earlier are merged. Rows without a
                // client or of other clients are left out.
                var ackRequests = session.Query<EveServerFeedback>()
                    .Where(x => x.Mandant != null && x.Mandant.Id == mandant.Id && x.IsAckRequired)
                    .ToLookup(x => x.TrackingId);

                Eve.Uebertragung.Extra14.DataRequestResult result;
                // A MigrationTransferMethodHandler gets the receiver number and the procedure name
                // as text. empfaengerBn may be null here and is passed on unchanged.
                if (handler is Eve.Uebertragung.Migration.MigrationTransferMethodHandler migrationTransferMethodHandler)
                {
                    result = migrationTransferMethodHandler.Query(empfaengerBn, messageType.ToString(), mandant);
                }
                else
                {
                    // Extra14 arguments are built from the procedure code and the communication
                    // server's company number only, without the sender used in the Extra13
                    // variant.
                    var dataRequestArgumentList = ExtraDataRequestArgumentFactory
                        .Verfahrenskuerzel14(
                            messageType,
                            handler.KommunikationsserverBetriebsnummer)
                        .ToList();

                    if (!string.IsNullOrEmpty(empfaengerBn))
                    {
                        dataRequestArgumentList.Add(new ExtraStandard.Extra14.DataRequestArgumentType
                        {
                            property = ExtraPropertyName.ReceiverID,
                            type = ExtraStandard.Extra14.XSDPrefixedTypeCodes1.xs_String,
                            ItemsElementName = new[] {ExtraStandard.Extra14.ItemsChoiceType4.Operand},
                            Items = new object[]
                            {
                                new ExtraStandard.Extra14.OperandType {Value = empfaengerBn}
                            }
                        });
                    }

                    var dataRequest = new ExtraStandard.Extra14.DataRequestType
                    {
                        version = ExtraStandard.Extra14.DataRequestTypeVersion.Item3,
                        Query = dataRequestArgumentList.ToArray()
                    };

                    result = handler.Query(mandant, dataRequest);
                }

                // ToList processes the result once, so it can be both scanned for acknowledgement
                // requests and returned.
                var queryResults = handler.ProcessQueryResult(mandant, result).ToList();

                var ackRequestsFromServer = queryResults.SelectMany(x => x.AckRequests);

                var ackRequestsToAcknowledge = new List<EveServerFeedback>();
                // Merges earlier stored requests with the same tracking id, method and type,
                // exactly as in the Extra13 overload, and saves each new request through
                // handler.Session.
                foreach (var ackRequest in ackRequestsFromServer)
                {
                    if (ackRequest.Mandant == null) ackRequest.Mandant = mandant;
                    var existingAckRequests = ackRequests[ackRequest.TrackingId]
                        .Where(x => x.TransferMethod == ackRequest.TransferMethod
                                    && x.MessageType == ackRequest.MessageType)
                        .ToList();
                    ackRequestsToAcknowledge.AddRange(existingAckRequests);
                    ackRequestsToAcknowledge.Add(ackRequest);

                    handler.Session.Save(ackRequest);
                }

                // Quittungsrequests senden
                if (allowAcknowledge && DApplicationModeInfo.IsAcknowledgeAllowed)
                {
                    try
                    {
                        // A failure is logged as an error and does not affect the returned
                        // results.
                        handler.AcknowledgeProcessingResult(ackRequestsToAcknowledge);
                    }
                    catch (System.Exception e)
                    {
                        _log.Error(e, "Fehler bei der Quittierung");
                    }
                }

                return queryResults;
            }
        }

        /// <summary>
        /// Liest vom OLGA-Server alle Anfragenantworten ab.
        /// </summary>
        /// <remarks>
        /// Die Methode ist synchronisiert, um zu verhindern, dass ein Fremdprozess
        /// (z.B. EVE-Versand) in diesen hineinfunkt und die Antwortdaten auslesen kann.
        /// </remarks>
        public IReadOnlyCollection<ExtraQueryProcessingResult> EveSvReceiveKomServerResponses(
            ISession session,
            Mandant mandant,
            DaBPVTransferMethodHandler handler,
            EveMeldeDatenVerfahrensKuerzel messageType,
            string empfaengerBn = null,
            bool allowAcknowledge = true)
        {
            // Extra15 variant for DaBPV handlers. Arguments come from Verfahrenskuerzel15 without
            // the sender, the lookup is limited to this client, and new acknowledgement requests
            // are saved through the caller's session instead of a handler session.
            lock (this)
            {
                var dataRequestArgumentList = ExtraDataRequestArgumentFactory
                    .Verfahrenskuerzel15(
                        messageType,
                        handler.KommunikationsserverBetriebsnummer)
                    .ToList();

                if (!string.IsNullOrEmpty(empfaengerBn))
                {
                    dataRequestArgumentList.Add(new ExtraStandard.Extra15.DataRequestArgumentType
                    {
                        property = ExtraPropertyName.ReceiverID,
                        type = ExtraStandard.Extra15.XSDPrefixedTypeCodes1.xs_String,
                        ItemsElementName =
                            new[] {ExtraStandard.Extra15.ItemsChoiceType4.Operand},
                        Items = new object[]
                        {
                            new ExtraStandard.Extra15.OperandType {Value = empfaengerBn}
                        }
                    });
                }

                var dataRequest = new ExtraStandard.Extra15.DataRequestType
                {
                    version = ExtraStandard.Extra15.DataRequestTypeVersion.Item3,
                    Query = dataRequestArgumentList.ToArray()
                };

                // Queried before handler.Query, so only rows that existed before this call are
                // merged with the new requests.
                var ackRequests = session.Query<EveServerFeedback>()
                    .Where(x => x.Mandant != null && x.Mandant.Id == mandant.Id && x.IsAckRequired)
                    .ToLookup(x => x.TrackingId);

                var result = handler.Query(mandant, dataRequest, false);

                var queryResults = handler.ProcessQueryResult(mandant, result).ToList();

                var ackRequestsFromServer = queryResults.SelectMany(x => x.AckRequests);

                var ackRequestsToAcknowledge = new List<EveServerFeedback>();
                foreach (var ackRequest in ackRequestsFromServer)
                {
                    if (ackRequest.Mandant == null) ackRequest.Mandant = mandant;
                    var existingAckRequests = ackRequests[ackRequest.TrackingId]
                        .Where(x => x.TransferMethod == ackRequest.TransferMethod
                                    && x.MessageType == ackRequest.MessageType)
                        .ToList();
                    ackRequestsToAcknowledge.AddRange(existingAckRequests);
                    ackRequestsToAcknowledge.Add(ackRequest);

                    // Saved through the session passed in, so the caller's unit of work decides
                    // whether these rows are committed.
                    session.Save(ackRequest);
                }

                // Quittungsrequests senden
                if (allowAcknowledge && DApplicationModeInfo.IsAcknowledgeAllowed)
                {
                    try
                    {
                        handler.AcknowledgeProcessingResult(ackRequestsToAcknowledge);
                    }
                    catch (System.Exception e)
                    {
                        _log.Error(e, "Fehler bei der Quittierung");
                    }
                }

                return queryResults;
            }
        }

        /// <summary>
        /// Sends one stored report record and maps the transfer result to EveSvSendReturnCode.
        /// Pending acknowledgements go out first, each in its own unit of work, and they log their
        /// own errors. Then the record is loaded, checked against the procedure filter and sent,
        /// and its protocol entry is updated, all committed in one transaction.
        /// </summary>
        public EveSvSendReturnCode EveSvSend(int idEveDatenSendung)
        {
            try
            {
                // Acknowledgements are sent for the client from DOffice.MandantId, which need not
                // be the client that owns the record being sent.
                if (DApplicationModeInfo.IsAcknowledgeAllowed)
                {
                    // Quittungen
                    EveSvSendQuittungen(DOffice.MandantId);
                    EveSofortSendQuittungen(DOffice.MandantId);
                }

                UebertragungReturnInfo uebertragungInfo;

                using (var action = new DbAction(true))
                {
                    EveDatenSendung eveDatenSendung;
                    try
                    {
                        // Load errors are logged and rethrown as EveException. A missing row is
                        // also an EveException, so callers see one exception type for both cases.
                        eveDatenSendung = DbOperation.GetDatenSendungById(action.Session, idEveDatenSendung);
                    }
                    catch (System.Exception ex)
                    {
                        _log.Error(ex, "Fehler beim Laden der Versanddaten aus DB");
                        throw new EveException("Fehler beim Laden der Versanddaten aus DB", ex);
                    }

                    if (eveDatenSendung == null)
                    {
                        _log.Error("Datensatz nicht gefunden");
                        throw new EveException("Datensatz nicht gefunden");
                    }

                    // A procedure turned off by the filter ends the call with None before anything
                    // is sent or written.
                    var filter = DSystem.ServiceProvider.GetRequiredService<ITransferProcedureFilterFactory>().Create();
                    var enabled = filter.IsEnabled(eveDatenSendung.Verfahren, eveDatenSendung.MeldeDaten.VerfahrensKuerzel);
                    if (!enabled)
                        return EveSvSendReturnCode.None;

                    var absender = eveDatenSendung.MeldeDaten.Mandant.Absender;

                    // Uebertragung anlegen
                    var uebertragung =
                        UebertragungFactory.CreateUebertragung(this, action.Session, eveDatenSendung, absender);
                    // A null transfer means the factory has no implementation for this record's
                    // method, and nothing is written.
                    if (uebertragung == null)
                        return EveSvSendReturnCode.UebertragungsVerfahrenNichtUnterstuetzt;

                    // Wurde die Meldung bereits versendet?
                    var alreadySent = eveDatenSendung.VersandStatus == EveVersandStatus.Sent;

                    // versenden
                    uebertragungInfo = uebertragung.Send();

                    // alreadySent is read before Send, so it shows the status before this attempt.
                    // The protocol is left alone only when the record was already sent and its
                    // entry is already acknowledged. A new entry is created when none exists or
                    // the record was not sent before; otherwise the existing entry is reused.
                    if (!alreadySent
                        || eveDatenSendung.ProtocolEntry == null
                        || !eveDatenSendung.ProtocolEntry.IsAcknowledged)
                    {
                        // Rückmelde-Datensatz soll aktualisiert werden
                        var annahmestelle =
                            DbOperation.FindReceiverForCompanyId(action.Session, eveDatenSendung.MeldeDaten.EmpfaengerBN);

                        //Neues Protokoll wenn noch nicht eins angelegt wurde oder wenn es nicht sent ist (bedeutet es ist error)
                        if (eveDatenSendung.ProtocolEntry == null || !alreadySent)
                        {
                            eveDatenSendung.ProtocolEntry =
                                eveDatenSendung.CreateProtocolEntry("Send", eveDatenSendung.GetFixedSendMessageType(),
                                    annahmestelle,
                                    eveDatenSendung.MeldeDaten.Mandant);
                        }

                        //Bei Fehler nicht überschreiben
                        if (!eveDatenSendung.ProtocolEntry.IsError || !uebertragungInfo.IsSuccess)
                        {
                            // The response text is replaced unless the entry already holds an
                            // error and this attempt succeeded. Example: IsError true and
                            // IsSuccess true gives false || false, so the old error text stays;
                            // IsError true and IsSuccess false rewrites it. An empty formatted
                            // result falls back to the record's StatusMessage.
                            eveDatenSendung.ProtocolEntry.Response = UebertragungReturnInfo.GetFormatted(
                                uebertragungInfo);
                            if (string.IsNullOrEmpty(eveDatenSendung.ProtocolEntry.Response))
                            {
                                eveDatenSendung.ProtocolEntry.Response = eveDatenSendung.StatusMessage;
                            }

                            // Only compatibility transfers with a GKV or DSRV handler get a fixed
                            // destination label; any other handler leaves DestinationEmail as it
                            // was.
                            if (uebertragung is UebertragungCompatibility uebertragungCompatibility)
                            {
                                switch (uebertragungCompatibility.Handler)
                                {
                                    case GkvTransferMethodHandler _:
                                        eveDatenSendung.ProtocolEntry.DestinationEmail = "Kom-Server";
                                        break;
                                    case DsrvTransferMethodHandler _:
                                        eveDatenSendung.ProtocolEntry.DestinationEmail = "DSRV-Server";
                                        break;
                                }
                            }
                        }

                        action.Session.SaveOrUpdate(eveDatenSendung.ProtocolEntry);
                    }

                    // The record is updated even when the protocol block was skipped. Commit runs
                    // before the result is inspected, so the record's state after a failed send is
                    // saved too.
                    action.Session.Update(eveDatenSendung);

                    action.Transaction?.Commit();
                }

                // No result at all and the code None both map to None.
                if (uebertragungInfo == null || uebertragungInfo.Code == UebertragungReturnCode.None)
                    return EveSvSendReturnCode.None;

                // A non-Ok code with a message throws ElenaSendException. A non-Ok code with a
                // blank message is returned as a cast code instead.
                if (uebertragungInfo.Code != UebertragungReturnCode.Ok
                    && !string.IsNullOrWhiteSpace(uebertragungInfo.Meldung))
                {
                    throw new ElenaSendException(uebertragungInfo.Meldung, uebertragungInfo.Hinweis);
                }

                // The cast keeps the numeric value, so each UebertragungReturnCode becomes the
                // EveSvSendReturnCode with the same number.
                return (EveSvSendReturnCode) uebertragungInfo.Code;
            }
            finally
            {
                // Runs on every exit, including early returns and exceptions, so an Abort issued
                // during this send does not carry into the next call on this thread.
                ResetAbort();
            }
        }

        /// <summary>
        /// Sends acknowledgements for five combinations: Gkv, DEVO and Org for all procedures, then
        /// Org for UEBRGGRV and for BEEVERZRV. Each call catches and logs its own errors, so a
        /// failing combination does not stop the later ones.
        /// </summary>
        public void EveSvSendQuittungen(int mandantId)
        {
            EveSvSendQuittungen(mandantId, EveUebertragungsVerfahren.Gkv);
            EveSvSendQuittungen(mandantId, EveUebertragungsVerfahren.DEVO);
            EveSvSendQuittungen(mandantId, EveUebertragungsVerfahren.Org);
            EveSvSendQuittungen(mandantId, EveUebertragungsVerfahren.Org, EveMeldeDatenVerfahrensKuerzel.UEBRGGRV);
            EveSvSendQuittungen(mandantId, EveUebertragungsVerfahren.Org, EveMeldeDatenVerfahrensKuerzel.BEEVERZRV);
        }

        /// <summary>
        /// Sendet Quittungen für eingegangene Meldungen des angegebenen Verfahrens.
        /// </summary>
        public void EveSvSendQuittungen(int mandantId, EveUebertragungsVerfahren verfahren)
        {
            EveSvSendQuittungen(mandantId, verfahren, procedure: null);
        }

        /// <summary>
        /// Sendet Quittungen für eingegangene Meldungen des angegebenen Verfahrens.
        /// </summary>
        public void EveSvSendQuittungen(int mandantId, EveUebertragungsVerfahren verfahren,
            EveMeldeDatenVerfahrensKuerzel? procedure)
        {
            // Each method and procedure pair runs in its own unit of work.
            using (var action = new DbAction(true))
            {
                var mandant = action.Session.Load<Mandant>(mandantId);

                try
                {
                    // A null transfer from the factory means there is nothing to acknowledge, and
                    // the empty unit of work is still committed.
                    var uebertragung = UebertragungFactory.CreateSvQuittierung(action.Session, this, mandant, verfahren,
                        procedure);
                    if (uebertragung != null)
                    {
                        var result = uebertragung.Send();
                        // Only the outcome is logged; a non-Ok code is not raised as an error.
                        var message = result.Code == UebertragungReturnCode.Ok
                            ? "Quittierung erfolgreich"
                            : "Quittierung nicht erfolgreich";
                        _log.Info(message);
                    }
                }
                catch (System.Exception ex)
                {
                    // Returning here skips Commit, so nothing from this unit of work is committed
                    // when acknowledging throws.
                    _log.Error(ex, "Fehler bei der Quittierung von SV-Übertragungen");
                    return;
                }

                action.Transaction?.Commit();
            }
        }

        /// <summary>
        /// Sendet Quittungen für eingegangene Meldungen des angegebenen Verfahrens.
        /// </summary>
        public void EveSofortSendQuittungen(int mandantId)
        {
            // Same pattern as the per-procedure overload, but always for the Dsrv method and
            // without a procedure argument.
            using (var action = new DbAction(true))
            {
                var mandant = action.Session.Load<Mandant>(mandantId);

                try
                {
                    var uebertragung = UebertragungFactory.CreateSvQuittierung(action.Session, this, mandant,
                        EveUebertragungsVerfahren.Dsrv);
                    if (uebertragung != null)
                    {
                        var result = uebertragung.Send();
                        var message = result.Code == UebertragungReturnCode.Ok
                            ? "Quittierung erfolgreich"
                            : "Quittierung nicht erfolgreich";
                        _log.Info(message);
                    }
                }
                catch (System.Exception ex)
                {
                    _log.Error(ex, "Fehler bei der Quittierung von SV-Übertragungen");
                    return;
                }

                action.Transaction?.Commit();
            }
        }

        #endregion

        /// <summary>
        /// Ermittelt SV-Details für eine zu versendende DATEN-Meldung.
        /// </summary>
        /// <param name="idDatenSendung">ID der DATEN-Meldung.</param>
        /// <returns>Instanz, die die Details für die Meldung enthält.</returns>
        public Eve.Uebertragung.ExtraSvMeldung.SvDetails EveGetSvDetails(int idDatenSendung)
        {
            try
            {
                // Uses the same load-and-check steps as EveSvSend, then builds SvDetails from the
                // record while the unit of work is still open.
                using (var action = new DbAction(false))
                {
                    EveDatenSendung datenSendung;
                    try
                    {
                        datenSendung = DbOperation.GetDatenSendungById(action.Session, idDatenSendung);
                    }
                    catch (System.Exception ex)
                    {
                        var message = $"Fehler beim Laden der Versanddaten aus DB (ID {idDatenSendung})";
                        _log.Error(ex, message);
                        throw new EveException(message, ex);
                    }

                    if (datenSendung == null)
                    {
                        var message = $"Datensatz nicht gefunden (ID {idDatenSendung})";
                        _log.Error(message);
                        throw new EveException(message);
                    }

                    return new Eve.Uebertragung.ExtraSvMeldung.SvDetails(datenSendung);
                }
            }
            finally
            {
                ResetAbort();
            }
        }

        /// <summary>
        /// Ermittelt formatierten Inhalt sowie Statistikdaten für eine Meldung.
        /// </summary>
        /// <param name="idDatenSendung">ID der <see cref="EveDatenSendung"/>, deren Meldungsdaten formatiert angezeigt werden sollen.</param>
        /// <returns>Instanz, die die Meldungsdaten sowie Statistikdaten enthält.</returns>
        public MessageInfo GetMessageInfo(int idDatenSendung)
        {
            try
            {
                using (var action = new DbAction(false))
                {
                    EveDatenSendung datenSendung;
                    try
                    {
                        datenSendung = DbOperation.GetDatenSendungById(action.Session, idDatenSendung);
                    }
                    catch (System.Exception ex)
                    {
                        var message = $"Fehler beim Laden der Versanddaten aus DB (ID {idDatenSendung})";
                        _log.Error(ex, message);
                        throw new EveException(message, ex);
                    }

                    if (datenSendung == null)
                    {
                        var message = $"Datensatz nicht gefunden (ID {idDatenSendung})";
                        _log.Error(message);
                        throw new EveException(message);
                    }

                    // Only the listed procedure codes are parsed as DEÜV messages. Any other code
                    // returns null rather than throwing.
                    MessageInfo messageInfo = null;
                    switch (datenSendung.MeldeDaten.VerfahrensKuerzel)
                    {
                        case EveMeldeDatenVerfahrensKuerzel.DME:
                        case EveMeldeDatenVerfahrensKuerzel.GKVD:
                        case EveMeldeDatenVerfahrensKuerzel.GKVR:
                        case EveMeldeDatenVerfahrensKuerzel.RVD:
                        case EveMeldeDatenVerfahrensKuerzel.RVR:
                        case EveMeldeDatenVerfahrensKuerzel.UNBEZAHLT:
                        case EveMeldeDatenVerfahrensKuerzel.ExtraVersandSv:
                        case EveMeldeDatenVerfahrensKuerzel.GKVD11:
                            // Message.Read parses the stored raw bytes. A parse error reaches the
                            // caller after the finally block has reset the abort flag.
                            messageInfo = MessageInfo.Create(Message.Read(datenSendung.MeldeDaten.Daten),
                                datenSendung.MeldeDaten.DateiName,
                                datenSendung.MeldeDaten.VerfahrensKuerzel);
                            break;
                    }

                    return messageInfo;
                }
            }
            finally
            {
                ResetAbort();
            }
        }

        /// <summary>
        /// Lädt alle Dateien vom Import-Verzeichnis.
        /// </summary>
        public void LoadImportDateien()
        {
            // The whole method is wrapped so that no exception escapes; problems are only logged
            // as warnings.
            try
            {
                var failedFiles = new List<string>();
                var okFiles = new List<string>();

                // The import folder is Datenaustausch under the user's Documents folder. Nothing
                // happens when it does not exist, and failed files are moved to its Importfehler
                // subfolder.
                var eveDir    = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "QUANEDEX Office", "Datenaustausch");
                var errorsDir = Path.Combine(eveDir, "Importfehler");

                var eveInfo = new DirectoryInfo(eveDir);
                if (!eveInfo.Exists)
                    return;
                
                var matchedFiles = new List<Tuple<MessageFileName, FileInfo>>();

                // Only top-level files whose names MessageFileName can parse are considered; other
                // files are left untouched.
                foreach (var zipFile in eveInfo.GetFiles())
                {
                    MessageFileName name;
                    if (MessageFileName.TryParse(zipFile.Name, out name))
                        matchedFiles.Add(Tuple.Create(name, zipFile));
                }

                // Files are grouped by procedure code and, within one code, taken in ascending
                // IntNumber order.
                matchedFiles = matchedFiles.OrderBy(x =>
                        x.Item1.MethodEnum)
                    .ThenBy(x => x.Item1.IntNumber)
                    .ToList();

                foreach (var fileMatch in matchedFiles)
                {
                    var fileToRead = fileMatch.Item2;
                    var messageFileName = fileMatch.Item1;

                    byte[] dataBytes;
                    try
                    {
                        // An unreadable file is marked failed without opening a unit of work.
                        dataBytes = File.ReadAllBytes(fileToRead.FullName);
                    }
                    catch
                    {
                        failedFiles.Add(fileToRead.FullName);
                        continue;
                    }

                    // Each file gets its own unit of work, so a bad file never rolls back files
                    // imported before it.
                    using (var action = new DbAction(true))
                    {
                        var commitTransaction = true;
                        var hasFaultyOrCorruptData = false;

                        try
                        {
                            bool success;
                            // UV, AAG, A1S, EAR and EEL/AM have dedicated importers; every other
                            // procedure code goes to the generic SV import.
                            switch (messageFileName.MethodEnum)
                            {
                                case EveMeldeDatenVerfahrensKuerzel.UV:
                                    success = ImportUvu(action.Session, messageFileName, dataBytes);
                                    break;
                                case EveMeldeDatenVerfahrensKuerzel.AAG:
                                    success = ImportAak(action.Session, messageFileName, dataBytes);
                                    break;
                                case EveMeldeDatenVerfahrensKuerzel.A1S:
                                    success = ImportA1(action.Session, messageFileName, dataBytes);
                                    break;
                                case EveMeldeDatenVerfahrensKuerzel.EAR:
                                    success = ImportEAR(action.Session, messageFileName, dataBytes);
                                    break;
                                case EveMeldeDatenVerfahrensKuerzel.EEL:
                                case EveMeldeDatenVerfahrensKuerzel.AM:
                                    success = ImportEEL(action.Session, messageFileName, dataBytes);
                                    break;
                                default:
                                    success = ImportSv(action.Session, messageFileName, dataBytes);
                                    break;
                            }


                            // An importer that returns false still has its changes flushed and
                            // committed below; only the file itself counts as failed.
                            if (!success)
                            {
                                hasFaultyOrCorruptData = true;

                                _log.Info("Es konnten keine Daten aus " + fileToRead.Name + " importiert werden.");
                            }
                            else
                            {
                                _log.Info("Daten aus " + fileToRead.Name + " importiert");
                            }
                        }
                        catch (System.Exception ex)
                        {
                            // An exception skips the commit and marks the file failed.
                            _log.Warn(ex, "Daten konnten nicht aus der Datei " + fileToRead.Name + " gelesen werden.");
                            hasFaultyOrCorruptData = true;
                            commitTransaction = false;
                        }

                        if (commitTransaction)
                        {
                            action.Session.Flush();
                            action.Transaction?.Commit();
                        }

                        if (hasFaultyOrCorruptData)
                            failedFiles.Add(fileToRead.FullName);
                        else
                            okFiles.Add(fileToRead.FullName);
                    }
                }

                string filePath = null;
                try
                {
                    foreach (var failedFile in failedFiles)
                    {
                        filePath = failedFile;

                        // Each failed file is moved with a timestamp prefix down to milliseconds,
                        // so repeated failures of the same name do not collide. The loop sits
                        // inside one try, so the first failed move ends it and the remaining
                        // failed files stay where they are.
                        var backupFileName = DateTime.Now.ToString("yyyy-MM-dd--HH-mm-ss-fff-") + Path.GetFileName(failedFile);
                        var newPath = Path.Combine(errorsDir, backupFileName);
                        Directory.CreateDirectory(errorsDir);
                        File.Move(failedFile, newPath);
                    }
                }
                catch (System.Exception ex)
                {
                    _log.Warn(ex, "Fehler beim Verschieben der Importdatei " + filePath + " ins Sicherungsverzeichnis");
                }

                try
                {
                    // Imported files are deleted. As with the move loop, the first error stops
                    // further deletions and is logged with that file's path.
                    foreach (var okFile in okFiles)
                    {
                        filePath = okFile;
                        File.Delete(filePath);
                    }
                }
                catch (System.Exception ex)
                {
                    _log.Warn(ex, "Fehler beim Löschen der Importdatei " + filePath + ".");
                }
            }
            catch (System.Exception ex)
            {
                _log.Warn(ex, "Fehler beim Verarbeiten von Rückmeldungen im DEÜV-Verfahren");
            }
        }

        /// <summary>
        /// Lädt alle Meldedaten aus der Importtabelle <see cref="EveImport" />.
        /// </summary>
        /// <returns>Die Anzahl der importierten Datensätze.</returns>
        public int LoadMeldeDaten()
        {
            // Imports files from the folder first. It then turns every EveImport in status Created
            // into a report record, each in its own unit of work, and returns how many were
            // converted.
            try
            {
                LoadImportDateien();

                List<EveImport> imports;
                using (var action = new DbAction(true))
                {
                    // Candidates are read in one short unit of work, with Mandant fetched eagerly
                    // because each row is used later in another unit of work.
                    imports = action.Session.Query<EveImport>()
                        .Fetch(x => x.Mandant)
                        .Where(x => x.Status == EveImportStatus.Created)
                        .ToList();
                }

                var count = 0;
                foreach (var import in imports)
                {
                    using (var action = new DbAction(true))
                    {
                        try
                        {
                            // The status is checked again for each row. A row no longer in Created
                            // is not converted, but its Modified time is still updated and
                            // committed.
                            if (import.Status == EveImportStatus.Created) // erst mal auf "Created" prüfen
                            {
                                switch (import.Method)
                                {
                                    case EveMeldeDatenVerfahrensKuerzel.ElsterSv:
                                    case EveMeldeDatenVerfahrensKuerzel.ElsterSvPr:
                                        // ELSTER procedures are written with the raw data and the
                                        // current operation id. On a null result, continue leaves
                                        // the using block with no status change and no commit, so
                                        // the row stays Created and is picked up again on the next
                                        // call.
                                        var datenSendungElster = DbOperation.WriteElsterDatenSendung(action.Session,
                                            import.Data,
                                            import.FileName,
                                            import.Created,
                                            import.Method,
                                            import.Mandant,
                                            GetOperationId());
                                        if (datenSendungElster == null)
                                        {
                                            _log.Error("Elstermeldung konnte nicht übernommen werden");
                                            continue;
                                        }

                                        break;
                                    default:
                                        // Other procedures are parsed into EveFileInfo. When the
                                        // file's procedure differs from the row's, the file's
                                        // value wins and only a warning is logged.
                                        var infoXml = EveFileInfo.FromBytes(import.Data, import.FileName);
                                        if (infoXml.Verfahren != import.Method)
                                        {
                                            _log.Warn(
                                                $"Verfahren {infoXml.Verfahren} stimmt nicht mit EVEIMPORT-Verfahren {import.Method} überein, verwende {infoXml.Verfahren}");
                                        }

                                        // The transfer method is derived from the parsed file
                                        // alone, with no requested method.
                                        var uebertragungsVerfahren = GetUebertragungsVerfahren(infoXml, null);

                                        // The record is stored in status Prepared and stamped with
                                        // the current operation id.
                                        DbOperation.WriteDatenSendung(action.Session, uebertragungsVerfahren, EveVersandStatus.Prepared, infoXml,
                                            import.Mandant, GetOperationId(), 0);
                                        break;
                                }

                                import.Status = EveImportStatus.Done;
                                count++;
                            }
                        }
                        catch (System.Exception ex)
                        {
                            // A failing row is marked Error with the short and the full exception
                            // text and is still committed. Since it is no longer Created, later
                            // calls skip it.
                            _log.Error(ex, "Übernahme der Meldedatei " + import.FileName + " fehlgeschlagen");
                            import.Status = EveImportStatus.Error;
                            import.ErrorMessage = ex.Message;
                            import.DetailedErrorMessage = ex.ToString();
                        }

                        import.Modified = DateTime.Now;
                        action.Session.Update(import);
                        action.Transaction?.Commit();
                    }
                }

                return count;
            }
            finally
            {
                ResetAbort();
            }
        }

        public InfoErneuteBereitstellung UeberpruefeErneuteBereitstellung(EveDatenSendung datenSendung)
        {
            return VersandSteuerung.UeberpruefeErneuteBereitstellung(datenSendung);
        }

        /// <summary>
        /// Erstellt von <code>bouncycastle.DotNet</code> die entsprechenden <see cref="EveCertificateInfo"/>s für
        /// das verwendete Transferzertifikat.
        /// </summary>
        /// <param name="settings">EVE-Einstellungen</param>
        /// <param name="absender">Instanz, die den oder die Absender der Meldedaten entspricht.</param>
        [Obsolete]
        public EveCertificateInfo CreateElsterTransferCertificate(EveSettings settings, AbsenderOnlineversand absender)
        {
            // Obsolete overload that uses the session bound to the factory's current context
            // instead of taking one explicitly.
            var session = SessionFactory.GetCurrentSession();
            return CreateElsterTransferCertificate(session, settings, absender);
        }
        /// <summary>
        /// Erstellt von <code>bouncycastle.DotNet</code> die entsprechenden <see cref="EveCertificateInfo"/>s für
        /// das verwendete Transferzertifikat.
        /// </summary>
        /// <param name="session">Session</param>
        /// <param name="settings">EVE-Einstellungen</param>
        /// <param name="absender">Instanz, die den oder die Absender der Meldedaten entspricht.</param>
        public EveCertificateInfo CreateElsterTransferCertificate(ISession session, EveSettings settings, AbsenderOnlineversand absender)
        {
            // EveSystem builds the info from the sender alone. EveLocal and SmartCard load key
            // material and throw CryptException when none is usable, and any other mode throws
            // NotSupportedException.
            switch (settings.Elster.Mode)
            {
                case ElsterAuthenticationMode.EveSystem:
                    return new EveCertificateInfo(absender);
                case ElsterAuthenticationMode.EveLocal:
                    // Uses the active ELSTER entries of the sender, highest id first. The first
                    // entry that EveCertificateInfo accepts is used, and errors from earlier
                    // entries are only logged. Example: ids 7 and 5 are active, 7 throws and 5
                    // succeeds, so 5 is returned.
                    var certs = CertStoreDatabase
                        .LoadCerts(session, absender, CertStoreEntryType.Elster)
                        .Select(x => x.CertStoreEntry)
                        .Where(x => x != null && x.Status == EveCertStoreStatus.Active)
                        .OrderByDescending(x => x.CertStoreId)
                        .ToList();

                    if (certs.Count == 0)
                        throw new CryptException("Fehlendes oder unvollständiges ELSTER-Zertifikat.");

                    System.Exception lastException = null;
                    foreach (var cert in certs)
                    {
                        try
                        {
                            return new EveCertificateInfo(cert);
                        }
                        catch (System.Exception exception)
                        {
                            _log.Error(exception, exception.Message);
                            lastException = exception;
                        }
                    }

                    // Reached only when every entry failed; the exception of the last one tried is
                    // wrapped.
                    throw new CryptException(lastException.Message, lastException);
                case ElsterAuthenticationMode.SmartCard:
                    System.Exception smartCardException = null;
                    // The driver name comes from the signature certificate settings. A missing
                    // certificate gives a null name and ends in the error about no valid driver.
                    var driverFileName = FindDriverPath(settings.Elster.SignatureCertificate?.Driver);
                    if (!string.IsNullOrEmpty(driverFileName))
                    {
                        try
                        {
                            // Credentials is the shared static value set through the property on
                            // any instance.
                            return new EveCertificateInfo(driverFileName, Credentials);
                        }
                        catch (System.Exception exception)
                        {
                            smartCardException = exception;
                        }

                        throw new CryptException(smartCardException.Message, smartCardException);
                    }
                    throw new CryptException("Es wurde kein gültiger Treiber für die Smartcard ausgewählt.");
                default:
                    throw new NotSupportedException(
                        $"Der ELSTER-Zertifikatsmodus {settings.Elster.Mode} wird nicht unterstützt.");
            }
        }

        public Guid GetOperationId()
        {
            return _operationId;
        }

        /// <summary>
        /// Creates a new random id and pushes it into NLog's scope context as operation-id, so log
        /// entries written afterwards in this context carry it.
        /// </summary>
        public void CreateNewOperationId()
        {
            _operationId = Guid.NewGuid();
            NLog.ScopeContext.PushProperty("operation-id", _operationId);
        }

        /// <summary>
        /// Maps a parsed file's procedure code to the transfer method used to send it; unknown
        /// codes and NONE give None.
        /// </summary>
        internal static UebertragungsVerfahren GetUebertragungsVerfahren(EveFileInfo mdd,
            UebertragungsVerfahren? requestedMethod)
        {
            switch (mdd.Verfahren)
            {
                case EveMeldeDatenVerfahrensKuerzel.ExtraVersandSv:
                    return UebertragungsVerfahren.ExtraSvMeldung;
                case EveMeldeDatenVerfahrensKuerzel.AM:
                case EveMeldeDatenVerfahrensKuerzel.DME:
                case EveMeldeDatenVerfahrensKuerzel.EEL:
                case EveMeldeDatenVerfahrensKuerzel.GKVD:
                case EveMeldeDatenVerfahrensKuerzel.RVD:
                    // Unterscheidung zwischen Extra-SV und KKS
                    MessageInfo datenSendungMessageInfo;
                    // Only a MessageInfo is inspected. A DSRV message goes to ExtraSofortMeldung,
                    // a message that ExtraSvKonfig accepts goes to ExtraSvMeldung, and everything
                    // else, including a plain EveFileInfo, falls back to Kks. The reason text from
                    // UebertragungMoeglich is discarded.
                    if ((datenSendungMessageInfo = mdd as MessageInfo) != null)
                    {
                        if (TransferUtilities.IsDsrvMessage(datenSendungMessageInfo))
                        {
                            return UebertragungsVerfahren.ExtraSofortMeldung;
                        }

                        string meldung;
                        if (ExtraSvKonfig.UebertragungMoeglich(datenSendungMessageInfo, out meldung))
                            return UebertragungsVerfahren.ExtraSvMeldung;
                    }

                    return UebertragungsVerfahren.Kks;
                case EveMeldeDatenVerfahrensKuerzel.GKVR:
                case EveMeldeDatenVerfahrensKuerzel.AAG:
                    return UebertragungsVerfahren.ExtraSvMeldung;
                case EveMeldeDatenVerfahrensKuerzel.UNBEZAHLT:
                case EveMeldeDatenVerfahrensKuerzel.RVR:
                    return UebertragungsVerfahren.ExtraElenaMeldung;
                case EveMeldeDatenVerfahrensKuerzel.ElsterSv:
                case EveMeldeDatenVerfahrensKuerzel.ElsterSvPr:
                    return UebertragungsVerfahren.ElsterMeldung;
                case EveMeldeDatenVerfahrensKuerzel.KRANK:
                    // KRANK and SOZDAT go to ExtraRvBea only for the receiver company number
                    // 66667777, and to ExtraGkv otherwise.
                    if (mdd.EmpfaengerBetriebsnummer == "66667777")
                        return UebertragungsVerfahren.ExtraRvBea;
                    return UebertragungsVerfahren.ExtraGkv;
                case EveMeldeDatenVerfahrensKuerzel.SOZDAT:
                    if (mdd.EmpfaengerBetriebsnummer == "66667777")
                        return UebertragungsVerfahren.ExtraRvBea;
                    return UebertragungsVerfahren.ExtraGkv;
                case EveMeldeDatenVerfahrensKuerzel.EAL:
                    return UebertragungsVerfahren.ExtraEuBp;
                case EveMeldeDatenVerfahrensKuerzel.UMSST:
                case EveMeldeDatenVerfahrensKuerzel.GKVD11:
                    return UebertragungsVerfahren.ExtraGkv;
                case EveMeldeDatenVerfahrensKuerzel.UEBRGGRV:
                case EveMeldeDatenVerfahrensKuerzel.BEEVERZRV:
                    return UebertragungsVerfahren.ExtraRvBea;
                case EveMeldeDatenVerfahrensKuerzel.NONE:
                    return UebertragungsVerfahren.None;
                default:
                    return UebertragungsVerfahren.None;
            }
        }

        /// <summary>
        /// Adopts an id given from outside instead of creating one, and pushes it into the log
        /// scope the same way CreateNewOperationId does.
        /// </summary>
        internal void SetOperationId(Guid opId)
        {
            _operationId = opId;
            NLog.ScopeContext.PushProperty("operation-id", _operationId);
        }

        internal void ResetAbort()
        {
            _abort = false;
        }

        /// <summary>
        /// Packs the certificate and its private key into an in-memory PKCS#12 store under an empty
        /// alias, encrypted with the password taken from keyPwd, and returns the encoded bytes.
        /// </summary>
        private static byte[] LinkPrivateKeyToCert(
            Org.BouncyCastle.X509.X509Certificate bcCert,
            Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair rsaKeyPair,
            SecureString keyPwd)
        {
            var pkcs12 = new Pkcs12StoreBuilder().Build();
            pkcs12.SetKeyEntry(string.Empty, new AsymmetricKeyEntry(rsaKeyPair.Private),
                new[] {new X509CertificateEntry(bcCert)});

            var result = new MemoryStream();
            pkcs12.Save(result, CertStoreDatabase.ToString(keyPwd)?.ToCharArray(),
                new SecureRandom(new BouncyCastleUtilities.CryptoApiRandomGenerator()));

            return result.ToArray();
        }

        /// <summary>
        /// Converts the RSA provider key and the certificate to BouncyCastle types, builds the
        /// PKCS#12 bytes and loads them back as an X509Certificate2 whose key is exportable and
        /// persisted.
        /// </summary>
        private static X509Certificate2 LinkPrivateKeyToCert(X509Certificate2 cert, RSACryptoServiceProvider rsa,
            SecureString keyPwd)
        {
            var rsaKeyPair = BouncyCastleUtilities.GetRsaKeyPair(rsa);

            return new X509Certificate2(LinkPrivateKeyToCert(BouncyCastleUtilities.FromX509Certificate(cert), rsaKeyPair, keyPwd), keyPwd,
                X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
        }

        private static X509Certificate2 CreateTemporaryCertificate(string name, string email, string producerId,
            string producerVersion,
            string locality, string country)
        {
            // Generates a fresh 2048-bit RSA key. Subject and issuer are set to the same name
            // built from the parameters, so the certificate is self-signed.
            var rsa = new RSACryptoServiceProvider(2048);
            var rsaKeyPair = BouncyCastleUtilities.GetRsaKeyPair(rsa);

            var certGen = new Org.BouncyCastle.X509.X509V3CertificateGenerator();

            var now = DateTime.Now;
            // Validity runs from January 1 of the current year to December 31 of the next year.
            // The serial number is the start day written as yyyyMMdd digits, so certificates
            // created in the same year share a serial number.
            certGen.SetNotAfter(new DateTime(now.Year + 1, 12, 31, 23, 59, 59));
            var notBefore = new DateTime(now.Year, 1, 1);
            certGen.SetNotBefore(notBefore);
            certGen.SetSerialNumber(new Org.BouncyCastle.Math.BigInteger(string.Format("{0:yyyyMMdd}", notBefore)));

            var x509Name = new Org.BouncyCastle.Asn1.X509.X509Name(
                $"CN={name}, O={producerId}, OU={producerVersion}, L={locality}, C={country}");

            certGen.SetSubjectDN(x509Name);
            certGen.SetIssuerDN(x509Name);
            certGen.SetPublicKey(rsaKeyPair.Public);

            var cert = new X509Certificate2(
                certGen.Generate(
                    new Org.BouncyCastle.Crypto.Operators.Asn1SignatureFactory("MD5withRSA", rsaKeyPair.Private))
                    .GetEncoded());

            return LinkPrivateKeyToCert(cert, rsa, null);
        }

        private bool ImportSv(ISession session, MessageFileName messageFileName, byte[] data)
        {
            // Uses the client from DOffice.MandantId together with the certificates the OSTC store
            // holds for its sender id to build the SV import.
            var mandant = session.Load<Mandant>(DOffice.MandantId);

            var certStore = new OstcCertStore(session, mandant);
            var certs = certStore.GetCertificates(certStore.SenderId);

            var svMeldungImport = new SvMeldungImport(mandant, data, messageFileName.OriginalName,
                messageFileName.MethodEnum, certs);

            return svMeldungImport.ExecuteImport(session);
        }

        /// <summary>
        /// Errors reported by the A1 handler are logged one by one. The return value is the
        /// handler's success flag, whether or not errors were listed.
        /// </summary>
        private bool ImportA1(ISession session, MessageFileName messageFileName, byte[] data)
        {
            var mandant = session.Load<Mandant>(DOffice.MandantId);

            var payLoadInfo = new XmlPayloadInfo(messageFileName, data, EveMeldeDatenVerfahrensKuerzel.A1S);

            var handler = new A1ResponseHandler(session);

            var result = handler.ProcessA1Response(payLoadInfo, mandant);
            if (result.Fehlermeldungen != null)
            {
                foreach (var error in result.Fehlermeldungen)
                {
                    _log.Error("A1 Importfehler: {0}", error);
                }
            }

            return result.Erfolg;
        }

        /// <summary>
        /// Same pattern as ImportA1, but with the eAU response handler and the EAR procedure code.
        /// </summary>
        private bool ImportEAR(ISession session, MessageFileName messageFileName, byte[] data)
        {
            var mandant = session.Load<Mandant>(DOffice.MandantId);

            var payLoadInfo = new XmlPayloadInfo(messageFileName, data, EveMeldeDatenVerfahrensKuerzel.EAR);

            var handler = new EauResponseHandler(session);

            var result = handler.ProcessEau(payLoadInfo, mandant);
            if (result.Fehlermeldungen != null)
            {
                foreach (var error in result.Fehlermeldungen)
                {
                    _log.Error("eAU Importfehler: {0}", error);
                }
            }

            return result.Erfolg;
        }

        /// <summary>
        /// The pending-response handler runs with no matching sent records. ImportEel then runs in
        /// the same session whether or not that succeeded, and only the handler's flag is returned.
        /// </summary>
        private bool ImportEEL(ISession session, MessageFileName messageFileName, byte[] data)
        {
            var mandant = session.Load<Mandant>(DOffice.MandantId);
            var messageInfo = MessageInfo.Create(data, messageFileName.OriginalName, EveMeldeDatenVerfahrensKuerzel.EEL);

            var handler = new EvePendingResponseHandler(session, EveMeldeDatenVerfahrensKuerzel.EEL);

            var result = handler.Process(messageInfo, mandant, Array.Empty<EveDatenSendung>());
            if (result.Fehlermeldungen != null)
            {
                foreach (var error in result.Fehlermeldungen)
                {
                    _log.Error("EEL Importfehler: {0}", error);
                }
            }

            var importEel = new ImportEel(session, mandant);
            importEel.Import();

            return result.Erfolg;
        }

        /// <summary>
        /// Always returns true. A failure can only surface as an exception, which LoadImportDateien
        /// turns into a failed file without commit.
        /// </summary>
        private bool ImportUvu(ISession session, MessageFileName messageFileName, byte[] data)
        {
            var message = Message.Read(data);
            var importer = new UvStammdatenImport(session, message, messageFileName.TransferName);
            importer.ExecuteImport();
            return true;
        }

        /// <summary>
        /// Any DSRAV01 record selects the 2016 importer; a message without one goes to the 2017
        /// importer.
        /// </summary>
        private bool ImportAak(ISession session, MessageFileName messageFileName, byte[] data)
        {
            var messageInfo = MessageInfo.Create(Message.Read(data), messageFileName.OriginalName,
                messageFileName.MethodEnum);

            if (messageInfo.Message.DSRAV01.Count != 0)
            {
                return ImportAak2016(session, messageInfo);
            }

            return ImportAak2017(session, messageInfo);
        }

        /// <summary>
        /// Flush writes the importer's changes to the database before the status is checked. A
        /// non-Ok status returns false, yet LoadImportDateien still commits the flushed changes.
        /// </summary>
        private bool ImportAak2017(ISession session, MessageInfo messageInfo)
        {
            var mandant = session.Load<Mandant>(DOffice.MandantId);

            _log.Debug("AAG-Import (2017) für Mandant {0}", mandant.Name);

            // AAG für Meldungen und Stammdaten einlesen
            var importer = new ImportAag201701(session, mandant);

            var firmen = session.Query<Firma>().Where(x => x.Mandant.Id == mandant.Id).ToList();

            var result = importer.Import(messageInfo, firmen);
            session.Flush();

            if (result.Status != ImportStatus.Ok)
                return false;

            return true;
        }

        /// <summary>
        /// Same as the 2017 variant, but using ImportAag201601.
        /// </summary>
        private bool ImportAak2016(ISession session, MessageInfo messageInfo)
        {
            var mandant = session.Load<Mandant>(DOffice.MandantId);

            _log.Debug("AAG-Import (2016) für Mandant {0}", mandant.Name);

            // AAG für Meldungen und Stammdaten einlesen
            var importer = new ImportAag201601(session, mandant);
            var firmen = session.Query<Firma>().Where(x => x.Mandant.Id == mandant.Id).ToList();
            var result = importer.Import(messageInfo, firmen);
            session.Flush();

            if (result.Status != ImportStatus.Ok)
                return false;

            return true;
        }

        

        
        /// <summary>
        /// Prüft, ob der Mandant ein gültiges ITSG-Zertifikat besitzt.
        /// </summary>
        [Obsolete]
        private bool HasItsgCertificateForInternal(AbsenderOnlineversand absender)
        {
            // Obsolete variant that loads the certificate entry without an explicit session.
            if (string.IsNullOrWhiteSpace(absender.Betriebsnummer))
                return false;

            var certEntry = CertStoreDatabase.LoadCert(absender, CertStoreEntryType.Certificate, EveCertStoreStatus.Active);
            return certEntry != null && certEntry.Status == EveCertStoreStatus.Active;
        }

        /// <summary>
        /// A sender without a company number cannot hold a certificate. Otherwise the result is
        /// true only if an entry is found and its status is Active.
        /// </summary>
        private bool HasItsgCertificateForInternal(ISession session, AbsenderOnlineversand absender)
        {
            if (string.IsNullOrWhiteSpace(absender.Betriebsnummer))
                return false;

            var certEntry = CertStoreDatabase.LoadCert(session, absender, CertStoreEntryType.Certificate, EveCertStoreStatus.Active);
            return certEntry != null && certEntry.Status == EveCertStoreStatus.Active;
        }

        /// <summary>
        /// Loads the DEÜV record mappings from the manifest stream given by Deuev.Mappings into a
        /// new factory; the stream is disposed after loading.
        /// </summary>
        private static StreamFactory CreateStreamFactory()
        {
            var streamFactory = StreamFactory.NewInstance();

            using (var manifestStream = Deuev.Mappings.Meldungen.LoadMeldungen())
            {
                streamFactory.Load(manifestStream);
                return streamFactory;
            }
        }

        /// <summary>
        /// Tries each key and value pair under HKEY_LOCAL_MACHINE in order. The value is read as a
        /// directory and the driver name appended, and the first existing file is returned; missing
        /// keys or values are skipped.
        /// </summary>
        private static string FindByRegistry(
            string driverFileName,
            params (string registryKey, string registryValueName)[] registryKeys)
        {
            foreach (var (registryKey, registryValueName) in registryKeys)
            {
                // A 64-bit process reads under Software; any other process reads under
                // Software\Wow6432Node.
                var registryRoot = $@"{(Environment.Is64BitProcess ? "Software" : @"Software\Wow6432Node")}";
                var key = $@"{registryRoot}\{registryKey}";

                using (var registry = Registry.LocalMachine.OpenSubKey(key, false))
                {
                    var registryValue = (string) registry?.GetValue(registryValueName);
                    if (string.IsNullOrEmpty(registryValue))
                        continue;

                    var path = Path.Combine(registryValue, driverFileName);
                    if (File.Exists(path))
                        return path;
                }
            }

            return null;
        }

        private static string FindInProgramFiles(string driverFileName, params string[] paths)
        {
            // The Program Files root is the native folder for a 64-bit process, the x86 folder for
            // a 32-bit process on a 64-bit system, and Program Files on a 32-bit system. The first
            // sub-path that contains the driver wins.
            var programFiles = Environment.GetFolderPath(Environment.Is64BitProcess
                ? Environment.SpecialFolder.ProgramFiles
                : (Environment.Is64BitOperatingSystem
                    ? Environment.SpecialFolder.ProgramFilesX86
                    : Environment.SpecialFolder.ProgramFiles));

            foreach (var path1 in paths)
            {
                var path = Path.Combine(programFiles, path1, driverFileName);
                if (File.Exists(path))
                    return path;
            }

            return null;
        }

        private static string FindInSystem(string driverFileName)
        {
            return FindInPath(driverFileName);
        }

        /// <summary>
        /// A name that exists relative to the current directory wins and is made absolute.
        /// Otherwise each semicolon-separated PATH entry is tried in order.
        /// </summary>
        private static string FindInPath(string fileName)
        {
            if (File.Exists(fileName))
                return Path.GetFullPath(fileName);

            var path = Environment.GetEnvironmentVariable("PATH");
            foreach (var p in path.Split(new[] {';'}))
            {
                var fullPath = Path.Combine(p, fileName);
                if (File.Exists(fullPath))
                    return fullPath;
            }

            return null;
        }

        /// <summary>
        /// Resolution order: an empty name gives null, and aetpkss1.dll (in any case) is returned
        /// as a bare name. A driver with a known finder uses it, and everything else, including a
        /// finder that found nothing, falls back to the current directory and PATH.
        /// </summary>
        public static string FindDriverPath(string driverFileName)
        {
            if (string.IsNullOrEmpty(driverFileName))
                return null;

            if (string.Equals(driverFileName, "aetpkss1.dll", StringComparison.InvariantCultureIgnoreCase))
                return "aetpkss1.dll";
            
            if (_pkcs11PathFinders.TryGetValue(driverFileName, out var finderFunc1))
            {
                var result1 = finderFunc1(driverFileName);
                if (!string.IsNullOrEmpty(result1))
                    return result1;
            }

            return FindInSystem(driverFileName);
        }

        /// <summary>
        /// Known driver locations. The dictionary uses the default comparer, so a key matches only
        /// in exactly this case, unlike the aetpkss1.dll check.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, Func<string, string>> _pkcs11PathFinders = new Dictionary<string, Func<string, string>>
        {
            ["gdpkcs11.dll"] = driverFileName =>
                FindInProgramFiles(
                    driverFileName,
                    @"SECUNET\GuDStarSignUSBTokenFuerELSTER"),

            ["siqp11.dll"] = driverFileName =>
                FindByRegistry(driverFileName, (@"SignCubes", "InstallDir"))
        };
    }
}
