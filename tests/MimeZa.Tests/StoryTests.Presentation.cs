/*
 * The tests bring both processes into Chapter4 through InScene and walk the host, or the guest
 * through Reach, to a spot before pressing E. They then step the dialogue with Space and poll find
 * on both sides for phone, world-line and cutscene markers. A guest's press is expected to act
 * only through the host, so checks usually look at the host's state and then the guest's. Adapter
 * status counts and zero guard failures close most tests.
 */
namespace MimeZa.Tests;

// Chapter4's story presentation, run by a host and a guest process: the phone quest dialogue, a dialogue line in the world and a cutscene.
public sealed partial class StoryTests
{
    [Fact]
    public async Task The_phone_dialogue_the_host_opens_advances_on_both_from_either_players_Space_and_ends_on_both()
    {
        using var host = Game.Start(Game.NewFolder(), new { Port = Game.FreePort() });
        using var guest = Game.Start(Game.NewFolder());
        await InScene(host, guest, "Chapter4", "PhoneSwitch");
        // The host opens the phone, and the test waits on the guest so that the frame must have
        // crossed to it.
        host.Send("move 8 0 1", "key E");
        await guest.Until("find PhoneFrame", o => Active(o, "PhoneFrame"));
        // Space prints the line; the next goes on to the second line, and the one after prints it.
        host.Send("key Space");
        await guest.Until("find PhoneLine1", o => Active(o, "PhoneLine1"));
        host.Send("key Space", "key Space");
        await guest.Until("find PhoneLine2", o => Active(o, "PhoneLine2"));
        // The guest's Space asks the host, which goes on past the last line.
        guest.Send("key Space");
        // The prefix "Phone" lists every phone object, so one find checks PhoneEnd on and
        // PhoneFrame off together.
        await host.Until("find Phone", o => Active(o, "PhoneEnd") && !Active(o, "PhoneFrame"));
        await guest.Until("find Phone", o => Active(o, "PhoneEnd") && !Active(o, "PhoneFrame"));
        // The guest's status must show that its forwarded Space was answered and no request is
        // still open.
        await guest.Status(s => s.GetProperty("StoryEventStatus").GetString()!.EndsWith("All story actions accepted"));
        foreach (var game in new[] { host, guest })
            await game.Status(s => s.GetProperty("AdapterStatus").GetString() is { } a && a.Contains("Story presentation: 2 dialogues, 1 cutscenes; 0 guard failures, 0 errors")
                && a.Contains("Mobile quest dialogue: 1 players, 1 authored dialogues; 0 guard failures"));
    }

    [Fact]
    public async Task The_phones_side_buttons_pressed_on_either_side_switch_the_side_on_both_while_its_dialogue_shows()
    {
        using var host = Game.Start(Game.NewFolder(), new { Port = Game.FreePort() });
        using var guest = Game.Start(Game.NewFolder());
        await InScene(host, guest, "Chapter4", "PhoneSwitch");
        host.Send("move 8 0 1", "key E");
        await guest.Until("find PhoneFrame", o => Active(o, "PhoneFrame"));
        // A host press at z 3 switches the phone to its right side. The guest's press at z -3
        // below switches it back.
        host.Send("move 8 0 3", "key E");
        await guest.Until("find PhoneSideRight", o => Active(o, "PhoneSideRight"));
        // The guest's press is asked of the host.
        guest.Send("move 8 0 -3", "key E");
        await host.Until("find PhoneSideRight", o => o.Contains("PhoneSideRight at") && !Active(o, "PhoneSideRight"));
        await guest.Until("find PhoneSideRight", o => o.Contains("PhoneSideRight at") && !Active(o, "PhoneSideRight"));
        // The left side's two lines, each printed and gone on from, end the dialogue; a press then changes nothing.
        host.Send("key Space", "key Space", "key Space", "key Space");
        await guest.Until("find Phone", o => Active(o, "PhoneEnd") && !Active(o, "PhoneFrame"));
        // The wait holds the guest's shell for a second, so the assertions below read the side a
        // second after the press and not at once.
        guest.Send("move 8 0 3", "key E", "wait 1");
        Assert.False(Active(await guest.Until("find PhoneSideRight", o => o.Contains("PhoneSideRight at")), "PhoneSideRight"));
        Assert.False(Active(await host.Until("find PhoneSideRight", o => o.Contains("PhoneSideRight at")), "PhoneSideRight"));
        foreach (var game in new[] { host, guest })
            await game.Status(s => s.GetProperty("AdapterStatus").GetString()!.Contains("Mobile quest dialogue: 1 players, 1 authored dialogues; 0 guard failures"));
        Assert.DoesNotContain("Skipped story event", host.Output + guest.Output);
    }

    [Fact]
    public async Task A_dialogue_line_in_the_world_ends_on_both_by_its_time_and_by_the_hosts_skip_but_not_by_the_guests()
    {
        using var host = Game.Start(Game.NewFolder(), new { Port = Game.FreePort() });
        using var guest = Game.Start(Game.NewFolder());
        await InScene(host, guest, "Chapter4", "PhoneSwitch");
        host.Send("move 11 0 1", "key E");
        await guest.Until("find WorldLine1", o => Active(o, "WorldLine1"));
        // The guest's skip ends it on neither side; its 8 s do, on both.
        guest.Send("key Space");
        // These waits pass as soon as WorldLine1Done is listed, so they read it just after the
        // guest's skip, while it must still be off.
        Assert.False(Active(await guest.Until("find WorldLine1Done", o => o.Contains("WorldLine1Done at")), "WorldLine1Done"));
        Assert.False(Active(await host.Until("find WorldLine1Done", o => o.Contains("WorldLine1Done at")), "WorldLine1Done"));
        // Only the line's own timer can turn these on, so the wait lasts about its 8 seconds.
        await host.Until("find WorldLine1", o => Active(o, "WorldLine1Printed") && Active(o, "WorldLine1Done"));
        await guest.Until("find WorldLine1", o => Active(o, "WorldLine1Printed") && Active(o, "WorldLine1Done"));

        // The host's skip ends the second line at once.
        host.Send("move 11 0 5", "key E", "key Space");
        // The host's skip goes in the same Send as the press that starts the line, so Done must
        // already be on when first listed.
        Assert.True(Active(await host.Until("find WorldLine2Done", o => o.Contains("WorldLine2Done at")), "WorldLine2Done"));
        await guest.Until("find WorldLine2", o => Active(o, "WorldLine2Printed") && Active(o, "WorldLine2Done"));
    }

    [Fact]
    public async Task A_cutscene_started_by_either_player_plays_and_ends_on_both()
    {
        using var host = Game.Start(Game.NewFolder(), new { Port = Game.FreePort() });
        using var guest = Game.Start(Game.NewFolder());
        await InScene(host, guest, "Chapter4", "PhoneSwitch");
        host.Send("move 14 0 1");
        // Reach puts the guest at the same spot and waits until the host sees it there, so either
        // player's E is in range of the switch.
        await Reach(host, guest, 14, 1);
        // Each round waits for both sides to play and then stop before the next starter presses.
        // The guest's round therefore also shows that the cutscene starts again after it ends.
        foreach (var starter in new[] { host, guest })
        {
            starter.Send("key E");
            await host.Until("find CutscenePlaying", o => Active(o, "CutscenePlaying"));
            await guest.Until("find CutscenePlaying", o => Active(o, "CutscenePlaying"));
            await host.Until("find CutscenePlaying", o => !Active(o, "CutscenePlaying"));
            await guest.Until("find CutscenePlaying", o => !Active(o, "CutscenePlaying"));
        }
    }
}
