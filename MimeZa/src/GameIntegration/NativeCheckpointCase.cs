namespace MimeZa.GameIntegration;

// One of the menu's load cases: the scene, the save marker that names it, and its checkpoint index.
public sealed record NativeCheckpointCase(string Scene, string Marker, int Checkpoint);
