namespace MimeZa.GameIntegration;

/// <summary>
/// Outcome of screening a native event: whether it runs locally, is published, or becomes a
/// request.
/// </summary>
public readonly record struct NativeEventDispatch(bool Allow, bool Publish, bool Request);

public readonly record struct VisibilityCallbackBinding(int Persistent, int Runtime, string Method, bool BoolMode, int TargetId, bool DedicatedCamera);
