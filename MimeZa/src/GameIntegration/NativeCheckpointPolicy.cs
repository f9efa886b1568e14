/*
 * Records which scene-load instances were approved for replay, and checks, encodes and parses
 * native story checkpoints. NativeSceneActivationApprovals collects instance ids from approved
 * GoScene replays so KeepPending holds one back only while a native pause is active.
 * NativeCheckpointPolicy validates a checkpoint before Encode serializes it, and Parse turns a
 * failed TryParse into an exception. ResolveContinue picks a checkpoint index from a saved
 * Continue file, a marker catalogue and a fallback.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq;
using System.Text.Json; using MimeZa.Networking;
namespace MimeZa.GameIntegration;
public sealed record NativeSceneLoadIntent(string ObjectId, string Scene, string SceneToUnload, int Mode, string Method, int Checkpoint);
public sealed class NativeSceneActivationApprovals
{
    readonly HashSet<int> instances=new();
    /// <summary>
    /// Only nonzero ids from approved GoScene or GoSceneAfterPause replays are kept; the set
    /// ignores repeats, and nothing here ever removes an id.
    /// </summary>
    public void ObserveReplay(int instanceId,string method,bool approvedReplay){if(approvedReplay&&instanceId!=0&&(method=="GoScene"||method=="GoSceneAfterPause"))instances.Add(instanceId);}
    public bool Contains(int instanceId)=>instances.Contains(instanceId);
    public bool KeepPending(int instanceId,bool nativePause)=>Contains(instanceId)&&nativePause;
}
public static partial class NativeCheckpointPolicy
{
    public const int MaximumBytes=GameEventProtocol.MaxCheckpointBytes;
    /// <summary>
    /// The index must lie in 0..1024, and outside a continue it may not exceed count, so checkpoint
    /// 5 with count 3 fails unless continuing is true.
    /// </summary>
    public static bool FitsWorld(int checkpoint,int count,bool continuing)=>checkpoint>=0&&checkpoint<=1024&&(continuing||checkpoint<=count);
    public static bool AdvancesSavePoint(NativeStoryCheckpoint point,NativeStoryCheckpoint? baseline)=>baseline is null||point.Scene!=baseline.Scene||point.Checkpoint!=baseline.Checkpoint;
    /// <summary>
    /// Validation runs without a scene catalogue, so any scene that passes the name rules can be
    /// encoded.
    /// </summary>
    public static string Encode(NativeStoryCheckpoint checkpoint){if(!Validate(checkpoint,null,out var error))throw new InvalidDataException(error);return JsonSerializer.Serialize(checkpoint);}
    public static NativeStoryCheckpoint Parse(string json){if(!TryParse(json,out var value,out var error))throw new InvalidDataException(error);return value;}
    public static bool Validate(NativeStoryCheckpoint? checkpoint,IReadOnlyCollection<string>? scenes,out string error)
    {
        error="";
        if(checkpoint is null||checkpoint.Version!=2){error="Unsupported development checkpoint. Start a new private server profile with this build.";return false;}
        if(string.IsNullOrWhiteSpace(checkpoint.Scene)||checkpoint.Scene.Length>128||checkpoint.Scene.Any(char.IsControl)||checkpoint.Scene.IndexOfAny(['/','\\',':'])>=0){error="Invalid checkpoint scene.";return false;}
        if(scenes is not null&&!scenes.Contains(checkpoint.Scene,StringComparer.Ordinal)){error="Scene is not in this game's story catalogue.";return false;}
        if(checkpoint.Checkpoint<0||checkpoint.Checkpoint>1024){error="Invalid native checkpoint index.";return false;}
        if(checkpoint.Files==null||checkpoint.Files.Count>128){error="Native checkpoint file count exceeded.";return false;}
        foreach(var item in checkpoint.Files) if(!ValidKey(item.Key)||item.Value==null||item.Value.Length>8192){error="Invalid native checkpoint file.";return false;}
        // Size is measured on the serialized UTF-8 bytes, so a non-ASCII character can count as
        // more than one byte.
        if(System.Text.Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(checkpoint))>MaximumBytes){error="Checkpoint exceeds 24 KiB.";return false;}
        return true;
    }
    static bool ValidKey(string key)=>!string.IsNullOrWhiteSpace(key)&&key.Length<=256&&key!="."&&key!=".."&&!key.Any(char.IsControl)&&key.IndexOfAny(['/','\\',':'])<0;
    public static int ResolveContinue(string scene,IReadOnlyDictionary<string,string> files,IEnumerable<NativeCheckpointCase> catalog,int fallback)
    {
        // A missing, null or over-long Continue file gives the clamped fallback, so 2000 becomes
        // 1024 and -5 becomes 0.
        if(!files.TryGetValue("Continue",out var continueFile)||continueFile==null||continueFile.Length>8192)return Math.Clamp(fallback,0,1024);
        var lines=continueFile.Replace("\r\n","\n",StringComparison.Ordinal).Split('\n');
        if(lines.Length<4||lines[0]!=scene)return Math.Clamp(fallback,0,1024);
        // When the scene matches but there is no fifth line, or it is empty, the index is 0;
        // otherwise the fifth line is the marker looked up in the catalogue.
        if(lines.Length<5||lines[4].Length==0)return 0;
        var match=catalog.FirstOrDefault(c=>c.Scene==scene&&c.Marker==lines[4]);
        if(match!=null&&match.Checkpoint is>=0 and<=1024)return match.Checkpoint;
        // Reached only when the marker has no catalogue match with an
        // index in 0..1024; a positive fallback is used, while zero or a negative fallback throws
        // instead.
        if(fallback is>0 and<=1024)return fallback; // never silently begin from the scene start
        throw new InvalidDataException("Checkpoint marker catalogue is unavailable; waiting for the native menu mapping.");
    }
}
