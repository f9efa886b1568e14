/*
 * Mirrors door and Mita state from the host to guests, for scenes named in two semicolon-separated
 * lists. Scan first restores previously suppressed objects, then rebuilds both replica maps for
 * the new scene, keyed by path-based ids. SetAuthority switches between restoring the objects
 * (host) and suppressing them (guest). On the host, Capture produces an id-to-text map and
 * TryInteraction runs door requests. On guests, Apply pushes received text into the matching
 * replicas, and story diagnostics see both sides. Per-object failures are counted in an error
 * tally instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace MimeZa.GameIntegration;

/// <summary>
/// Host-authoritative adapter for doors and Mita characters in enabled scenes.
/// The host captures their state; guests suppress the local objects and apply
/// the captured values.
/// </summary>
public sealed class SceneReplication : IDisposable
{
    private readonly HashSet<string> doorScenes;
    private readonly HashSet<string> mitaScenes;
    private readonly Dictionary<string, DoorReplica> doors = new(StringComparer.Ordinal);
    private readonly Dictionary<string, MitaReplica> mitas = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the last unscaled time at which each player id issued a door command. It is capped at
    /// eight players and cleared on every rescan.
    /// </summary>
    private readonly Dictionary<string, float> interactionTimes = new(StringComparer.Ordinal);
    private readonly StoryDiagnostics storyDiagnostics = new();
    /// <summary>
    /// Starts true, so objects stay untouched until SetAuthority(false) suppresses them.
    /// </summary>
    private bool host = true;
    private bool disposed;
    private string scene = "";
    private int errors;
    /// <summary>
    /// Captured at construction. AssertMainThread compares every public call against it, because
    /// Unity objects may only be used on their main thread.
    /// </summary>
    private readonly int mainThread = Environment.CurrentManagedThreadId;
    public SceneReplication(string enabledDoorScenes = "", string enabledMitaScenes = "")
    {
        doorScenes = StateWire.ParseScenes(enabledDoorScenes);
        mitaScenes = StateWire.ParseScenes(enabledMitaScenes);
    }

    public string Status => $"{scene}: {doors.Count} experimental doors, {mitas.Count} experimental Mita mirrors; {storyDiagnostics.Status}; adapter errors {errors}";

    public void Scan(string scene)
    {
        AssertMainThread();
        if (disposed) return;
        // Restores objects from the previous scan before dropping them, so a guest doesn't leave
        // old objects suppressed.
        RestoreAndClear();
        this.scene = scene ?? "";
        errors = 0;
        // A door is mirrored only when the scene is enabled and CanMirror accepts it. Ids over 512
        // characters are skipped, and a duplicate id makes Add throw, which counts as an error.
        if (doorScenes.Contains(this.scene))
            foreach (var door in UnityEngine.Object.FindObjectsOfType<ObjectDoor>(true))
                if (InScene(door, this.scene))
                    try
                    {
                        if (!DoorReplica.CanMirror(door)) continue;
                        string id = StableId("door", door, this.scene);
                        if (id.Length <= 512) doors.Add(id, new DoorReplica(door));
                    }
                    catch { errors++; }
        // Mita characters are collected only if the scene also holds one of these location or mob
        // components.
        if (mitaScenes.Contains(this.scene) && (UnityEngine.Object.FindObjectsOfType<Location6_MitaKiller>(true).Any(x => InScene(x, this.scene)) ||
            UnityEngine.Object.FindObjectsOfType<Location8_MitaBrokeLife>(true).Any(x => InScene(x, this.scene)) ||
            UnityEngine.Object.FindObjectsOfType<Location11_BlackMita>(true).Any(x => InScene(x, this.scene)) ||
            UnityEngine.Object.FindObjectsOfType<Location18_Mita>(true).Any(x => InScene(x, this.scene)) ||
            UnityEngine.Object.FindObjectsOfType<Mob_ChibiMita>(true).Any(x => InScene(x, this.scene))))
            foreach (var mita in UnityEngine.Object.FindObjectsOfType<MitaPerson>(true))
                if (InScene(mita, this.scene))
                    try
                    {
                        // A MitaPerson referenced by an in-scene MitaEvent or MitaAIMovePoint is
                        // skipped, so it is neither mirrored nor suppressed.
                        if (UnityEngine.Object.FindObjectsOfType<MitaEvent>(true).Any(x => InScene(x, this.scene) && x.scrmp && x.scrmp.GetInstanceID() == mita.GetInstanceID())) continue;
                        if (UnityEngine.Object.FindObjectsOfType<MitaAIMovePoint>(true).Any(x => InScene(x, this.scene) && x.mita && x.mita.GetInstanceID() == mita.GetInstanceID())) continue;
                        string id = StableId("mita", mita, this.scene);
                        if (id.Length <= 512) mitas.Add(id, new MitaReplica(mita, this.scene));
                    }
                    catch { errors++; }
        storyDiagnostics.Scan(this.scene);
        // A guest suppresses newly scanned objects here, because SetAuthority returns early when
        // the role has not changed.
        if (!host) SuppressGuests();
    }

    public void SetAuthority(bool host)
    {
        AssertMainThread();
        if (disposed || this.host == host) return;
        this.host = host;
        if (host) Restore(); else SuppressGuests();
    }

    public Dictionary<string, string> Capture()
    {
        AssertMainThread();
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // Guests and disposed instances get an empty map. Dead replicas are left out, so guests
        // keep their last applied value for those ids.
        if (disposed || !host) return values;
        foreach (var item in doors) try { if (item.Value.Alive) values[item.Key] = item.Value.Capture(); } catch { errors++; }
        foreach (var item in mitas) try { if (item.Value.Alive) values[item.Key] = item.Value.Capture(); } catch { errors++; }
        storyDiagnostics.Capture(values);
        return values;
    }

    public void Apply(Dictionary<string, string> values)
    {
        AssertMainThread();
        // Replicas with no matching key are left unchanged.
        if (disposed || host || values == null) return;
        foreach (var item in doors)
            if (values.TryGetValue(item.Key, out string text)) try { item.Value.Apply(text); } catch { errors++; }
        foreach (var item in mitas)
            if (values.TryGetValue(item.Key, out string text)) try { item.Value.Apply(text); } catch { errors++; }
        storyDiagnostics.Observe(values);
    }

    public bool TryInteraction(string playerId, string objectId, string action, Vector3 requesterPosition)
    {
        AssertMainThread();
        // Accepts only the host, a non-blank player id of at most 128 characters, and an action of
        // exactly open or close.
        if (disposed || !host || string.IsNullOrWhiteSpace(playerId) || playerId.Length > 128 ||
            (action != "open" && action != "close")) return false;
        // Requires the requester to be within 3 units, compared as squared distance 9. Offsets of
        // 2 and 2 give 8 and pass; offsets of 3 and 1 give 10 and fail.
        if (!IsFinite(requesterPosition) || !doors.TryGetValue(objectId, out var d) || !d.Alive || !d.CanCommand ||
            (d.Position - requesterPosition).sqrMagnitude > 9f) return false;
        // A ninth new player is refused rather than evicting an older entry. Entries are dropped
        // only by the next Scan or Dispose.
        if (!interactionTimes.ContainsKey(playerId) && interactionTimes.Count >= 8) return false;
        // A repeat request within 0.15 seconds of unscaled time is refused. The timestamp is
        // stored before the command runs, even if the command then fails.
        if (interactionTimes.TryGetValue(playerId, out float last) && Time.unscaledTime - last < 0.15f) return false;
        interactionTimes[playerId] = Time.unscaledTime;
        try { return d.Command(action == "open"); } catch { errors++; return false; }
    }

    public string GetNearestDoor(Vector3 position, float radius = 3f)
    {
        AssertMainThread();
        // Radius must be in (0, 3]. The comparison is strict, so a door exactly at the radius is
        // not returned.
        if (disposed || !IsFinite(position) || !float.IsFinite(radius) || radius is <= 0 or > 3f) return null;
        string nearest = null;
        float best = radius * radius;
        foreach (var item in doors)
            if (item.Value.Alive && item.Value.CanCommand)
            {
                float distance = (item.Value.Position - position).sqrMagnitude;
                if (distance < best) { best = distance; nearest = item.Key; }
            }
        return nearest;
    }

    /// <summary>
    /// Unity's overloaded truth test treats a destroyed component as absent.
    /// </summary>
    internal static bool InScene(Component component, string scene) =>
        component && component.gameObject.scene.IsValid() && component.gameObject.scene.name == scene;

    /// <summary>
    /// Builds kind:scene/Root[i]/…/Leaf[i] with escaped names and filtered sibling indexes, then
    /// appends the type and ordinal suffix. Example: a component on Root/Door with no counted
    /// earlier siblings gives door:Scene/Root[0]/Door[0]#Type[0].
    /// </summary>
    internal static string StableId(string kind, Component component, string scene)
    {
        var path = new List<string>();
        for (var current = component.transform; current; current = current.parent)
            path.Add(Uri.EscapeDataString(current.name) + "[" + GameSiblingIndex(current) + "]");
        path.Reverse();
        int ordinal = 0;
        var type = component.GetIl2CppType();
        var all = component.gameObject.GetComponents(type);
        for (int i = 0; i < all.Length; i++)
            if (all[i].GetInstanceID() == component.GetInstanceID())
            {
                // If the component is not found among its same-type siblings, the ordinal stays 0.
                ordinal = i;
                break;
            }
        return kind + ":" + Uri.EscapeDataString(scene) + "/" + string.Join("/", path) +
               StableComponentIdentity.Suffix(type.FullName, ordinal);
    }

    /// <summary>
    /// Counts only earlier siblings whose names don't start with VampCoop_, so adding such objects
    /// doesn't shift ids. For a root, the other scene roots with a lower sibling index are counted
    /// instead.
    /// </summary>
    private static int GameSiblingIndex(Transform current)
    {
        int index = current.GetSiblingIndex();
        int game = 0;
        if (current.parent)
        {
            for (int i = 0; i < index; i++) if (!current.parent.GetChild(i).name.StartsWith("VampCoop_", StringComparison.Ordinal)) game++;
        }
        else
            foreach (var root in current.gameObject.scene.GetRootGameObjects())
                if (root.transform.GetSiblingIndex() < index && !root.name.StartsWith("VampCoop_", StringComparison.Ordinal)) game++;
        return game;
    }

    internal static bool IsFinite(Vector3 value) => float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);

    private void SuppressGuests()
    {
        foreach (var item in doors) try { item.Value.Suppress(); } catch { errors++; }
        foreach (var item in mitas) try { item.Value.Suppress(); } catch { errors++; }
    }

    private void Restore()
    {
        foreach (var item in doors) try { item.Value.Restore(); } catch { errors++; }
        foreach (var item in mitas) try { item.Value.Restore(); } catch { errors++; }
    }

    private void RestoreAndClear()
    {
        Restore();
        doors.Clear();
        mitas.Clear();
        interactionTimes.Clear();
    }

    private void AssertMainThread()
    {
        if (Environment.CurrentManagedThreadId != mainThread)
            throw new InvalidOperationException("SceneReplication must run on the Unity main thread that constructed it.");
    }

    public void Dispose()
    {
        AssertMainThread();
        // Restores local objects before marking the instance disposed. Later calls do nothing.
        if (disposed) return;
        RestoreAndClear();
        disposed = true;
    }
}
