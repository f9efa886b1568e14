/*
 * Keeps extra scene encounter controllers (Mob_Maneken and Location12 instances) in step between a
 * host and guests. Harmony prefixes on their native methods send each call through Allow, which
 * asks AdditionalEncounterPolicy whether to run it, skip it or forward it to a remote player
 * through EncounterEvent. Each controller gets an Entry holding its brain fields, optional
 * transform replica, saved target fields and gaze or suppression state. Scan registers a scene and
 * Tick retargets and freezes actors each frame; on the host Capture fills a string map that Apply
 * reads on guests, and TryReplayEvent runs a forwarded consequence locally. Public calls must come
 * from the constructing thread, and Clear restores the native fields the authority changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace MimeZa.GameIntegration;
/// <summary>
/// Owns the entries for the current scene; both dictionaries point at the same Entry objects.
/// </summary>
public sealed class AdditionalEncounterAuthority : IDisposable {
 /// <summary>
 /// Keyed by replication id, which Register keeps unique per scene with counter suffixes.
 /// </summary>
 readonly Dictionary<string,Entry> entries=new(StringComparer.Ordinal);
 /// <summary>
 /// Keyed by Unity instance id, so registering the same native object again returns the existing
 /// Entry.
 /// </summary>
 readonly Dictionary<int,Entry> instances=new();
 /// <summary>
 /// Static because the Harmony patches apply to the whole process: one patch set serves every live
 /// authority, and lookups map a native instance back to its Entry and owner.
 /// </summary>
 static class Hooks {
  static bool installed;
  static readonly Harmony harmony=new("dev.vamps.misidecoop.additional-encounters");
  /// <summary>
  /// Instance id to (Entry, owner); Find tries this first and ignores bindings whose owner is
  /// disposed.
  /// </summary>
  static readonly Dictionary<int,(Entry Entry,AdditionalEncounterAuthority Owner)> bindings=new();
  /// <summary>
  /// Authorities that Find may use to claim an unbound object by scene membership.
  /// </summary>
  static readonly HashSet<AdditionalEncounterAuthority> owners=new();
  /// <summary>
  /// Saves the previous thread-static pair and restores it on Dispose, so nested scopes unwind in
  /// order; a second Dispose does nothing.
  /// </summary>
  sealed class VictimScope:IDisposable { bool disposed; readonly int oldId=victimId; readonly string oldMethod=victimMethod; public VictimScope(int id,string method){victimId=id;victimMethod=method;} public void Dispose(){if(disposed)return;disposed=true;victimId=oldId;victimMethod=oldMethod;} }
  /// <summary>
  /// Thread-static, so only calls made inside the scope on the replaying thread are marked.
  /// </summary>
  [ThreadStatic] static int victimId; [ThreadStatic] static string victimMethod;
  internal static int PatchFailures{get;private set;}
  internal static IDisposable Victim(int id,string method)=>new VictimScope(id,method);
  /// <summary>
  /// True only for the exact instance and method name that TryReplayEvent is replaying right now.
  /// </summary>
  internal static bool IsVictim(int id,string method)=>id==victimId && method==victimMethod;
  internal static void Register(Entry entry,AdditionalEncounterAuthority owner){ bindings[entry.InstanceId]=(entry,owner); }
  internal static void Add(AdditionalEncounterAuthority owner){owners.Add(owner);Install();}
  /// <summary>
  /// Keys are copied to an array first because the dictionary cannot change while it is being
  /// enumerated.
  /// </summary>
  internal static void Remove(AdditionalEncounterAuthority owner){owners.Remove(owner);foreach(var key in bindings.Where(x=>x.Value.Owner==owner).Select(x=>x.Key).ToArray())bindings.Remove(key);}
  /// <summary>
  /// Runs once per process; installed is set before patching, so patches that fail are not retried
  /// and only raise PatchFailures.
  /// </summary>
  static void Install(){ if(installed)return; installed=true;
   foreach(var type in new[]{typeof(Mob_Maneken),typeof(Location12)}) {
    // Each listed method gets the generic Prefix plus the Finalizer; Start is handled separately
    // below.
    string[] methods = type==typeof(Mob_Maneken)
     ? ["Update","FixedUpdate","OnEnable","Play","Activation","Stop","ResetManeken","DeactivationManeken","StartKillPlayer","BitePlayer"]
     : ["Update","FixedUpdate","FreakTP","CreepyMitaStayAttack","CreepyMitaAttack","ResetHunter","StopHunter","TeleportGlitch","TeleportGlitchPosition","TeleportGlitchStop","ResetAttackPosition"];
    foreach(var method in methods)Patch(type,method,"Prefix",null);
   }
   // Start gets its own pair: the prefix registers the object and the postfix runs
   // InitializeReplica after the native Start has run.
   Patch(typeof(Mob_Maneken),"Start","StartPrefix","StartPostfix"); Patch(typeof(Location12),"Start","StartPrefix","StartPostfix"); }
  /// <summary>
  /// A patch is skipped and counted when the method is missing, NativePatchSafety.IsSafe returns
  /// false, or Harmony throws. Only methods patched with "Prefix" get the Finalizer, which closes
  /// the GuestReplayScope that Prefix may open.
  /// </summary>
  static void Patch(Type type,string name,string prefix,string postfix){try{var method=AccessTools.DeclaredMethod(type,name) ?? throw new MissingMethodException(type.Name,name); if(!NativePatchSafety.IsSafe(method)){PatchFailures++;return;} harmony.Patch(method,prefix:new HarmonyMethod(typeof(Hooks),prefix),postfix:postfix==null?null:new HarmonyMethod(typeof(Hooks),postfix),finalizer:prefix=="Prefix"?new HarmonyMethod(typeof(Hooks),nameof(Finalizer)):null);}catch{PatchFailures++;}}
  /// <summary>
  /// Order: a live binding by instance id, else the first non-disposed owner whose scene contains
  /// the object, which registers it on the spot. Returns null for destroyed objects or objects
  /// outside every tracked scene.
  /// </summary>
  static (Entry Entry,AdditionalEncounterAuthority Owner)? Find(Behaviour native){ if(!native)return null; if(bindings.TryGetValue(native.GetInstanceID(),out var binding) && !binding.Owner.disposed) return binding; foreach(var owner in owners.ToArray())if(!owner.disposed && SceneReplication.InScene(native,owner.scene))return (owner.Register(native),owner); return null; }
  /// <summary>
  /// Objects with no owner run unchanged. A Mob_Maneken Update that VictimAnimationTick accepts
  /// runs inside a new GuestReplayScope, passed to the Finalizer through __state. Every other call
  /// goes to the owner's Allow, and false skips the original method.
  /// </summary>
  static bool Prefix(Behaviour __instance,System.Reflection.MethodBase __originalMethod,out GuestReplayScope __state){__state=null;var found=Find(__instance);if(found==null)return true;var entry=found.Value.Entry;if(__originalMethod.Name=="Update"&&__instance is Mob_Maneken animating&&AdditionalEncounterPolicy.VictimAnimationTick(found.Value.Owner.host,entry.LocalVictimActive,animating.destroyed,animating.animationTimeKill)){__state=new GuestReplayScope();return true;}return found.Value.Owner.Allow(entry,__originalMethod.Name);} 
  /// <summary>
  /// After a scoped Update, a kill animation timer at or below zero ends the local victim state, so
  /// Capture and Apply handle the entry again. The scope is disposed in finally even if the check
  /// throws, and the original exception is returned unchanged.
  /// </summary>
  static Exception? Finalizer(Exception? __exception,Behaviour __instance,GuestReplayScope? __state){ try { if(__state!=null&&__instance is Mob_Maneken animated&&animated.animationTimeKill<=0f&&bindings.TryGetValue(animated.GetInstanceID(),out var binding))binding.Entry.LocalVictimActive=false; } finally { __state?.Dispose(); } return __exception; }
  /// <summary>
  /// Both sides call Find, so an in-scene object seen first at Start is registered before it and
  /// has its replica completed after it.
  /// </summary>
  static void StartPrefix(Behaviour __instance){Find(__instance);} static void StartPostfix(Behaviour __instance){var found=Find(__instance);found?.Owner.InitializeReplica(found.Value.Entry);}
 }
 sealed class Entry {
  internal readonly string Id; internal readonly Behaviour Native; internal readonly int InstanceId; internal readonly MitaBrainState Brain; internal MitaReplica? Replica;
  /// <summary>
  /// Creepy references are filled once for Location12. OwnCreepySuppression is true only when
  /// scrMitaCreepy is missing or neither transform contains the other, and only then does
  /// SuppressCreepy act. InitializedFrame delays suppression to a later frame.
  /// </summary>
  internal Transform? CreepyRoot; internal Animator? CreepyAnimator; internal NavMeshAgent? CreepyNav; internal bool OwnCreepySuppression, CreepySuppressed, RootMotionBefore, NavBefore; internal int InitializedFrame;
  /// <summary>
  /// OriginalPlayerT and OriginalPlayer hold the native target fields from before the first
  /// SetTargets. Target is the chased peer, Victim pins a peer once a consequence starts,
  /// NextOutcome rate-limits forwarded events, and the Gaze fields record what UpdateGaze froze.
  /// </summary>
  internal Transform? OriginalPlayerT, OriginalPlayer; internal bool TargetsCaptured; internal string? Target, Victim; internal float NextOutcome; internal bool LocalVictimActive; internal int RemoteWatchers; internal float NextGazeCheck; internal bool GazeHeld, GazeWasStopped; internal NavMeshAgent? GazeNav; internal Animator? GazeAnimator; internal float GazeAnimationSpeed;
  /// <summary>
  /// Hidden, unsaved object whose transform stands in as the chase target when the chosen peer is
  /// remote; Clear destroys it.
  /// </summary>
  internal readonly GameObject Proxy=new("VampCoop_AdditionalTarget");
  /// <summary>
  /// Brain wraps the named native fields for Capture and Apply.
  /// </summary>
  internal Entry(string id,Behaviour native,string[] fields){Id=id;Native=native;InstanceId=native.GetInstanceID();Brain=new(native,fields);Proxy.hideFlags=HideFlags.HideAndDontSave;}
 }
 bool disposed; string scene=""; string localId="";
 /// <summary>
 /// Starts as host; mainThread records the constructing thread for AssertMainThread.
 /// </summary>
 bool host=true; int errors; readonly int mainThread=Environment.CurrentManagedThreadId;
 public event Action<string,string,string>? EncounterEvent;
 public int ActorCount=>entries.Count;
 public string Status=>$"Additional encounters: {entries.Count} controllers, {entries.Values.Count(e=>e.GazeHeld)} remote gaze holds; {Hooks.PatchFailures} guard failures, {errors} errors";
 /// <summary>
 /// Only Mob_Maneken entries have gaze watchers, so other entries are left out.
 /// </summary>
 public IReadOnlyDictionary<string,int> RemoteWatchers=>entries.Where(x=>x.Value.Native is Mob_Maneken).ToDictionary(x=>x.Key,x=>x.Value.RemoteWatchers,StringComparer.Ordinal);

 /// <summary>
 /// Clear restores and unbinds the previous scene before this authority rejoins the hooks and
 /// registers the new one.
 /// </summary>
 public void Scan(string scene){AssertMainThread();if(disposed)return;Clear();this.scene=scene;Hooks.Add(this);Refresh();}
 /// <summary>
 /// The search includes inactive objects, so controllers disabled at scan time are registered too;
 /// known objects come back from Register unchanged.
 /// </summary>
 public void Refresh(){AssertMainThread();if(disposed)return;foreach(var mob in UnityEngine.Object.FindObjectsOfType<Mob_Maneken>(true).Where(x=>SceneReplication.InScene(x,scene)))Register(mob);foreach(var creepy in UnityEngine.Object.FindObjectsOfType<Location12>(true).Where(x=>SceneReplication.InScene(x,scene)))Register(creepy);}        
 /// <summary>
 /// Changing role drops gaze holds and watcher counts. A host gives the native objects their own
 /// motion back, and a guest suppresses replica and creepy motion so Apply drives them. Does
 /// nothing if the role is unchanged.
 /// </summary>
 public void SetHost(bool host){AssertMainThread();if(disposed||this.host==host)return;this.host=host;foreach(var entry in entries.Values) { RestoreGaze(entry); entry.RemoteWatchers=0; if(host) { entry.Replica?.Restore(); RestoreCreepy(entry); } else { entry.Replica?.Suppress(); SuppressCreepy(entry); } } }

 /// <summary>
 /// Ids over 480 characters become a SHA-256 hex digest with a fixed prefix. A clash gets a
 /// counter, e.g. a second "X" becomes "X:1" and a third "X:2". The brain field list depends on the
 /// controller type.
 /// </summary>
 Entry Register(Behaviour native){int instance=native.GetInstanceID(); if(instances.TryGetValue(instance,out var existing))return existing; var id=SceneReplication.StableId("additionalEncounter",native,scene); if(id.Length>480)id="additionalEncounter:sha256:"+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id))); var baseId=id; int suffix=0; while(entries.ContainsKey(id))id=baseId+":"+(++suffix); var fields=native is Mob_Maneken?new[]{"active","dontKill","playStart","destroyed","stop","castPlayer","invalidStatus"}:new[]{"inBedroom","questCount","moveShaderNotTexture","glitchIntTimeTp"}; var entry=new Entry(id,native,fields); entries.Add(id,entry); instances.Add(instance,entry); Hooks.Register(entry,this); InitializeReplica(entry); return entry; }
 /// <summary>
 /// Repeatable: creepy references are captured once, when creepyMitaT exists, and the Mob_Maneken
 /// replica is created once, only when fs is set, and suppressed at once on a guest. Tick, Capture
 /// and Apply call this so objects that become ready later are picked up.
 /// </summary>
 void InitializeReplica(Entry entry) { if(entry.Native is Location12 controller && controller.creepyMitaT && entry.CreepyRoot==null) { entry.CreepyRoot=controller.creepyMitaT; entry.CreepyAnimator=controller.creepyMitaT.GetComponentInChildren<Animator>(true); entry.CreepyNav=controller.creepyMitaT.GetComponentInChildren<NavMeshAgent>(true); entry.OwnCreepySuppression=!controller.scrMitaCreepy || (!controller.creepyMitaT.IsChildOf(controller.scrMitaCreepy.transform) && !controller.scrMitaCreepy.transform.IsChildOf(controller.creepyMitaT)); entry.InitializedFrame=Time.frameCount; } if(entry.Replica!=null || entry.Native is not Mob_Maneken mob || !mob || !mob.fs) return; var replica=new MitaReplica(mob.transform,mob.anim); if(mob.nma)replica.AddController(mob.nma); entry.Replica=replica; if(!host)replica.Suppress(); }
 /// <summary>
 /// Per live entry: guests suppress native motion and stop there. Hosts update gaze and let
 /// MitaTargetPolicy.Select pick from peers, or only the pinned Victim when there is one. The
 /// target fields then point at the local player or at the Proxy moved to the remote peer. No
 /// selection clears target and victim and restores the original fields. An exception is counted in
 /// errors without stopping the other entries.
 /// </summary>
 public void Tick(string localId,Transform? localPlayer,IReadOnlyList<MitaPeerPosition> peers,float now){AssertMainThread();if(disposed)return;this.localId=localId??"";foreach(var entry in entries.Values.ToArray()) if(entry.Native){try { InitializeReplica(entry); if(!host){entry.Replica?.Suppress();SuppressCreepy(entry);continue;} if(entry.Native is Mob_Maneken animated) UpdateGaze(entry,animated,peers,now); Vector3 actorPosition=entry.Native is Location12 creepy && creepy.creepyMitaT ? creepy.creepyMitaT.position : entry.Native.transform.position; IReadOnlyList<MitaPeerPosition> candidates = entry.Victim==null ? peers : [.. peers.Where(x=>x.PlayerId==entry.Victim)]; var selected=MitaTargetPolicy.Select(scene,actorPosition.x,actorPosition.y,actorPosition.z,candidates,entry.Victim??entry.Target,now); if(selected==null){entry.Target=null;entry.Victim=null;RestoreTargets(entry);continue;} var target=selected.Value; entry.Target=target.PlayerId; Transform body; if(target.PlayerId==this.localId && localPlayer)body=localPlayer; else { entry.Proxy.transform.position=new Vector3(target.X,target.Y,target.Z); body=entry.Proxy.transform; } SetTargets(entry,body);} catch{errors++;}}}
 void UpdateGaze(Entry entry,Mob_Maneken mob,IReadOnlyList<MitaPeerPosition> peers,float now){
  // Not set up, inactive, destroyed or killing the local player means no hold.
  if(!mob.fs || !mob.active || mob.destroyed || entry.LocalVictimActive){entry.RemoteWatchers=0;RestoreGaze(entry);return;}
  // Watchers are recounted at most every 0.08 units of now, and the last count is reused in
  // between. rendVisible wins over rend when enabled and active, and a peer counts when Watches
  // accepts it and a ray reaches the bounds.
  if(now>=entry.NextGazeCheck){entry.NextGazeCheck=now+.08f;entry.RemoteWatchers=0;Renderer? renderer=mob.rendVisible && mob.rendVisible.enabled && mob.rendVisible.gameObject.activeInHierarchy ? mob.rendVisible : mob.rend && mob.rend.enabled && mob.rend.gameObject.activeInHierarchy ? mob.rend : null;if(renderer){var bounds=renderer.bounds;var visible=GazeBounds(bounds);foreach(var peer in peers)if(MitaGazePolicy.Watches(peer,scene,localId,now,visible,true) && HasGazeLineOfSight(peer,bounds,mob.transform))entry.RemoteWatchers++;}}
  if(!MitaGazePolicy.FreezeChase(host,entry.RemoteWatchers>0,mob.destroyed,entry.LocalVictimActive)){RestoreGaze(entry);return;}
  // The animator speed is saved only when a hold starts, so later frames do not overwrite it with
  // 0.
  if(!entry.GazeHeld){entry.GazeHeld=true;entry.GazeAnimator=mob.anim;if(entry.GazeAnimator!=null && entry.GazeAnimator)entry.GazeAnimationSpeed=entry.GazeAnimator.speed;}
  if(entry.GazeAnimator!=null && entry.GazeAnimator) entry.GazeAnimator.speed=0;
  // The agent's earlier isStopped is recorded once per hold; the agent is then stopped every frame
  // while it is on a NavMesh.
  var agent=mob.nma;if(agent && agent.enabled && NativeAnimatorApi.IsOnNavMesh(agent)){if(entry.GazeNav==null || !entry.GazeNav){entry.GazeNav=agent;entry.GazeWasStopped=agent.isStopped;} agent.isStopped=true;}
 }
 static MitaGazeBounds GazeBounds(Bounds bounds)=>new(new(bounds.center.x,bounds.center.y,bounds.center.z),new(bounds.extents.x,bounds.extents.y,bounds.extents.z));
 static bool HasGazeLineOfSight(MitaPeerPosition peer,Bounds bounds,Transform actor){
  // Test the visible bounds from the watcher's estimated eye through opaque geometry while ignoring
  // trigger volumes; a physically blocked view keeps the pursuit running.
  var eyeNumerics=MitaGazePolicy.Eye(peer);var eye=new Vector3(eyeNumerics.X,eyeNumerics.Y,eyeNumerics.Z);var center=bounds.center;var e=bounds.extents;
  // Tests the center, then the eight corners, with the bits of i picking each axis sign: i=5
  // (binary 101) gives +x, -y, +z. Points that Intersects rejects as a zero-size box are skipped.
  // A point counts as seen when it is within 0.02 of the eye, when no collider outside layer 2
  // (mask ~4) is hit first, or when the first hit is the actor or its child.
  for(int i=-1;i<8;i++){Vector3 target=i<0?center:center+new Vector3((i&1)==0?-e.x:e.x,(i&2)==0?-e.y:e.y,(i&4)==0?-e.z:e.z);if(!MitaGazePolicy.Intersects(peer,new(new(target.x,target.y,target.z),System.Numerics.Vector3.Zero)))continue;var toTarget=target-eye;float distance=toTarget.magnitude;if(distance<.02f)return true;if(!Physics.Raycast(eye,toTarget/distance,out var hit,distance+.01f,~4,QueryTriggerInteraction.Ignore))return true;var hitTransform=hit.collider?hit.collider.transform:null;if(hitTransform!=null && hitTransform && (hitTransform.GetInstanceID()==actor.GetInstanceID()||hitTransform.IsChildOf(actor)))return true;}
  return false;
 }
 /// <summary>
 /// Acts only during a hold. The stop flag returns only to a valid, enabled agent on a NavMesh,
 /// while animator speed returns whenever the animator still exists.
 /// </summary>
 static void RestoreGaze(Entry entry){if(!entry.GazeHeld)return;var agent=entry.GazeNav;if(agent!=null && agent && agent.enabled && NativeAnimatorApi.IsOnNavMesh(agent))agent.isStopped=entry.GazeWasStopped;if(entry.GazeAnimator!=null && entry.GazeAnimator)entry.GazeAnimator.speed=entry.GazeAnimationSpeed;entry.GazeHeld=false;entry.GazeNav=null;entry.GazeAnimator=null;}
 /// <summary>
 /// Originals are saved only the first time; later retargets just overwrite. Mob_Maneken has two
 /// target fields, Location12 has one.
 /// </summary>
 void SetTargets(Entry entry,Transform body){ if(entry.Native is Mob_Maneken mob){ if(!entry.TargetsCaptured){entry.OriginalPlayerT=mob.playerT;entry.OriginalPlayer=mob.player;entry.TargetsCaptured=true;} mob.playerT=body;mob.player=body; } else if(entry.Native is Location12 creepy){ if(!entry.TargetsCaptured){entry.OriginalPlayerT=creepy.playerT;entry.TargetsCaptured=true;} creepy.playerT=body; } }
 /// <summary>
 /// TargetsCaptured stays true, so a later SetTargets keeps the first saved values.
 /// </summary>
 static void RestoreTargets(Entry entry){ if(!entry.Native||!entry.TargetsCaptured)return;if(entry.Native is Mob_Maneken mob){mob.playerT=entry.OriginalPlayerT;mob.player=entry.OriginalPlayer;}else if(entry.Native is Location12 creepy)creepy.playerT=entry.OriginalPlayerT; }
 /// <summary>
 /// Host only. Keys per entry: the id (replica pose while alive), ":speed" if non-empty, ":creepy"
 /// if a creepy root exists, ":brain", ":target" (empty for none) and ":watchers" for Mob_Maneken.
 /// Entries in a local kill are skipped.
 /// </summary>
 public void Capture(IDictionary<string,string> values){AssertMainThread();if(disposed||!host)return;foreach(var entry in entries.Values.ToArray()){try{ if(!entry.Native || entry.LocalVictimActive)continue; InitializeReplica(entry); if(entry.Replica?.Alive==true)values[entry.Id]=entry.Replica.Capture(); if(entry.Replica!=null && entry.Replica.CaptureSpeed() is { Length:>0 } speed)values[entry.Id+":speed"]=speed; if(entry.CreepyRoot)values[entry.Id+":creepy"]=CaptureCreepy(entry); values[entry.Id+":brain"]=entry.Brain.Capture();values[entry.Id+":target"]=entry.Target??"";if(entry.Native is Mob_Maneken)values[entry.Id+":watchers"]=entry.RemoteWatchers.ToString(System.Globalization.CultureInfo.InvariantCulture);}catch{errors++;}}}
 /// <summary>
 /// Guest only; missing keys leave state as it is. A target over 128 characters is ignored, and
 /// watchers must be plain digits from 0 to 8, since NumberStyles.None rejects signs and spaces.
 /// </summary>
 public void Apply(IReadOnlyDictionary<string,string> values){AssertMainThread();if(disposed||host)return;foreach(var entry in entries.Values.ToArray()){try{ if(!entry.Native || entry.LocalVictimActive)continue; InitializeReplica(entry); if(values.TryGetValue(entry.Id,out var wire))entry.Replica?.Apply(wire);if(values.TryGetValue(entry.Id+":speed",out var speed))entry.Replica?.ApplySpeed(speed);if(values.TryGetValue(entry.Id+":creepy",out var body))ApplyCreepy(entry,body);if(values.TryGetValue(entry.Id+":brain",out var brain))entry.Brain.Apply(brain);if(values.TryGetValue(entry.Id+":target",out var target)&&target.Length<=128)entry.Target=target; if(values.TryGetValue(entry.Id+":watchers",out var watchers)&&int.TryParse(watchers,System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out int count)&&count>=0&&count<=8)entry.RemoteWatchers=count;}catch{errors++;}}}
 /// <summary>
 /// Guest only, and ids over 512 characters are refused. An unknown id triggers one Refresh in case
 /// the object appeared after the last scan. Only methods that Consequence accepts for the type are
 /// replayed.
 /// </summary>
 public bool TryReplayEvent(string id,string method){AssertMainThread();if(disposed||host||id==null||id.Length>512)return false;if(!entries.TryGetValue(id,out var entry)){Refresh();if(!entries.TryGetValue(id,out entry))return false;} if(!entry.Native||!AdditionalEncounterPolicy.Consequence(entry.Native.GetType().Name,method))return false;
  if(entry.LocalVictimActive && method=="StartKillPlayer")return true; // Native guard passed locally and now owns the one-shot begin.
  // Needs a local player; the native target fields point at it for the call, so the replay acts on
  // this client's player.
  try{var player=GlobalTag.player?GlobalTag.player.transform:null;if(!player)return false;Transform? oldPlayerT=null;Transform? oldPlayer=null;
   if(entry.Native is Mob_Maneken mob){oldPlayerT=mob.playerT;oldPlayer=mob.player;mob.playerT=player;mob.player=player;}
   else if(entry.Native is Location12 creepy){oldPlayerT=creepy.playerT;creepy.playerT=player;}
   // GuestReplayScope and Victim mark this call, so the prefix passes both flags as true to
   // Decide. StartKillPlayer sets LocalVictimActive first, which pauses sync for the entry until
   // the Finalizer sees the kill timer end.
   try{ using(new GuestReplayScope()){using var _=Hooks.Victim(entry.InstanceId,method); if(entry.Native is Mob_Maneken animated) { if(method=="StartKillPlayer"){entry.LocalVictimActive=true; animated.StartKillPlayer();} else animated.BitePlayer(); } else if(entry.Native is Location12 hunter) hunter.CreepyMitaAttack(); } }
   finally { if(entry.Native is Mob_Maneken restoredMob){restoredMob.playerT=oldPlayerT;restoredMob.player=oldPlayer;}else if(entry.Native is Location12 restoredCreepy){restoredCreepy.playerT=oldPlayerT;} }
   return true;}catch{errors++;return false;} }
 /// <summary>
 /// While a remote gaze hold applies, Update is skipped. Reset and stop calls unpin the victim; on
 /// the host a consequence or stop or reset releases the gaze hold, and a consequence pins the
 /// current target as victim. ForwardRemote skips the native method and raises
 /// EncounterEvent(victim, id, method) at most once per 2 seconds of unscaled time per entry.
 /// </summary>
 bool Allow(Entry entry,string method){ if(method=="Update" && entry.Native is Mob_Maneken animating && MitaGazePolicy.FreezeChase(host,entry.RemoteWatchers>0,animating.destroyed,entry.LocalVictimActive))return false; if(method=="ResetManeken"||method=="ResetHunter"||method=="StopHunter")entry.Victim=null;bool consequence=AdditionalEncounterPolicy.Consequence(entry.Native.GetType().Name,method); if(host && (consequence||method=="ResetManeken"||method=="DeactivationManeken"||method=="Stop"))RestoreGaze(entry); if(host&&consequence&&entry.Victim==null)entry.Victim=entry.Target; string? victim=entry.Victim??entry.Target;var decision=AdditionalEncounterPolicy.Decide(host,GuestReplayScope.AllowsGuestReplay,consequence,Hooks.IsVictim(entry.InstanceId,method),!string.IsNullOrEmpty(victim)&&victim!=localId); if(decision==AdditionalEncounterDecision.ForwardRemote){ if(Time.unscaledTime>=entry.NextOutcome){entry.NextOutcome=Time.unscaledTime+2f;EncounterEvent?.Invoke(victim!,entry.Id,method);}return false;} return decision==AdditionalEncounterDecision.Run; }
 /// <summary>
 /// Format: packed root position and rotation, then "stateHash,packed(time, weight)" for up to 8
 /// layers, all joined with ';'.
 /// </summary>
 static string CaptureCreepy(Entry entry){var root=entry.CreepyRoot!;var p=root.position;var rot=root.rotation;List<string> parts=[StateWire.Pack(p.x,p.y,p.z,rot.x,rot.y,rot.z,rot.w)];var animator=entry.CreepyAnimator;
  // Modulo keeps only the loop fraction, e.g. a time of 2.25 is sent as 0.25.
  if(animator && NativeAnimatorApi.IsInitialized(animator))for(int layer=0;layer<Math.Min(8,animator.layerCount);layer++){var info=animator.GetCurrentAnimatorStateInfo(layer);parts.Add(info.fullPathHash.ToString(System.Globalization.CultureInfo.InvariantCulture)+","+StateWire.Pack(info.normalizedTime%1,animator.GetLayerWeight(layer)));}
  return string.Join(";",parts);}
 /// <summary>
 /// Text over 2048 characters, more than 9 parts, or a rotation with squared length outside 0.9 to
 /// 1.1 is ignored. A layer applies only with 3 fields, time and weight in 0 to 1, and a known
 /// state. Play runs only on a state change or a phase gap over 54 degrees (0.15 of a loop): local
 /// 0.95 against 0.05 is 36 degrees apart and left alone.
 /// </summary>
 static void ApplyCreepy(Entry entry,string text){if(!entry.CreepyRoot||text.Length>2048)return;var parts=text.Split(';');if(parts.Length>9||!StateWire.TryRead(parts[0],7,out float[] p))return;float quaternionSquaredLength=p[3]*p[3]+p[4]*p[4]+p[5]*p[5]+p[6]*p[6];if(quaternionSquaredLength<.9f||quaternionSquaredLength>1.1f)return;entry.CreepyRoot.SetPositionAndRotation(new(p[0],p[1],p[2]),new Quaternion(p[3],p[4],p[5],p[6]).normalized);var animator=entry.CreepyAnimator;if(!animator || !NativeAnimatorApi.IsInitialized(animator))return;for(int i=1;i<parts.Length && i<=animator.layerCount;i++){var fields=parts[i].Split(',');if(fields.Length!=3||!int.TryParse(fields[0],System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out int stateHash)||!StateWire.TryRead(fields[1]+","+fields[2],2,out float[] v)||v[0]<0||v[0]>1||v[1]<0||v[1]>1||!NativeAnimatorApi.HasState(animator,i-1,stateHash))continue;var current=animator.GetCurrentAnimatorStateInfo(i-1);if(current.fullPathHash!=stateHash||Mathf.Abs(Mathf.DeltaAngle((current.normalizedTime%1)*360,v[0]*360))>54)animator.Play(stateHash,i-1,v[0]);animator.SetLayerWeight(i-1,v[1]);}}
 /// <summary>
 /// Skipped on the registration frame and when the creepy root is nested with scrMitaCreepy. The
 /// original root motion and nav state are saved once, then forced off on every call.
 /// </summary>
 void SuppressCreepy(Entry entry){if(!entry.OwnCreepySuppression || Time.frameCount<=entry.InitializedFrame)return;if(!entry.CreepySuppressed){entry.RootMotionBefore=entry.CreepyAnimator && NativeAnimatorApi.ApplyRootMotion(entry.CreepyAnimator);entry.NavBefore=entry.CreepyNav && entry.CreepyNav.enabled;entry.CreepySuppressed=true;}if(entry.CreepyAnimator)entry.CreepyAnimator.applyRootMotion=false;if(entry.CreepyNav)entry.CreepyNav.enabled=false;}
 /// <summary>
 /// Puts back the values the first SuppressCreepy saved.
 /// </summary>
 static void RestoreCreepy(Entry entry){if(!entry.CreepySuppressed)return;if(entry.CreepyAnimator)entry.CreepyAnimator.applyRootMotion=entry.RootMotionBefore;if(entry.CreepyNav)entry.CreepyNav.enabled=entry.NavBefore;entry.CreepySuppressed=false;}       
 /// <summary>
 /// Unbinds from the hooks first, so patched calls stop resolving to these entries, then undoes
 /// every override.
 /// </summary>
 void Clear(){Hooks.Remove(this);foreach(var entry in entries.Values){RestoreGaze(entry);RestoreTargets(entry);entry.Replica?.Restore();RestoreCreepy(entry);UnityEngine.Object.Destroy(entry.Proxy);}entries.Clear();instances.Clear();}
 void AssertMainThread(){ if(Environment.CurrentManagedThreadId!=mainThread) throw new InvalidOperationException("Additional encounters require their Unity main thread."); }
 /// <summary>
 /// Repeat calls do nothing, and after disposal the public methods return at once.
 /// </summary>
 public void Dispose(){AssertMainThread();if(disposed)return;Clear();disposed=true;}
}
