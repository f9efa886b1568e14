/*
 * Records carrying a session's shared state: player poses and views, world values, and object
 * interaction requests.
 */
using System.Collections.Generic;

namespace MimeZa.Networking;

/// <summary>
/// Only Scene, position and Yaw are required; the view defaults give a 60 field of view and a 16:9
/// aspect, about 1.78.
/// </summary>
public sealed record PlayerPose(
    string Scene,
    float X,
    float Y,
    float Z,
    float Yaw,
    string Animation = "idle",
    float Pitch = 0f,
    float FieldOfView = 60f,
    float ViewYaw = 0f,
    float ViewAspect = 16f / 9f,
    bool HasView = false,
    float EyeX = 0f,
    float EyeY = 0f,
    float EyeZ = 0f);
public sealed record PlayerSnapshot(
    string PlayerId,
    string Name,
    bool IsHost,
    bool Connected,
    PlayerPose Pose);
/// <summary>
/// Values is a mutable Dictionary, and record equality compares it by reference, not by its
/// entries.
/// </summary>
public sealed record WorldState(
    string Scene,
    string Chapter,
    Dictionary<string, string> Values);
public sealed record SessionSnapshot(
    string SessionId,
    long Revision,
    WorldState World,
    List<PlayerSnapshot> Players,
    GameEventBootstrap? EventState = null);
public sealed record InteractionRequest(
    string PlayerId,
    string ObjectId,
    string Action,
    string RequestId = "");
