/*
 * Turns chosen bool, float or int properties of a Unity behaviour into one comma-separated line,
 * and writes such a line back. The constructor looks up the names once by reflection and drops any
 * property that is missing, not both readable and writable, or of another type. This gives Capture
 * and Apply the same fixed field order.
 */
using System.Reflection;
using UnityEngine;

namespace MimeZa.GameIntegration;

/// <summary>Typed value snapshot for MITA behaviour scalars.</summary>
internal sealed class MitaBrainState{
 private readonly Behaviour controller;
 private readonly PropertyInfo[] fields;
 internal MitaBrainState(Behaviour controller,params string[] names){this.controller=controller;var list=new List<PropertyInfo>();foreach(var name in names){var field=controller.GetType().GetProperty(name);if(field is{CanRead:true,CanWrite:true} && (field.PropertyType==typeof(bool) || field.PropertyType==typeof(float) || field.PropertyType==typeof(int)))list.Add(field);}fields=list.ToArray();}
 /// <summary>
 /// Booleans are written as 1 or 0, and numbers use invariant culture so the decimal separator does
 /// not depend on locale.
 /// </summary>
 internal string Capture()=>string.Join(",",fields.Select(f=>{var v=f.GetValue(controller);return v is bool b?(b?"1":"0"):(Convert.ToString(v,System.Globalization.CultureInfo.InvariantCulture)??"0");}));
 /// <summary>
 /// The first loop checks every value before any is set: a boolean must be exactly 0 or 1 and an
 /// int must be a whole number. One bad value drops the whole line, so no property is set from it.
 /// </summary>
 internal void Apply(string text){if(!controller || !StateWire.TryRead(text,fields.Length,out var values))return;for(int i=0;i<fields.Length;i++){var t=fields[i].PropertyType;if(t==typeof(bool) && values[i]!=0 && values[i]!=1)return;if(t==typeof(int) && values[i]!=MathF.Truncate(values[i]))return;}for(int i=0;i<fields.Length;i++){var t=fields[i].PropertyType;object boxed=t==typeof(bool)?values[i]==1:t==typeof(int)?(object)(int)values[i]:values[i];fields[i].SetValue(controller,boxed);}}
}
