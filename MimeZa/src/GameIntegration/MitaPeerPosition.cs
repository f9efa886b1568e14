/*
 * Immutable snapshot of one peer's scene, position and last-seen value, with optional view data.
 */
namespace MimeZa.GameIntegration;

/// <summary>
/// If view fields are omitted, HasView is false, angles and eye are zero, field of view is 60 and
/// aspect is 16:9.
/// </summary>
public readonly record struct MitaPeerPosition(
    string PlayerId,
    string Scene,
    float X,
    float Y,
    float Z,
    float LastSeen,
    bool Connected = true,
    float ViewYaw = 0.0f,
    float Pitch = 0.0f,
    float FieldOfView = 60.0f,
    float ViewAspect = 16.0f / 9.0f,
    bool HasView = false,
    float EyeX = 0.0f,
    float EyeY = 0.0f,
    float EyeZ = 0.0f);
