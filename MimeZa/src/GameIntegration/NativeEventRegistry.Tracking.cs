namespace MimeZa.GameIntegration;

/// <summary>
/// Outcome of screening a native event: whether it runs locally, is published, or becomes a
/// request.
/// </summary>
public readonly record struct NativeEventDispatch(bool Allow, bool Publish, bool Request);

public readonly record struct VisibilityCallbackBinding(int Persistent, int Runtime, string Method, bool BoolMode, int TargetId, bool DedicatedCamera);

public sealed partial class NativeEventRegistry
{
    // Registers one authored UnityEvent of a scanned component. An id given by the caller (a
    // trigger's) keeps that caller's replay; otherwise the event gets its own id and replays itself.
    private void Track(UnityEngine.Component native, string member, UnityEngine.Events.UnityEvent? value, string? id)
    {
        if (value is null) return;
        var visibility = native as Mesh_VisibleEvents;
        bool entering = member == "eventVisibleEnter";
        if (visibility is not null && !entering && member != "eventVisibleExit") visibility = null;
        if (id is null)
        {
            id = Id("nativeEvent:", native, member);
            replay[id] = () => { if (events.TryGetValue(id, out var tracked)) { if (tracked.Visibility is null) tracked.Event.Invoke(); else ReplayVisibility(tracked); } };
        }
        var appearance = NativeEventRegistryPolicy.ReplaysAppearance(native.GetIl2CppType().Name, member) ? native as Location18_Mita : null;
        var entry = new EventEntry(this, id, value, visibility, entering, appearance);
        events[id] = entry;
        Hooks.Track(entry);
    }

    // A visibility pair that only toggles presentation runs locally on every peer.
    private bool IsLocalVisibility(EventEntry entry) => entry.Visibility is not null && IsLocalVisibilitySource(entry.Visibility);
}
