/*
 * Two records turn game snapshots into one pipe-delimited text line and read them back. Encode
 * writes a leading "1" tag and then every field in declaration order, with booleans as 0 or 1 and
 * floats in invariant round-trip form. TryParse expects that exact layout and field count,
 * range-checks each field, and sets state only when every check passes. Phase reduces selected
 * fields to a colon-joined key, turning some floats into threshold flags.
 */
using System;
using System.Globalization;
using System.Linq;

namespace MimeZa.GameIntegration;

public sealed record HammerGameState(int Revision, int HpP, int HpM, bool Can, float Fraction, int Timer, float Reaction,
    bool Want, bool WantBed, float Start, float WinP, float WinM, int DialogueP, int DialogueM, bool Smooth, float Alpha,
    int Ui, uint BrokenP, uint BrokenM, string ColorsP, string ColorsM, bool Down, bool Key)
{
    /// <summary>
    /// Field order here must match the indices TryParse reads, so adding or moving a property means
    /// changing both; the "1" tag becomes p[0] and Revision becomes p[1].
    /// </summary>
    public string Encode() => string.Join("|", "1", Revision, HpP, HpM, Can ? 1 : 0, F(Fraction), Timer, F(Reaction),
        Want ? 1 : 0, WantBed ? 1 : 0, F(Start), F(WinP), F(WinM), DialogueP, DialogueM, Smooth ? 1 : 0, F(Alpha), Ui,
        BrokenP, BrokenM, ColorsP, ColorsM, Down ? 1 : 0, Key ? 1 : 0);
    /// <summary>
    /// "R" with the invariant culture keeps a '.' separator and enough digits for Fl to parse back
    /// the same float, so 0.1f is read back as 0.1f.
    /// </summary>
    private static string F(float value) => value.ToString("R", CultureInfo.InvariantCulture);
    public static bool TryParse(string value, out HammerGameState? state)
    {
        state = null;
        // The length cap is checked before Split, so oversized input is rejected before it is
        // split into parts.
        if (value == null || value.Length > 1024) return false;
        var p = value.Split('|');
        // 24 parts means the tag plus 23 fields, so a stray or missing separator fails here.
        if (p.Length != 24 || p[0] != "1") return false;
        // The checks short-circuit from left to right, so the out values are used only once all of
        // them pass. Values that Encode can still write, such as HpP 40 or Alpha 3, are rejected
        // here.
        if (!I(1, 0, int.MaxValue, out var rev) || !I(2, -1, 31, out var hp) || !I(3, -1, 31, out var hm) || !B(4) ||
            !Fl(5, out var f) || !I(6, 0, 3, out var t) || !Fl(7, out var reaction) || !B(8) || !B(9) || !Fl(10, out var start) ||
            !Fl(11, out var wp) || !Fl(12, out var wm) || !I(13, 0, 64, out var dp) || !I(14, 0, 64, out var dm) || !B(15) ||
            !Fl(16, out var alpha) || alpha < 0 || alpha > 2 || !I(17, 0, 63, out var ui) || !uint.TryParse(p[18], out var bp) ||
            !uint.TryParse(p[19], out var bm) || !Colors(p[20]) || !Colors(p[21]) || !B(22) || !B(23)) return false;
        state = new(rev, hp, hm, p[4] == "1", f, t, reaction, p[8] == "1", p[9] == "1", start, wp, wm, dp, dm,
            p[15] == "1", alpha, ui, bp, bm, p[20], p[21], p[22] == "1", p[23] == "1");
        return true;
        bool I(int n, int min, int max, out int x) => int.TryParse(p[n], NumberStyles.Integer, CultureInfo.InvariantCulture, out x) && x >= min && x <= max;
        bool B(int n) => p[n] is "0" or "1";
        // Every float field shares the -2 to 60 window, and NaN or infinity fail the IsFinite
        // check.
        bool Fl(int n, out float x) => float.TryParse(p[n], NumberStyles.Float, CultureInfo.InvariantCulture, out x) && float.IsFinite(x) && x is >= -2 and <= 60;
    }
    /// <summary>
    /// Only hex digits in groups of eight are accepted, up to 256 characters or 32 groups; an empty
    /// string passes.
    /// </summary>
    private static bool Colors(string value) => value.Length <= 256 && value.Length % 8 == 0 && value.All(Uri.IsHexDigit);
    /// <summary>
    /// With Alpha 1.5 and Start 0 the key holds True and then False in those slots, so a float
    /// change that stays on the same side of its threshold leaves the key unchanged.
    /// </summary>
    public string Phase => string.Join(":", HpP, HpM, Can, Timer, WantBed, Ui, Down, Key, Smooth, Alpha >= 1f, Start > 0f,
        WinP > 0f, WinM > 0f, Reaction > -0.1f);
}
public sealed record LampGameState(int Revision, bool WithMita, bool Active, float Right, float Left, bool Ready,
    bool PlayerUsed, int LoseIndex)
{
    /// <summary>
    /// Uses the same "1" tag and 0/1 boolean scheme as the hammer record, giving 9 parts in all.
    /// </summary>
    public string Encode() => string.Join("|", "1", Revision, WithMita ? 1 : 0, Active ? 1 : 0,
        Right.ToString("R", CultureInfo.InvariantCulture), Left.ToString("R", CultureInfo.InvariantCulture), Ready ? 1 : 0,
        PlayerUsed ? 1 : 0, LoseIndex);
    public static bool TryParse(string value, out LampGameState? state)
    {
        state = null;
        if (value == null || value.Length > 256) return false;
        var p = value.Split('|');
        // Right and Left must lie between 0 and 0.5, and LoseIndex between 0 and 1024.
        if (p.Length != 9 || p[0] != "1" || !int.TryParse(p[1], out var revision) || revision < 0 ||
            p[2] is not ("0" or "1") || p[3] is not ("0" or "1")
            || !float.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var right) || !float.IsFinite(right) || right is < 0 or > .5f
            || !float.TryParse(p[5], NumberStyles.Float, CultureInfo.InvariantCulture, out var left) || !float.IsFinite(left) || left is < 0 or > .5f
            || p[6] is not ("0" or "1") || p[7] is not ("0" or "1") || !int.TryParse(p[8], out var index) || index is < 0 or > 1024) return false;
        state = new(revision, p[2] == "1", p[3] == "1", right, left, p[6] == "1", p[7] == "1", index);
        return true;
    }
    /// <summary>
    /// Revision, Right and Left are not part of the key, so states that differ only in those fields
    /// produce the same key.
    /// </summary>
    public string Phase => $"{WithMita}:{Active}:{Ready}:{PlayerUsed}:{LoseIndex}";
}
