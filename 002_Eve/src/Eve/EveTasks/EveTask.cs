using System;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace Eve.EveTasks
{
	/// <summary>
	/// A background job of the EVE engine with a title, a result and a status (text and percent)
	/// that the one who runs it can follow.
	/// </summary>
	public abstract class EveTask<TResult>
	{
		protected EveTask()
		{
			Log = LogManager.GetLogger(GetType().FullName);
		}

		public abstract string Title { get; }

		public string StatusText { get; private set; }

		public int StatusPercent { get; private set; }

		/// <summary>Raised on each SetStatus.</summary>
		public event EventHandler StatusChanged;

		protected Logger Log { get; }

		public abstract Task<TResult> ExecuteAsync(CancellationToken ct);

		protected void SetStatus(string text, int percent)
		{
			StatusText = text;
			StatusPercent = percent;
			StatusChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	/// <summary>Runs an EVE task once and hands each status change on.</summary>
	public static class EveTaskRunner
	{
		public static async Task<TResult> RunAsync<TResult>(EveTask<TResult> task, Action<string, int> onStatus, CancellationToken ct)
		{
			EventHandler handler = (s, e) => onStatus?.Invoke(task.StatusText, task.StatusPercent);
			task.StatusChanged += handler;
			try
			{
				return await task.ExecuteAsync(ct).ConfigureAwait(false);
			}
			finally
			{
				task.StatusChanged -= handler;
			}
		}
	}
}
