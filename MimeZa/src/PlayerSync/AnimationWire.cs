/*
 * Turns up to four animator layer states into "hash:time" pairs joined by semicolons, and parses
 * that text back with strict limits.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MimeZa.PlayerSync;

public readonly record struct AnimationLayer(int Hash, float Time);

/// <summary>Small bounded text encoding of animator layer states.</summary>
public static class AnimationWire {
    /// <summary>
    /// Non-finite and negative times are dropped before the first four are taken, and only the
    /// fractional part is sent: hash 42 at time 2.25 encodes as "42:0.250". With nothing left, the
    /// result is "idle".
    /// </summary>
    public static string Encode(IEnumerable<AnimationLayer> layers)
        => layers.Where(x=>float.IsFinite(x.Time)&&x.Time>=0).Take(4).ToArray() is {Length:>0} a
            ? string.Join(";", a.Select(x=>x.Hash.ToString(CultureInfo.InvariantCulture)+":"+(x.Time%1).ToString("0.000",CultureInfo.InvariantCulture)))
            : "idle";
    /// <summary>
    /// Any malformed part rejects the whole string. "idle" has no colon, so it parses to an empty
    /// array.
    /// </summary>
    public static AnimationLayer[] Parse(string value) {
        if(string.IsNullOrEmpty(value)||value.Length>256)return [];
        string[] parts=value.Split(';');if(parts.Length>4)return [];
        var result=new AnimationLayer[parts.Length];
        for(int i=0;i<parts.Length;i++){
            string[] p=parts[i].Split(':');
            if(p.Length!=2||!int.TryParse(p[0],NumberStyles.Integer,CultureInfo.InvariantCulture,out int hash)||
               !float.TryParse(p[1],NumberStyles.Float,CultureInfo.InvariantCulture,out float time)||
               !float.IsFinite(time)||time<0||time>100000)return [];
            result[i]=new(hash,time);
        }
        return result;
    }
}
