using System.Text.RegularExpressions;

namespace MimeZa.Tests;

// Each job of the shared story session, run by a host and a guest process of the stand-in game.
public sealed partial class StoryTests
{
    [Fact]
    public async Task A_switch_pressed_on_either_side_runs_on_the_host_and_lights_both_lamps()
    {
        using var host = Game.Start(Game.NewFolder(), new { Port = Game.FreePort() });
        using var guest = Game.Start(Game.NewFolder());
        await Join(host, guest);
        // The guest's press goes to the host as a request; its lamp lights from the event that comes back.
        // The co-op menu holds the player's input while it is open.
        guest.Send("key F8", "move -1 0 1.5", "key E");
        await host.Until("find Lamp", Lit);
        await guest.Until("find Lamp", Lit);
        await guest.Status(s => s.GetProperty("StoryEventStatus").GetString()!.EndsWith("All story actions accepted") && s.GetProperty("PendingEvents").GetInt32() == 0);

        // In a fresh scene on both, the host presses it.
        guest.Send("scene Chapter2");
        await guest.Until("find Lamp", o => !Lit(o));
        host.Send("scene Chapter2", "key F8", "move -1 0 1.5", "key E");
        await host.Until("find Lamp", Lit);
        await guest.Until("find Lamp", Lit);
    }

    [Fact]
    public async Task Mita_follows_the_nearest_player_on_the_host_and_the_guest_shows_her_walk()
    {
        using var host = Game.Start(Game.NewFolder(), new { Port = Game.FreePort() });
        using var guest = Game.Start(Game.NewFolder());
        await Join(host, guest);
        // Her follow script runs on the host only: the guest's own would take her towards the guest instead.
        host.Send("move 6 0 0");
        guest.Send("move 0 0 -20");
        await guest.Until("find MitaRig", o => o.Contains("playing Base Layer.Walk"));
        // Where she stops turns with the frames she walked in: the turn is checked within a degree.
        await guest.Until("find MitaRig", o => o.Contains("MitaRig at (4.54, 0.00, 0.34) rotation") && o.Contains("active playing Base Layer.Idle") && Game.Yaw(o, "MitaRig", 103.2f));
    }

    [Fact]
    public async Task A_restarted_server_gives_the_host_its_shared_checkpoint_back()
    {
        using var first = Game.Start(Game.NewFolder(), new { Port = Game.FreePort() });
        first.Send("click Host Game");
        await first.Until("screen", o => o.Contains("Hosting • TLS connected"));
        first.Send("scene Chapter2", "click Players");
        await first.Until("screen", o => o.Contains("Chapter2  •  PlayerMove bound"));
        first.Send("wait 1", "click Save shared checkpoint");
        var save = Path.Combine(first.Config, "server", "saves", "MimeZa", "multiplayer", "default.json");
        await Game.Until(() => File.Exists(save) && File.ReadAllText(save).Contains("Chapter2"));
        first.Quit();

        using var again = Game.Start(first.Folder);
        again.Send("click Host Game");
        await again.Until("screen", o => o.Contains("Hosting • TLS connected") && o.Contains("Chapter2  •  PlayerMove bound"));
    }

    static bool Lit(string found) => Active(found, "Lamp");
    // Whether the object of that name is active, as find shows it.
    static bool Active(string found, string name) => Regex.IsMatch(found, "^" + name + @" at .* active\b", RegexOptions.Multiline);

    static async Task Join(Game host, Game guest, Func<string, string>? port = null)
    {
        host.Send("click Host Game");
        await host.Until("screen", o => o.Contains("Hosting • TLS connected"));
        await Admit(host, guest, port);
    }

    // Joined, the co-op overlay closed (so E and Space reach the game) and both in the scene, the guest first.
    static async Task InScene(Game host, Game guest, string scene, string probe, Func<string, string>? port = null)
    {
        await Join(host, guest, port);
        foreach (var game in new[] { guest, host })
        {
            game.Send("key F8", "scene " + scene);
            await game.Until("find " + probe, o => o.Contains(probe + " at"));
        }
    }

    // Moves the guest and waits until the host sees it there, for the host judges a guest's reach by what it sees.
    static Task Reach(Game host, Game guest, float x, float z)
    {
        guest.Send(FormattableString.Invariant($"move {x} 0 {z}"));
        var at = FormattableString.Invariant($" at ({x:0.00}, 0.00, {z:0.00})");
        return host.Until("find PrinoTia_Remote", o => o.Contains(at));
    }

    // The guest joins with the details the hosting host copies; port, if given, names the port it connects to instead.
    static async Task Admit(Game host, Game guest, Func<string, string>? port = null)
    {
        host.Send("click Copy private join details");
        var details = await host.Screen();
        guest.Send("click Join");
        await guest.Field("Port", (port ?? (p => p))(Game.Value(details, "Port")));
        await guest.Field("Server SHA-256 fingerprint", Game.Value(details, "Fingerprint"));
        await guest.Field("Session password", Game.Value(details, "Password"));
        guest.Send("click Join Game");
        await guest.Until("screen", o => o.Contains("Connected • TLS verified"));
    }
}
