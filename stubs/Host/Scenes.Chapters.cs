// Stands in for the scene data of the ways through the story: each story scene's exit and save point, Chapter2's
// background load, Chapter5's loading screen, Chapter1's trigger zone and timed event, and the menu scene's button.
using UnityEngine;
using UnityEngine.Events;
using Object = UnityEngine.Object;

namespace StandInHost;

static partial class Scenes
{
    // A story scene's own content at x <= -4: its exit to the next chapter (at -4, 0, -2) and a save point (at -4, 0, 1).
    static void Ways(string scene)
    {
        var black = Object.FindObjectOfType<BlackScreen>()!;
        Switch("Exit", new(-4, 0, -2), black, nameof(BlackScreen.NextLevel), PersistentListenerMode.String, story[(Array.IndexOf(story, scene) + 1) % story.Length]);
        var save = Switch("SavePoint", new(-4, 0, 1), null, "");
        StandInPlayerLoop.AddPersistentCall(save.eventClick, save.gameObject.AddComponent<Scene_Load>(), nameof(Scene_Load.SaveGame), PersistentListenerMode.String, scene + "Lamp");
        if (scene == "Chapter1") { Zone(); Timer(); }
        if (scene == "Chapter2") Preload();
        // Chapter5 comes in behind a loading screen that removes itself after 3 s.
        if (scene == "Chapter5") new GameObject("LoadingScreen").AddComponent<SceneLoading_Preloading>().timeDelete = 3;
    }

    // Chapter1 loads in the background from one switch (at -4, 0, 4), held by its pause, and goes from another (at -4, 0, 7).
    static void Preload()
    {
        var load = new GameObject("SceneLoad").AddComponent<Scene_Load>();
        load.transform.position = new(-6, 0, 7);
        load.nameSceneLoad = "Chapter1";
        load.nextOnReadyProgress = true;
        load.loadPause = true;
        Switch("Preload", new(-4, 0, 4), load, nameof(Scene_Load.StartLoad));
        Switch("Portal", new(-4, 0, 7), load, nameof(Scene_Load.GoSceneAfterPause));
    }

    // A zone 2 m wide around (-8, 0, 0) whose target is the player: entering shows ZoneMarker, leaving hides it.
    static void Zone()
    {
        var marker = Marker("ZoneMarker", new(-8, 3, 0));
        var trigger = Zone("Zone", new(-8, 0, 0), new(2, 4, 2), GlobalTag.player);
        Show(trigger.eventEnter, marker, true);
        Show(trigger.eventExit, marker, false);
    }

    // A switch (at -4, 0, -5) starts a 2 s timer that then shows TimerMarker.
    static void Timer()
    {
        var timer = new GameObject("Timer").AddComponent<Time_SimpleEvent>();
        timer.transform.position = new(-6, 0, -5);
        timer.time = 2;
        Show(timer._event, Marker("TimerMarker", new(-6, 3, -5)), true);
        Switch("TimerSwitch", new(-4, 0, -5), timer, nameof(Time_SimpleEvent.StartTime));
    }

    // The menu's "New game" button starts the first chapter.
    static void MenuButton()
    {
        var button = new GameObject("ButtonPlay").AddComponent<ButtonMouseMenu>();
        button.text = "New game";
        button.place = new(40, 900, 240, 60);
        StandInPlayerLoop.AddPersistentCall(button.eventClick, Object.FindObjectOfType<BlackScreen>()!, nameof(BlackScreen.NextLevel), PersistentListenerMode.String, First);
    }
}
