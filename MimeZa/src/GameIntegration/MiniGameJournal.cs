/*
 * Checks JSON mini-game frames before use: each holds a before phase, an after phase and up to 16
 * actions, and all of them are validated against the hammer or lamp rules. Small predicates decide
 * journaling, publishing and snapshot ordering.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace MimeZa.GameIntegration;

public sealed record MiniGameAction(int C, string S);
public sealed record MiniGameFrame(string B, string A, MiniGameAction[] X);

public static class MiniGamePolicy
{
    public const int MaximumPayloadBytes = 3500;
    /// <summary>
    /// Hammer accepts codes 1–10, 20–24, 30–35, 40–43 and 50; lamp accepts only 1–4.
    /// </summary>
    public static bool ValidAction(bool hammer, int code) => hammer
        ? code is >= 1 and <= 10 or >= 20 and <= 24 or >= 30 and <= 35 or >= 40 and <= 43 or 50
        : code is >= 1 and <= 4;
    /// <summary>
    /// A frame with no actions and an unchanged phase is not journaled.
    /// </summary>
    public static bool ShouldJournal(int actionCount, string beforePhase, string afterPhase) => actionCount > 0 || beforePhase != afterPhase;
    public static bool TryFrame(string? payload, bool hammer, out MiniGameFrame? frame)
    {
        frame = null;
        // The limit counts UTF-8 bytes, not characters.
        if (payload is null || System.Text.Encoding.UTF8.GetByteCount(payload) > MaximumPayloadBytes) return false;
        try
        {
            MiniGameFrame? message = JsonSerializer.Deserialize<MiniGameFrame>(payload);
            bool validPhase(string s) => hammer ? HammerGameState.TryParse(s, out HammerGameState _) : LampGameState.TryParse(s, out LampGameState _);
            // Code 50 may only be the last hammer action; with 3 actions, Take checks the first 2.
            if (message is null || message.X is null || message.X.Length > 16 || !validPhase(message.B) || !validPhase(message.A) ||
                Array.Exists(message.X, x => x is null || !ValidAction(hammer, x.C) || !validPhase(x.S)) ||
                hammer && Array.Exists(message.X.Take(Math.Max(0, message.X.Length - 1)).ToArray(), x => x.C == 50)) return false;
            frame = message;
            return true;
        }
        catch (JsonException) { return false; }
    }
    public static bool Publish(bool host, bool replay, bool dispatching) => host && !replay && !dispatching;
    /// <summary>
    /// An equal counter is accepted, so a repeated snapshot applies again.
    /// </summary>
    public static bool AcceptSnapshot(int current, int incoming) => incoming >= current;
}
