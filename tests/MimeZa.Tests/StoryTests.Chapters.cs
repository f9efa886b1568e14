/*
 * End-to-end tests that start real game processes in fresh folders, connect a guest to a host,
 * drive them with text commands such as move, key, click, scene and wait, and poll their output,
 * status JSON or files on disk until a condition holds. They follow the story through chapter
 * exits and a background load, a loading screen that delays both a checkpoint load and a
 * transition, the game's own saves inside a session, a shared trigger zone and timer, and the
 * input that the open co-op menu holds. Several tests end by checking that neither process printed
 * "Skipped story event".
 */
namespace MimeZa.Tests;

// The ways through the story: chapter exits and background loads, the game's own saves, trigger zones and timed events,
// and the input the co-op menu holds.
public sealed partial class StoryTests
{
    [Fact]
    public async Task The_guest_follows_the_host_through_chapter_exits_and_a_paused_background_load()
    {
        // The host alone gets a free port to listen on; Join connects the guest to it.
        using var host = Game.Start(Game.NewFolder(), new { Port = Game.FreePort() });
        using var guest = Game.Start(Game.NewFolder());
        await Join(host, guest);
        // F8 toggles the co-op menu, which otherwise holds the player's E, so the exit is walked
        // to and used.
        host.Send("key F8", "move -4 0 -2", "key E");
        // Zero pending events means the guest has replayed everything up to the host's change of
        // scene.
        await guest.Status(s => s.GetProperty("Scene").GetString() == "Chapter2" && s.GetProperty("PendingEvents").GetInt32() == 0);
        // Chapter2 loads Chapter1 in the background; its pause holds both until the portal.
        host.Send("move -4 0 4", "key E", "wait 2");
        // Both must show the portal before the host walks in, so the guest has also reached the
        // paused load.
        await host.Until("find Portal", o => o.Contains("Portal at"));
        await guest.Until("find Portal", o => o.Contains("Portal at"));
        host.Send("move -4 0 7", "key E");
        await guest.Status(s => s.GetProperty("Scene").GetString() == "Chapter1" && s.GetProperty("PendingEvents").GetInt32() == 0);
        host.Send("move -4 0 -2", "key E");
        await guest.Status(s => s.GetProperty("Scene").GetString() == "Chapter2" && s.GetProperty("PendingEvents").GetInt32() == 0);
        host.Send("move -4 0 -2", "key E");
        await guest.Status(s => s.GetProperty("Scene").GetString() == "Chapter3" && s.GetProperty("PendingEvents").GetInt32() == 0);
        // Every story event was replayed on the guest, and none was dropped, across all four
        // transitions.
        Assert.DoesNotContain("Skipped story event", host.Output + guest.Output);
    }

    [Fact]
    public async Task Chapter5s_loading_screen_holds_the_guests_checkpoint_load_and_the_hosts_next_transition_until_it_is_gone()
    {
        using var host = Game.Start(Game.NewFolder(), new { Port = Game.FreePort() });
        using var guest = Game.Start(Game.NewFolder());
        HostTests.Relay? relay = null;
        // Join is given a function that turns the host's port into the relay's port, so the guest
        // connects through the relay.
        await Join(host, guest, port => (relay = new(int.Parse(port))).Port.ToString());
        using var _ = relay;
        // The host's shared checkpoint, held on its way, reaches the guest while its screen is up: the load waits, then runs.
        relay!.Held = true;
        host.Send("click Players", "click Save shared checkpoint");
        // The save file appearing shows the host wrote its checkpoint while the relay still held
        // it back from the guest.
        await Game.Until(() => File.Exists(Path.Combine(host.Config, "server", "saves", "MimeZa", "multiplayer", "default.json")));
        // Loading Chapter5 puts the guest's own loading screen up before the held checkpoint is
        // released.
        guest.Send("click Players", "scene Chapter5");
        await guest.Until("find LoadingScreen", o => o.Contains("LoadingScreen at"));
        relay.Held = false;
        // The guest first reports that the checkpoint load is waiting, then finishes it once the
        // screen has gone.
        await guest.Until("screen", o => o.Contains("Loading shared checkpoint: Waiting for the native loading screen ("));
        await guest.Until("screen", o => o.Contains("Chapter1  •  PlayerMove bound") && !o.Contains("Loading shared checkpoint"));

        // The host goes into Chapter5 and straight on to Chapter1; the guest takes that on once its own screen is gone.
        foreach (var game in new[] { guest, host })
        {
            // Both go to Chapter4 first, so the host's next two exits lead through Chapter5 to
            // Chapter1.
            game.Send("scene Chapter4");
            await game.Until("find Phone", o => o.Contains("Phone at"));
        }
        host.Send("key F8", "move -4 0 -2", "key E");
        await host.Until("find LoadingScreen", o => o.Contains("LoadingScreen at"));
        host.Send("move -4 0 -2", "key E");
        await guest.Until("find LoadingScreen", o => o.Contains("LoadingScreen at"));
        // Only a status written after this moment counts, so an older status already showing
        // Chapter1 cannot end the wait.
        var since = DateTime.UtcNow;
        await guest.Status(s => s.GetProperty("UpdatedUtc").GetDateTime() > since && s.GetProperty("Scene").GetString() == "Chapter1" && s.GetProperty("PendingEvents").GetInt32() == 0);
        Assert.DoesNotContain("Skipped story event", host.Output + guest.Output);
    }

    [Fact]
    public async Task The_games_own_save_in_a_session_stays_in_its_folder_and_a_later_guest_loads_its_checkpoint()
    {
        using var host = Game.Start(Game.NewFolder(), new { Port = Game.FreePort() });
        // A single-player save written before any session, whose content is kept for comparison.
        host.Send("key F8", "move -4 0 1", "key E");
        var single = Path.Combine(host.Folder, "persistent", "Save", "Continue");
        await Game.Until(() => File.Exists(single));
        var before = File.ReadAllText(single);
        // From the menu, as a player starts: its chapter cases map the save's checkpoint marker.
        host.Send("scene SceneMenu", "key F8", "click Host Game");
        await host.Until("screen", o => o.Contains("Hosting • TLS connected"));
        // The new game is played in a session, so its saves must go to the multiplayer folder.
        host.Send("key F8", "click New game", "wait 1", "move -4 0 -2", "key E");
        await host.Until("find Preload", o => o.Contains("Preload at"));
        host.Send("move -4 0 1", "key E");
        var native = Path.Combine(host.Folder, "persistent", "MimeZa", "multiplayer", "native");
        // The session's native save ends with the chapter marker and lies under the multiplayer
        // folder.
        await Game.Until(() => Directory.GetFiles(native, "Continue", SearchOption.AllDirectories).Any(f => File.ReadAllText(f).EndsWith("Chapter2Lamp")));
        // The single-player save was left untouched by the session.
        Assert.Equal(before, File.ReadAllText(single));
        host.Send("key F8", "click Players", "wait 1", "click Save shared checkpoint");
        var save = Path.Combine(host.Config, "server", "saves", "MimeZa", "multiplayer", "default.json");
        // The shared checkpoint takes up the same chapter marker.
        await Game.Until(() => File.Exists(save) && File.ReadAllText(save).Contains("Chapter2Lamp"));

        using var guest = Game.Start(Game.NewFolder());
        // The guest is admitted only now, after the checkpoint exists, so it must load it when
        // joining.
        host.Send("click Host");
        await Admit(host, guest);
        // Checkpoint 1 starts the player beside the lamp.
        await guest.Until("find Player", o => o.Contains("Player at (-1.00, 0.00, 2.00)"));
        var joined = Path.Combine(guest.Folder, "persistent", "MimeZa", "multiplayer", "native");
        // The guest receives the native save in its own multiplayer folder and gets no
        // single-player save.
        Assert.Contains(Directory.GetFiles(joined, "Continue", SearchOption.AllDirectories), f => File.ReadAllText(f).EndsWith("Chapter2Lamp"));
        Assert.False(File.Exists(Path.Combine(guest.Folder, "persistent", "Save", "Continue")));
    }

    [Fact]
    public async Task A_trigger_zone_shows_its_marker_on_both_until_both_players_have_left()
    {
        using var host = Game.Start(Game.NewFolder(), new { Port = Game.FreePort() });
        using var guest = Game.Start(Game.NewFolder());
        await Join(host, guest);
        // The guest alone steps into the zone, and the marker must show on both.
        guest.Send("move -8 0 0");
        await host.Until("find ZoneMarker", Shown);
        await guest.Until("find ZoneMarker", Shown);
        // With the host inside and the guest then outside, the marker must still show on both.
        host.Send("move -8 0 0");
        await guest.Until("find PrinoTia_Remote", o => o.Contains("at (-8.00, 0.00, 0.00)"));
        guest.Send("move 1 0 4");
        await host.Until("find PrinoTia_Remote", o => o.Contains("at (1.00, 0.00, 4.00)"));
        Assert.True(Shown(await host.Until("find ZoneMarker", o => o.Contains("ZoneMarker at"))));
        Assert.True(Shown(await guest.Until("find ZoneMarker", o => o.Contains("ZoneMarker at"))));
        // Only when the host also leaves does the marker hide on both.
        host.Send("move 0 0 0");
        await host.Until("find ZoneMarker", o => !Shown(o));
        await guest.Until("find ZoneMarker", o => !Shown(o));
        host.Send("click Players");
        // The host's co-op menu reports one trigger and one timer tracked.
        await host.Until("screen", o => o.Contains("1 triggers, 1 timers"));
    }

    [Fact]
    public async Task A_timed_event_runs_on_the_host_and_shows_its_marker_on_both()
    {
        using var host = Game.Start(Game.NewFolder(), new { Port = Game.FreePort() });
        using var guest = Game.Start(Game.NewFolder());
        await Join(host, guest);
        // The host alone uses the switch; the timer marker must then show on both.
        host.Send("key F8", "move -4 0 -5", "key E");
        await host.Until("find TimerMarker", Shown);
        await guest.Until("find TimerMarker", Shown);
        // The guest's own timer, started by the replayed switch, waits for the host's.
        await guest.Status(s => s.GetProperty("AdapterStatus").GetString()!.Contains("1 timers") && !s.GetProperty("AdapterStatus").GetString()!.Contains(" 0 paused timer ticks"));
    }

    [Fact]
    public async Task The_open_co_op_menu_holds_the_players_E_and_the_menu_scenes_button()
    {
        using var game = Game.Start(Game.NewFolder());
        // The game starts with the co-op menu open, so this E does not light the lamp.
        game.Send("move -1 0 1.5", "key E", "wait 1");
        await game.Until("find Lamp", o => o.Contains("Lamp at") && !Lit(o));
        // With the menu closed by F8, the same E lights the lamp.
        game.Send("key F8", "key E");
        await game.Until("find Lamp", Lit);

        // In the menu scene, the open co-op menu hides the New game button and makes clicking it
        // fail until F8 closes the menu.
        game.Send("scene SceneMenu", "key F8", "wait 1");
        Assert.DoesNotContain("New game", await game.Screen());
        await game.Until("click New game", o => o.Contains("nothing to click: New game"));
        game.Send("key F8");
        await game.Until("click New game", o => o.Contains("clicked"));
        await game.Until("find Player", o => o.Contains("Player at"));
    }

    /// <summary>
    /// True when either marker object is reported active.
    /// </summary>
    static bool Shown(string found) => Active(found, "ZoneMarker") || Active(found, "TimerMarker");
}
