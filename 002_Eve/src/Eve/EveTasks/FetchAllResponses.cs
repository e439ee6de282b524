/*
 * Retrieves pending responses for each configured tenant across a fixed list of transfer method
 * and procedure pairs, and reports the total number received. ExecuteAsync serializes runs through
 * a static semaphore, loads tenant ids and names, and then, for each tenant, builds one FetchInfo
 * per pair in a fresh DI scope and awaits it. The base FetchInfo receives through EveMain inside a
 * transaction. GkvKomServerFetchInfo queries the GKV communication server itself and imports UVS
 * or UVU packages, and LStBFetchInfo hands off to FetchAllLStBResponses. Progress is reported
 * through SetStatus as a share of tenant×pair items, and open acknowledgements may be sent after
 * each tenant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Quanedex.Common;
using Quanedex.Entities;
using Quanedex.LicenseInformation;
using Quanedex.Oluemp.KomServer;
using Quanedex.Oluemp.KomServer.Extra14.Gkv;
using Eve.DB;
using Eve.MeldeDaten;
using Eve.Uebertragung.Filters;
using ExtraStandard;
using Microsoft.Extensions.DependencyInjection;
using NHibernate;
using NLog;

namespace Eve.EveTasks
{
	public class FetchAllResponses : EveTask<FetchAllResponses.Result>
	{
		/// <summary>
		/// FetchInfo is the generic fetch for one transfer method and procedure pair. It returns the
		/// number of responses received, which the job adds to its total count.
		/// </summary>
		private class FetchInfo
		{
			private readonly ITransferProcedureFilterFactory _procedureFilterFactory;

			public FetchInfo(Mandant mandant, EveUebertragungsVerfahren transferMethod, EveMeldeDatenVerfahrensKuerzel messageType, ITransferProcedureFilterFactory procedureFilterFactory)
			{
				_procedureFilterFactory = procedureFilterFactory;
				Mandant = mandant;
				TransferMethod = transferMethod;
				MessageType = messageType;
			}

			public EveUebertragungsVerfahren TransferMethod { get; }

			public EveMeldeDatenVerfahrensKuerzel MessageType { get; }

			/// <summary>
			/// Defaults to true, so the job skips this pair for any tenant where
			/// HasItsgCertificateFor returned false; LStBFetchInfo overrides it to false.
			/// </summary>
			public virtual bool IsItsgCertificateRequired => true;

			protected Mandant Mandant { get; }

			protected ITransferProcedureFilterFactory ProcedureFilterFactory => _procedureFilterFactory;

			public virtual async Task<int> ExecuteAsync(Logger logger, CancellationToken ct)
			{
				// The acknowledge filter is evaluated once and passed to every receive call, which
				// decides whether received responses are acknowledged.
				var ackFilter = ProcedureFilterFactory.CreateAcknowledge();
				bool allowAcknowledge = ackFilter.IsEnabled(TransferMethod, MessageType);

				List<Uebertragung.ExtraQueryProcessingResult> results = new List<Uebertragung.ExtraQueryProcessingResult>();

				// In this mode one receive call is made per matching recipient, using its
				// Betriebsnummer and its own transaction, so an exception for one recipient is
				// logged and the loop continues with the next.
				if (DConfiguration.SysEvptMode)
				{
					using (var session = EveMain.SessionFactory.OpenSession())
					{
						var recipients = session.Query<Annahmestelle>().Where(x => x.Email.Contains("evpt@itsg.de"));


						foreach (var recipient in recipients)
						{
							try
							{
								using (ITransaction tx = session.BeginTransaction())
								{
									results.AddRange(EveMain.Instance.EveSvReceiveKomServerResponses(session, Mandant, TransferMethod, MessageType,
										recipient.Betriebsnummer, allowAcknowledge));
									await tx.CommitAsync(ct);
								}
							}
							catch (EveException e)
							{
								// Exception.Data is a dictionary, so this tests for an "E008" key
								// and logs a fixed server-overload message instead of the
								// exception text.
								if (e.Data.Contains("E008"))
									logger.Info("GKV-Kommunikationsserver überlastet - aktuelle Anfragen können nicht verarbeitet werden");
								else
									logger.Info(e.Message);
							}
							catch (System.Exception e)
							{
								logger.Info(e.Message);
							}
						}
					}
				}
				else
				{
					try
					{
						using (var session = EveMain.SessionFactory.OpenSession())
						using (ITransaction tx = session.BeginTransaction())
						{
							// Outside EVPT mode a single receive call is made with a null
							// recipient number.
							results.AddRange(EveMain.Instance.EveSvReceiveKomServerResponses(session, Mandant, TransferMethod, MessageType, null,
								allowAcknowledge));
							await tx.CommitAsync(ct);
						}
					}
					catch (EveException e)
					{
						if (e.Data.Contains("E008"))
							logger.Info("GKV-Kommunikationsserver überlastet - aktuelle Anfragen können nicht verarbeitet werden");
						else
							logger.Info(e.Message);
					}
					catch (System.Exception e)
					{
						logger.Info(e.Message);
					}
				}

				// When nothing was received, or every call failed, the method returns 0 without
				// logging a summary.
				if (results.Count == 0)
				{
					return 0;
				}
				logger.Info($"Es wurden {results.Count} Rückmeldungen empfangen");

				if (logger.IsDebugEnabled)
				{
					foreach (var item in results)
					{
						// A result with null Transfers is logged as having 0 datasets.
						int numTransfers = item.Transfers?.Count ?? 0;
						logger.Debug("Es wurden für die Rückmeldung ({0}) {1} Datensätze gefunden", item.ResponseId, numTransfers);
					}
				}
				// The returned count is the number of responses, not the number of datasets inside
				// them.
				return results.Count;
			}
		}

		/// <summary>
		/// Always uses the Stapel transfer method; the job creates it only for GkvUvsVanilla and
		/// GkvUvuVanilla.
		/// </summary>
		private class GkvKomServerFetchInfo : FetchInfo
		{
			private readonly Quanedex.Oluemp.KomServer.Extra14.Gkv.GkvKomServer _komServer;
			private readonly ISession _session;
			private readonly IOstcCertificates _ostcCertificates;

			public GkvKomServerFetchInfo(Mandant mandant, Quanedex.Oluemp.KomServer.Extra14.Gkv.GkvKomServer komServer, ISession session, IOstcCertificates ostcCertificates, EveMeldeDatenVerfahrensKuerzel messageType, ITransferProcedureFilterFactory procedureFilterFactory)
				: base(mandant, EveUebertragungsVerfahren.Stapel, messageType, procedureFilterFactory)
			{
				_komServer = komServer;
				_session = session;
				_ostcCertificates = ostcCertificates;
			}

			public override async Task<int> ExecuteAsync(Logger logger, CancellationToken ct)
			{
				// After migration the generic receive path of the base class is used instead of
				// the direct server query.
				if (DMigration.IsMigrated)
				{
					return await base.ExecuteAsync(logger, ct);
				}
				// Single throws when no sender, or more than one, is linked to the tenant; such an
				// exception is not caught by the job and ends the whole run.
				var absender = _session.Query<AbsenderOnlineversand>().Single(x => x.Mandanten.Contains(Mandant));
				var gkvQueryItem = new GkvQueryItem(MessageType, null);
				var komServerResponse = await _komServer.QueryAsync(absender, gkvQueryItem, _ostcCertificates, DConfiguration.SysSendExtraTestMessage, ct);
				int resultCount = 0;
				// If the response as a whole carries an error flag, every flag is logged, no
				// package is imported and the count stays 0, but the acknowledge step below still
				// runs.
				if (komServerResponse.Flags.Any(x => x.Weight == ExtraFlagWeight.Error))
				{
					foreach (var flag in komServerResponse.Flags)
					{
						logger.Warn($"Bei der Abfrage für das Verfahren {MessageType} trat der folgende Fehler auf: {flag.AsErrorMessage()}");
					}
				}
				else
				{
					var packages = komServerResponse.Packages;
					if (packages != null && packages.Count > 0)
					{
						// The count includes packages that are later skipped for their own error
						// flags.
						resultCount = packages.Count;
						logger.Info($"Es wurden {packages.Count} Rückmeldungen empfangen");
						var validPackages = new List<IExtraPackage>();
						foreach (var package in packages)
						{
							// A package with an error flag is logged and left out of the import,
							// yet it is still in komServerResponse.Packages and so is acknowledged
							// when acknowledging is enabled.
							if (package.Flags.Any(x => x.Weight == ExtraFlagWeight.Error))
							{
								foreach (var flag in package.Flags)
								{
									logger.Warn($"Bei der Abfrage für das Verfahren {MessageType} (Empfänger {package.ReceiverId}) trat der folgende Fehler auf: {flag.AsErrorMessage()}");
								}

								continue;
							}

							validPackages.Add(package);

							// In test mode each valid package is parsed a second time only to be
							// logged.
							if (DApplicationModeInfo.IsTest)
							{
								Message message = Message.Read(package.GetResponseData());
								Eve.Util.MeldungLogger.Log(package, message);
							}
						}

						// Only the two UV procedures have an importer; any other message type
						// throws here, after packages were fetched but before any acknowledgement.
						switch (MessageType)
						{
							case EveMeldeDatenVerfahrensKuerzel.GkvUvsVanilla:
								ProcessUVS(_session, validPackages);
								break;
							case EveMeldeDatenVerfahrensKuerzel.GkvUvuVanilla:
								ProcessUVU(_session, validPackages);
								break;
							default:
								throw new NotSupportedException($"Das Verfahren {MessageType} wird in diesem Kontext nicht unterstützt.");
						}
					}
				}

				// Acknowledgement happens only after the import has committed, so a failed import
				// propagates before anything is acknowledged.
				bool allowAcknowledge = ProcedureFilterFactory.CreateAcknowledge().IsEnabled(TransferMethod, MessageType);
				if (allowAcknowledge)
				{
					await SendAcknowledgeAsync(_komServer, absender, komServerResponse.Packages, ct);
				}

				return resultCount;
			}

			/// <summary>
			/// All packages are imported in one transaction that is committed once; if an importer
			/// throws, the transaction is disposed uncommitted and the whole batch is rolled back.
			/// Packages without response data are skipped.
			/// </summary>
			private static void ProcessUVS(ISession session, IReadOnlyCollection<IExtraPackage> packages)
			{
				if (packages == null || packages.Count == 0) return;

				using (var transaction = session.BeginTransaction())
				{
					foreach (var package in packages)
					{
						string responseData = package.GetResponseData();

						if (responseData != null)
						{
							Message message = Message.Read(responseData);
							var importer = new UvStammdatenAnfrageImport(session, message, package);
							importer.ExecuteImport();
						}
					}

					transaction.Commit();
				}
			}

			/// <summary>
			/// Mirrors ProcessUVS with UvStammdatenImport; the catch rethrows the exception
			/// unchanged.
			/// </summary>
			private static void ProcessUVU(ISession session, IReadOnlyCollection<IExtraPackage> packages)
			{
				if (packages == null || packages.Count == 0) return;

				try
				{
					using (var transaction = session.BeginTransaction())
					{
						foreach (var package in packages)
						{
							string responseData = package.GetResponseData();

							if (responseData != null)
							{
								Message message = Message.Read(responseData);

								var importer = new UvStammdatenImport(session, message, package);
								importer.ExecuteImport();
							}
						}

						transaction.Commit();
					}
				}
				catch (System.Exception)
				{
					throw;
				}
			}

			/// <summary>
			/// With no packages it returns a completed task and makes no server call; otherwise
			/// every package's ResponseId is acknowledged in a single call.
			/// </summary>
			private static Task SendAcknowledgeAsync(Quanedex.Oluemp.KomServer.Extra14.Gkv.GkvKomServer komServer, 
				AbsenderOnlineversand absender, IReadOnlyCollection<IExtraPackage> packages, CancellationToken ct)
			{
				if (packages == null || packages.Count == 0) return Task.FromResult(0);
				var responseIds = packages.Select(x => x.ResponseId).ToList();
				return komServer.AcknowledgeAsync(absender, responseIds, ct);
			}
		}

		/// <summary>
		/// Fetches ELSTER protocols via NoveltyCenter; no ITSG certificate is needed.
		/// </summary>
		private class LStBFetchInfo : FetchInfo
		{
			private readonly ISessionFactory _sessionFactory;

			public LStBFetchInfo(Mandant mandant, ISessionFactory sessionFactory, ITransferProcedureFilterFactory procedureFilterFactory)
				: base(mandant, EveUebertragungsVerfahren.NoveltyCenter, EveMeldeDatenVerfahrensKuerzel.LStBElsterProtokoll, procedureFilterFactory)
			{
				_sessionFactory = sessionFactory;
			}

			public override bool IsItsgCertificateRequired => false;

			public override async Task<int> ExecuteAsync(Logger logger, CancellationToken ct)
			{
				// Returns 0 when ELSTER retrieval is switched off in the settings or the data has
				// been migrated.
				if (!DConfiguration.SysGetElsterRueckmeldungen)
				{
					logger.Info("Die automatische Abholung von ELSTER-Protokollen wurde in den Einstellungen deaktiviert");
					return 0;
				}
				else if (DMigration.IsMigrated)
				{
					logger.Info("Die automatische Abholung von ELSTER-Protokollen wird nach der Datenübernahme nicht mehr durchgeführt (siehe neues Lohnabzug).");
					return 0;
				}

				// The executor logs through the job's logger, so its output appears in the same
				// log as the other pairs.
				var executor = new FetchAllLStBResponses(_sessionFactory, Mandant);
				executor.Log = logger;

				var result = await executor.ExecuteAsync(ct).ConfigureAwait(false);
				return result.ReceivedCount;
			}
		}

		/// <summary>
		/// Carries the summed count of all executed fetches for the run.
		/// </summary>
		public class Result
		{
			public Result(int receiveCount)
			{
				ReceiveCount = receiveCount;
			}

			public int ReceiveCount { get; }
		}

		/// <summary>
		/// Shown for the whole run; only the percentage passed with it changes.
		/// </summary>
		private const string StatusText =
			"Sie haben den Komplettabruf in Olümp gestartet. Bitte haben Sie einen Moment Geduld. Es werden nun Anfragen an die verschiedenen Server der Sozialversicherung und Finanzverwaltung gestellt und die dort für Sie zur Verfügung stehende Daten abgeholt.";

		private readonly IServiceProvider _serviceProvider;
		private readonly ITransferProcedureFilterFactory _transferProcedureFilterFactory;

		/// <summary>
		/// Each factory receives the tenant and the scope's service provider. ActivatorUtilities
		/// fills the constructor with the given arguments and resolves the rest, such as ISession,
		/// the filter factory or the certificates, from that provider. List order is execution
		/// order: 25 entries, with 2 more added in EVPT mode.
		/// </summary>
		private readonly List<Func<Mandant, IServiceProvider, FetchInfo>> DefaultFetchInfos =
			new List<Func<Mandant, IServiceProvider, FetchInfo>>
			{
				(mandant, a) => ActivatorUtilities.CreateInstance<FetchInfo>(a, mandant, EveUebertragungsVerfahren.Stapel, EveMeldeDatenVerfahrensKuerzel.GkvKvdkvql),
				(mandant, b) => ActivatorUtilities.CreateInstance<FetchInfo>(b, mandant, EveUebertragungsVerfahren.Stapel, EveMeldeDatenVerfahrensKuerzel.SeAbLebenExtended),
				(mandant, c) => ActivatorUtilities.CreateInstance<FetchInfo>(c, mandant, EveUebertragungsVerfahren.Stapel, EveMeldeDatenVerfahrensKuerzel.SeEgkReHerausnahme),
				(mandant, e) => ActivatorUtilities.CreateInstance<FetchInfo>(e, mandant, EveUebertragungsVerfahren.Stapel, EveMeldeDatenVerfahrensKuerzel.SeKvdav),
				(mandant, f) => ActivatorUtilities.CreateInstance<FetchInfo>(f, mandant, EveUebertragungsVerfahren.Stapel, EveMeldeDatenVerfahrensKuerzel.SeKvdnv),
				(mandant, i) => ActivatorUtilities.CreateInstance<FetchInfo>(i, mandant, EveUebertragungsVerfahren.Stapel, EveMeldeDatenVerfahrensKuerzel.SeKvdrm),
				(mandant, k) => ActivatorUtilities.CreateInstance<FetchInfo>(k, mandant, EveUebertragungsVerfahren.Stapel, EveMeldeDatenVerfahrensKuerzel.SerlEheSchEheSitu),
				(mandant, m) => ActivatorUtilities.CreateInstance<FetchInfo>(m, mandant, EveUebertragungsVerfahren.Stapel, EveMeldeDatenVerfahrensKuerzel.SerlSonstVerfahren),
				(mandant, n) => ActivatorUtilities.CreateInstance<FetchInfo>(n, mandant, EveUebertragungsVerfahren.Stapel, EveMeldeDatenVerfahrensKuerzel.SeSeTabstatus),
				(mandant, p) => ActivatorUtilities.CreateInstance<FetchInfo>(p, mandant, EveUebertragungsVerfahren.Online, EveMeldeDatenVerfahrensKuerzel.GkvKvdkvql),
				(mandant, q) => ActivatorUtilities.CreateInstance<FetchInfo>(q, mandant, EveUebertragungsVerfahren.Online, EveMeldeDatenVerfahrensKuerzel.SerlSonstVerfahren),
				(mandant, s) => ActivatorUtilities.CreateInstance<GkvKomServerFetchInfo>(s, mandant, EveMeldeDatenVerfahrensKuerzel.GkvUvsVanilla),
				(mandant, t) => ActivatorUtilities.CreateInstance<GkvKomServerFetchInfo>(t, mandant, EveMeldeDatenVerfahrensKuerzel.GkvUvuVanilla),
				(mandant, v) => ActivatorUtilities.CreateInstance<FetchInfo>(v, mandant, EveUebertragungsVerfahren.Stapel, EveMeldeDatenVerfahrensKuerzel.SerlEhegattenDaten),
				(mandant, x) => ActivatorUtilities.CreateInstance<FetchInfo>(x, mandant, EveUebertragungsVerfahren.OnlineSonstige, EveMeldeDatenVerfahrensKuerzel.SeAkaBestaetigung),
				(mandant, y) => ActivatorUtilities.CreateInstance<FetchInfo>(y, mandant, EveUebertragungsVerfahren.Firmenmantelverfahren, EveMeldeDatenVerfahrensKuerzel.SeAkaBestaetigung),
				(mandant, @as) => ActivatorUtilities.CreateInstance<FetchInfo>(@as, mandant, EveUebertragungsVerfahren.OnlineSonstige, EveMeldeDatenVerfahrensKuerzel.CaUzmSchnittst),
				(mandant, bn) => ActivatorUtilities.CreateInstance<FetchInfo>(bn, mandant, EveUebertragungsVerfahren.Firmenmantelverfahren, EveMeldeDatenVerfahrensKuerzel.CaUzmSchnittst),
				(mandant, by) => ActivatorUtilities.CreateInstance<FetchInfo>(by, mandant, EveUebertragungsVerfahren.OnlineSonstige, EveMeldeDatenVerfahrensKuerzel.PvPvsKommKraken),
				(mandant, ct) => ActivatorUtilities.CreateInstance<FetchInfo>(ct, mandant, EveUebertragungsVerfahren.Firmenmantelverfahren, EveMeldeDatenVerfahrensKuerzel.FaDEuBP),
				(mandant, @do) => ActivatorUtilities.CreateInstance<FetchInfo>(@do, mandant, EveUebertragungsVerfahren.VerbindungGbaServer, EveMeldeDatenVerfahrensKuerzel.GbaKommunikation),
				(mandant, dt) => ActivatorUtilities.CreateInstance<FetchInfo>(dt, mandant, EveUebertragungsVerfahren.OnlineSonstige, EveMeldeDatenVerfahrensKuerzel.SEBeschaeftigungsverbot),
				(mandant, ex) => ActivatorUtilities.CreateInstance<FetchInfo>(ex, mandant, EveUebertragungsVerfahren.Firmenmantelverfahren, EveMeldeDatenVerfahrensKuerzel.SeVerfExFrist),
				(mandant, id) => ActivatorUtilities.CreateInstance<FetchInfo>(id, mandant, EveUebertragungsVerfahren.Firmenmantelverfahren, EveMeldeDatenVerfahrensKuerzel.SeVfgDurchExMitt),
				(mandant, @if) => ActivatorUtilities.CreateInstance<LStBFetchInfo>(@if, mandant)
			};

		public FetchAllResponses(IServiceProvider serviceProvider,
			ITransferProcedureFilterFactory transferProcedureFilterFactory)
		{
			_serviceProvider = serviceProvider;
			_transferProcedureFilterFactory = transferProcedureFilterFactory;
		}

		public override string Title => "Abruf aller Rückmeldungen";

		/// <summary>
		/// Selects the transfer-procedure filter used to enable or disable each pair; it is passed
		/// to Create as is, including null.
		/// </summary>
		public string FilterName { get; set; }

		public override async Task<Result> ExecuteAsync(CancellationToken ct)
		{
			// The semaphore is static with a count of 1, so runs from any instance are serialized;
			// waiting honours ct.
			await _semaphore.WaitAsync(ct);
			try
			{
				// A copy is taken so the EVPT additions below never accumulate in the shared list
				// across runs.
				var fetchInfos = DefaultFetchInfos.ToList();
				if (DConfiguration.SysEvptMode)
				{
					fetchInfos.Add((mandant, serviceProvider) => ActivatorUtilities.CreateInstance<FetchInfo>(serviceProvider, mandant, EveUebertragungsVerfahren.OnlineSonstige,
						EveMeldeDatenVerfahrensKuerzel.FaDEuBP));
					fetchInfos.Add((mandant, serviceProvider) => ActivatorUtilities.CreateInstance<FetchInfo>(serviceProvider, mandant, EveUebertragungsVerfahren.OnlineSonstige,
						EveMeldeDatenVerfahrensKuerzel.KontrollmeldungUvs));
				}

				bool queryExperimentalProcedures = DConfiguration.OluempQueryExperimentalProcedures;

				SetStatus(StatusText, 0);

				int resultCount = 0;

				List<(int, string)> tenants;
				using (DbAction a = new DbAction(false))
				{
					// Only ids and names are kept, and the session is closed; each pair later
					// loads the tenant again in its own scope.
					tenants = a.Session.Query<Mandant>().ToList().Select(x => (x.Id, x.Name)).ToList();
				}

				// Basis for the progress percentage; for example, 2 tenants × 25 pairs gives 50.
				int requestItemsCount = tenants.Count * fetchInfos.Count;
				int finishedRequestItemsCount = 0;

				foreach ((int tenantId, string tenantName) in tenants)
				{
					// Evaluated once per tenant, on the first pair, then reused for the remaining
					// pairs.
					bool? oluempConfigured = null, hasItsgCertificate = null;
					foreach (var fetchInfo in fetchInfos)
					{
						// Cancellation is checked only between pairs; the fetch itself receives
						// CancellationToken.None, so a running fetch is not interrupted.
						ct.ThrowIfCancellationRequested();

						// A new scope per pair gives each FetchInfo its own ISession, which is
						// disposed with the scope.
						await using (var scope = _serviceProvider.CreateAsyncScope())
						{
							var session = scope.ServiceProvider.GetRequiredService<ISession>();
							var mandant = session.Load<Mandant>(tenantId);

							if (oluempConfigured == null)
							{
								oluempConfigured = EveMain.Instance.IsEveConfiguredFor(session, mandant.Absender);
								// The break leaves only this tenant's pair loop, so the
								// acknowledgement step below still runs for an unconfigured
								// tenant.
								if (oluempConfigured == false)
									break;
							}
							if (hasItsgCertificate == null)
							{
								hasItsgCertificate = EveMain.Instance.HasItsgCertificateFor(session, mandant);
							}

							FetchInfo info = fetchInfo.Invoke(mandant, scope.ServiceProvider);
							if (info.IsItsgCertificateRequired && hasItsgCertificate == false)
								continue;
	
							// A filter is created per pair from FilterName; a disabled pair is
							// logged and skipped without advancing progress.
							if (!_transferProcedureFilterFactory.Create(FilterName).IsEnabled(info.TransferMethod, info.MessageType))
							{
								Log.Info($"Die Abfrage des Meldeverfahren {info.MessageType} ({info.TransferMethod}) ist deaktiviert");
								continue;
							}

							Log.Info("Abholung der {0}-Meldungen für das Verfahren {1} für den Mandanten {2}", info.MessageType.ToString(),
								info.TransferMethod.ToString(), mandant.Name);
							int result;
							try
							{
								result = await info.ExecuteAsync(Log, CancellationToken.None);
							}
							catch (Uebertragung.ExtraProtocolException protocolException)
							{
								// For SeSeTabstatus, a protocol exception whose flags are all E104
								// is logged as a warning and skipped; All is also true for an
								// empty flag list. Any other protocol exception, or any other
								// exception type, ends the run.
								if (info.MessageType == EveMeldeDatenVerfahrensKuerzel.SeSeTabstatus && protocolException.Flags.All(f => f.Code == "E104"))
								{
									Log.Warn(protocolException, "Abholung von AAK-Rückmeldungen wird von der GKV noch nicht unterstützt.");
									continue;
								}
								throw;
							}
							resultCount += result;

							// The pre-increment counts this item before dividing, and the float
							// cast avoids integer division. For example, the 10th of 50 items
							// gives 10/50 × 100 = 20. Skipped items never increment the counter,
							// so the value can stay below 100.
							SetStatus(StatusText, (int)(((float)++finishedRequestItemsCount / requestItemsCount) * 100));
						}
					}

					// Open acknowledgements are sent per tenant, after all of its pairs, only when
					// the application mode allows it.
					if (DApplicationModeInfo.IsAcknowledgeAllowed)
					{
						ct.ThrowIfCancellationRequested();

						Log.Info("Versand der noch offenen Empfangsbestätigungen für den Mandanten " + tenantName);
						EveMain.Instance.EveSvSendQuittungen(tenantId);
					}
				}

				return new Result(resultCount);
			}
			finally
			{
				// Released in finally so that a cancellation or an exception does not block later
				// runs.
				_semaphore.Release();
			}
		}

		/// <summary>
		/// Shared by every instance of this task; the initial count of 1 permits one run at a time.
		/// </summary>
		private static readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1);
	}
}
