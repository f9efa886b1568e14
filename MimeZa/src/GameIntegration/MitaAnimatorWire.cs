/*
 * Checks animator data that arrives as text. TrySpeed accepts a finite invariant-culture float
 * from -10 to 10. Parse turns "hash:type:value" rows separated by ';' into parameters and returns
 * an empty array as soon as any row fails.
 */
using System.Globalization;

namespace MimeZa.GameIntegration;

internal readonly record struct MitaAnimatorParameter(int Hash,int Type,float Value);

internal static class MitaAnimatorWire {
	internal static bool TrySpeed(string text,out float value)=>
		float.TryParse(text,NumberStyles.Float,CultureInfo.InvariantCulture,out value)&&
		float.IsFinite(value)&&Math.Abs(value)<=10f;

	internal static MitaAnimatorParameter[] Parse(string text) {
		// Empty text, text over 4096 characters or more than 64 rows yield an empty array. A
		// trailing ';' leaves an empty row, which fails the three-part check and also empties the
		// result.
		if(string.IsNullOrEmpty(text)||text.Length>4096)return [];
		string[] rows=text.Split(';');if(rows.Length>64)return [];
		var parameters=new MitaAnimatorParameter[rows.Length];
		HashSet<int> seen=[];
		for(int i=0;i<rows.Length;i++) {
			string[] parts=rows[i].Split(':');
			// A row is rejected if its hash repeats, its type is not 1, 3 or 4, or its value is
			// over 100000 in size. Type 4 needs 0 or 1 and type 3 needs a whole number, so
			// "5:3:2.5" empties the whole result.
			if(parts.Length!=3||
			   !int.TryParse(parts[0],NumberStyles.Integer,CultureInfo.InvariantCulture,out int hash)||
			   !seen.Add(hash)||
			   !int.TryParse(parts[1],out int type)||
			   type is not(1 or 3 or 4)||
			   !float.TryParse(parts[2],NumberStyles.Float,CultureInfo.InvariantCulture,out float value)||
			   !float.IsFinite(value)||Math.Abs(value)>100_000f||
			   (type==4&&value is not(0 or 1))||(type==3&&value!=MathF.Truncate(value)))return [];
			parameters[i]=new(hash,type,value);
		}
		return parameters;
	}
}
