/*
 * Decides, from role and flags, whether a hooked game call runs locally, is forwarded remotely or
 * is suppressed, and whether a guest victim's animation should keep ticking.
 */
namespace MimeZa.GameIntegration;

public enum AdditionalEncounterDecision
{
    Run, ForwardRemote, Suppress
}

public static class AdditionalEncounterPolicy
{
    public static bool Consequence(string type, string method) =>
        (type == "Mob_Maneken" && (method == "StartKillPlayer" || method == "BitePlayer")) ||
        (type == "Location12" && method == "CreepyMitaAttack");

    /// <summary>
    /// Example: a guest with consequence true and victim false gets Suppress. The host gets
    /// ForwardRemote only when both consequence and remote are true, and Run otherwise.
    /// </summary>
    public static AdditionalEncounterDecision Decide(bool host, bool replay, bool consequence, bool victim, bool remote)
    {
        if (host) return consequence && remote ? AdditionalEncounterDecision.ForwardRemote : AdditionalEncounterDecision.Run;
        if (!consequence) return replay ? AdditionalEncounterDecision.Run : AdditionalEncounterDecision.Suppress;
        return victim ? AdditionalEncounterDecision.Run : AdditionalEncounterDecision.Suppress;
    }

    public static bool VictimAnimationTick(bool host, bool victim, bool destroyed, float remaining) =>
        !host && victim && destroyed && float.IsFinite(remaining) && remaining > 0f && remaining <= 120f;
}
