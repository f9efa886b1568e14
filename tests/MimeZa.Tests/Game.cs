using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

// Each game test starts its own game and server processes on a machine of two cores: one test at a time keeps their timings.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MimeZa.Tests;

// The stand-in game process (stubs/Host) with its game folder, driven through its standard input as a user would.
internal sealed class Game : IDisposable
{
    /// <summary>
    /// Swaps tests/MimeZa.Tests for stubs/Host in this test's output path. A path such as
    /// …/tests/MimeZa.Tests/bin/Debug/X/ becomes …/stubs/Host/bin/Debug/X/Host.dll, so both
    /// projects must be built with the same configuration.
    /// </summary>
    static readonly string HostDll = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "MimeZa.Tests"), Path.Combine("stubs", "Host")), "Host.dll");
    readonly Process process;
    readonly StringBuilder output = new();
    /// <summary>
    /// Length of output already handed out by an Until that sent no command.
    /// </summary>
    int mark;
    public string Folder { get; }
    public string Config => Path.Combine(Folder, "BepInEx", "config", "MimeZa");
    public string Output { get { lock (output) return output.ToString(); } }

    Game(string folder)
    {
        Folder = folder;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(HostDll); start.ArgumentList.Add(folder);
        process = Process.Start(start)!;
        // Both handlers run on reader threads and append under the same lock, so lines from either
        // stream are never interleaved mid-line.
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
    /// <summary>
    /// Binds port 0 so the system picks a free port, reads that port, then releases it for the
    /// caller.
    /// </summary>
    public static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); var port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port; }
    /// <summary>
    /// The first non-space run after "name: ", or the empty string when there is none.
    /// </summary>
    public static string Value(string screen, string name) => Regex.Match(screen, name + @": (\S+)").Groups[1].Value;
    /// <summary>
    /// The numbered lines of the screen listing, without their number: kind, then text.
    /// </summary>
    public static string[] Items(string screen) => Regex.Matches(screen, @"^\s*\d+ (.*)$", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToArray();
    // Whether the object's turn about the up axis is within a degree of yaw.
    public static bool Yaw(string found, string name, float yaw) =>
        Regex.Match(found, "^" + name + @" at .* rotation \([^,]+, ([^,]+),", RegexOptions.Multiline) is { Success: true } m &&
        Math.Abs((float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) - yaw + 540) % 360 - 180) < 1;

    /// <summary>
    /// Flushes after each line so the host's reader thread sees it at once.
    /// </summary>
    public void Send(params string[] lines) { foreach (var line in lines) { process.StandardInput.WriteLine(line); process.StandardInput.Flush(); } }

    // Output since the last call, once the condition holds; the command, if any, is sent again every poll.
    public async Task<string> Until(string? command, Func<string, bool> done)
    {
        var watch = Stopwatch.StartNew();
        while (true)
        {
            int from;
            // Taken before the send, so a poll with a command reads only what came after its own
            // send.
            lock (output) from = output.Length;
            if (command is not null) Send(command);
            await Task.Delay(250);
            string text;
            // Without a command, the text runs from the mark instead, so it gathers everything
            // since the last successful Until.
            lock (output) text = output.ToString(command is null ? mark : from, output.Length - (command is null ? mark : from));
            // Moves the mark past what was returned, so the next command-less Until starts afresh.
            if (done(text)) { lock (output) mark = output.Length; return text; }
            if (watch.Elapsed > TimeSpan.FromSeconds(40) || process.HasExited)
                throw new TimeoutException($"waited for {command}; last output:\n{text}\n---\n{Tail()}");
        }
    }
    public Task<string> Until(Func<string, bool> done) => Until(null, done);
    /// <summary>
    /// "clipboard:" is the last part of the listing, so once it appears the whole listing has
    /// arrived.
    /// </summary>
    public Task<string> Screen() => Until("screen", o => o.Contains("clipboard:"));
    string Tail() { lock (output) return output.ToString(Math.Max(0, output.Length - 4000), Math.Min(4000, output.Length)); }

    // Types into the menu field under its caption: click the box, type, end with Return.
    public async Task Field(string caption, string text, string typing = "")
    {
        // The field's box is listed right after its caption label, hence the click on the label's
        // number + 1. "Label   " matches the kind padded to seven characters.
        var label = Regex.Match(await Screen(), @"^\s*(\d+) Label   " + Regex.Escape(caption) + "$", RegexOptions.Multiline);
        Assert.True(label.Success, caption);
        Send($"click {int.Parse(label.Groups[1].Value) + 1}", typing.Length > 0 ? typing : "type " + text, "key Return");
    }

    public Task<JsonElement> Status(Func<JsonElement, bool> done) => Json(Path.Combine(Config, "runtime-status.json"), done);
    public Task<JsonElement> Settings(Func<JsonElement, bool> done) => Json(Path.Combine(Config, "client.json"), done);
    static async Task<JsonElement> Json(string path, Func<JsonElement, bool> done)
    {
        JsonElement value = default;
        // Read and parse failures, and lookups the predicate makes on a half-written file, count
        // as not yet done. The last value parsed is returned.
        await Until(() => { try { value = JsonDocument.Parse(File.ReadAllText(path)).RootElement; return done(value); } catch (Exception e) when (e is IOException or JsonException or InvalidOperationException or KeyNotFoundException) { return false; } });
        return value;
    }

    public static async Task Until(Func<bool> done)
    {
        // Checks every 200 ms and gives up after 40 seconds.
        for (var watch = Stopwatch.StartNew(); !done(); await Task.Delay(200))
            if (watch.Elapsed > TimeSpan.FromSeconds(40)) throw new TimeoutException("condition not met");
    }

    // Quits the game and waits for the server it hosted, which ends when its game has gone, saving first.
    public void Quit()
    {
        // Writing fails with an IOException if the game has already exited and its input pipe is
        // closed.
        try { Send("quit"); } catch (IOException) { }
        // After 15 seconds the game is killed together with its child processes.
        if (!process.WaitForExit(15_000)) process.Kill(true);
        process.WaitForExit(5_000);
        var server = Path.Combine(Config, "server", "status.json");
        // ArgumentException means no process with that id is running, so there is nothing to wait
        // for.
        if (File.Exists(server))
            try { using var p = Process.GetProcessById(JsonDocument.Parse(File.ReadAllText(server)).RootElement.GetProperty("ProcessId").GetInt32()); p.WaitForExit(15_000); }
            catch (ArgumentException) { }
    }

    public void Dispose()
    {
        Quit();
        process.Dispose();
        // Files still held open are left behind rather than failing the test.
        try { Directory.Delete(Folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
