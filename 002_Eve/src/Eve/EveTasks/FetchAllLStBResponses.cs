using System.Threading;
using System.Threading.Tasks;
using NHibernate;
using NLog;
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
			// The ELSTER data fetch (Uebertragung/ElsterEric/EricDatenabholungTransfer) is not built
			// yet, so no protocol is fetched.
			Log.Info("Die Abholung von ELSTER-Protokollen für den Mandanten {0} ist nicht verfügbar", _mandant.Name);
			return Task.FromResult(new Result(0));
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
