/*
 * Fetches and logs the ELSTER protocols of one Mandant in a session of its own and reports how
 * many came back; the work runs synchronously and returns an already completed task.
 */
using System.Threading;
using System.Threading.Tasks;
using NHibernate;
using NLog;
using Eve.Uebertragung.ElsterEric;
using Quanedex.Entities;

namespace Eve.EveTasks
{
	/// <summary>
	/// Fetches the ELSTER protocols of the wage-tax certificates (LStB) of one Mandant.
	/// </summary>
	public class FetchAllLStBResponses
	{
		private readonly ISessionFactory _sessionFactory;
		private readonly Mandant _mandant;

		public FetchAllLStBResponses(ISessionFactory sessionFactory, Mandant mandant)
		{
			_sessionFactory = sessionFactory;
			_mandant = mandant;
		}

		public Logger Log { get; set; } = LogManager.GetCurrentClassLogger();

		public Task<Result> ExecuteAsync(CancellationToken ct)
		{
			using (var session = _sessionFactory.OpenSession())
			{
				// Reloads the Mandant by Id so the entity belongs to this session rather than to
				// the session the passed object came from.
				var mandant = session.Get<Mandant>(_mandant.Id);
				var protokolle = new EricProtokollAbholung(EveMain.Instance, session, Log, mandant).Execute();
				foreach (var protokoll in protokolle)
					Log.Info("ELSTER-Protokoll für den Mandanten {0} abgeholt:\n{1}", mandant.Name, protokoll);

				return Task.FromResult(new Result(protokolle.Count));
			}
		}

		public class Result
		{
			public Result(int receivedCount)
			{
				ReceivedCount = receivedCount;
			}

			public int ReceivedCount { get; }
		}
	}
}
