/*
 * Runs one session with the program management process. ConnectAsync creates a uniquely named pipe
 * and starts the process. It waits up to 30 seconds for the process to connect, then for the Id 0
 * answer, before handing out the connector. Each request gets the next id and a handler in
 * _pending. ReadLoop runs on its own task: it parses each line, passes it to the handler for its
 * id, and removes the handler once a message carries no Status. When the pipe closes or a line
 * cannot be read, every open request receives an error.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Quanedex.ApplicationManagement.Ipc;
using Quanedex.ApplicationManagement.Platform;

namespace Quanedex.ApplicationManagement.Connector
{
    /// <summary>
    /// Starts the program management (quanedex-verctl.exe) and talks to it over a named pipe that
    /// the connector opens. The process is started with "ipc --pipe NAME --origin ORIGIN
    /// --data-dir DIR" and connects to the pipe. Each message is one line of JSON: a request
    /// {Id, Type, Body}; the answers {Id, Result}, {Id, Error: {Code, Message}} and, while a task
    /// runs, {Id, Status: {Description, Progress}}. The program first answers with Id 0: a result
    /// when it is ready, or the error that keeps it from serving (for example a data directory that
    /// belongs to another user).
    /// </summary>
    public sealed class VerctlConnector : IDisposable
    {
        /// <summary>
        /// How long the started process has to connect to the pipe.
        /// </summary>
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Enums travel by name, both in requests and in the answers read back.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };

        private readonly Process _process;
        private readonly NamedPipeServerStream _pipe;
        private readonly StreamWriter _writer;
        /// <summary>
        /// Handlers of open requests, by id. Id 0 is the startup answer; later ids come from
        /// _nextId and start at 1.
        /// </summary>
        private readonly ConcurrentDictionary<int, Action<JsonElement>> _pending = new ConcurrentDictionary<int, Action<JsonElement>>();
        /// <summary>
        /// Serializes writes so that lines from concurrent requests never interleave on the pipe.
        /// </summary>
        private readonly object _writeLock = new object();
        private int _nextId;

        private VerctlConnector(Process process, NamedPipeServerStream pipe)
        {
            _process = process;
            _pipe = pipe;
            // Writes without a byte order mark and flushes each line, so the process sees every
            // request as soon as it is written.
            _writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
        }

        public static Task<VerctlConnector> StartAsync(RequestOriginType origin, string dataDirectory, bool useConsoleApp, VerctlFinder finder)
        {
            return ConnectAsync(origin, dataDirectory, useConsoleApp, finder, elevate: false, suppressElevateMessage: false);
        }

        /// <summary>
        /// Starts the program management with super-user rights: on Windows through UAC, elsewhere
        /// only when this process already has them.
        /// </summary>
        public static Task<VerctlConnector> ElevateAsync(RequestOriginType origin, string dataDirectory, bool useConsoleApp, bool suppressElevateMessage, VerctlFinder finder)
        {
            // Elsewhere nothing is elevated. Without super-user rights the call fails at once;
            // with them the process is started normally.
            if (!PlatformDependent.Get().IsWindows && !PlatformDependent.Get().GetIsSuperUser())
            {
                throw new ApplicationManagementException(ErrorCode.SuperUserRequired, "Für diesen Vorgang sind Administratorrechte erforderlich");
            }

            return ConnectAsync(origin, dataDirectory, useConsoleApp, finder, PlatformDependent.Get().IsWindows, suppressElevateMessage);
        }

        public IIpcInterface GetInterface() => new IpcInterface(this);

        private static async Task<VerctlConnector> ConnectAsync(RequestOriginType origin, string dataDirectory, bool useConsoleApp, VerctlFinder finder, bool elevate, bool suppressElevateMessage)
        {
            if (!finder.Found)
            {
                throw new ApplicationManagementException(ErrorCode.TargetNotFound, "Die Programmverwaltung wurde nicht gefunden");
            }

            // A fresh GUID in "N" format makes each pipe name unique, and the pipe accepts one
            // client.
            string pipeName = "quanedex-verctl-" + Guid.NewGuid().ToString("N");
            var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            // The data directory is quoted so that a path with spaces stays one argument.
            var startInfo = new ProcessStartInfo(finder.Path!, $"ipc --pipe {pipeName} --origin {origin} --data-dir \"{dataDirectory}\"" + (suppressElevateMessage ? " --no-elevate-message" : ""))
            {
                UseShellExecute = elevate,
                CreateNoWindow = !useConsoleApp,
            };
            // The "runas" verb asks Windows for elevation and takes effect only with
            // UseShellExecute, which is why that flag follows elevate.
            if (elevate)
            {
                startInfo.Verb = "runas";
            }

            Process process;
            try
            {
                process = Process.Start(startInfo) ?? throw new ApplicationManagementException(ErrorCode.InvalidOperation, "Die Programmverwaltung konnte nicht gestartet werden");
            }
            catch (Win32Exception ex) when (elevate && ex.NativeErrorCode == 1223)
            {
                // A declined elevation prompt surfaces as this Win32Exception. The pipe is
                // released and the refusal is reported as SuperUserRequired.
                pipe.Dispose();
                throw new ApplicationManagementException(ErrorCode.SuperUserRequired, "Die Erhöhung der Rechte wurde abgelehnt");
            }

            var connect = pipe.WaitForConnectionAsync();
            if (await Task.WhenAny(connect, Task.Delay(ConnectTimeout)).ConfigureAwait(false) != connect)
            {
                // On timeout the pipe and the process handle are released, and the start fails.
                pipe.Dispose();
                process.Dispose();
                throw new ApplicationManagementException(ErrorCode.InvalidOperation, "Die Programmverwaltung hat sich nicht gemeldet");
            }

            var connector = new VerctlConnector(process, pipe);
            var ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The Id 0 handler is registered before the read loop starts, so the first answer
            // always finds it.
            connector._pending[0] = message =>
            {
                if (message.TryGetProperty("Error", out var error))
                    ready.TrySetException(ToException(error));
                else
                    ready.TrySetResult(true);
            };
            // The loop runs until the pipe closes. It then fails every open request, including
            // this startup wait.
            _ = Task.Run(connector.ReadLoop);
            try
            {
                await ready.Task.ConfigureAwait(false);
            }
            catch
            {
                // A startup error, such as a data directory that belongs to another user, disposes
                // the connector before the error is rethrown.
                connector.Dispose();
                throw;
            }

            return connector;
        }

        private async Task ReadLoop()
        {
            var reader = new StreamReader(_pipe, Encoding.UTF8);
            try
            {
                string? line;
                while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                {
                    using (var document = JsonDocument.Parse(line))
                    {
                        var message = document.RootElement.Clone();
                        // A line without an integer Id throws and ends the loop as a closed pipe
                        // would.
                        int id = message.GetProperty("Id").GetInt32();
                        // A status message leaves the request open; a result or an error ends it.
                        bool final = !message.TryGetProperty("Status", out _);
                        // For example, {"Id":3,"Status":{...}} calls handler 3 and keeps it, while
                        // {"Id":3,"Result":...} calls it and removes it. Messages for unknown ids
                        // are dropped.
                        if (final ? _pending.TryRemove(id, out var handler) : _pending.TryGetValue(id, out handler))
                        {
                            handler(message);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A broken pipe or an unreadable message ends the session like a closed pipe.
            }

            // The program management has gone: every open request fails.
            var gone = JsonDocument.Parse("{\"Error\":{\"Code\":\"InvalidOperation\",\"Message\":\"Die Verbindung zur Programmverwaltung wurde beendet\"}}").RootElement;
            // TryRemove ensures that each remaining handler is removed and called only once.
            foreach (var id in _pending.Keys)
            {
                if (_pending.TryRemove(id, out var handler))
                    handler(gone);
            }
        }

        private void Send(string type, object body, Action<JsonElement> handler)
        {
            // The increment makes the first request id 1, so 0 stays reserved for the startup
            // answer.
            int id = Interlocked.Increment(ref _nextId);
            // The handler is registered before the line is written, so a fast answer still finds
            // it.
            _pending[id] = handler;
            // The line has the form {"Id":n,"Type":"...","Body":{...}}.
            string line = JsonSerializer.Serialize(new { Id = id, Type = type, Body = body }, JsonOptions);
            lock (_writeLock)
            {
                _writer.WriteLine(line);
            }
        }

        private Task<T> CallAsync<T>(string type, object body, CancellationToken ct)
        {
            var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Cancelling completes only the returned task; no message goes to the process. A later
            // answer is ignored, because the TrySet calls do nothing on a finished task.
            ct.Register(() => result.TrySetCanceled());
            Send(type, body, message =>
            {
                if (message.TryGetProperty("Error", out var error))
                    result.TrySetException(ToException(error));
                else
                    result.TrySetResult(message.GetProperty("Result").Deserialize<T>(JsonOptions)!);
            });
            return result.Task;
        }

        /// <summary>
        /// No token is taken here; the task ends only with a Result or an Error message.
        /// </summary>
        private IpcTask StartTask(string type, object body)
        {
            var task = new ConnectorTask();
            Send(type, body, task.OnMessage);
            return task;
        }

        private static ApplicationManagementException ToException(JsonElement error)
        {
            // An unknown code leaves code at the default value of ErrorCode.
            Enum.TryParse(error.GetProperty("Code").GetString(), out ErrorCode code);
            return new ApplicationManagementException(code, error.GetProperty("Message").GetString() ?? "");
        }

        /// <summary>
        /// Closes the pipe first, then gives the process 5 seconds to exit before killing it. An
        /// InvalidOperationException from these process calls is ignored.
        /// </summary>
        public void Dispose()
        {
            // Closing the pipe ends the program management's session.
            if (_pipe.IsConnected)
                _pipe.Disconnect();
            _pipe.Dispose();
            try
            {
                if (!_process.WaitForExit(5000))
                    _process.Kill();
            }
            catch (InvalidOperationException)
            {
            }

            _process.Dispose();
        }

        private sealed class IpcInterface : IIpcInterface
        {
            private readonly VerctlConnector _connector;

            public IpcInterface(VerctlConnector connector) => _connector = connector;

            /// <summary>
            /// The answer's Result is read as a JsonElement and discarded.
            /// </summary>
            public Task RequestAsync(AcceptLegalAgreementRequestType request, CancellationToken ct) => _connector.CallAsync<JsonElement>("AcceptLegalAgreement", request, ct);

            /// <summary>
            /// The token is not passed on, so these tasks cannot be cancelled through it.
            /// </summary>
            public IpcTask RequestAsync(UpdateRequestType request, CancellationToken ct) => _connector.StartTask("Update", request);

            public IpcTask RequestAsync(InstallRequestType request, CancellationToken ct) => _connector.StartTask("Install", request);

            public Task<ListApplicationsResponseType> RequestAsync(ListApplicationsRequestType request, CancellationToken ct) => _connector.CallAsync<ListApplicationsResponseType>("ListApplications", request, ct);

            public Task<CheckForUpdatesResponseType> RequestAsync(CheckForUpdatesRequestType request, CancellationToken ct) => _connector.CallAsync<CheckForUpdatesResponseType>("CheckForUpdates", request, ct);
        }

        /// <summary>
        /// A task run by the program management: its status follows the Status messages, and it
        /// ends with the Result or Error message.
        /// </summary>
        private sealed class ConnectorTask : IpcTask
        {
            private readonly TaskCompletionSource<bool> _done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            public void OnMessage(JsonElement message)
            {
                if (message.TryGetProperty("Status", out var status))
                {
                    // A Status message only updates Status; Completed stays false.
                    Status = status.Deserialize<Ipc.TaskStatus>(JsonOptions);
                }
                else if (message.TryGetProperty("Error", out var error))
                {
                    // The error is kept for readers, and the awaited task faults with the same
                    // code and message.
                    Error = error.Deserialize<ErrorType>(JsonOptions);
                    Completed = true;
                    _done.TrySetException(ToException(error));
                }
                else
                {
                    Completed = true;
                    _done.TrySetResult(true);
                }
            }

            /// <summary>
            /// Completes with the final message and faults on an Error.
            /// </summary>
            public override Task AsTask() => _done.Task;
        }
    }
}
