/*
 * Each test starts a host, the only process given a free Port, and a guest that joins it through
 * InScene. The test then drives one side with shell commands such as move and key E, and polls
 * find on both processes until marker objects show the expected active state, position, rotation
 * or animator state. NoFaults ends each test by reading both processes' status counts.
 */
using System.Text.RegularExpressions;

namespace MimeZa.Tests;

// Chapter2's native events, run by a host and a guest process: Mita's appearance, sources seen and unseen, and Mita's scripted scene.
public sealed partial class StoryTests
{
    [Fact]
    public async Task Mita_appears_on_both_in_her_place_playing_the_hosts_appearance()
    {
        using var host = Game.Start(Game.NewFolder(), new { Port = Game.FreePort() });
        using var guest = Game.Start(Game.NewFolder());
        await InScene(host, guest, "Chapter2", "AppearSwitch");
        host.Send("move 8 0 7", "key E");
        foreach (var game in new[] { host, guest })
            await game.Until("find AppearMita", o => Active(o, "AppearMita") && o.Contains("AppearMitaRig at (10.00, 0.00, 11.00) rotation (0.00, 0.00, 0.00) active playing Base Layer.Appear"));
        await NoFaults(host, guest);
    }

    [Fact]
    public async Task Sources_seen_by_the_host_fire_on_both_once_as_authored_and_the_guests_own_view_fires_only_its_camera()
    {
        using var host = Game.Start(Game.NewFolder(), new { Port = Game.FreePort() });
        using var guest = Game.Start(Game.NewFolder());
        await InScene(host, guest, "Chapter2", "SeenSign");
        // The guest's own view fires nothing that is shared; its render-texture camera follows its view alone.
        guest.Send("move 10 0 0", "wait 1", "move 22 0 0");
        await guest.Until("find ViewCamera", o => Active(o, "ViewCamera"));
        // This wait passes as soon as ViewCamera is listed at all, so the assertion reads the
        // host's camera in whatever state it has then.
        Assert.False(Active(await host.Until("find ViewCamera", o => o.Contains("ViewCamera at")), "ViewCamera"));
        foreach (var game in new[] { host, guest })
            Assert.False(Active(await game.Until("find SeenMarker", o => o.Contains("SeenMarker at")), "SeenMarker"));

        // For each pair, standing at z 0 at that x must turn the marker on in the guest, and
        // moving to z 5 must turn it off, so every marker is checked both ways.
        foreach (var (x, marker) in new[] { (10, "SeenMarker"), (14, "OnceMarker") })
        {
            host.Send($"move {x} 0 0");
            await guest.Until("find " + marker, o => Active(o, marker));
            host.Send($"move {x} 0 5");
            await guest.Until("find " + marker, o => o.Contains(marker + " at") && !Active(o, marker));
        }
        // Seen again, the plain source fires again and the one-time source does not.
        host.Send("move 14 0 0", "wait 1", "move 10 0 0");
        await guest.Until("find SeenMarker", o => Active(o, "SeenMarker"));
        foreach (var game in new[] { host, guest })
            Assert.False(Active(await game.Until("find OnceMarker", o => o.Contains("OnceMarker at")), "OnceMarker"));
        // The destroy-on-enter source is gone on both after its enter.
        host.Send("move 18 0 0");
        foreach (var game in new[] { host, guest })
            await game.Until("find Gone", o => Active(o, "GoneMarker") && !o.Contains("GoneSign at"));
        await NoFaults(host, guest);
    }

    [Fact]
    public async Task Mitas_scripted_scene_shows_the_hosts_steps_on_both_in_order_and_the_guests_copy_waits()
    {
        using var host = Game.Start(Game.NewFolder(), new { Port = Game.FreePort() });
        using var guest = Game.Start(Game.NewFolder());
        await InScene(host, guest, "Chapter2", "MitaSceneSwitch");
        host.Send("move 11 0 7", "key E");
        for (var n = 1; n <= 3; n++)
        {
            var step = n;
            // The find lists every step. For steps 1 and 2 the next one must still be inactive,
            // which proves the guest shows them in order; step 3 has no next.
            await guest.Until("find MitaSceneStep", o => Active(o, "MitaSceneStep" + step) && (step == 3 || !Active(o, "MitaSceneStep" + (step + 1))));
        }
        await host.Until("find MitaSceneStep3", o => Active(o, "MitaSceneStep3"));
        // A guest count of 20 gives " 20 paused coroutine ticks", which does not contain " 0
        // paused", so the check passes only once its copy has paused at least once.
        await guest.Status(s => !Mita(s).Contains(" 0 paused coroutine ticks"));
        await NoFaults(host, guest);
    }

    // The native event and Mita counts with no guard failures or errors, and no story event skipped.
    static async Task NoFaults(Game host, Game guest)
    {
        foreach (var game in new[] { host, guest })
            await game.Status(s => Regex.IsMatch(s.GetProperty("AdapterStatus").GetString()!, @"Native events: \d+ events, .* 0 guard failures, \d+ paused timer ticks, 0 errors")
                && Regex.IsMatch(Mita(s), @"^Mita authority: \d+ actors, .* 0 patch failures, 0 discovery failures, \d+ paused coroutine ticks, 0 errors;"));
        Assert.DoesNotContain("Skipped story event", host.Output + guest.Output);
    }
}
