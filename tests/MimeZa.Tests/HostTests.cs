using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MimeZa.Tests;

// Each job as a user runs it: the stand-in game process (stubs/Host) with a game folder, commands on its input.
public sealed class HostTests
{
    [Fact]
    public async Task A_folder_with_other_build_files_is_refused_and_a_laid_out_one_loads_with_its_menu()
    {
        var refused = Game.NewFolder();
        File.WriteAllText(Path.Combine(refused, "GameAssembly.dll"), "another build\n");
        using var other = Game.Start(refused);
        using var game = Game.Start(Game.NewFolder());
        await other.Until(o => o.Contains("Co-op integration is disabled"));
        Assert.Equal("another build\n", File.ReadAllText(Path.Combine(refused, "GameAssembly.dll")));
        Assert.Empty(Game.Items(await other.Screen()));

        await game.Until(o => o.Contains("F8 opens multiplayer"));
        Assert.Equal("placeholder binary of the stand-in game build\n", File.ReadAllText(Path.Combine(game.Folder, "GameAssembly.dll")));
        game.Send("key F8");
        Assert.Contains("Label   Vamp Co-op  •  Disconnected  •  F8", await game.Screen());
        game.Send("key F8");
        Assert.Contains("Box     Host Game", await game.Screen());
        // The first inspection is written on its own a few seconds after a scene loads; F9 writes another.
        await game.Until(o => o.Contains("Inspected Chapter1: player=True, 1 doors, 1 Mita actors"));
        var inspection = Path.Combine(game.Config, "inspection", "Chapter1.json");
        File.Delete(inspection);
        game.Send("key F9");
        await Game.Until(() => File.Exists(inspection));
        var status = await game.Status(s => s.GetProperty("Scene").GetString() == "Chapter1");
        Assert.Equal(0, status.GetProperty("PatchFailures").GetInt32());
    }

    [Fact]
    public async Task The_menu_checks_its_fields_and_saves_settings_and_private_servers()
    {
        using var game = Game.Start(Game.NewFolder());
        game.Send("click Join");
        await game.Field("Port", "70000");
        game.Send("click Join Game");
        Assert.Contains("Enter a port from 1 to 65535.", await game.Screen());
        await game.Field("Port", "7800");
        await game.Field("Server SHA-256 fingerprint", new string('A', 64));
        await game.Field("Your name", "", "key Backspace");
        game.Send("click Join Game");
        Assert.Contains("Enter your player name.", await game.Screen());
        await game.Field("Your name", "Eve");
        game.Send("click Save private server");
        await game.Field("Port", "7900");

        game.Send("click Private servers");
        game.Send("click 127.0.0.1:7800");
        Assert.Matches(@"Label   Port\n\s*\d+ Box     7800\n", await game.Screen());
        game.Send("click Settings");
        await game.Field("Movement updates per second (10–30)", "15");
        game.Send("click Reconnect automatically");
        await game.Field("Experimental door scenes (exact names; separated by ;)", "Chapter1");
        game.Send("click Save settings");
        var saved = await game.Settings(s => s.GetProperty("TickRate").GetInt32() == 15);
        Assert.False(saved.GetProperty("AutoReconnect").GetBoolean());
        Assert.Equal("Chapter1", saved.GetProperty("EnabledDoorScenes").GetString());
        Assert.Equal((7800, "Eve"), (saved.GetProperty("Servers")[0].GetProperty("Port").GetInt32(), saved.GetProperty("PlayerName").GetString()));
    }

    [Fact]
    public async Task A_host_and_a_guest_share_presence_doors_a_checkpoint_and_a_reconnect()
    {
        var doors = "Chapter1;Chapter2";
        using var host = Game.Start(Game.NewFolder(), new { Port = Game.FreePort(), PlayerName = "Ann", EnabledDoorScenes = doors });
        using var guest = Game.Start(Game.NewFolder(), new { PlayerName = "Bob", EnabledDoorScenes = doors });
        host.Send("click Host Game");
        await host.Until("screen", o => o.Contains("Hosting • TLS connected"));
        host.Send("click Copy private join details");
        var details = await host.Screen();
        var (port, pin, password) = (Game.Value(details, "Port"), Game.Value(details, "Fingerprint"), Game.Value(details, "Password"));

        // The shared checkpoint, saved in another chapter, reaches the server's save and the guest joining later.
        host.Send("scene Chapter2", "click Players");
        await host.Until("screen", o => o.Contains("Chapter2  •  PlayerMove bound"));
        // Once the new scene's world is published: a checkpoint on the revision before it is refused as stale.
        host.Send("wait 1", "click Save shared checkpoint");
        var save = Path.Combine(host.Config, "server", "saves", "MimeZa", "multiplayer", "default.json");
        await Game.Until(() => File.Exists(save) && File.ReadAllText(save).Contains("Chapter2"));

        using var relay = new Relay(int.Parse(port));
        guest.Send("click Join");
        await guest.Field("Port", relay.Port.ToString());
        await guest.Field("Server SHA-256 fingerprint", "00" + pin[2..]);
        await guest.Field("Session password", password);
        guest.Send("click Join Game");
        await guest.Until("screen", o => o.Contains("Connection failed: The remote certificate was rejected"));
        await guest.Field("Server SHA-256 fingerprint", pin);
        await guest.Field("Session password", "wrong");
        guest.Send("click Join Game");
        await guest.Until("screen", o => o.Contains("Connection failed: Wrong session password."));
        await guest.Field("Session password", password);
        guest.Send("click Join Game");
        await guest.Until("screen", o => o.Contains("Connected • TLS verified") && o.Contains("Chapter2  •  PlayerMove bound"));

        guest.Send("click Players");
        await host.Until("screen", o => Regex.IsMatch(o, @"Ping \d+ ms") && o.Contains("Ann  HOST  Connected / Chapter2") && o.Contains("Bob    Connected / Chapter2"));
        host.Send("move 1 0 4");
        await guest.Until("find PrinoTia_Remote", o => o.Contains("at (1.00, 0.00, 4.00)"));
        guest.Send("move -1 0 1");
        await host.Until("find PrinoTia_Remote", o => o.Contains("at (-1.00, 0.00, 1.00)"));

        guest.Send("click Open nearest supported door");
        await host.Until("find Door", o => Game.Yaw(o, "Door", 75));
        await guest.Until("find Door", o => Game.Yaw(o, "Door", 75));
        guest.Send("click Close nearest door");
        await host.Until("find Door", o => Game.Yaw(o, "Door", 0));
        await guest.Until("find Door", o => Game.Yaw(o, "Door", 0));

        guest.Send("key F8");
        Assert.Contains(Game.Items(await guest.Screen()), i => i == "Label   Ann");

        // A dropped connection comes back as the same player, with its resume token.
        relay.Drop();
        await guest.Until("screen", o => o.Contains("Reconnecting…"));
        await guest.Until("screen", o => o.Contains("Connected • TLS verified"));
        var back = DateTime.UtcNow;
        var players = (await host.Status(s => s.GetProperty("UpdatedUtc").GetDateTime() > back &&
            s.GetProperty("Players").EnumerateArray().All(p => p.GetProperty("Connected").GetBoolean()))).GetProperty("Players");
        Assert.Equal(2, players.GetArrayLength());

        guest.Send("key F8", "click Disconnect");
        await guest.Until("screen", o => o.Contains("Disconnected") && o.Contains("SceneMenu  •  Waiting for gameplay player"));
        await host.Until("screen", o => o.Contains("Bob    Reconnecting"));
    }

    // Forwards TCP to the server; Drop cuts every connection, as a network drop does.
    sealed class Relay : IDisposable
    {
        readonly TcpListener listener = new(IPAddress.Loopback, 0);
        readonly ConcurrentBag<TcpClient> open = [];
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
        public Relay(int target) { listener.Start(); _ = Accept(target); }
        async Task Accept(int target)
        {
            while (true)
            {
                TcpClient a, b = new();
                try { a = await listener.AcceptTcpClientAsync(); await b.ConnectAsync(IPAddress.Loopback, target); }
                catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; }
                open.Add(a); open.Add(b);
                _ = Pipe(a, b); _ = Pipe(b, a);
            }
        }
        static async Task Pipe(TcpClient from, TcpClient to)
        {
            try { await from.GetStream().CopyToAsync(to.GetStream()); } catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException) { }
            from.Close(); to.Close();
        }
        public void Drop() { while (open.TryTake(out var c)) c.Close(); }
        public void Dispose() { listener.Stop(); Drop(); }
    }

    sealed class Game : IDisposable
    {
        static readonly string HostDll = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "MimeZa.Tests"), Path.Combine("stubs", "Host")), "Host.dll");
        readonly Process process;
        readonly StringBuilder output = new();
        int mark;
        public string Folder { get; }
        public string Config => Path.Combine(Folder, "BepInEx", "config", "MimeZa");

        Game(string folder)
        {
            Folder = folder;
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(HostDll); start.ArgumentList.Add(folder);
            process = Process.Start(start)!;
            process.OutputDataReceived += (_, e) => { if (e.Data is { } line) lock (output) output.Append(line).Append('\n'); };
            process.ErrorDataReceived += (_, e) => { if (e.Data is { } line) lock (output) output.Append(line).Append('\n'); };
            process.BeginOutputReadLine(); process.BeginErrorReadLine();
        }

        public static string NewFolder() => Directory.CreateTempSubdirectory("mimeza-host-").FullName;
        public static Game Start(string folder, object? settings = null)
        {
            if (settings is not null)
            {
                var config = Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config", "MimeZa")).FullName;
                File.WriteAllText(Path.Combine(config, "client.json"), JsonSerializer.Serialize(settings));
            }
            return new(folder);
        }
        public static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); var port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port; }
        public static string Value(string screen, string name) => Regex.Match(screen, name + @": (\S+)").Groups[1].Value;
        public static string[] Items(string screen) => Regex.Matches(screen, @"^\s*\d+ (.*)$", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToArray();
        // Whether the object's turn about the up axis is within a degree of yaw.
        public static bool Yaw(string found, string name, float yaw) =>
            Regex.Match(found, "^" + name + @" at .* rotation \([^,]+, ([^,]+),", RegexOptions.Multiline) is { Success: true } m &&
            Math.Abs((float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) - yaw + 540) % 360 - 180) < 1;

        public void Send(params string[] lines) { foreach (var line in lines) { process.StandardInput.WriteLine(line); process.StandardInput.Flush(); } }

        // Output since the last call, once the condition holds; the command, if any, is sent again every poll.
        public async Task<string> Until(string? command, Func<string, bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                int from;
                lock (output) from = output.Length;
                if (command is not null) Send(command);
                await Task.Delay(250);
                string text;
                lock (output) text = output.ToString(command is null ? mark : from, output.Length - (command is null ? mark : from));
                if (done(text)) { lock (output) mark = output.Length; return text; }
                if (watch.Elapsed > TimeSpan.FromSeconds(40) || process.HasExited)
                    throw new TimeoutException($"waited for {command}; last output:\n{text}\n---\n{Tail()}");
            }
        }
        public Task<string> Until(Func<string, bool> done) => Until(null, done);
        public Task<string> Screen() => Until("screen", o => o.Contains("clipboard:"));
        string Tail() { lock (output) return output.ToString(Math.Max(0, output.Length - 4000), Math.Min(4000, output.Length)); }

        // Types into the menu field under its caption: click the box, type, end with Return.
        public async Task Field(string caption, string text, string typing = "")
        {
            var label = Regex.Match(await Screen(), @"^\s*(\d+) Label   " + Regex.Escape(caption) + "$", RegexOptions.Multiline);
            Assert.True(label.Success, caption);
            Send($"click {int.Parse(label.Groups[1].Value) + 1}", typing.Length > 0 ? typing : "type " + text, "key Return");
        }

        public Task<JsonElement> Status(Func<JsonElement, bool> done) => Json(Path.Combine(Config, "runtime-status.json"), done);
        public Task<JsonElement> Settings(Func<JsonElement, bool> done) => Json(Path.Combine(Config, "client.json"), done);
        static async Task<JsonElement> Json(string path, Func<JsonElement, bool> done)
        {
            JsonElement value = default;
            await Until(() => { try { value = JsonDocument.Parse(File.ReadAllText(path)).RootElement; return done(value); } catch (Exception e) when (e is IOException or JsonException or InvalidOperationException or KeyNotFoundException) { return false; } });
            return value;
        }

        public static async Task Until(Func<bool> done)
        {
            for (var watch = Stopwatch.StartNew(); !done(); await Task.Delay(200))
                if (watch.Elapsed > TimeSpan.FromSeconds(40)) throw new TimeoutException("condition not met");
        }

        public void Dispose()
        {
            try { Send("quit"); } catch (IOException) { }
            if (!process.WaitForExit(15_000)) process.Kill(true);
            process.WaitForExit(5_000);
            process.Dispose();
            // A hosted server ends when its game has gone, saving first: the folder goes after it.
            var server = Path.Combine(Config, "server", "status.json");
            if (File.Exists(server))
                try { using var p = Process.GetProcessById(JsonDocument.Parse(File.ReadAllText(server)).RootElement.GetProperty("ProcessId").GetInt32()); p.WaitForExit(15_000); }
                catch (ArgumentException) { }
            try { Directory.Delete(Folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
