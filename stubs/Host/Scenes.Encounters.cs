// Stands in for Chapter5's scene data: one of each of Mita's encounters (kill, block, grab) on a second Mita, the mannequin and the creepy hunt.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using Object = UnityEngine.Object;

namespace StandInHost;

static partial class Scenes
{
    static RuntimeAnimatorController? encounterMita, maneken, creepyMita;

    static void BuildEncounters()
    {
        var player = GlobalTag.player;
        var (mita, clips) = MitaBody("EncounterMita", new(10, 0, 0), encounterMita ??= MitaController("Grab", "Release"));
        var root = mita.gameObject;

        // Kill: the switch calls Kill; its clip plays 4 s before everyone restarts.
        var killer = root.AddComponent<Location6_MitaKiller>();
        killer.mita = root.transform;
        killer.player = player.transform;
        killer.animationKill = root.AddComponent<ObjectAnimationPlayer>();
        killer.animationKill.animationStart = Clip("Kill", 4);
        Switch("KillSwitch", new(8, 0, -3), killer, nameof(Location6_MitaKiller.Kill));

        // Block: her zone stops the player who walks into it and lets them go when they leave.
        var block = root.AddComponent<Location34_Communication>();
        block.mita = mita;
        block.playerT = player.transform;
        block.cameraT = player.GetComponentInChildren<Camera>()!.transform;
        var zone = Zone("MitaZone", new(10, 0, 3), new(2, 2, 2), player);
        StandInPlayerLoop.AddPersistentCall(zone.eventEnter, block, nameof(Location34_Communication.MitaBlockPlayer));
        StandInPlayerLoop.AddPersistentCall(zone.eventExit, block, nameof(Location34_Communication.CancelBlockPlayer));

        // Grab: her grab zone calls MolestStart; its start event plays her Grab clip and the timeline that holds it.
        // The release switch, in reach of the held player, calls MolestPlayerDrop; its stop event plays Release and
        // the release timeline, which ends in MolestFinish and shows VisibleMita when its clip has run.
        var grab = root.AddComponent<Location8_MitaBrokeLife>();
        grab.maitaPerson = mita;
        grab.scrPlayer = player.GetComponent<PlayerMove>();
        grab.player = player.transform;
        var holding = Clip("Grab", 1);
        StandInPlayerLoop.AddPersistentCall(grab.eventMolestStart, clips, nameof(Animator_FunctionsOverride.AnimationClipSimple), PersistentListenerMode.Object, holding);
        var hold = Timeline(root, "GrabTimeline", 0, holding, clips, nameof(Animator_FunctionsOverride.AnimationClipSimpleNext), holding);
        StandInPlayerLoop.AddPersistentCall(grab.eventMolestStart, hold, nameof(Time_Events.YieldRestart));
        var letting = Clip("Release", 1);
        StandInPlayerLoop.AddPersistentCall(grab.eventMolestStop, clips, nameof(Animator_FunctionsOverride.AnimationClipSimpleNext), PersistentListenerMode.Object, letting);
        var release = Timeline(root, "ReleaseTimeline", 1, null, grab, nameof(Location8_MitaBrokeLife.MolestFinish), null);
        StandInPlayerLoop.AddPersistentCall(grab.eventMolestStop, release, nameof(Time_Events.YieldRestart));
        var shown = Child(root.transform, "VisibleMita").gameObject;
        shown.SetActive(false);
        var played = release.gameObject.AddComponent<ObjectAnimationPlayer>();
        played.animationStart = letting;
        Show(played.eventFinish, shown, true);
        StandInPlayerLoop.AddPersistentCall(Zone("GrabZone", new(13, 0, -3), new(2, 2, 2), player).eventEnter, grab, nameof(Location8_MitaBrokeLife.MolestStart));
        Switch("GrabRelease", new(13, 0, -4.5f), grab, nameof(Location8_MitaBrokeLife.MolestPlayerDrop));

        // The mannequin: a switch activates it, its reach zone starts its kill.
        var body = new GameObject("Maneken");
        body.transform.position = new(12, 0, 10);
        var mob = body.AddComponent<Mob_Maneken>();
        mob.anim = body.AddComponent<Animator>();
        mob.anim.runtimeAnimatorController = maneken ??= Controller("ManekenStandIn", "Idle", "Kill");
        mob.rend = body.AddComponent<MeshRenderer>();
        mob.player = mob.playerT = player.transform;
        Switch("ManekenSwitch", new(14, 0, 7), mob, nameof(Mob_Maneken.Activation));
        StandInPlayerLoop.AddPersistentCall(Zone("ManekenReach", new(12, 0, 10), new(3, 2, 3), player).eventEnter, mob, nameof(Mob_Maneken.StartKillPlayer));

        // The creepy hunt: a switch starts it; her body, apart from Mita's own, walks after its player and attacks within reach.
        var creepy = new GameObject("CreepyMita");
        creepy.transform.position = new(20, 0, 8);
        creepy.AddComponent<NavMeshAgent>();
        var creepyRig = Child(creepy.transform, "CreepyMitaRig").gameObject.AddComponent<Animator>();
        creepyRig.runtimeAnimatorController = creepyMita ??= Controller("CreepyStandIn", "Idle", "Walk", "Attack");
        var hunt = new GameObject("CreepyHunt").AddComponent<Location12>();
        hunt.creepyMitaT = creepy.transform;
        hunt.scrMitaCreepy = mita;
        hunt.playerT = player.transform;
        Switch("HuntSwitch", new(18, 0, 0), hunt, nameof(Location12.ResetHunter));
    }

    // A timeline of one step: wait, then call method on target (with clip as its argument, if any).
    static Time_Events Timeline(GameObject parent, string name, float wait, AnimationClip? length, Object target, string method, AnimationClip? argument)
    {
        var step = new TimeEvent { time = wait, timeAnimationClip = length! };
        StandInPlayerLoop.AddPersistentCall(step._event, target, method, argument ? PersistentListenerMode.Object : PersistentListenerMode.Void, argument);
        var events = Child(parent.transform, name).gameObject.AddComponent<Time_Events>();
        events.EventsOnTime = new Il2CppReferenceArray<TimeEvent>([step]);
        return events;
    }

    static AnimationClip Clip(string name, float length) => new() { name = name, length = length };

}
