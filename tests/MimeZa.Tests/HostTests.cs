/*
 * Runs whole user journeys against the game process started by Game: refusing or laying out a game
 * folder, the F8 menu and its field checks, saved settings, and a host and a guest playing
 * together over TLS. Each test sends text commands such as key, click, move, scene and find, then
 * waits on screen text, written files or the status JSON instead of sleeping for fixed times. The
 * multiplayer test sends the guest through Relay, so it can cut the connection mid-session and
 * check that the guest comes back as the same player.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace MimeZa.Tests;

// Each job as a user runs it: the stand-in game process (stubs/Host) with a game folder, commands on its input.
public sealed class HostTests
{
    [Fact]
    public async Task A_folder_with_other_build_files_is_refused_and_a_laid_out_one_loads_with_its_menu()
    {
        // This folder gets a GameAssembly.dll whose content is not the expected build, so start-up
        // must refuse it and show no menu items; the second, fresh folder is the one that gets
        // laid out.
        var refused = Game.NewFolder();
        File.WriteAllText(Path.Combine(refused, "GameAssembly.dll"), "another build\n");
        using var other = Game.Start(refused);
        using var game = Game.Start(Game.NewFolder());
        await other.Until(o => o.Contains("Co-op integration is disabled"));
        // Refusing must not overwrite the foreign file, so its content is read back unchanged.
        Assert.Equal("another build\n", File.ReadAllText(Path.Combine(refused, "GameAssembly.dll")));
        Assert.Empty(Game.Items(await other.Screen()));

        await game.Until(o => o.Contains("F8 opens multiplayer"));
        Assert.Equal("placeholder binary of the stand-in game build\n", File.ReadAllText(Path.Combine(game.Folder, "GameAssembly.dll")));
        // The first F8 shows the collapsed bar with the connection state, and the second opens the
        // full menu with Host Game.
        game.Send("key F8");
        Assert.Contains("Label   Vamp Co-op  •  Disconnected  •  F8", await game.Screen());
        game.Send("key F8");
        Assert.Contains("Box     Host Game", await game.Screen());
        // The first inspection is written on its own a few seconds after a scene loads; F9 writes another.
        await game.Until(o => o.Contains("Inspected Chapter1: player=True, 1 doors, 1 Mita actors"));
        var inspection = Path.Combine(game.Config, "inspection", "Chapter1.json");
        // Deleting the inspection written at scene load means the later File.Exists wait can only
        // pass once F9 has written a new one.
        File.Delete(inspection);
        game.Send("key F9");
        await Game.Until(() => File.Exists(inspection));
        // Status is polled until it reports Chapter1, and then zero PatchFailures confirms that no
        // patch failed for this scene.
        var status = await game.Status(s => s.GetProperty("Scene").GetString() == "Chapter1");
        Assert.Equal(0, status.GetProperty("PatchFailures").GetInt32());
    }

    [Fact]
    public async Task The_menu_checks_its_fields_and_saves_settings_and_private_servers()
    {
        using var game = Game.Start(Game.NewFolder());
        // Port 70000 is past the TCP range, so Join Game must show the range message.
        game.Send("click Join");
        await game.Field("Port", "70000");
        game.Send("click Join Game");
        Assert.Contains("Enter a port from 1 to 65535.", await game.Screen());
        await game.Field("Port", "7800");
        await game.Field("Server SHA-256 fingerprint", new string('A', 64));
        // Port and fingerprint are now valid, so clearing the name leaves the name check as the
        // only error.
        await game.Field("Your name", "", "key Backspace");
        game.Send("click Join Game");
        Assert.Contains("Enter your player name.", await game.Screen());
        await game.Field("Your name", "Eve");
        // The server is saved with port 7800; setting the field to 7900 afterwards shows that
        // choosing the saved entry puts the stored port back.
        game.Send("click Save private server");
        await game.Field("Port", "7900");

        game.Send("click Private servers");
        game.Send("click 127.0.0.1:7800");
        Assert.Matches(@"Label   Port\n\s*\d+ Box     7800\n", await game.Screen());
        game.Send("click Settings");
        await game.Field("Movement updates per second (10–30)", "15");
        // One click flips the checkbox, and the saved file must then hold AutoReconnect false.
        game.Send("click Reconnect automatically");
        await game.Field("Experimental door scenes (exact names; separated by ;)", "Chapter1");
        game.Send("click Save settings");
        // Waits for the written settings to show TickRate 15, then checks the other fields,
        // including the server saved before the port was changed to 7900.
        var saved = await game.Settings(s => s.GetProperty("TickRate").GetInt32() == 15);
        Assert.False(saved.GetProperty("AutoReconnect").GetBoolean());
        Assert.Equal("Chapter1", saved.GetProperty("EnabledDoorScenes").GetString());
        Assert.Equal((7800, "Eve"), (saved.GetProperty("Servers")[0].GetProperty("Port").GetInt32(), saved.GetProperty("PlayerName").GetString()));
    }

    [Fact]
    public async Task A_host_and_a_guest_share_presence_doors_a_checkpoint_and_a_reconnect()
    {
        var doors = "Chapter1;Chapter2";
        // Only the host is given a free port to serve on, and both processes get the same
        // EnabledDoorScenes list.
        using var host = Game.Start(Game.NewFolder(), new { Port = Game.FreePort(), PlayerName = "Ann", EnabledDoorScenes = doors });
        using var guest = Game.Start(Game.NewFolder(), new { PlayerName = "Bob", EnabledDoorScenes = doors });
        host.Send("click Host Game");
        await host.Until("screen", o => o.Contains("Hosting • TLS connected"));
        host.Send("click Copy private join details");
        var details = await host.Screen();
        // Port, fingerprint and password are read from the join details on the host's screen, as a
        // user would pass them on.
        var (port, pin, password) = (Game.Value(details, "Port"), Game.Value(details, "Fingerprint"), Game.Value(details, "Password"));

        // The shared checkpoint, saved in another chapter, reaches the server's save and the guest joining later.
        host.Send("scene Chapter2", "click Players");
        await host.Until("screen", o => o.Contains("Chapter2  •  PlayerMove bound"));
        // Once the new scene's world is published: a checkpoint on the revision before it is refused as stale.
        host.Send("wait 1", "click Save shared checkpoint");
        // The wait ends only when the save file names Chapter2, so an older save of another scene
        // doesn't count.
        var save = Path.Combine(host.Config, "server", "saves", "MimeZa", "multiplayer", "default.json");
        await Game.Until(() => File.Exists(save) && File.ReadAllText(save).Contains("Chapter2"));

        // The guest joins through the relay's own port, not the server's, so the test can cut its
        // connection later.
        using var relay = new Relay(int.Parse(port));
        guest.Send("click Join");
        await guest.Field("Port", relay.Port.ToString());
        // The pin with its first two characters set to 00 is expected to fail the certificate
        // check, before the password is tried.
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
        // Both the TLS state and the shared scene have to appear before the presence checks start.
        await guest.Until("screen", o => o.Contains("Connected • TLS verified") && o.Contains("Chapter2  •  PlayerMove bound"));

        guest.Send("click Players");
        // The host's Players list must show a ping and both players connected in Chapter2.
        await host.Until("screen", o => Regex.IsMatch(o, @"Ping \d+ ms") && o.Contains("Ann  HOST  Connected / Chapter2") && o.Contains("Bob    Connected / Chapter2"));
        // Moves go both ways: each side's remote figure, found by name, must report the other
        // player's coordinates to two decimals.
        host.Send("move 1 0 4");
        await guest.Until("find PrinoTia_Remote", o => o.Contains("at (1.00, 0.00, 4.00)"));
        guest.Send("move -1 0 1");
        await host.Until("find PrinoTia_Remote", o => o.Contains("at (-1.00, 0.00, 1.00)"));

        guest.Send("click Open nearest supported door");
        // An open started by the guest must show the door at 75 on both sides, and a close must
        // bring it back to 0 on both.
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
        // The time is taken after the reconnect, so only a status written later counts; an older
        // status could show everyone connected before the drop was noticed.
        var back = DateTime.UtcNow;
        var players = (await host.Status(s => s.GetProperty("UpdatedUtc").GetDateTime() > back &&
            s.GetProperty("Players").EnumerateArray().All(p => p.GetProperty("Connected").GetBoolean()))).GetProperty("Players");
        // Two entries and not three shows that the guest came back as its old player, not as a new
        // one.
        Assert.Equal(2, players.GetArrayLength());

        guest.Send("key F8", "click Disconnect");
        // After a chosen disconnect the host still lists Bob as Reconnecting instead of removing
        // him.
        await guest.Until("screen", o => o.Contains("Disconnected") && o.Contains("SceneMenu  •  Waiting for gameplay player"));
        await host.Until("screen", o => o.Contains("Bob    Reconnecting"));
    }

    // Forwards TCP to the server; Drop cuts every connection, as a network drop does, and Held keeps what either side sends until it is released.
    internal sealed class Relay : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which Port reads once the listener has started.
        /// </summary>
        readonly TcpListener listener = new(IPAddress.Loopback, 0);
        /// <summary>
        /// Both ends of every pair are kept, so Drop can close the guest side and the server side.
        /// </summary>
        readonly ConcurrentBag<TcpClient> open = [];
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
        public volatile bool Held;
        /// <summary>
        /// Accept runs without being awaited and ends when the listener is stopped.
        /// </summary>
        public Relay(int target) { listener.Start(); _ = Accept(target); }
        async Task Accept(int target)
        {
            while (true)
            {
                TcpClient a, b = new();
                // A SocketException or ObjectDisposedException, as from a stopped listener or a
                // refused connect, ends the accept loop.
                try { a = await listener.AcceptTcpClientAsync(); await b.ConnectAsync(IPAddress.Loopback, target); }
                catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; }
                open.Add(a); open.Add(b);
                // One pump runs for each direction; when either side ends, its pump closes both
                // clients, which makes the other pump's read fail and stop too.
                _ = Pipe(a, b); _ = Pipe(b, a);
            }
        }
        async Task Pipe(TcpClient from, TcpClient to)
        {
            var buffer = new byte[65536];
            try
            {
                // A read of 0 bytes means the sender closed; while Held is set, data already read
                // waits here before it is written on.
                for (int n; (n = await from.GetStream().ReadAsync(buffer)) > 0; await to.GetStream().WriteAsync(buffer.AsMemory(0, n)))
                    while (Held) await Task.Delay(20);
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException) { }
            from.Close(); to.Close();
        }
        // Reset, not a quiet close, so that the guest sees its connection end at once.
        public void Drop() { while (open.TryTake(out var c)) { if (c.Client is { } socket) socket.LingerState = new(true, 0); c.Close(); } }
        /// <summary>
        /// Stopping the listener first ends the accept loop, then Drop resets the pairs still open.
        /// </summary>
        public void Dispose() { listener.Stop(); Drop(); }
    }
}
