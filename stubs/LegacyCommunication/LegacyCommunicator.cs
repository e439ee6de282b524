// Stand-in for the client side of the new payroll program's legacy-communication library
// (Quanedex.Next.LegacyCommunication): a named pipe to the new program, requests with their
// responses, and channel locks. Each message is one JSON line (PipeMessage).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Quanedex.Next.LegacyCommunication.Models;

namespace Quanedex.Next.LegacyCommunication
{
    /// <summary>
    /// One message on the pipe. Kind is "request", "response", "lock", "locked", "unlock" or
    /// "unlocked"; an answer carries the Id of the message it answers.
    /// </summary>
    public class PipeMessage
    {
        public int Id { get; set; }

        public string Kind { get; set; }

        public Request Request { get; set; }

        public Response Response { get; set; }

        public string DatabaseToken { get; set; }

        public string LockToken { get; set; }

        public int TimeoutSeconds { get; set; }
    }

    public sealed class LegacyCommunicationPipe : IDisposable
    {
        /// <summary>
        /// The pipe the new program serves: QUANEDEX_DUE_PIPE when the new program passes one.
        /// </summary>
        public static string PipeName => Environment.GetEnvironmentVariable("QUANEDEX_DUE_PIPE") ?? "quanedex-next-legacy";

        private LegacyCommunicationPipe(NamedPipeClientStream stream) => Stream = stream;

        internal NamedPipeClientStream Stream { get; }

        public static LegacyCommunicationPipe StartClient(ILogger logger)
        {
            logger.LogDebug("Pipe {0} wird geöffnet", PipeName);
            return new LegacyCommunicationPipe(new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous));
        }

        public void Dispose() => Stream.Dispose();
    }

    /// <summary>
    /// Answers the requests that the new program sends to the old one.
    /// </summary>
    public interface ILegacyCommunicatorHandler
    {
        Task<Response> HandleAsync(Request request);
    }

    public sealed class LegacyCommunicatorNoHandler : ILegacyCommunicatorHandler
    {
        public static LegacyCommunicatorNoHandler Instance { get; } = new LegacyCommunicatorNoHandler();

        public Task<Response> HandleAsync(Request request) =>
            Task.FromResult(new Response { Error = new ErrorResponse { Code = "NotSupported", Message = "Anfragen werden nicht bearbeitet" } });
    }

    public class LegacyCommunicatorResult
    {
        public Response Response { get; set; }
    }

    public sealed class LegacyCommunicator : IDisposable
    {
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);

        private readonly LegacyCommunicationPipe _pipe;
        private readonly ILegacyCommunicatorHandler _handler;
        private readonly ILogger _logger;
        private readonly ConcurrentDictionary<int, TaskCompletionSource<PipeMessage>> _pending = new ConcurrentDictionary<int, TaskCompletionSource<PipeMessage>>();
        private readonly TaskCompletionSource<StreamWriter> _connected = new TaskCompletionSource<StreamWriter>(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);
        private int _nextId;

        public LegacyCommunicator(LegacyCommunicationPipe pipe, ILegacyCommunicatorHandler handler, ILogger logger)
        {
            _pipe = pipe;
            _handler = handler;
            _logger = logger;
        }

        /// <summary>
        /// Connects in the background; requests wait for the connection.
        /// </summary>
        public void Start()
        {
            Task.Run(async () =>
            {
                try
                {
                    _pipe.Stream.Connect((int)ConnectTimeout.TotalMilliseconds);
                    _connected.TrySetResult(new StreamWriter(_pipe.Stream, new UTF8Encoding(false)) { AutoFlush = true });
                    await ReadLoop().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Verbindung zum neuen Programm beendet");
                    _connected.TrySetException(new IOException("Keine Verbindung zum neuen Programm", ex));
                }

                foreach (var id in _pending.Keys)
                {
                    if (_pending.TryRemove(id, out var open))
                        open.TrySetException(new IOException("Die Verbindung zum neuen Programm wurde beendet"));
                }
            });
        }

        public async Task<LegacyCommunicatorResult> RequestAsync(Request request)
        {
            var answer = await SendAsync(new PipeMessage { Kind = "request", Request = request }).ConfigureAwait(false);
            return new LegacyCommunicatorResult { Response = answer.Response };
        }

        /// <summary>
        /// Waits until the new program grants the channel lock for the database; the lock ends when
        /// it is disposed or after timeoutSeconds.
        /// </summary>
        public async Task<LegacyCommunicatorChannelLock> LockChannelAsync(string databaseToken, int timeoutSeconds)
        {
            var answer = await SendAsync(new PipeMessage { Kind = "lock", DatabaseToken = databaseToken, TimeoutSeconds = timeoutSeconds }).ConfigureAwait(false);
            if (answer.Response?.Error != null)
            {
                throw new IOException(answer.Response.Error.Message);
            }

            return new LegacyCommunicatorChannelLock(this, answer.LockToken);
        }

        internal Task UnlockAsync(string lockToken) => SendAsync(new PipeMessage { Kind = "unlock", LockToken = lockToken });

        private async Task<PipeMessage> SendAsync(PipeMessage message)
        {
            message.Id = Interlocked.Increment(ref _nextId);
            var answer = new TaskCompletionSource<PipeMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[message.Id] = answer;
            await WriteAsync(message).ConfigureAwait(false);
            return await answer.Task.ConfigureAwait(false);
        }

        private async Task WriteAsync(PipeMessage message)
        {
            var connected = _connected.Task;
            if (await Task.WhenAny(connected, Task.Delay(ConnectTimeout)).ConfigureAwait(false) != connected)
            {
                throw new IOException("Keine Verbindung zum neuen Programm");
            }

            var writer = await connected.ConfigureAwait(false);
            await _writeLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await writer.WriteLineAsync(JsonSerializer.Serialize(message)).ConfigureAwait(false);
            }
            finally
            {
                _writeLock.Release();
            }
        }

        private async Task ReadLoop()
        {
            var reader = new StreamReader(_pipe.Stream, Encoding.UTF8);
            string line;
            while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
            {
                var message = JsonSerializer.Deserialize<PipeMessage>(line);
                if (message.Kind == "request")
                {
                    var response = await _handler.HandleAsync(message.Request).ConfigureAwait(false);
                    await WriteAsync(new PipeMessage { Id = message.Id, Kind = "response", Response = response }).ConfigureAwait(false);
                }
                else if (_pending.TryRemove(message.Id, out var answer))
                {
                    answer.TrySetResult(message);
                }
            }
        }

        public void Dispose() => _pipe.Dispose();
    }

    public sealed class LegacyCommunicatorChannelLock : IDisposable, IAsyncDisposable
    {
        private readonly LegacyCommunicator _communicator;
        private int _released;

        internal LegacyCommunicatorChannelLock(LegacyCommunicator communicator, string lockToken)
        {
            _communicator = communicator;
            LockToken = lockToken;
        }

        public string LockToken { get; }

        public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

        public async ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                await _communicator.UnlockAsync(LockToken).ConfigureAwait(false);
            }
        }
    }
}
