/*
 * Runs the co-op server either as its built executable or in this process through
 * ServerProgram.RunAsync, and drives it with CoopClient connections. Both ways write server.json
 * to a fresh temporary folder, wait for a status.json that names the expected process id, connect
 * with the port, pin and password it holds, and stop the server by writing quit to its input.
 * Waiting is done by polling: Until and ReadStatus check every 20 ms for up to 500 tries, about 10
 * seconds.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using MimeZa.Networking;
using MimeZa.Server;

namespace MimeZa.Tests;

public sealed class ServerTests
{
    /// <summary>
    /// The door value lets a guest confirm that it received the host's world.
    /// </summary>
    internal static readonly WorldState Door = new("S", "Chapter 2", new() { ["door"] = "open" });

    [Fact]
    public async Task Started_server_carries_a_session_between_host_and_guest_and_quits()
    {
        var folder = NewFolder(4);
        // The server's own output folder, as a host copies it beside the plug-in.
        var exe = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "MimeZa.Tests"), "MimeZa.Server"), "MimeZa.Server.exe");
        var start = new ProcessStartInfo(exe) { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = folder };
        foreach (var arg in new[] { "--config", "server.json", "--status", "status.json", "--parent-pid", Environment.ProcessId.ToString() })
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        try
        {
            // ReadStatus accepts only a status file whose ProcessId is the started process.
            var status = await ReadStatus(folder, process.Id, () => process.HasExited);
            // Only the client that gives the host key becomes host; the guest joins without one.
            await using var host = await Connect(status, "Host", status.HostKey);
            var guest = await Connect(status, "Guest");
            Assert.True(host.IsHost); Assert.False(guest.IsHost);

            await guest.SendPoseAsync(new PlayerPose("S", 1, 2, 3, 90));
            await Until(() => host.LatestSnapshot.Players.Any(p => p.PlayerId == guest.PlayerId && p.Connected && p.Pose.X == 1));
            // The host publishes against the revision it last saw, which moves the server to
            // revision 1, and the guest waits for that.
            await host.PublishWorldAsync(Door, host.LatestSnapshot.Revision);
            await Until(() => guest.LatestSnapshot.Revision == 1 && guest.LatestSnapshot.World.Values.GetValueOrDefault("door") == "open");

            var requests = new ConcurrentQueue<InteractionRequest>();
            host.InteractionRequested += requests.Enqueue;
            await guest.RequestInteractionAsync("door", "open");
            // A guest's interaction reaches the host as an InteractionRequested event that carries
            // the guest's id.
            await Until(() => requests.TryPeek(out var r) && r.PlayerId == guest.PlayerId && r.ObjectId == "door");

            await host.PublishGameEventAsync("trigger", "t1", "{}", "S");
            // Both clients receive the event as sequence 1, the host included.
            await Until(() => guest.LastReceivedGameEventSequence == 1 && host.LastReceivedGameEventSequence == 1);
            await guest.AckGameEventsAsync(1);
            var epoch = guest.EventEpoch;
            // The checkpoint starts a new event epoch, and the guest's bootstrap then carries the
            // checkpoint and the sequence 1 it was saved at.
            await host.PublishCheckpointAsync(Door with { Chapter = "Chapter 3" }, 1, "saved-game");
            await Until(() => guest.EventEpoch != epoch && guest.LatestBootstrap.GameCheckpoint == "saved-game");
            Assert.Equal(1, guest.LatestBootstrap.CheckpointSequence);

            // A dropped guest stays listed as not connected, and its resume token gives its id back.
            var (id, token) = (guest.PlayerId, guest.ResumeToken);
            await guest.DisposeAsync();
            await Until(() => host.LatestSnapshot.Players.Any(p => p.PlayerId == id && !p.Connected));
            // Connecting again with the old token gives back the same player id, along with the
            // current checkpoint and world.
            await using var back = await Connect(status, "Guest", resume: token);
            Assert.Equal(id, back.PlayerId);
            Assert.Equal("saved-game", back.LatestBootstrap.GameCheckpoint);
            Assert.Equal("Chapter 3", back.LatestSnapshot.World.Chapter);

            // quit on standard input must end the server with exit code 0; the folder is deleted
            // only on success, and finally kills a server that is still running.
            process.StandardInput.WriteLine("quit");
            Assert.True(process.WaitForExit(10_000));
            Assert.Equal(0, process.ExitCode);
            Directory.Delete(folder, true);
        }
        finally { if (!process.HasExited) process.Kill(); }
    }

    [Fact]
    public async Task Server_refuses_joins_and_publishes_its_rules_forbid()
    {
        var folder = NewFolder(2);
        await using (var server = await InProcess.StartAsync(folder))
        {
            var status = server.Status;
            await using var host = await Connect(status, "Host", status.HostKey);
            await using var guest = await Connect(status, "Guest");
            // Every join is tried while the host and the guest are already in, with room for 2
            // players: wrong password, wrong host key, a second host, an unknown resume token and
            // then a full session.
            foreach (var (text, password, key, token) in new (string, string, string?, string?)[] {
                ("Wrong session password", "wrong", null, null), ("Wrong host key", status.Password, "not-the-key", null),
                ("Another host", status.Password, status.HostKey, null), ("Resume token expired", status.Password, null, "stale"),
                ("Session is full", status.Password, null, null) })
                Assert.Contains(text, (await Assert.ThrowsAsync<ProtocolException>(() => CoopClient.ConnectAsync(
                    "127.0.0.1", status.Port, status.CertificatePin, password, "Third", key, token))).Message);

            var errors = new ConcurrentQueue<string>();
            host.ErrorReceived += errors.Enqueue; guest.ErrorReceived += errors.Enqueue;
            // Three rule breaks, each answered with an error: revision 5 while the server is at 0,
            // an event with a new epoch, and a world published by the guest.
            await host.PublishWorldAsync(Door, 5);
            await host.PublishGameEventAsync("trigger", "t1", "{}", "S", epoch: Guid.NewGuid().ToString("N"));
            await guest.PublishWorldAsync(Door, 0);
            await Until(() => errors.Count == 3);
            Assert.Contains(errors, e => e.StartsWith("Stale world revision"));
            Assert.Contains(errors, e => e.StartsWith("Stale game event epoch"));
            Assert.Contains(errors, e => e.StartsWith("Only the host"));
            // None of the three changed the world revision.
            Assert.Equal(0, host.LatestSnapshot.Revision);
        }
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task Restarted_server_gives_a_new_client_the_last_checkpoint_and_world()
    {
        var folder = NewFolder(4);
        string epoch;
        await using (var server = await InProcess.StartAsync(folder))
        {
            await using var host = await Connect(server.Status, "Host", server.Status.HostKey);
            // The checkpoint is written to disk, so a second server started on the same folder
            // loads it.
            await host.PublishCheckpointAsync(Door, 0, "saved-game");
            await Until(() => host.LatestBootstrap.GameCheckpoint == "saved-game");
            epoch = host.EventEpoch;
        }
        await using (var server = await InProcess.StartAsync(folder))
        {
            await using var guest = await Connect(server.Status, "Guest");
            // The restarted server keeps the old epoch and checkpoint, and the world from the
            // save.
            Assert.Equal((epoch, "saved-game"), (guest.EventEpoch, guest.LatestBootstrap.GameCheckpoint));
            Assert.Equal("open", guest.LatestSnapshot.World.Values["door"]);
        }
        Directory.Delete(folder, true);
    }

    internal static string NewFolder(int maxPlayers)
    {
        var folder = Directory.CreateTempSubdirectory("mimeza-server-").FullName;
        File.WriteAllText(Path.Combine(folder, "server.json"), JsonSerializer.Serialize(
            new ServerConfig(Port: 0, MaxPlayers: maxPlayers, Password: "secret", HostKey: "host-key", TimeoutSeconds: 30)));
        return folder;
    }

    internal static Task<CoopClient> Connect(ServerStatus status, string name, string? hostKey = null, string? resume = null) =>
        CoopClient.ConnectAsync("127.0.0.1", status.Port, status.CertificatePin, status.Password, name, hostKey, resume);

    private static async Task<ServerStatus> ReadStatus(string folder, int processId, Func<bool> ended)
    {
        var path = Path.Combine(folder, "status.json");
        // Up to 500 tries 20 ms apart, ending early if the server has ended; the process id check
        // keeps a status file from another run from being taken.
        for (var i = 0; i < 500 && !ended(); i++)
        {
            if (File.Exists(path) && JsonSerializer.Deserialize<ServerStatus>(File.ReadAllText(path)) is { } status && status.ProcessId == processId)
                return status;
            await Task.Delay(20);
        }
        throw new TimeoutException("The server wrote no status.");
    }

    internal static async Task Until(Func<bool> condition)
    {
        // The condition is checked again after the loop, so a timeout fails the test through
        // Assert.True.
        for (var i = 0; i < 500 && !condition(); i++) await Task.Delay(20);
        Assert.True(condition());
    }

    /// <summary>The server's entry run in this process, stopped with "quit" on its input.</summary>
    internal sealed class InProcess : IAsyncDisposable
    {
        /// <summary>
        /// Bytes written here arrive on the server's input through the client end of the pipe.
        /// </summary>
        private readonly AnonymousPipeServerStream input = new(PipeDirection.Out);
        /// <summary>
        /// Holds a completed task until RunAsync's task replaces it, so the field is never null.
        /// </summary>
        private Task<int> run = Task.FromResult(1);
        public ServerStatus Status { get; private set; } = null!;

        public static async Task<InProcess> StartAsync(string folder)
        {
            var server = new InProcess();
            // Both in-process runs report this process's id, so the old status file has to be
            // deleted, or ReadStatus could return the previous run's port and key.
            File.Delete(Path.Combine(folder, "status.json"));
            server.run = ServerProgram.RunAsync(["--config", Path.Combine(folder, "server.json"), "--status", Path.Combine(folder, "status.json")],
                new StreamReader(new AnonymousPipeClientStream(PipeDirection.In, server.input.ClientSafePipeHandle)));
            server.Status = await ReadStatus(folder, Environment.ProcessId, () => server.run.IsCompleted);
            return server;
        }

        public async ValueTask DisposeAsync()
        {
            // quit ends the run, which must return exit code 0 within 10 seconds.
            input.Write("quit\n"u8);
            Assert.Equal(0, await run.WaitAsync(TimeSpan.FromSeconds(10)));
            input.Dispose();
        }
    }
}
