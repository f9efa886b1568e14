// Stands in for the game window: frames at about 60 per second, with keyboard, mouse and screen replaced by commands on standard input.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace StandInHost;

sealed class Shell
{
    const double Step = 1.0 / 60;
    // Input is taken in one frame and what it changed is drawn in the next.
    const int Settle = 2;
    const string Help = "commands: frames N | wait SECONDS | key NAME | click N | click TEXT | type TEXT | screen | move X Y Z | scene NAME | find NAME | quit";
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    readonly Stopwatch clock = Stopwatch.StartNew();
    int frames;
    double waitUntil;

    public void Run()
    {
        var lines = new BlockingCollection<string>();
        new Thread(() => { for (string? line; (line = Console.ReadLine()) is not null;) lines.Add(line); lines.CompleteAdding(); }) { IsBackground = true }.Start();
        double last = clock.Elapsed.TotalSeconds;
        while (true)
        {
            var sleep = last + Step - clock.Elapsed.TotalSeconds;
            if (sleep > 0) Thread.Sleep(TimeSpan.FromSeconds(sleep));
            var now = clock.Elapsed.TotalSeconds;
            StandInPlayerLoop.Frame((float)Math.Min(now - last, .1));
            last = now;
            if (frames > 0) frames--;
            // Commands run between frames; one that feeds input, or asks for frames or time, lets the loop run first.
            while (frames == 0 && clock.Elapsed.TotalSeconds >= waitUntil)
            {
                if (!lines.TryTake(out var line)) { if (lines.IsCompleted) goto quit; break; }
                try { if (!Command(line.TrimEnd('\r'))) goto quit; }
                catch (Exception e) when (e is FormatException or OverflowException or ArgumentException) { Say("bad command: " + e.Message + "\n" + Help); }
            }
        }
    quit:
        StandInPlayerLoop.Quit();
    }

    bool Command(string line)
    {
        var space = line.IndexOf(' ');
        var name = space < 0 ? line.Trim() : line[..space];
        var rest = space < 0 ? "" : line[(space + 1)..];
        switch (name)
        {
            case "": break;
            case "quit": return false;
            case "frames": frames = int.Parse(rest, Invariant); break;
            case "wait": waitUntil = clock.Elapsed.TotalSeconds + double.Parse(rest, Invariant); break;
            case "key": StandInPlayerLoop.PressKey(rest.Trim()); frames = Settle; break;
            case "type": StandInPlayerLoop.TypeText(rest); frames = Settle; break;
            case "click": Click(rest.Trim()); break;
            case "screen": Screen(); break;
            case "move": Move(rest); break;
            case "scene": Load(rest.Trim()); break;
            case "find": Find(rest.Trim()); break;
            default: Say("unknown command: " + name + "\n" + Help); break;
        }
        return true;
    }

    static void Say(string text) { lock (Console.Out) Console.WriteLine(text); }
    static string Flat(string text) => text.Replace("\r", "").Replace("\n", " / ");
    // Adding zero turns -0 into 0.
    static string Point(Vector3 v) => string.Format(Invariant, "({0:0.00}, {1:0.00}, {2:0.00})", v.x + 0f, v.y + 0f, v.z + 0f);

    // What GUI drew last frame, numbered as click takes them, then the clipboard.
    static void Screen()
    {
        var text = new StringBuilder();
        var items = StandInPlayerLoop.GuiItems;
        for (var i = 0; i < items.Count; i++)
            text.Append(Invariant, $"{i,3} {items[i].Kind,-7} {Flat(items[i].Text)}{(items[i].Enabled ? "" : "  (disabled)")}\n");
        text.Append("clipboard: ").Append(StandInPlayerLoop.Clipboard.Replace("\n", "\n           "));
        Say(text.ToString());
    }

    // By number, else by text: an exact box first, then a box that contains the text.
    void Click(string what)
    {
        var items = StandInPlayerLoop.GuiItems;
        var boxes = Enumerable.Range(0, items.Count).Where(i => items[i].Kind is "Box" or "Button").ToArray();
        int index = int.TryParse(what, NumberStyles.None, Invariant, out var n) && n < items.Count ? n
            : boxes.Where(i => items[i].Text == what).Concat(boxes.Where(i => items[i].Text.Contains(what, StringComparison.OrdinalIgnoreCase))).DefaultIfEmpty(-1).First();
        if (index < 0) { Say("nothing to click: " + what); return; }
        StandInPlayerLoop.Click(index);
        frames = Settle;
        Say($"clicked {index} {Flat(items[index].Text)}");
    }

    void Move(string rest)
    {
        var p = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(x => float.Parse(x, Invariant)).ToArray();
        if (p.Length != 3) throw new FormatException("move takes X Y Z");
        var player = Object.FindObjectOfType<PlayerMove>();
        if (!player) { Say("no player in this scene"); return; }
        player!.transform.position = new(p[0], p[1], p[2]);
        frames = Settle;
        Say("player at " + Point(player.transform.position));
    }

    void Load(string scene)
    {
        if (!Scenes.Names.Contains(scene)) { Say("unknown scene: " + scene + "; scenes: " + string.Join(", ", Scenes.Names)); return; }
        SceneManager.LoadScene(scene);
        frames = Settle;
        Say("loading " + scene);
    }

    // What the object shows: its text, its sprite, or the glow of its material.
    static string Shows(GameObject g) =>
        g.GetComponent<UnityEngine.UI.Text>() is { } t && t ? $" text \"{Flat(t.text)}\"" :
        g.GetComponent<UnityEngine.UI.Image>() is { } i && i && i.sprite is { } s && s ? " sprite " + s.name :
        g.GetComponent<Renderer>() is { } r && r && r.material is { } m && m && m.GetColor("_EmissionColor") is var c ? string.Format(Invariant, " glow ({0:0.00}, {1:0.00}, {2:0.00})", c.r, c.g, c.b) : "";

    // Every object whose name is or begins with NAME, inactive ones too, with the states its animator plays.
    static void Find(string name)
    {
        var found = Object.FindObjectsOfType<GameObject>(true).Where(g => g.name.StartsWith(name, StringComparison.Ordinal))
            .Select(g => $"{g.name} at {Point(g.transform.position)} rotation {Point(g.transform.eulerAngles)} {(g.activeInHierarchy ? "active" : "inactive")}" +
                Shows(g) + (g.GetComponent<Animator>() is { } a && a ? " playing " + string.Join(", ", StandInPlayerLoop.AnimatorStates(a)) : "")).ToArray();
        Say(found.Length == 0 ? "not found: " + name : string.Join("\n", found));
    }
}
