/*
 * Manages one OpenVPN child process. Connect first ends any current client, then writes the
 * server's configuration to a temporary file and starts the client. It waits for the completion
 * line in the output, racing it against the process ending and a 30-second limit. Stop ends the
 * process, deletes the file and clears the connected state; it runs from Disconnect, from a failed
 * connect, or when a connected client exits by itself. _process marks the current attempt, so a
 * continuation that finds a different process there does nothing.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using nordaria.Models;

namespace nordaria.Services
{
    /// <summary>
    /// Runs the OpenVPN client (`openvpn --config file`, found on PATH) for one server at a time.
    /// Status: "Disconnected", "Connecting...", "Connected", "Disconnecting..." or a text starting "Error".
    /// </summary>
    public class VpnService : INotifyPropertyChanged
    {
        private static VpnService? _instance;
        public static VpnService Instance => _instance ??= new VpnService();
        public event PropertyChangedEventHandler? PropertyChanged;

        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(30);
        private string _status = "Disconnected";
        private bool _isConnected;
        private Process? _process;
        private string? _configFile;

        public string Status
        {
            get => _status;
            // Raises PropertyChanged on every set, even when the value is unchanged.
            private set { _status = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status))); }
        }

        public bool IsConnected
        {
            get => _isConnected;
            private set
            {
                // Only a real change raises the event.
                if (_isConnected == value) return;
                _isConnected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsConnected)));
            }
        }

        public VpnServer? CurrentServer { get; private set; }

        /// <summary>
        /// Completes when the client reports "Initialization Sequence Completed", or when it failed.
        /// </summary>
        public async Task Connect(VpnServer server)
        {
            // Any previous client is ended before the new one starts, so only one client runs at a
            // time.
            Disconnect();
            Status = "Connecting...";
            // GetTempFileName creates an empty file, which is then filled with the configuration;
            // Stop deletes it, and so does the failure path when the start fails.
            var configFile = Path.GetTempFileName();
            File.WriteAllText(configFile, server.Config ?? "");

            var process = new Process { StartInfo = new ProcessStartInfo("openvpn") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true } };
            process.StartInfo.ArgumentList.Add("--config");
            process.StartInfo.ArgumentList.Add(configFile);
            // RunContinuationsAsynchronously keeps the code after the await from running inside
            // the output-reading callback.
            var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            string? lastLine = null;
            DataReceivedEventHandler onLine = (_, e) =>
            {
                // lastLine keeps the last non-blank line from either stream, so a failure can show
                // the client's own message.
                if (e.Data?.Contains("Initialization Sequence Completed") == true) completed.TrySetResult();
                else if (!string.IsNullOrWhiteSpace(e.Data)) lastLine = e.Data;
            };
            process.OutputDataReceived += onLine;
            process.ErrorDataReceived += onLine;
            try
            {
                process.Start();
            }
            catch (Exception ex)
            {
                // When openvpn can't be started (for example, it is not on PATH), the file is
                // removed, the error is shown, and _process stays null.
                File.Delete(configFile);
                Status = "Error: " + ex.Message;
                return;
            }
            // Set before reading starts, so a Disconnect during the wait can end this process.
            _process = process;
            _configFile = configFile;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            var exited = process.WaitForExitAsync();
            string ExitError() => "Error: " + (lastLine ?? $"openvpn exited with code {process.ExitCode}");
            // Whichever finishes first decides the outcome: completion, process exit, or the
            // 30-second delay.
            var first = await Task.WhenAny(completed.Task, exited, Task.Delay(ConnectTimeout));
            if (_process != process) return; // disconnected, or another server chosen, meanwhile
            if (first != completed.Task)
            {
                // Fail stops the process and removes the file; the message is the last output
                // line, or else the exit code.
                Fail(first == exited ? ExitError() : $"Error: openvpn did not connect within {ConnectTimeout.TotalSeconds} s");
                return;
            }
            CurrentServer = server;
            IsConnected = true;
            Status = "Connected";
            // A fire-and-forget watcher that turns a later exit of the client into an error
            // status.
            _ = WatchExit();

            async Task WatchExit()
            {
                await exited;
                if (_process == process) Fail(ExitError()); // the client ended on its own
            }
        }

        /// <summary>
        /// Ends the client (with its child processes) and deletes its configuration file.
        /// </summary>
        public void Disconnect()
        {
            // Does nothing when no client is running, leaving Status as it is, for example an
            // earlier Error text.
            if (_process == null) return;
            Status = "Disconnecting...";
            Stop();
            Status = "Disconnected";
        }

        private void Fail(string error)
        {
            Stop();
            Status = error;
        }

        private void Stop()
        {
            // Callers ensure that a process exists. Clearing _process first makes any pending
            // continuation of Connect see that the process is no longer its own.
            var process = _process!;
            _process = null;
            try
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit();
            }
            catch (InvalidOperationException) { } // already exited
            process.Dispose();
            File.Delete(_configFile!);
            _configFile = null;
            CurrentServer = null;
            IsConnected = false;
        }
    }
}
