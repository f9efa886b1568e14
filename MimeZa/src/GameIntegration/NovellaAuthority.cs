/*
 * Tracks a scene's Location18_Novella, Location18_Dialogue, Location18_ButtonPointer and
 * Location18_TicTacToe behaviours by stable ids, and routes their native methods through Harmony
 * prefixes so that one side decides every step. Scan clears all state, registers with the static
 * Hooks class and calls Refresh, which tracks the matching behaviours; Tick then records which
 * input request ids are currently allowed. While host is true, patched native calls pass through
 * Before, which may raise EventOccurred with a method and payload; otherwise native input is
 * suppressed and turned into ActionRequested ids, which TryRequest checks before acting. PlayEvent
 * replays published commands inside a GuestReplayScope, and every public method must run on the
 * thread that constructed the instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;
using UnityEngine.Events;
using Object = UnityEngine.Object;
namespace MimeZa.GameIntegration
{
    /// <summary>Host-decided structured novella commands.</summary>
    public sealed class NovellaAuthority:IDisposable
    {
        /// <summary>
        /// Keyed by stable string id; nativeEntries points at the same Entry objects.
        /// </summary>
        readonly Dictionary<string,Entry> entries=new(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by GetInstanceID, so a behaviour found again by Refresh or by a hook gets its
        /// existing Entry rather than a second one.
        /// </summary>
        readonly Dictionary<int,Entry> nativeEntries=[];
        /// <summary>
        /// PlayEvent looks up PlayDialogue payloads here, since the payload is the dialogue's id.
        /// </summary>
        readonly Dictionary<string,Location18_Dialogue> dialogues=new(StringComparer.Ordinal);
        /// <summary>
        /// Native pointers of UnityEvents on tracked behaviours; EventPrefix uses OwnsEvent to
        /// decide whether an Invoke must be blocked while not host.
        /// </summary>
        readonly HashSet<IntPtr> ownedEvents=[];
        /// <summary>
        /// Allowlist of request ids, each holding the entry, kind, cell index and the context
        /// string in force when it was built; TryRequest accepts only listed ids whose context
        /// still matches.
        /// </summary>
        readonly Dictionary<string,(Entry Entry,string Kind,int Index,string Context)> requests=new(StringComparer.Ordinal);
        /// <summary>
        /// Captured at construction; AssertMainThread compares every later call against it.
        /// </summary>
        readonly int mainThread=Environment.CurrentManagedThreadId;
        string scene="";
        string lastError="";
        /// <summary>
        /// host starts true, so until SetHost(false) the instance acts as the deciding side.
        /// </summary>
        bool host=true,disposed,inputBlocked;
        /// <summary>
        /// requestedInputDepth is non-zero only while TryRequest presses a button, which lets
        /// ButtonPrefix pass that press even when input is blocked.
        /// </summary>
        int errors,requestedInputDepth;
        public event Action<string,string,string> EventOccurred;
        public event Action<string> ActionRequested;
        public string Status=>$"Novella: {entries.Count} controls, {dialogues.Count} dialogues; {Hooks.PatchFailures} guard failures, {errors} errors{(lastError.Length==0?"":"; last="+lastError)}";
        /// <summary>
        /// Clear runs first, so scanning again rebuilds every map from scratch; a null scene
        /// becomes "", which turns Refresh into a no-op.
        /// </summary>
        public void Scan(string scene)
        {
            AssertMainThread();
            if(disposed)return;
            Clear();
            this.scene=scene??"";
            // Installs the global patches on first use, then registers this instance as an owner.
            Hooks.Add(this);
            Refresh();
        }
        public void SetHost(bool value)
        {
            AssertMainThread();
            if(!disposed)host=value;
        }
        public void SetInputBlocked(bool value)
        {
            AssertMainThread();
            if(!disposed)inputBlocked=value;
        }
        /// <summary>
        /// Only adds or replaces entries and never removes any, so destroyed behaviours stay listed
        /// until the next Scan.
        /// </summary>
        public void Refresh()
        {
            AssertMainThread();
            if(disposed||scene.Length==0)return;
            // FindObjectsOfType(true) includes inactive objects, so hidden controls get ids before
            // they appear.
            foreach(var item in Object.FindObjectsOfType<Location18_Novella>(true))
                if(SceneReplication.InScene(item,scene))Track(item);
            foreach(var item in Object.FindObjectsOfType<Location18_TicTacToe>(true))
                if(SceneReplication.InScene(item,scene)){Track(item);Own(item.eventFinish);}
            foreach(var item in Object.FindObjectsOfType<Location18_ButtonPointer>(true))
                if(SceneReplication.InScene(item,scene)){Track(item);Own(item.eventDown);}
            foreach(var item in Object.FindObjectsOfType<Location18_Dialogue>(true))
                if(SceneReplication.InScene(item,scene))TrackDialogue(item);
        }
        /// <summary>
        /// Reuses an entry only while its native object is alive (Unity's == treats destroyed
        /// objects as null); otherwise a new Entry replaces both map slots and Hooks binds the
        /// instance to this authority.
        /// </summary>
        Entry Track(Behaviour native)
        {
            if(nativeEntries.TryGetValue(native.GetInstanceID(),out var entry)&&entry.Native!=null)return entry;
            entry=new(Id("novella:",native),native);entries[entry.Id]=entry;nativeEntries[native.GetInstanceID()]=entry;Hooks.Own(native,this);
            return entry;
        }
        /// <summary>
        /// Owns the stop event plus each line's start and print-finish events, skipping null lists
        /// and items; the returned id is the payload that PlayDialogue commands carry.
        /// </summary>
        string TrackDialogue(Location18_Dialogue native)
        {var id=Id("novellaDialogue:",native);dialogues[id]=native;Hooks.Own(native,this);Own(native.eventStop);
            if(native.dialogues!=null)foreach(var dialogue in native.dialogues)if(dialogue?.indexStrings!=null)foreach(var idx in dialogue.indexStrings)if(idx!=null){Own(idx.eventStart);Own(idx.eventFinishPrint);}return id;}
        /// <summary>
        /// Events are keyed by their native pointer rather than by the managed wrapper object.
        /// </summary>
        void Own(UnityEvent value){if(value!=null)ownedEvents.Add(value.Pointer);}
        public bool OwnsEvent(UnityEvent value)=>!disposed&&value!=null&&ownedEvents.Contains(value.Pointer);
        /// <summary>
        /// Ids longer than 350 characters become prefix + "sha256:" + 64 hex digits, e.g.
        /// "novellaDialogue:" gives 87 characters, keeping ids well under TryRequest's 512 limit.
        /// </summary>
        string Id(string prefix,Component native){var raw=prefix+SceneReplication.StableId("novella",native,scene);return raw.Length<=350?raw:prefix+"sha256:"+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));}
        /// <summary>
        /// Empty when no dialogue is playing or either index is negative; otherwise the first 16
        /// hex digits of the dialogue id's SHA-256, then both indices, e.g. indices 2 and 5 give
        /// "&lt;16 hex&gt;:2:5".
        /// </summary>
        string LineKey(Location18_Novella native)
        {if(native.dialoguePlay==null||native.indexDialogue<0||native.indexStringDialogue<0)return "";
            var dialogue=Id("novellaDialogue:",native.dialoguePlay);var hash=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(dialogue))).Substring(0,16);
            return hash+":"+native.indexDialogue.ToString(CultureInfo.InvariantCulture)+":"+native.indexStringDialogue.ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Returns nine digits 0–2, or "" when the list is missing, not exactly nine long, or holds
        /// an out-of-range value; callers test Length==9 as the validity check.
        /// </summary>
        static string Board(Location18_TicTacToe native)
        {if(native.caseClick==null||native.caseClick.Count!=9)return "";var chars=new char[9];
            for(int i=0;i<9;i++){var value=native.caseClick[i];if(value<0||value>2)return "";chars[i]=(char)('0'+value);}return new string(chars);}
        /// <summary>
        /// For example, step 3 with board "012000210" gives "3|012000210".
        /// </summary>
        static string BoardKey(Location18_TicTacToe native)=>native.step.ToString(CultureInfo.InvariantCulture)+"|"+Board(native);
        /// <summary>
        /// The state a request or command belongs to: a novella's line and print flag, a board's
        /// step and cells, and for buttons the main novella's line, or "button" when no novella is
        /// tracked.
        /// </summary>
        string Context(Entry entry)=>entry.Native switch
        {
            Location18_Novella novella=>LineKey(novella)+":"+(novella.playPrint?"1":"0"),
            Location18_TicTacToe board=>BoardKey(board),
            _=>Main() is Location18_Novella main?LineKey(main)+":"+(main.playPrint?"1":"0"):"button"
        };
        /// <summary>
        /// Prefers a live novella that is active in the hierarchy, falls back to any live one, and
        /// yields null when none is tracked.
        /// </summary>
        Location18_Novella Main()
        {var items=entries.Values.Select(x=>x.Native).OfType<Location18_Novella>();
            return items.FirstOrDefault(x=>x&&x.gameObject.activeInHierarchy) ?? items.FirstOrDefault(x=>x);
        }
        /// <summary>
        /// Builds "&lt;entry id&gt;/&lt;kind&gt;[/&lt;index&gt;]/&lt;16 hex of the context
        /// hash&gt;", e.g. "&lt;id&gt;/cell/4/&lt;hash&gt;" for cell 4.
        /// </summary>
        string Request(Entry entry,string kind,int index=-1)
        {
            var context=Context(entry);
            var hash=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(context))).Substring(0,16);
            var id=entry.Id+"/"+kind+(index<0?"":"/"+index.ToString(CultureInfo.InvariantCulture))+"/"+hash;
            // Drops this entry's ids made under any other context, so a request built for an
            // earlier line or board state can no longer be accepted.
            foreach(var old in requests.Where(x=>x.Value.Entry==entry&&x.Value.Context!=context).Select(x=>x.Key).ToArray())requests.Remove(old);
            // Rebuilding an existing id is always allowed; only a new id past 512 throws.
            if(requests.Count>=512&&!requests.ContainsKey(id))throw new InvalidOperationException("Novella input allowlist is full.");
            requests[id]=(entry,kind,index,context);return id;
        }
        /// <summary>
        /// Re-registers the requests each active control currently allows; ids depend only on entry
        /// id, kind, index and context, so identical state always yields identical ids.
        /// </summary>
        public void Tick()
        {
            AssertMainThread();
            if(disposed)return;
            foreach(var entry in entries.Values)if(entry.Native&&entry.Native.gameObject.activeInHierarchy)
            {
                if(entry.Native is Location18_Novella)Request(entry,"next");
                else if(entry.Native is Location18_ButtonPointer)Request(entry,"button");
                else if(entry.Native is Location18_TicTacToe board&&Board(board).Length==9)
                {Request(entry,"ready");for(int i=0;i<9;i++)Request(entry,"cell",i);}
            }
        }
        /// <summary>
        /// Acts only when host; rejects unknown or over-long ids, disabled or inactive controls, a
        /// paused game, a changed context, and requests within 0.15 s of the last accepted one on
        /// that entry.
        /// </summary>
        public bool TryRequest(string id)
        {
            AssertMainThread();
            if(disposed||!host||id==null||id.Length>512||!requests.TryGetValue(id,out var item))return false;
            var entry=item.Entry;
            // Written as !(timeScale>0) so a NaN time scale is also rejected.
            if(entry.Native==null||!entry.Native.enabled||!entry.Native.gameObject.activeInHierarchy||!(Time.timeScale>0f)||Context(entry)!=item.Context||Time.unscaledTime-entry.LastRequest<.15f)return false;
            if(entry.Native is Location18_Novella novella&&item.Kind=="next")
            {
                // Advancing needs the novella to hold dialogue control, show a dialogue, have no
                // pending object timer and have a dialogue playing.
                if(!novella.controllDialogue||!novella.dialogueShow||novella.timeWasObject!=0||novella.dialoguePlay==null)return false;
                entry.LastRequest=Time.unscaledTime;
                // While text is still printing, the first request shows the full text and finishes
                // the print; only a later request moves to the next line.
                if(novella.playPrint){if(novella.textDialogue)novella.textDialogue.text=novella.textNeed;novella.DialoguePrintFinish();}
                else novella.NextDialogue();
                return true;
            }
            if(entry.Native is Location18_ButtonPointer button&&item.Kind=="button")
            {
                if(!button.active)return false;
                entry.LastRequest=Time.unscaledTime;
                // Raised around the native call and lowered in finally, so ButtonPrefix sees a
                // requested press even if input is blocked and the count recovers if the call
                // throws.
                requestedInputDepth++;
                try{button.OnPointerDown(null);}
                finally{requestedInputDepth--;}
                return true;
            }
            // Every remaining kind needs a live, valid board.
            if(entry.Native is not Location18_TicTacToe board||board.destroyGame||Board(board).Length!=9)return false;
            if(item.Kind=="ready")
            {
                if(!board.waitClick)return false;
                // waitClick is cleared before CanClick(true), so the board stops waiting for the
                // click it just received.
                entry.LastRequest=Time.unscaledTime;board.waitClick=false;board.CanClick(true);
                return true;
            }
            // Cells need a board with exactly nine case objects and an index 0–8.
            if(item.Kind!="cell"||item.Index<0||item.Index>=9||board.cases==null||board.cases.Count!=9)return false;
            var cellObject=board.cases[item.Index];var cell=cellObject ? cellObject.GetComponent<Location18_TicTacToe_Case>() : null;
            // The cell must belong to this board at the requested index; NovellaPolicy then judges
            // that together with the board state, the cell's clickability and its current value.
            if(cell==null||!NovellaPolicy.CanRequestCell(
                board.gameObject.activeInHierarchy,board.enabled,board.destroyGame,
                cell.main!=null&&cell.main.GetInstanceID()==board.GetInstanceID()&&cell.index==item.Index,
                cell.canClick,board.caseClick[item.Index]))return false;
            // Passes true as the second ClickCase argument, which BoardPrefix records as the
            // move's player.
            entry.LastRequest=Time.unscaledTime;board.ClickCase(item.Index,true);
            return true;
        }
        /// <summary>
        /// Replays a published command; an unknown id triggers one Refresh in case the behaviour
        /// appeared after the last scan.
        /// </summary>
        public bool PlayEvent(string id,string method,string payload)
        {
            AssertMainThread();
            if(disposed||!NovellaPolicy.ValidCommand(method,payload))return false;
            if(!entries.TryGetValue(id,out var entry)||entry.Native==null){Refresh();if(!entries.TryGetValue(id,out entry)||entry.Native==null)return false;}
            // While this scope is alive, the prefixes let the native calls below run instead of
            // suppressing or republishing them.
            using var _=new GuestReplayScope();
            if(entry.Native is Location18_Novella novella){
                // The dialogue's object is activated before it is played.
                if(method=="PlayDialogue"){if(!dialogues.TryGetValue(payload,out var dialogue)||dialogue==null)return false;dialogue.gameObject.SetActive(true);novella.PlayDialogue(dialogue);return true;}
                // Other novella commands apply only on the same line they were published for, so a
                // NextDialogue meant for another line is refused.
                if(LineKey(novella)!=payload)return false;
                if(method=="NextDialogue"){novella.NextDialogue();return true;}
                // Answers true even when printing already ended, since the line is then already
                // complete.
                if(method=="PrintFinish"){if(novella.playPrint){if(novella.textDialogue)novella.textDialogue.text=novella.textNeed;novella.DialoguePrintFinish();}return true;}
            }
            if(entry.Native is Location18_ButtonPointer pointer&&method=="Button"){pointer.OnPointerDown(null);return true;}
            if(entry.Native is Location18_TicTacToe board){
                // Zeroes the board's next-dialogue timer before advancing its main novella, but
                // only if that novella shows the published line.
                if(method=="BoardNextDialogue"){if(!board.main||LineKey(board.main)!=payload)return false;board.timeDialogueNext=0;board.main.NextDialogue();return true;}
                if(method=="ClickCase"&&NovellaPolicy.TryMove(payload,out var move)){
                    // ReplayMove compares the move's step and board with the current ones; any
                    // disposition other than Reject or Apply is acknowledged without touching the
                    // board.
                    var disposition=NovellaPolicy.ReplayMove(move,board.step,Board(board));
                    if(disposition==NovellaMoveDisposition.Reject)return false;
                    if(disposition==NovellaMoveDisposition.Apply)board.ClickCase(move.Index,move.Player);
                    return true;}
                if(method=="CanClick"){
                    // Payloads look like "1|3|012000210"; Substring(2) removes the flag and
                    // separator before comparing with BoardKey.
                    if(BoardKey(board)!=payload.Substring(2))return false;
                    if(payload[0]=='1')board.waitClick=false;
                    board.CanClick(payload[0]=='1');return true;}
                if(method=="Finish"){board.Finish();return true;}
                if(method=="DestroyGame"){board.DestroyGame();return true;}
            }
            return false;
        }
        /// <summary>
        /// Writes "line|printing|shown" for novellas and "step|board|waitClick|dialogueDown" for
        /// valid boards; buttons and invalid boards add nothing.
        /// </summary>
        public void Capture(Dictionary<string,string> values){AssertMainThread();if(disposed)return;foreach(var entry in entries.Values)if(entry.Native)
        { if(entry.Native is Location18_Novella novella)values[entry.Id]=LineKey(novella)+"|"+(novella.playPrint?"1":"0")+"|"+(novella.dialogueShow?"1":"0");
          else if(entry.Native is Location18_TicTacToe board&&Board(board).Length==9)values[entry.Id]=BoardKey(board)+"|"+(board.waitClick?"1":"0")+"|"+(board.dialogueDown?"1":"0");}}
        // Current progress must never be replayed into a running native machine.
        public void Apply(IReadOnlyDictionary<string,string> values){AssertMainThread();}
        /// <summary>
        /// Keeps the last message without control characters and cut to 220 characters.
        /// </summary>
        void Error(string operation,Exception error){errors++;lastError=new string((operation+": "+error.GetType().Name+" "+error.Message).Where(c=>!char.IsControl(c)).Take(220).ToArray());}
        /// <summary>
        /// Shared gate for native calls; false skips the native method. It refuses when not host
        /// outside replay and skips PrintFinish once printing ended. Board moves publish by
        /// MoveDepth, everything else by dispatch state and Depth. An invalid published command
        /// throws, which the calling prefix records before skipping. On success state holds a
        /// CommandScope that the finalizer disposes.
        /// </summary>
        bool Before(Entry entry,string method,string payload,out IDisposable state,bool move=false)
        {state=null;if(!host&&!GuestReplayScope.AllowsGuestReplay)return false;if(method=="PrintFinish"&&entry.Native is Location18_Novella current&&!current.playPrint)return false;
            bool publish=move?NovellaPolicy.PublishMove(host,GuestReplayScope.AllowsGuestReplay,Hooks.MoveDepth):NovellaPolicy.Publish(host,GuestReplayScope.AllowsGuestReplay,NativeEventRegistry.IsDispatching,Hooks.Depth);
            if(publish&&!NovellaPolicy.ValidCommand(method,payload))throw new InvalidOperationException("Native novella command is not ready or exceeds its bounded envelope: "+method);
            state=new CommandScope(move);if(publish)EventOccurred?.Invoke(entry.Id,method,payload);return true;}
        /// <summary>
        /// Keeps semantic dispatch entered and Depth (plus MoveDepth for moves) raised for the
        /// native call's duration; Dispose runs once and lowers the counters even if leaving
        /// dispatch throws.
        /// </summary>
        sealed class CommandScope:IDisposable
        {
            readonly bool move;readonly NovellaCallbackOwnership dispatch;bool done;
            internal CommandScope(bool move)
            {
                this.move=move;dispatch=new(NativeEventRegistry.EnterSemanticDispatch);Hooks.Depth++;if(move)Hooks.MoveDepth++;
            }
            public void Dispose()
            {if(done)return;done=true;try{dispatch.Dispose();}finally{Hooks.Depth--;if(move)Hooks.MoveDepth--;}}
        }
        void AssertMainThread(){if(Environment.CurrentManagedThreadId!=mainThread)throw new InvalidOperationException("Novella requires Unity's main thread.");}
        /// <summary>
        /// Unregisters from Hooks as well; installed patches stay in place.
        /// </summary>
        void Clear(){Hooks.Remove(this);entries.Clear();nativeEntries.Clear();dialogues.Clear();ownedEvents.Clear();requests.Clear();}
        /// <summary>
        /// After disposal, public methods return early, OwnsEvent is false and Hooks.Owner skips
        /// this instance.
        /// </summary>
        public void Dispose(){AssertMainThread();if(disposed)return;Clear();disposed=true;}
        sealed class Entry
        {
            internal readonly string Id;internal readonly Behaviour Native;
            /// <summary>
            /// Starts at negative infinity so the first request always passes the 0.15 s throttle.
            /// </summary>
            internal float LastRequest=float.NegativeInfinity;
            internal Entry(string id,Behaviour native){Id=id;Native=native;}
        }
        /// <summary>
        /// Static state shared by every authority: patches are installed once and never removed,
        /// and byInstance caches which authority owns each Unity instance id.
        /// </summary>
        static class Hooks
        {
            static readonly Harmony harmony=new("dev.example.misidecoop.novella");
            static readonly List<NovellaAuthority> owners=new();
            static readonly Dictionary<int,NovellaAuthority> byInstance=new();
            /// <summary>
            /// Depth and MoveDepth count nested CommandScopes; NovellaPolicy reads them to decide
            /// whether calls made inside another command are published.
            /// </summary>
            static bool installed;internal static int PatchFailures,Depth,MoveDepth;
            /// <summary>
            /// Set while a board's Update runs, so MainPrefix can recognise a NextDialogue issued
            /// from it.
            /// </summary>
            static Location18_TicTacToe updatingBoard;
            static NovellaInputLease inputLease,boardInputLease;
            internal static void Add(NovellaAuthority owner)
            {
                // Set before patching, so patches that fail are counted in PatchFailures and never
                // retried.
                if(!installed)
                {
                    installed=true;
                    foreach(var method in new[]{"PlayDialogue","NextDialogue","DialoguePrintFinish"})Patch(typeof(Location18_Novella),method,nameof(MainPrefix),nameof(Finalizer));
                    Patch(typeof(Location18_Novella),"Update",nameof(MainUpdatePrefix),nameof(Finalizer));
                    Patch(typeof(Location18_Dialogue),"PlayDialogue",nameof(DialoguePrefix));
                    Patch(typeof(Location18_ButtonPointer),"OnPointerDown",nameof(ButtonPrefix),nameof(Finalizer));
                    foreach(var method in new[]{"ClickCase","CanClick","Finish","DestroyGame"})Patch(typeof(Location18_TicTacToe),method,nameof(BoardPrefix),nameof(Finalizer));
                    // These board methods run only where the owner is host.
                    foreach(var method in new[]{"StepMita","ClickCaseMita","MitaCheckRightStep"})Patch(typeof(Location18_TicTacToe),method,nameof(StrategyPrefix));
                    Patch(typeof(Location18_TicTacToe),"Update",nameof(BoardUpdatePrefix),nameof(BoardUpdateFinalizer));
                    Patch(typeof(Location18_TicTacToe_Case),"OnPointerDown",nameof(CellPrefix));
                    // Patches every UnityEvent.Invoke; EventPrefix lets events that no authority
                    // owns through.
                    Patch(typeof(UnityEvent),"Invoke",nameof(EventPrefix),nameof(Finalizer));
                }
                if(!owners.Contains(owner))owners.Add(owner);
            }
            /// <summary>
            /// Missing methods, methods NativePatchSafety rejects, and patch exceptions all count
            /// as failures instead of throwing.
            /// </summary>
            static void Patch(Type type,string name,string prefix,string finalizer=null)
            {
                try
                {
                    var method=AccessTools.DeclaredMethod(type,name);
                    if(method==null||!NativePatchSafety.IsSafe(method)){PatchFailures++;return;}
                    harmony.Patch(method,prefix:new HarmonyMethod(typeof(Hooks),prefix),
                        finalizer:finalizer==null?null:new HarmonyMethod(typeof(Hooks),finalizer));
                }
                catch{PatchFailures++;}
            }
            internal static void Own(Component native,NovellaAuthority owner)=>byInstance[native.GetInstanceID()]=owner;
            internal static void Remove(NovellaAuthority owner)
            {
                owners.Remove(owner);
                foreach(var id in byInstance.Where(x=>ReferenceEquals(x.Value,owner)).Select(x=>x.Key).ToArray())byInstance.Remove(id);
            }
            /// <summary>
            /// Prefers a cached, undisposed owner, else the first undisposed owner whose scene
            /// contains the component; a new match also tracks the behaviour unless it is a
            /// dialogue or a cell. Null means the native method runs untouched.
            /// </summary>
            static NovellaAuthority Owner(Component native)
            {
                if(native==null)return null;
                if(byInstance.TryGetValue(native.GetInstanceID(),out var retained)&&!retained.disposed)return retained;
                var match=owners.FirstOrDefault(x=>!x.disposed&&SceneReplication.InScene(native,x.scene));
                if(match!=null){Own(native,match);if(native is Behaviour behaviour&&!(native is Location18_Dialogue)&&!(native is Location18_TicTacToe_Case))match.Track(behaviour);}
                return match;
            }
            /// <summary>
            /// Gates PlayDialogue, NextDialogue, DialoguePrintFinish and Update on a novella, using
            /// the current line key as payload.
            /// </summary>
            static bool MainPrefix(Location18_Novella __instance,System.Reflection.MethodBase __originalMethod,object[] __args,out IDisposable __state)
            {
                __state=null;var o=Owner(__instance);if(o==null)return true;
                try{var entry=o.Track(__instance);var method=__originalMethod.Name;var key=o.LineKey(__instance);
                    // PlayDialogue instead carries the dialogue's id and is refused for dialogues
                    // outside the owner's scene.
                    if(method=="PlayDialogue"){if(__args.Length!=1||__args[0] is not Location18_Dialogue dialogue||dialogue==null||!SceneReplication.InScene(dialogue,o.scene))return false;key=o.TrackDialogue(dialogue);}
                    if(!o.host&&!GuestReplayScope.AllowsGuestReplay)
                    {
                        // When not host, NextDialogue, or a print finish caused by a click, Space
                        // or Return this frame, becomes a "next" request and the native call is
                        // suppressed.
                        if(method=="NextDialogue"||(method=="DialoguePrintFinish"&&(Input.GetMouseButtonDown(0)||Input.GetKeyDown(KeyCode.Space)||Input.GetKeyDown(KeyCode.Return))))o.ActionRequested?.Invoke(o.Request(entry,"next"));
                        return false;
                    }
                    // A NextDialogue on a board's main novella during that board's Update is
                    // published against the board as BoardNextDialogue.
                    if(method=="NextDialogue"&&updatingBoard&&updatingBoard.main!=null&&updatingBoard.main.GetInstanceID()==__instance.GetInstanceID())
                        return o.Before(o.Track(updatingBoard),"BoardNextDialogue",key,out __state);
                    return o.Before(entry,method=="DialoguePrintFinish"?"PrintFinish":method,key,out __state);
                }catch(Exception error){o.Error("main "+__originalMethod.Name,error);__state?.Dispose();__state=null;return false;}
            }
            /// <summary>
            /// An owned dialogue never plays itself; it is activated and routed through the main
            /// novella's PlayDialogue so MainPrefix decides and publishes it, and the native method
            /// is always skipped.
            /// </summary>
            static bool DialoguePrefix(Location18_Dialogue __instance)
            {
                var o=Owner(__instance);if(o==null)return true;
                if(!o.host&&!GuestReplayScope.AllowsGuestReplay)return false;
                try{var main=o.Main();if(!main)return false;__instance.gameObject.SetActive(true);main.PlayDialogue(__instance);}
                catch(Exception error){o.Error("dialogue play",error);}
                return false;
            }
            /// <summary>
            /// Blocked input drops presses except those from TryRequest or replay; inactive buttons
            /// never fire; when not host a press becomes a "button" request.
            /// </summary>
            static bool ButtonPrefix(Location18_ButtonPointer __instance,out IDisposable __state)
            {
                __state=null;var o=Owner(__instance);if(o==null)return true;var entry=o.Track(__instance);
                if(o.inputBlocked&&o.requestedInputDepth==0&&!GuestReplayScope.AllowsGuestReplay)return false;
                if(!__instance.active)return false;
                if(!o.host&&!GuestReplayScope.AllowsGuestReplay){if(__instance.active)o.ActionRequested?.Invoke(o.Request(entry,"button"));return false;}
                return o.Before(entry,"Button","",out __state);
            }
            /// <summary>
            /// Replay and the host let the native click run; blocked input drops it, otherwise a
            /// clickable in-range cell becomes a "cell" request.
            /// </summary>
            static bool CellPrefix(Location18_TicTacToe_Case __instance)
            {
                if(__instance==null||__instance.main==null)return true;var o=Owner(__instance.main);
                if(o==null||GuestReplayScope.AllowsGuestReplay)return true;
                if(o.inputBlocked)return false;
                if(o.host)return true;
                if(__instance.canClick&&__instance.index>=0&&__instance.index<9)o.ActionRequested?.Invoke(o.Request(o.Track(__instance.main),"cell",__instance.index));
                return false;
            }
            /// <summary>
            /// When not host, only CanClick(true) produces a request ("ready") and every native
            /// board call is suppressed. ClickCase payloads encode step, board, index and player
            /// and must decode again through TryMove; CanClick payloads are "flag|step|board";
            /// Finish and DestroyGame carry "".
            /// </summary>
            static bool BoardPrefix(Location18_TicTacToe __instance,System.Reflection.MethodBase __originalMethod,object[] __args,out IDisposable __state)
            {
                __state=null;var o=Owner(__instance);if(o==null)return true;
                try{var entry=o.Track(__instance);var method=__originalMethod.Name;string payload="";
                    if(!o.host&&!GuestReplayScope.AllowsGuestReplay)
                    {if(method=="CanClick"&&__args.Length==1&&__args[0] is bool active&&active)o.ActionRequested?.Invoke(o.Request(entry,"ready"));return false;}
                    if(method=="ClickCase")
                    {if(__args.Length!=2||__args[0] is not int index||__args[1] is not bool player)return false;
                        var move=new NovellaBoardMove(__instance.step,Board(__instance),index,player);
                        payload=move.Encode();
                        if(!NovellaPolicy.TryMove(payload,out move))return false;}
                    else if(method=="CanClick")payload=(__args.Length==1&&__args[0] is bool value&&value?"1":"0")+"|"+BoardKey(__instance);
                    return o.Before(entry,method,payload,out __state,method=="ClickCase");
                }catch(Exception error){o.Error("board "+__originalMethod.Name,error);__state?.Dispose();__state=null;return false;}
            }
            /// <summary>
            /// Unowned boards run their own logic; owned ones only where the owner is host.
            /// </summary>
            static bool StrategyPrefix(Location18_TicTacToe __instance)
            {var owner=Owner(__instance);return owner==null||owner.host;}
            /// <summary>
            /// Marks the board as updating, restoring the previous board afterwards so nested
            /// updates unwind. When not host it zeroes the next-dialogue timer and restores it
            /// later; when input is blocked it leases waitClick.
            /// </summary>
            sealed class TimerScope:IDisposable
            {
                readonly Location18_TicTacToe board;readonly Location18_TicTacToe prior;readonly float timer;readonly bool guest,wait;
                readonly NovellaInputLease blockedInput,priorInput;
                internal TimerScope(Location18_TicTacToe board,bool host,bool blocked)
                {this.board=board;guest=!host;timer=board.timeDialogueNext;wait=board.waitClick;prior=updatingBoard;updatingBoard=board;priorInput=boardInputLease;
                    // Without a lease, a non-host board gets waitClick back through
                    // NovellaPolicy.RestoreWaitClick after Update.
                    if(blocked)boardInputLease=blockedInput=new NovellaInputLease(()=>board&&board.waitClick,x=>{if(board)board.waitClick=x;});
                    if(guest)board.timeDialogueNext=0;}
                public void Dispose()
                {updatingBoard=prior;boardInputLease=priorInput;blockedInput?.Dispose();if(!board)return;if(guest){board.timeDialogueNext=timer;if(blockedInput==null)board.waitClick=NovellaPolicy.RestoreWaitClick(false,wait);}}
            }
            /// <summary>
            /// While input is blocked, leases controllDialogue for the novella's Update and
            /// restores the previous lease afterwards.
            /// </summary>
            sealed class MainInputScope:IDisposable
            {
                readonly NovellaInputLease prior,current;
                internal MainInputScope(Location18_Novella main)
                {prior=inputLease;current=new NovellaInputLease(()=>main&&main.controllDialogue,x=>{if(main)main.controllDialogue=x;});inputLease=current;}
                public void Dispose(){inputLease=prior;current.Dispose();}
            }
            /// <summary>
            /// Returns nothing, so the native Update always runs; the scope only wraps it.
            /// </summary>
            static void BoardUpdatePrefix(Location18_TicTacToe __instance,out IDisposable __state)
            {var o=Owner(__instance);__state=o!=null?new TimerScope(__instance,o.host,o.inputBlocked):null;}
            static void MainUpdatePrefix(Location18_Novella __instance,out IDisposable __state)
            {var o=Owner(__instance);__state=o!=null&&o.inputBlocked?new MainInputScope(__instance):null;}
            /// <summary>
            /// Both finalizers dispose the scope and hand the exception back unchanged.
            /// </summary>
            static Exception BoardUpdateFinalizer(Exception __exception,IDisposable __state){__state?.Dispose();return __exception;}
            static Exception Finalizer(Exception __exception,IDisposable __state){__state?.Dispose();return __exception;}
            /// <summary>
            /// Calls BeforeCallback on each active lease when built and releases them in reverse
            /// order.
            /// </summary>
            sealed class EventInputScope:IDisposable
            {
                readonly IDisposable main=inputLease?.BeforeCallback(),board=boardInputLease?.BeforeCallback();
                public void Dispose(){board?.Dispose();main?.Dispose();}
            }
            /// <summary>
            /// A scope is created whenever any lease is active, even for events no authority owns;
            /// outside replay, an owned event runs only where its owner is host.
            /// </summary>
            static bool EventPrefix(UnityEvent __instance,out IDisposable __state)
            {
                __state=inputLease!=null||boardInputLease!=null?new EventInputScope():null;
                if(__instance==null||GuestReplayScope.AllowsGuestReplay)return true;
                var o=owners.FirstOrDefault(x=>x.OwnsEvent(__instance));return o==null||o.host;
            }
        }
    }
}
