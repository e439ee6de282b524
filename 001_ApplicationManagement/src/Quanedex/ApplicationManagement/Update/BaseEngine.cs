using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Quanedex.ApplicationManagement.Integration;

namespace Quanedex.ApplicationManagement.Update
{
    /// <summary>
    /// Common ground of the engines that change an application's folder: running its commands and
    /// putting aside files that cannot be deleted.
    /// </summary>
    public abstract class BaseEngine
    {
        const string StatusPrefix = "##dlverctl_set_status ";
        const string ErrorPrefix = "##dlverctl_update_error ";

        protected BaseEngine(string rootPath, RequestFlags flags)
        {
            RootPath = rootPath;
            Flags = flags;
        }

        public string RootPath { get; }

        protected RequestFlags Flags { get; }

        /// <summary>
        /// Runs a command in the application's folder (a relative path is taken from there). Status
        /// lines the command writes through ToolOutput go to progress; an error line it writes or
        /// an exit code other than 0 fails the command, which is only logged when failSilently.
        /// </summary>
        protected async Task ExecuteCommandAsync(string path, string? arguments, bool failSilently, IProgress<string>? progress, CancellationToken ct = default)
        {
            var startInfo = new ProcessStartInfo(Path.Combine(RootPath, path), arguments ?? "")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = RootPath
            };
            SetupCommandEnvironment(startInfo.EnvironmentVariables);
            Logger.Log($"Ausführen von {startInfo.FileName} {startInfo.Arguments}");

            string? failure = null;
            try
            {
                using var process = Process.Start(startInfo)!;
                using (ct.Register(() => { try { process.Kill(); } catch (InvalidOperationException) { } }))
                {
                    var errorOutput = process.StandardError.ReadToEndAsync();
                    string? line;
                    while ((line = await process.StandardOutput.ReadLineAsync().ConfigureAwait(false)) != null)
                    {
                        if (line.StartsWith(StatusPrefix, StringComparison.Ordinal))
                            progress?.Report(Utf8SafeEncoding.Decode(line.Substring(StatusPrefix.Length)));
                        else if (line.StartsWith(ErrorPrefix, StringComparison.Ordinal))
                            failure = Utf8SafeEncoding.Decode(line.Substring(ErrorPrefix.Length));
                        else
                            Logger.Log(line);
                    }
                    var errorText = await errorOutput.ConfigureAwait(false);
                    if (errorText.Length > 0)
                        Logger.Log(errorText);
                    process.WaitForExit();
                    ct.ThrowIfCancellationRequested();
                    if (failure == null && process.ExitCode != 0)
                        failure = $"Befehl {path} endete mit Code {process.ExitCode}";
                }
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                failure = $"Befehl {path} konnte nicht ausgeführt werden: {ex.Message}";
            }

            if (failure == null)
                return;
            if (!failSilently)
                throw new ApplicationManagementException(ErrorCode.InvalidOperation, failure);
            Logger.Log("Ignoriert: " + failure);
        }

        /// <summary>
        /// Commands see the application's folder as DLVERCTL_ROOTPATH and the request flags as
        /// DLVERCTL_FLAGS.
        /// </summary>
        protected virtual void SetupCommandEnvironment(StringDictionary env)
        {
            env["DLVERCTL_ROOTPATH"] = RootPath;
            env["DLVERCTL_FLAGS"] = Flags.ToString();
        }

        /// <summary>
        /// Renames a file that cannot be deleted (it is in use) to a temp name in its folder, which
        /// UpdateEngineCleanup removes on a later run.
        /// </summary>
        protected void MoveToTemp(string path)
        {
            var tempPath = Path.Combine(Path.GetDirectoryName(path)!, "." + Path.GetFileName(path) + ".dvctl_tmp" + Guid.NewGuid().ToString("N"));
            SafeAccess.ValidatePath(tempPath, false);
            File.Move(path, tempPath);
            Logger.Log($"{path} verschoben nach {tempPath}");
        }
    }
}
