/*
 * End-to-end tests of Mita's encounters in Chapter5, each starting with InChapter5, which joins
 * the two games, loads Chapter5 on both and waits for Mita's authority and for the loading screen
 * to go. The tests move the guest into each encounter, while the host stands away, and check on
 * both which player is held, which animation plays and where. Held polls the player's dontMove
 * flag by pressing F9 and reading the inspection file, and Clean checks that both status reports
 * end with no failures or errors and no experimental mirrors.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MimeZa.Tests;

// Mita's encounters in Chapter5, aimed at the guest, the player nearest to her, while the host stands further off.
public sealed partial class StoryTests
{
    [Fact]
    public async Task Mitas_kill_plays_on_the_guest_alone_and_then_both_restart_from_the_save_point()
    {
        using var host = Game.Start(Game.NewFolder(), new { Port = Game.FreePort() });
        using var guest = Game.Start(Game.NewFolder());
        await InChapter5(host, guest);
        // The host moves off so that the guest is the player nearest to Mita.
        host.Send("move -2 0 0");
        await Reach(host, guest, 8, -2.5f);
        guest.Send("key F8", "key E");
        // Only the guest is held during the kill; the host keeps moving.
        await Held(guest, true);
        await Held(host, false);
        // After the kill, both players restart at the origin, and the guest is released.
        await host.Until("find Player", o => o.Contains("Player at (0.00, 0.00, 0.00)"));
        await guest.Until("find Player", o => o.Contains("Player at (0.00, 0.00, 0.00)"));
        await Held(guest, false);
        await Clean(host, guest);
    }

    [Fact]
    public async Task Mitas_zone_stops_the_guest_who_walks_in_and_lets_it_go_when_it_leaves()
    {
        using var host = Game.Start(Game.NewFolder(), new { Port = Game.FreePort() });
        using var guest = Game.Start(Game.NewFolder());
        await InChapter5(host, guest);
        // Walking into the zone holds the guest alone; walking back out lets it go.
        guest.Send("move 10 0 3");
        await Held(guest, true);
        await Held(host, false);
        guest.Send("move 10 0 6");
        await Held(guest, false);
        await Clean(host, guest);
    }

    [Fact]
    public async Task Mitas_grab_holds_the_guest_until_the_host_finishes_its_release_and_saves_a_checkpoint()
    {
        using var host = Game.Start(Game.NewFolder(), new { Port = Game.FreePort() });
        using var guest = Game.Start(Game.NewFolder());
        await InChapter5(host, guest);
        guest.Send("move 13 0 -3");
        // The grab animation must play on both games before the guest is held.
        await host.Until("find EncounterMitaRig", o => o.Contains("playing Base Layer.Grab"));
        await guest.Until("find EncounterMitaRig", o => o.Contains("playing Base Layer.Grab"));
        await Held(guest, true);
        // A release asked within 2 s of the grab is held back by the lease and asked again when it may be.
        guest.Send("key F8", "key E");
        // The host finishing the release shows VisibleMita active, the guest is freed and the
        // shared save holds Chapter5.
        await host.Until("find VisibleMita", o => Regex.IsMatch(o, @"^VisibleMita at .* active$", RegexOptions.Multiline));
        await Held(guest, false);
        var save = Path.Combine(host.Config, "server", "saves", "MimeZa", "multiplayer", "default.json");
        await Game.Until(() => File.Exists(save) && File.ReadAllText(save).Contains("Chapter5"));
        await Clean(host, guest);
    }

    [Fact]
    public async Task The_mannequin_is_held_while_the_guest_watches_it_and_its_kill_plays_on_the_guest()
    {
        using var host = Game.Start(Game.NewFolder(), new { Port = Game.FreePort() });
        using var guest = Game.Start(Game.NewFolder());
        await InChapter5(host, guest);
        await Reach(host, guest, 14, 6.5f);
        // It stands ahead of the guest at (12, 6), behind it at (12, 14); (13, 11) is in its reach.
        guest.Send("key F8", "key E", "move 12 0 6");
        // Exactly one remote watcher, counted once, holds the mannequin while the guest faces it.
        await host.Status(s => Mita(s).Contains("1 remote gaze holds") && s.GetProperty("RemoteWatchers").EnumerateObject().Single().Value.GetInt32() == 1);
        guest.Send("move 12 0 14");
        // With the guest behind it, the gaze hold is gone.
        await host.Status(s => Mita(s).Contains("0 remote gaze holds"));
        guest.Send("move 13 0 11");
        // The kill plays on the guest with a 45 degree turn while the host keeps the mannequin
        // idle and unturned at the same place.
        await guest.Until("find Maneken", o => o.Contains("Maneken at (12.00, 0.00, 10.00) rotation (0.00, 45.00, 0.00) active playing Base Layer.Kill"));
        Assert.Contains("Maneken at (12.00, 0.00, 10.00) rotation (0.00, 0.00, 0.00) active playing Base Layer.Idle", await host.Until("find Maneken", o => o.Contains("playing")));
        await Clean(host, guest);
    }

    [Fact]
    public async Task The_creepy_hunt_moves_alike_on_both_and_its_attack_catches_the_guest_it_is_aimed_at()
    {
        using var host = Game.Start(Game.NewFolder(), new { Port = Game.FreePort() });
        using var guest = Game.Start(Game.NewFolder());
        await InChapter5(host, guest);
        host.Send("move -2 0 0");
        // The host steps aside first, so the hunt is aimed at the guest.
        await Reach(host, guest, 18, -1);
        guest.Send("key F8", "key E");
        // The rig must be walking and no longer at (20, 0, 8).
        await guest.Until("find CreepyMitaRig", o => o.Contains("playing Base Layer.Walk") && !o.Contains("at (20.00, 0.00, 8.00)"));
        // Within reach of the guest it stays and attacks, in the same place on both, and the guest alone is caught.
        var attack = await guest.Until("find CreepyMitaRig", o => o.Contains("playing Base Layer.Attack"));
        // The whole find output for the attack must be identical on host and guest, so place and
        // animation agree.
        Assert.Equal(attack, await host.Until("find CreepyMitaRig", o => o.Contains("playing Base Layer.Attack")));
        await Held(guest, true);
        await Held(host, false);
        await Clean(host, guest);
    }

    [Fact]
    public async Task Mita_mirrors_set_for_Chapter5_are_counted_and_Mita_walks_and_stands_alike_on_both()
    {
        // Enabling Mita mirrors for Chapter5 on both games makes the status count two mirrors.
        using var host = Game.Start(Game.NewFolder(), new { Port = Game.FreePort(), EnabledMitaScenes = "Chapter5" });
        using var guest = Game.Start(Game.NewFolder(), new { EnabledMitaScenes = "Chapter5" });
        await InChapter5(host, guest);
        foreach (var game in new[] { host, guest })
            await game.Status(s => s.GetProperty("AdapterStatus").GetString()!.Contains("Chapter5: 0 experimental doors, 2 experimental Mita mirrors"));
        host.Send("move 6 0 0");
        guest.Send("move 0 0 -20");
        await guest.Until("find MitaRig", o => o.Contains("playing Base Layer.Walk"));
        // Where she stops beside the host, she stands on both.
        var stood = Regex.Match(await guest.Until("find MitaRig", o => o.Contains("playing Base Layer.Idle")), @"^MitaRig at \([^)]*\)", RegexOptions.Multiline).Value;
        await host.Until("find MitaRig", o => o.Contains(stood) && o.Contains("playing Base Layer.Idle"));
    }

    static string Mita(JsonElement status) => status.GetProperty("MitaStatus").GetString()!;

    static async Task InChapter5(Game host, Game guest)
    {
        await Join(host, guest);
        host.Send("scene Chapter5");
        guest.Send("scene Chapter5");
        // Both must report Mita authority over two actors before anything is tested.
        await host.Status(s => Mita(s).StartsWith("Mita authority: 2 actors"));
        await guest.Status(s => Mita(s).StartsWith("Mita authority: 2 actors"));
        // Chapter5 comes in behind its loading screen; until it is gone the host publishes no world and the guest replays nothing.
        foreach (var game in new[] { host, guest })
            await game.Until("find LoadingScreen", o => o.Contains("not found"));
    }

    // The player's dontMove, as the F9 inspection writes it.
    static Task Held(Game game, bool held)
    {
        var file = Path.Combine(game.Config, "inspection", "Chapter5.json");
        // The first inspection, and its folder, come a few seconds after the scene loads.
        if (File.Exists(file)) File.Delete(file);
        return Game.Until(() =>
        {
            // F9 is pressed again on each poll, so a fresh inspection is written until the flag
            // matches.
            game.Send("key F9");
            try { return File.Exists(file) && File.ReadAllText(file).Contains("\"dontMove\": " + (held ? "true" : "false")); }
            catch (IOException) { return false; }
        });
    }

    static async Task Clean(Game host, Game guest)
    {
        foreach (var game in new[] { host, guest })
            await game.Status(s => Regex.IsMatch(Mita(s), @"0 patch failures, 0 discovery failures, \d+ paused coroutine ticks, 0 errors; Additional encounters: 2 controllers, \d remote gaze holds; 0 guard failures, 0 errors$")
                && s.GetProperty("AdapterStatus").GetString()!.Contains("Chapter5: 0 experimental doors, 0 experimental Mita mirrors"));
    }
}
