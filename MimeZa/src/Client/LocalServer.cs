/*
 * Starts a server child process, or reuses one already running, and waits for it to report
 * readiness through a status file. StartAsync lets one caller through at a time, waits out any
 * earlier shutdown, writes a fresh config, launches the executable, then polls the status file
 * until its process id matches the child. Dispose and failed starts both pass the child to
 * BeginShutdown, whose task is stored so the next start waits for it. The lifecycle lock guards
 * process, shutdown and disposed.
 */
using System.Diagnostics;

namespace MimeZa.Client;

public sealed class LocalServer : IDisposable {
    private readonly object lifecycle = new();
    /// <summary>
    /// Lets one StartAsync run at a time; the outer finally releases it on every path.
    /// </summary>
    private readonly SemaphoreSlim startup = new(1, 1);
    /// <summary>
    /// Cancelled by Dispose and linked into each start's token, so a start in progress stops.
    /// </summary>
    private readonly CancellationTokenSource disposal = new();
    private Process? process;
    /// <summary>
    /// Already complete until a shutdown begins; StartAsync awaits it so a new child is not
    /// launched while the previous one is still exiting.
    /// </summary>
    private Task shutdown = Task.CompletedTask;
    private bool disposed;

    public static string Folder => Path.Combine(ClientSettings.Folder, "server");
    public static string StatusPath => Path.Combine(Folder, "status.json");

    public async Task<Status> StartAsync(ClientSettings settings, string password, CancellationToken ct) {
        // Checked again under the lock after the semaphore wait, because Dispose can run while
        // this call is waiting.
        lock (lifecycle) if (disposed) throw new ObjectDisposedException(nameof(LocalServer));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, disposal.Token);
        var token = linked.Token;
        token.ThrowIfCancellationRequested();
        await startup.WaitAsync(token).ConfigureAwait(false);
        Process? owned = null;
        try {
            try {
                Task previousShutdown;
                lock (lifecycle) {
                    if (disposed) throw new ObjectDisposedException(nameof(LocalServer));
                    previousShutdown = shutdown;
                }
                await previousShutdown.ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                Directory.CreateDirectory(Folder);
                lock (lifecycle) {
                    if (disposed) throw new ObjectDisposedException(nameof(LocalServer));
                    // Our own child is still alive, so its current status is returned instead of
                    // starting a second one.
                    if (process is { HasExited: false }) return ReadStatus();
                }
                // A status file from an earlier run is reused if that process is still alive and
                // has the server's name; a vanished pid, bad JSON or a read error falls through to
                // a fresh start.
                if (File.Exists(StatusPath)) {
                    try {
                        var existing = ReadStatus();
                        using var old = Process.GetProcessById(existing.ProcessId);
                        if (!old.HasExited && old.ProcessName == "MimeZa.Server") return existing;
                    } catch (ArgumentException) {
                    } catch (System.Text.Json.JsonException) {
                    } catch (InvalidOperationException) {
                    } catch (IOException) {
                    }
                }
                var exe = string.IsNullOrWhiteSpace(settings.ServerExecutable)
                    ? Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location)!, "server", "MimeZa.Server.exe")
                    : settings.ServerExecutable;
                if (!File.Exists(exe)) throw new FileNotFoundException("Install the compiled server folder beside the mod before hosting.");

                var config = Path.Combine(Folder, "server.json");
                // An empty password becomes 8 random bytes, which is 16 hex characters.
                if (string.IsNullOrEmpty(password)) password = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8));
                var document = new {
                    ListenAddress = settings.ListenOnLan ? "0.0.0.0" : "127.0.0.1", Port = settings.Port,
                    MaxPlayers = settings.MaxPlayers, Password = password,
                    HostKey = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)),
                    CertificatePath = "server.pfx", SaveDirectory = "saves", World = "default",
                    HeartbeatSeconds = 30, TimeoutSeconds = 90
                };
                // Writing to a temporary file and then moving it over the config means the config
                // is never left half-written.
                File.WriteAllText(config + ".tmp", System.Text.Json.JsonSerializer.Serialize(document,
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
                File.Move(config + ".tmp", config, true);

                var start = new ProcessStartInfo { FileName = exe, UseShellExecute = false, CreateNoWindow = true,
                    WorkingDirectory = Folder, RedirectStandardInput = true };
                start.ArgumentList.Add("--config");
                start.ArgumentList.Add(config);
                start.ArgumentList.Add("--status");
                start.ArgumentList.Add(StatusPath);
                start.ArgumentList.Add("--parent-pid");
                start.ArgumentList.Add(Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // Disposal and cancellation are rechecked under the lock, so Dispose either sees
                // this child and shuts it down or this start throws first.
                lock (lifecycle) {
                    if (disposed) throw new ObjectDisposedException(nameof(LocalServer));
                    token.ThrowIfCancellationRequested();
                    process?.Dispose();
                    process = Process.Start(start) ?? throw new IOException("Server process could not start.");
                    owned = process;
                }
                // 100 polls at 100 ms each gives about ten seconds. Requiring the child's pid
                // keeps a stale status file from counting as ready, and read or parse errors are
                // ignored because the file may be mid-write.
                for (var i = 0; i < 100; ++i) {
                    token.ThrowIfCancellationRequested();
                    if (owned.HasExited) throw new IOException("Server exited during startup. Check configuration and port.");
                    try {
                        if (File.Exists(StatusPath)) {
                            var status = ReadStatus();
                            if (status.ProcessId == owned.Id) {
                                token.ThrowIfCancellationRequested();
                                return status;
                            }
                        }
                    } catch (System.Text.Json.JsonException) {
                    } catch (IOException) {
                    }
                    await Task.Delay(100, token).ConfigureAwait(false);
                }
                throw new TimeoutException("Local server did not report ready within ten seconds.");
            } catch (Exception e) {
                // On any failure, including cancellation, the child started here is shut down and
                // awaited before the error propagates.
                if (owned is not null) await StopOwnedAsync(owned).ConfigureAwait(false);
                // Cancellation wins: the caller gets an OperationCanceledException rather than the
                // underlying error.
                token.ThrowIfCancellationRequested();
                // Rethrows the original exception with its stack trace intact.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e).Throw();
                throw;
            }
        } finally {
            startup.Release();
        }
    }

    /// <summary>
    /// A file holding JSON null gives IOException; malformed JSON surfaces as JsonException.
    /// </summary>
    public static Status ReadStatus() => System.Text.Json.JsonSerializer.Deserialize<Status>(File.ReadAllText(StatusPath))
        ?? throw new IOException("Server status unavailable.");

    /// <summary>
    /// Only the first call has any effect. It cancels starts in progress and begins shutdown
    /// without waiting for it.
    /// </summary>
    public void Dispose() {
        lock (lifecycle) {
            if (disposed) return;
            disposed = true;
            disposal.Cancel();
            if (process is not null) BeginShutdown(process);
        }
    }

    /// <summary>
    /// Stops the child only if it is still the current process; otherwise it returns the shutdown
    /// already under way, such as one begun by Dispose.
    /// </summary>
    private Task StopOwnedAsync(Process child) {
        lock (lifecycle) {
            if (ReferenceEquals(process, child)) BeginShutdown(child);
            return shutdown;
        }
    }

    /// <summary>
    /// Callers hold the lifecycle lock. Clearing process first keeps later callers from reusing
    /// this child. The task asks it to quit over standard input, kills it after a five-second grace
    /// period, logs errors instead of throwing, and always disposes the child.
    /// </summary>
    private void BeginShutdown(Process child) {
        process = null;
        shutdown = Task.Run(async () => {
            try {
                if (child.HasExited) return;
                try {
                    await child.StandardInput.WriteLineAsync("quit").ConfigureAwait(false);
                    await child.StandardInput.FlushAsync().ConfigureAwait(false);
                } catch (IOException) {
                } catch (InvalidOperationException) {
                }
                using var grace = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                try {
                    await child.WaitForExitAsync(grace.Token).ConfigureAwait(false);
                } catch (OperationCanceledException) {
                    if (!child.HasExited) child.Kill();
                    await child.WaitForExitAsync().ConfigureAwait(false);
                }
            } catch (Exception e) {
                Plugin.Logger.LogWarning("Server shutdown: " + e.Message);
            } finally {
                child.Dispose();
            }
        });
    }

    /// <summary>
    /// Read from the status file the server writes; ProcessId ties a status to a specific child.
    /// </summary>
    public sealed record Status(int Port, string CertificatePin, string HostKey, string Password, string SessionId,
        int ProcessId, string ListenAddress);
}
