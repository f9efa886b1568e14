/*
 * Writes the scene name, plus the GameController's cutscene and async-loading flags when one
 * exists, into a shared string dictionary. On the receiving side it compares those keys with the
 * local scene to choose a status text. Scan must run first, because Capture reads the controller
 * that Scan found.
 */
using UnityEngine;

namespace MimeZa.GameIntegration;

internal sealed class StoryDiagnostics
{
    private GameController? controller;
    private string scene = "";

    public string Status { get; private set; } = "story progression unsupported";

    internal void Scan(string scene)
    {
        this.scene = scene; controller = null;
        controller = UnityEngine.Object.FindObjectOfType<GameController>();
        Status = "story progression unsupported";
    }

    internal void Capture(Dictionary<string, string> state)
    {
        state["story:observedScene"] = scene;
        // The second test uses Unity's overloaded bool, which catches a controller destroyed since
        // Scan.
        if (controller is null || !controller) return;
        state["story:observedCutscene"] = controller.cutsceneRun ? "1" : "0";
        state["story:observedLoading"] = controller.asyncLoadNextScene is null ? "0" : "1";
        Status = controller.cutsceneRun ? "host cutscene active; cooperative cutscenes unsupported" : "story progression unsupported";
    }

    internal void Observe(Dictionary<string, string> state)
    {
        if (state.TryGetValue("story:observedScene", out var hostScene) && hostScene != scene) { Status = "host scene differs; automatic story transition unsupported"; return; }
        if (state.TryGetValue("story:observedCutscene", out var cutscene) && cutscene == "1") { Status = "host cutscene active; cooperative cutscenes unsupported"; return; }
        Status = "story progression unsupported";
    }

}
