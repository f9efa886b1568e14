using System.Text.RegularExpressions;

namespace MimeZa.Tests;

// Chapter3's novella, its board, the hammer duel and the door lamp, played by a host and a guest.
public sealed partial class StoryTests
{
    [Fact]
    public async Task The_host_starts_the_novella_and_the_guests_space_prints_and_advances_it_on_both()
    {
        using var host = Game.Start(Game.NewFolder(), new { Port = Game.FreePort() });
        using var guest = Game.Start(Game.NewFolder());
        await InScene(host, guest, "Chapter3", "NovellaSwitch");
        host.Send("move 8 0 0", "key E");
        foreach (var marker in new[] { "NovellaShown1", "NovellaPrinted1", "NovellaShown2", "NovellaPrinted2", "NovellaEnd" })
        {
            // Each Space goes to the host as a request once the guest shows the step before it.
            if (marker != "NovellaShown1") guest.Send("key Space");
            await host.Until("find " + marker, o => Active(o, marker));
            await guest.Until("find " + marker, o => Active(o, marker));
        }
        await guest.Status(s => s.GetProperty("PendingEvents").GetInt32() == 0 && s.GetProperty("StoryEventStatus").GetString()!.EndsWith("All story actions accepted"));
        await host.Status(s => s.GetProperty("AdapterStatus").GetString()!.Contains("Novella: 3 controls, 1 dialogues; 0 guard failures, 0 errors"));
    }

    [Fact]
    public async Task The_novella_button_pressed_on_either_side_shows_on_both_but_not_when_the_guests_line_has_gone_by()
    {
        using var host = Game.Start(Game.NewFolder(), new { Port = Game.FreePort() });
        using var guest = Game.Start(Game.NewFolder());
        HostTests.Relay? relay = null;
        await InScene(host, guest, "Chapter3", "NovellaButton", port => (relay = new(int.Parse(port))).Port.ToString());
        using var _ = relay;
        host.Send("move 8 0 -3", "key E");
        await guest.Until("find NovellaButtonDown", o => Active(o, "NovellaButtonDown"));

        // Afresh, with the novella's first line printing: the guest's press, held on its way, reaches the host once it has printed the line.
        foreach (var game in new[] { guest, host })
        {
            game.Send("scene Chapter3");
            await game.Until("find NovellaButtonDown", o => o.Contains("NovellaButtonDown at") && !Active(o, "NovellaButtonDown"));
        }
        host.Send("move 8 0 0", "key E");
        await guest.Until("find NovellaShown1", o => Active(o, "NovellaShown1"));
        relay!.Held = true;
        guest.Send("move 8 0 -3", "key E");
        await guest.Status(s => s.GetProperty("StoryEventStatus").GetString()!.EndsWith("waiting for authoritative acceptance"));
        host.Send("key Space");
        await host.Until("find NovellaPrinted1", o => Active(o, "NovellaPrinted1"));
        relay.Held = false;
        await guest.Status(s => s.GetProperty("StoryEventStatus").GetString()!.EndsWith("All story actions accepted"));
        Assert.False(Active(await host.Until("find NovellaButtonDown", o => o.Contains("NovellaButtonDown at")), "NovellaButtonDown"));
        Assert.False(Active(await guest.Until("find NovellaButtonDown", o => o.Contains("NovellaButtonDown at")), "NovellaButtonDown"));

        // Pressed again while the line it belongs to shows, it is asked of the host and shows on both.
        guest.Send("key E");
        await host.Until("find NovellaButtonDown", o => Active(o, "NovellaButtonDown"));
        await guest.Until("find NovellaButtonDown", o => Active(o, "NovellaButtonDown"));
        foreach (var game in new[] { host, guest })
            await game.Status(s => s.GetProperty("AdapterStatus").GetString()!.Contains("Novella: 3 controls, 1 dialogues; 0 guard failures, 0 errors"));
        Assert.DoesNotContain("Skipped story event", host.Output + guest.Output);
    }

    [Fact]
    public async Task Board_moves_from_either_side_and_Mitas_replies_show_on_both_until_the_game_ends()
    {
        using var host = Game.Start(Game.NewFolder(), new { Port = Game.FreePort() });
        using var guest = Game.Start(Game.NewFolder());
        await InScene(host, guest, "Chapter3", "NovellaSwitch");
        // A click (Space) makes the cells clickable; the host takes the centre and Mita answers.
        host.Send("key Space", "move 10.5 0 5.5", "key E");
        var board = await guest.Until("find Board", o => Active(o, "BoardMarkPlayer4") && Marks(o, "Mita") == 1);
        await host.Until("find Board", o => Active(o, "BoardMarkPlayer4") && Marks(o, "Mita") == 1);
        // The guest plays on, each move asked of the host, until the game ends.
        while (!Active(board, "BoardEnd"))
        {
            var free = Enumerable.Range(0, 9).First(i => !Active(board, "BoardMarkPlayer" + i) && !Active(board, "BoardMarkMita" + i));
            var moves = Marks(board, "Player") + 1;
            guest.Send("key Space");
            await Reach(host, guest, 8 + 2.5f * (free % 3), 3 + 2.5f * (free / 3));
            guest.Send("key E");
            board = await guest.Until("find Board", o => Active(o, "BoardMarkPlayer" + free) && (Active(o, "BoardEnd") || Marks(o, "Mita") == moves));
        }
        var end = await host.Until("find Board", o => Active(o, "BoardEnd"));
        Assert.Equal(Marks(board, "Player") + Marks(board, "Mita"), Marks(end, "Player") + Marks(end, "Mita"));
    }

    [Fact]
    public async Task A_hammer_round_counts_down_on_both_each_press_costs_the_right_heart_and_a_second_round_plays()
    {
        using var host = Game.Start(Game.NewFolder(), new { Port = Game.FreePort() });
        using var guest = Game.Start(Game.NewFolder());
        await InScene(host, guest, "Chapter3", "NovellaSwitch");
        // The host starts the round and presses before "go": the player's heart breaks.
        host.Send("move 10.5 0 0", "key E", "move 13 0 0", "key E");
        await guest.Until("find Hammer", o => Active(o, "HammerSad") && o.Contains("HammerHeartPlayer2 at") && Broken(o, "Player2"));
        await guest.Until("find HammerTimer", o => o.Contains("active text \"1\""));
        // After "go" the guest's press breaks Mita's heart.
        await guest.Until("find HammerCan", o => Active(o, "HammerCan"));
        await Reach(host, guest, 13, 0);
        guest.Send("key E");
        await host.Until("find Hammer", o => Active(o, "HammerSmile") && Broken(o, "Mita2"));
        await guest.Until("find Hammer", o => Active(o, "HammerSmile") && Broken(o, "Mita2"));
        // A second round: faces hidden again, and the host's press after "go" breaks another of Mita's hearts.
        host.Send("move 10.5 0 0", "key E");
        await guest.Until("find Hammer", o => !Active(o, "HammerSmile") && Active(o, "HammerCan"));
        host.Send("move 13 0 0", "key E");
        await guest.Until("find Hammer", o => Active(o, "HammerSmile") && Broken(o, "Mita1") && !Broken(o, "Player1"));
    }

    [Fact]
    public async Task Each_door_lamp_switch_pressed_on_either_side_turns_the_lamp_on_both()
    {
        using var host = Game.Start(Game.NewFolder(), new { Port = Game.FreePort() });
        using var guest = Game.Start(Game.NewFolder());
        await InScene(host, guest, "Chapter3", "NovellaSwitch");
        host.Send("move 15.5 0 0", "key E");
        await guest.Until("find DoorLamp", o => Glows(o));
        await Reach(host, guest, 18, 0);
        guest.Send("key E");
        await host.Until("find DoorLamp", o => !Glows(o));
        await guest.Until("find DoorLamp", o => !Glows(o));
        // An idle lamp leaves the world as it is: the saved lamp holds the revision of its two presses, not one a frame.
        host.Send("key F8", "click Players", "click Save shared checkpoint");
        var save = Path.Combine(host.Config, "server", "saves", "MimeZa", "multiplayer", "default.json");
        await Game.Until(() => File.Exists(save) && File.ReadAllText(save).Contains(@"Location17_DoorLamp[0]\u0022:\u00221|2|0|0|0|0|0|1|0\u0022"));
        await host.Status(s => s.GetProperty("AdapterStatus").GetString()!.Contains("Native minigames: 1 hammers, 1 lamps; 0 guard failures, 0 errors"));
    }

    static int Marks(string found, string side) => Regex.Matches(found, "^BoardMark" + side + @"\d at .* active\b", RegexOptions.Multiline).Count;
    static bool Broken(string found, string heart) => Regex.IsMatch(found, "^HammerHeart" + heart + @" at .* sprite HeartBroke$", RegexOptions.Multiline);
    static bool Glows(string found) => Regex.IsMatch(found, @"^DoorLamp at .* glow \(1\.00, 1\.00, 1\.00\)$", RegexOptions.Multiline);
}
