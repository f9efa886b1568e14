/*
 * Tests the client's rules directly, with no game scene and no running game. Cases cover resume
 * tokens, loading and saving settings, refusing to host without a server program, rebuilding
 * avatars, the animation wire format, menu text fields, join argument checks and event acks. Only
 * the ack test starts a real in-process server. xUnit builds a new instance of the class for each
 * test, so each test has its own temporary folder: the constructor points the loader at it and
 * Dispose deletes it. Settings and status files written by one case therefore never reach another.
 */
using System.Text.Json;
using MimeZa.Client;
using MimeZa.MultiplayerUI;
using MimeZa.Networking;
using MimeZa.PlayerSync;
using UnityEngine;

namespace MimeZa.Tests;

// The client-side rules that hosting, joining, reconnecting, settings and player sync rest on.
public sealed class ClientRulesTests : IDisposable
{
    /// <summary>
    /// The loader's root for this instance, with its config folder inside it, so ClientSettings and
    /// LocalServer paths resolve under it.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("mimeza-rules-").FullName;

    public ClientRulesTests()
    {
        // The paths must be set before Load runs, so that the plug-in looks at this empty folder.
        StandInPlayerLoop.SetLoaderPaths(root, Path.Combine(root, "config"));
        // This folder has no build files, so the plug-in refuses it, having set its logger first.
        new Plugin().Load();
    }

    /// <summary>
    /// Deletes recursively, including any settings or status files a test wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Only the first row gets the token, and it differs from the remembered server only in the
    /// letter case of the address and the pin. Every other row changes the address, port, pin or
    /// host flag, and For then returns the empty string, not null.
    /// </summary>
    [Theory]
    [InlineData("LOCALHOST", 7777, "ab:cd", false, "token")]
    [InlineData("127.0.0.1", 7777, "ABCD", false, "")]
    [InlineData("localhost", 7778, "ABCD", false, "")]
    [InlineData("localhost", 7777, "ABCE", false, "")]
    [InlineData("localhost", 7777, "ABCD", true, "")]
    public void A_resume_token_is_handed_out_only_for_the_same_server(string address, int port, string pin, bool host, string expected)
    {
        var resume = new ResumeSession();
        resume.Remember(new("localhost", 7777, "AB:CD", false), "token");
        Assert.Equal(expected, resume.For(new(address, port, pin, host)));
    }

    /// <summary>
    /// A missing file, a literal null and truncated JSON all fall back to a tick rate of 20 and the
    /// name "Player". A file holding 60 loads as 60, though saving would clamp it to 30 as the next
    /// test shows, so Load itself does not clamp.
    /// </summary>
    [Theory]
    [InlineData(null, 20)]
    [InlineData("null", 20)]
    [InlineData("{\"TickRate\":", 20)]
    [InlineData("{\"TickRate\":60}", 60)]
    public void Settings_load_falls_back_to_defaults_and_clamp_only_on_save(string? file, int tickRate)
    {
        // The null row writes nothing, so the fresh folder has no settings file at all.
        if (file is not null) { Directory.CreateDirectory(ClientSettings.Folder); File.WriteAllText(ClientSettings.SettingsPath, file); }
        var settings = ClientSettings.Load();
        Assert.Equal((tickRate, "Player"), (settings.TickRate, settings.PlayerName));
    }

    /// <summary>
    /// Save clamps to the menu's ranges: a tick rate of 60 becomes 30 and 5 becomes 10, and a
    /// player count of 1 becomes 2 and 9 becomes 4.
    /// </summary>
    [Theory]
    [InlineData(60, 1, 30, 2)]
    [InlineData(5, 9, 10, 4)]
    public void Saved_settings_are_clamped_to_the_menus_ranges(int tickRate, int maxPlayers, int savedRate, int savedMax)
    {
        new ClientSettings { TickRate = tickRate, MaxPlayers = maxPlayers }.Save();
        var loaded = ClientSettings.Load();
        Assert.Equal((savedRate, savedMax), (loaded.TickRate, loaded.MaxPlayers));
    }

    /// <summary>
    /// Whatever the status file says, the start must fail on the missing executable instead of
    /// taking over a process. The cases are no file, unparsable JSON, a process id no process is
    /// expected to have, and the test's own id (a live process that is not the server).
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("{")]
    [InlineData("gone")]
    [InlineData("not the server")]
    public async Task Hosting_without_the_server_program_fails_and_reuses_no_other_process(string? status)
    {
        Directory.CreateDirectory(LocalServer.Folder);
        if (status is not null)
            File.WriteAllText(LocalServer.StatusPath, status == "{" ? status : JsonSerializer.Serialize(
                new LocalServer.Status(7777, "", "", "", "", status == "gone" ? int.MaxValue : Environment.ProcessId, "127.0.0.1")));
        using var server = new LocalServer();
        // The executable path names a file that does not exist under the root, so the start can
        // only throw.
        var error = await Assert.ThrowsAsync<FileNotFoundException>(() =>
            server.StartAsync(new ClientSettings { ServerExecutable = Path.Combine(root, "missing") }, "", default));
        Assert.Contains("Install the compiled server folder", error.Message);
    }

    /// <summary>
    /// An avatar build that failed is not retried while its player stays in the snapshot, even
    /// after the missing mesh is added. Only a snapshot without the guest followed by one with the
    /// guest rebuilds it, and the count goes from 0 to 1.
    /// </summary>
    [Fact]
    public void An_avatar_that_failed_to_build_is_built_once_its_player_has_left_and_come_back()
    {
        var source = new GameObject("Player").AddComponent<PlayerMove>();
        var rig = new GameObject("Rig");
        rig.transform.SetParent(source.transform, false);
        source.animPerson = rig.AddComponent<Animator>();
        source.animPerson.runtimeAnimatorController = new RuntimeAnimatorController("PlayerRig");
        // A snapshot with the one guest "g" present in scene "S", or with no players at all.
        static SessionSnapshot Seen(bool there) => new("s", 0, ServerTests.Door, there ? [new("g", "Guest", false, true, new("S", 0, 0, 0, 0))] : []);
        using var avatars = new AvatarManager();
        // The rig has no skinned mesh yet, so the guest's avatar fails.
        avatars.Accept(Seen(true), "h", "S", source);
        var body = rig.AddComponent<SkinnedMeshRenderer>();
        body.sharedMesh = new Mesh { name = "Body" };
        body.bones = new([rig.transform]);
        // The mesh now exists, but the guest never left, so the count below is still 0.
        avatars.Accept(Seen(true), "h", "S", source);
        Assert.Equal(0, avatars.Count);
        avatars.Accept(Seen(false), "h", "S", source);
        avatars.Accept(Seen(true), "h", "S", source);
        Assert.Equal(1, avatars.Count);
    }

    /// <summary>
    /// Each layer keeps only the fraction of its time, printed to three decimals: 2.375 encodes as
    /// "1:0.375". NaN and negative times are dropped, and so is an infinite one, which leaves
    /// "idle". Of five layers only the first four are encoded, so layer 5 is missing from the last
    /// row.
    /// </summary>
    [Theory]
    [InlineData(new[] { 2.375f }, "1:0.375")]
    [InlineData(new[] { float.NaN, -1f, 0.5f }, "3:0.500")]
    [InlineData(new[] { float.PositiveInfinity, -0.5f }, "idle")]
    [InlineData(new[] { 0f, 1f, 2f, 3f, 4f }, "1:0.000;2:0.000;3:0.000;4:0.000")]
    public void Animation_encodes_at_most_four_valid_layers_as_their_cycle(float[] times, string expected) =>
        Assert.Equal(expected, AnimationWire.Encode(times.Select((t, i) => new AnimationLayer(i + 1, t))));

    /// <summary>
    /// A negative layer id is valid, and its time of 2.5 is reduced to 0.500. One bad part sends
    /// the whole text to "idle": five layers, a negative or NaN time, an id that is not a number, a
    /// time of 100001, a third field, or the same time padded with 252 zeros.
    /// </summary>
    [Theory]
    [InlineData("1:0.375;-2:2.5", "1:0.375;-2:0.500")]
    [InlineData("idle", "idle")]
    [InlineData("1:0;2:0;3:0;4:0;5:0", "idle")]
    [InlineData("1:0.5;2:-0.5", "idle")]
    [InlineData("1:0.5;2:NaN", "idle")]
    [InlineData("1:0.5;x:0.5", "idle")]
    [InlineData("1:100001", "idle")]
    [InlineData("1:0.5:1", "idle")]
    [InlineData("1:0.5", "idle", 252)]
    public void Animation_text_with_any_bad_part_decodes_to_no_layers(string value, string reencoded, int padding = 0) =>
        Assert.Equal(reencoded, AnimationWire.Encode(AnimationWire.Parse(value + new string('0', padding))));

    /// <summary>
    /// The starting value is cut to the limit ("123456" becomes "12345"). A non-empty insert
    /// replaces the starting value: "Bob\b" leaves "Bo", because the backspace removes a character.
    /// Tab and newline are ignored, so "\tB\n" leaves "B".
    /// </summary>
    [Theory]
    [InlineData("123456", 5, "", "12345")]
    [InlineData("7777", 5, "1234567", "12345")]
    [InlineData("Ann", 32, "Bob\b", "Bo")]
    [InlineData("Ann", 32, "\tB\n", "B")]
    public void A_menu_field_keeps_to_its_limit_and_ignores_control_keys(string start, int limit, string typed, string expected)
    {
        var field = new TextInputBuffer(start, limit);
        field.Insert(typed);
        Assert.Equal(expected, field.Value);
    }

    /// <summary>
    /// Each row breaks one rule: a pin of 62 characters, a pin of 64 'G's, a blank name, a name of
    /// 33 characters, or a password of 129 characters. Each must throw before anything is sent to
    /// port 1.
    /// </summary>
    [Theory]
    [InlineData('A', 62, "Eve", 0)]
    [InlineData('G', 64, "Eve", 0)]
    [InlineData('a', 64, " ", 0)]
    [InlineData('a', 64, "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefg", 0)]
    [InlineData('a', 64, "Eve", 129)]
    public Task A_join_with_a_bad_pin_name_or_password_is_refused_before_connecting(char pin, int pinLength, string name, int passwordLength) =>
        Assert.ThrowsAsync<ArgumentException>(() => CoopClient.ConnectAsync("127.0.0.1", 1, new string(pin, pinLength), new string('p', passwordLength), name));

    /// <summary>
    /// An ack must lie between the last acked event and the last received one. With two events
    /// received, 3 is refused, 1 is accepted, and 0 is then below the applied mark.
    /// </summary>
    [Fact]
    public async Task Acks_stay_between_the_applied_and_received_events_of_the_current_epoch()
    {
        var folder = ServerTests.NewFolder(2);
        await using (var server = await ServerTests.InProcess.StartAsync(folder))
        {
            await using var host = await ServerTests.Connect(server.Status, "Host", server.Status.HostKey);
            // A pin as other tools show it: lower case, in colon-separated pairs.
            var pin = string.Join(":", server.Status.CertificatePin.ToLowerInvariant().Chunk(2).Select(p => new string(p)));
            // The guest joins with the reformatted pin, so the lower-case form with colons must
            // match the server's pin.
            await using var guest = await CoopClient.ConnectAsync("127.0.0.1", server.Status.Port, pin, server.Status.Password, "Guest");
            await host.PublishGameEventAsync("trigger", "t1", "{}", "S");
            await host.PublishGameEventAsync("trigger", "t2", "{}", "S");
            await ServerTests.Until(() => guest.LastReceivedGameEventSequence == 2);
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => guest.AckGameEventsAsync(3));
            await guest.AckGameEventsAsync(1);
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => guest.AckGameEventsAsync(0));

            var epoch = guest.EventEpoch;
            await host.PublishCheckpointAsync(ServerTests.Door, 0, "saved-game");
            await ServerTests.Until(() => guest.EventEpoch != epoch);
            // An ack for the replaced epoch is dropped, whatever its range; the new one starts at its checkpoint.
            await guest.AckGameEventsAsync(9, epoch);
            // In the new epoch, 1 is below its start and is refused, while 2 is accepted.
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => guest.AckGameEventsAsync(1));
            await guest.AckGameEventsAsync(2);
        }
        // Runs after the await using block, so the server is disposed before its folder is
        // removed.
        Directory.Delete(folder, true);
    }
}
