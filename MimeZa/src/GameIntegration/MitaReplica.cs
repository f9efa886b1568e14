/*
 * Mirrors a MITA character between peers. The capture methods turn the transform, per-layer
 * animator state, selected animator parameters and animator speed into text, and the matching
 * Apply methods write them back on the receiving side. Apply first calls Suppress, which records
 * the enabled flags of the tracked behaviours and the root-motion setting. It then disables
 * eligible nav agents and turns root motion off. Restore resets speed, nav agents and root motion.
 * SyncReferences runs before each operation to follow a swapped animator and pick up new nav or
 * look components.
 */
using UnityEngine;
using UnityEngine.AI;

namespace MimeZa.GameIntegration;

/// <summary>Owner-transport clone of expression. It never executes MITA AI, speech, follow, animation-event or memory methods.</summary>
internal sealed class MitaReplica
{
    /// <summary>
    /// speedAnimator, previousSpeed and speedChanged record which animator had its speed overridden
    /// and its original speed, so Restore can put that speed back.
    /// </summary>
    private readonly Transform actor;private readonly MitaPerson source;private bool suppressed,rootMotion;private Animator? animator;private Animator? speedAnimator;private float previousSpeed;private bool speedChanged;
    public bool Alive=>actor;
    /// <summary>
    /// controllers, previous and observedFrames are parallel by index. previous is filled only
    /// while suppressed.
    /// </summary>
    private readonly List<Behaviour> controllers=[];private readonly List<bool> previous=[];
    private readonly List<int> observedFrames=[];
    public MitaReplica(MitaPerson mita,string scene)
    {
        actor=mita.transform;source=mita;animator=mita.animMita;AddController(mita);if(mita.nma)AddController(mita.nma);
        if(mita.lookLife)AddController(mita.lookLife);
        // Scene-wide behaviours are matched by instance id, so only those tied to this person are
        // tracked. Location5 components are linked through their animator instead.
        foreach(var item in UnityEngine.Object.FindObjectsOfType<MitaLifeEmotion>(true))if(SceneReplication.InScene(item,scene) && item.mita && item.mita.GetInstanceID()==mita.GetInstanceID())AddController(item);
        foreach(var item in UnityEngine.Object.FindObjectsOfType<Location15_MitaKind_Follow>(true))if(SceneReplication.InScene(item,scene) && item.mita && item.mita.GetInstanceID()==mita.GetInstanceID())AddController(item);
        foreach(var item in UnityEngine.Object.FindObjectsOfType<Location17_MitaWalk>(true))if(SceneReplication.InScene(item,scene) && item.mita && item.mita.GetInstanceID()==mita.GetInstanceID())AddController(item);
        foreach(var item in UnityEngine.Object.FindObjectsOfType<Location5_MitaFollowPlayer>(true))if(SceneReplication.InScene(item,scene) && item.anim && mita.animMita && item.anim.GetInstanceID()==mita.animMita.GetInstanceID())AddController(item);
    }
    /// <summary>
    /// With no MitaPerson source, SyncReferences returns at once, so the animator given here stays
    /// fixed.
    /// </summary>
    internal MitaReplica(Transform actor,Animator animator,params Behaviour[] controllers){this.actor=actor;this.animator=animator;foreach(var item in controllers)AddController(item);}
    internal void AddController(Behaviour? controller)
    {
        // Duplicates by instance id are ignored, so repeated SyncReferences calls do not grow the
        // lists.
        if(!controller || controllers.Exists(x=>x && x.GetInstanceID()==controller.GetInstanceID()))return;
        // If already suppressed, the new controller's flag is saved so previous stays aligned with
        // controllers.
        if(suppressed)previous.Add(controller.enabled);
        controllers.Add(controller);
        // Suppress uses this frame stamp to wait a frame before disabling a newly added nav agent.
        observedFrames.Add(Time.frameCount);
    }
    public string Capture()
    {
        SyncReferences();
        var pos=actor.position;var rot=actor.rotation;var parts=new List<string>{StateWire.Pack(pos.x,pos.y,pos.z,rot.x,rot.y,rot.z,rot.w)};var anim=animator;
        // The output looks like "x,y,z,qx,qy,qz,qw;hash,time,weight;…" with at most 8 layers,
        // matching Apply's limit of 9 parts. %1 keeps only the current cycle's phase.
        if(anim is not null && anim && NativeAnimatorApi.IsInitialized(anim))for(int i=0;i<Math.Min(anim.layerCount,8);i++){var info=anim.GetCurrentAnimatorStateInfo(i);parts.Add(info.fullPathHash.ToString(System.Globalization.CultureInfo.InvariantCulture)+","+StateWire.Pack(info.normalizedTime%1,anim.GetLayerWeight(i)));}
        return string.Join(";",parts);
    }
    internal string CaptureParameters()
    {
        SyncReferences();
        var anim=animator;
        if(anim is null || !anim || !NativeAnimatorApi.IsInitialized(anim))return "";
        var result=new List<string>();
        foreach(var parameter in ParameterSchema(anim))
        {
            // At most 64 entries are sent, each as "hash:type:value". Ints and bools go as floats,
            // so true becomes "hash:4:1". Values above 100000 in magnitude, or not finite, are
            // dropped.
            if(result.Count>=64)break;
            if(parameter.Type is not (1 or 3 or 4))continue;
            var value=parameter.Type==1?anim.GetFloat(parameter.Hash):parameter.Type==3?anim.GetInteger(parameter.Hash):NativeAnimatorApi.GetBool(anim,parameter.Hash)?1f:0f;
            if(float.IsFinite(value)&&Math.Abs(value)<=100000)result.Add(parameter.Hash.ToString(System.Globalization.CultureInfo.InvariantCulture)+":"+parameter.Type+":"+value.ToString("R",System.Globalization.CultureInfo.InvariantCulture));
        }
        return string.Join(";",result);
    }
    internal void ApplyParameters(string state)
    {
        SyncReferences();
        var anim=animator;
        if(anim is null || !anim || !NativeAnimatorApi.IsInitialized(anim))return;
        var types=new Dictionary<int,int>();
        // An incoming parameter is applied only when its hash exists locally with the same type. A
        // mismatched type is skipped.
        foreach(var parameter in ParameterSchema(anim))types[parameter.Hash]=parameter.Type;
        foreach(var parameter in MitaAnimatorWire.Parse(state))
            if(types.TryGetValue(parameter.Hash,out int type) && type==parameter.Type)
            {
                if(type==1)anim.SetFloat(parameter.Hash,parameter.Value);
                else if(type==3)anim.SetInteger(parameter.Hash,(int)parameter.Value);
                else anim.SetBool(parameter.Hash,parameter.Value==1f);
            }
    }
    private static IReadOnlyList<NativeAnimatorParameter> ParameterSchema(Animator anim)
    {
        if(anim.parameterCount==0)return [];
        var controller=anim.runtimeAnimatorController;
        // Unwraps up to 4 nested override controllers to reach the base controller, whose
        // descriptor lists the parameters.
        for(int depth=0;depth<4 && controller;depth++)
        {
            var wrapper=controller.TryCast<AnimatorOverrideController>();
            if(!wrapper || !wrapper.runtimeAnimatorController)break;
            controller=wrapper.runtimeAnimatorController;
        }
        if(controller && NativeAnimatorDescriptors.TryResolveCached(controller.GetInstanceID(),controller.name,anim.parameterCount,anim.layerCount,(layer,hash)=>NativeAnimatorApi.HasState(anim,layer,hash),out var descriptor))
            return descriptor.Parameters;
        // Unless the animator has no parameters, a missing descriptor throws here. The exception
        // reaches callers of CaptureParameters and ApplyParameters.
        throw new NotSupportedException("No verified animation parameter descriptor for '"+(controller?controller.name:"missing controller")+"' ("+anim.parameterCount+" parameters, "+anim.layerCount+" layers).");
    }
    internal string CaptureSpeed()
    {
        SyncReferences();
        var anim=animator;
        // Returns empty when speed is not finite or its magnitude is above 10.
        if(anim is null || !anim || !NativeAnimatorApi.IsInitialized(anim) || !float.IsFinite(anim.speed) || Math.Abs(anim.speed)>10)return "";
        return anim.speed.ToString("R",System.Globalization.CultureInfo.InvariantCulture);
    }
    internal void ApplySpeed(string state)
    {
        SyncReferences();
        var anim=animator;
        if(anim is null || !anim || !NativeAnimatorApi.IsInitialized(anim) || !MitaAnimatorWire.TrySpeed(state,out float speed))
            return;
        // The original speed is saved only once per animator. If the animator changed, the old one
        // gets its speed back first. For example, speed 1, then apply 0.5, then apply 2, keeps
        // previousSpeed at 1.
        if(!speedChanged || speedAnimator is null || !speedAnimator || speedAnimator.GetInstanceID()!=anim.GetInstanceID())
        {
            if(speedChanged && speedAnimator is not null && speedAnimator)speedAnimator.speed=previousSpeed;
            speedAnimator=anim;
            previousSpeed=anim.speed;
            speedChanged=true;
        }
        anim.speed=speed;
    }
    public void Suppress()
    {
        if(!Alive)return;SyncReferences();
        // Only the first call takes the snapshot, so later calls cannot save the replica's own
        // overrides. Destroyed controllers are saved as false.
        if(!suppressed){previous.Clear();foreach(var controller in controllers)previous.Add(controller && controller.enabled);if(animator is not null && animator)rootMotion=NativeAnimatorApi.ApplyRootMotion(animator);suppressed=true;}
        // A nav agent observed in this frame is left alone until a later frame; placement arrives through state packets.
        for(int index=0;index<controllers.Count;index++)if(controllers[index] is NavMeshAgent agent && agent && Time.frameCount>observedFrames[index] && NativeAnimatorApi.IsOnNavMesh(agent))agent.enabled=false;
        // This is set every call so root motion cannot move the actor away from the position
        // written by Apply.
        if(animator is not null && animator)animator.applyRootMotion=false;
    }
    public void Apply(string state)
    {
        // Rejects null input, input over 2048 characters, and input with more than 9 parts.
        if(!Alive || state==null || state.Length>2048)return;var parts=state.Split(';');
        if(parts.Length>9 || !StateWire.TryRead(parts[0],7,out var root))return;
        var rotationSquaredLength=root[3]*root[3]+root[4]*root[4]+root[5]*root[5]+root[6]*root[6];
        // The quaternion's squared length must lie in 0.9–1.1. Identity (0,0,0,1) gives 1 and
        // passes, while an all-zero rotation is rejected. It is normalised before use.
        if(rotationSquaredLength<.9f || rotationSquaredLength>1.1f)return;
        Suppress();
        actor.position=new(root[0],root[1],root[2]);actor.rotation=new Quaternion(root[3],root[4],root[5],root[6]).normalized;
        var anim=animator;if(anim is null || !anim || !NativeAnimatorApi.IsInitialized(anim))return;
        for(int i=0;i<Math.Min(parts.Length-1,anim.layerCount);i++){
            // Each layer is skipped on its own if malformed, if time or weight is outside [0,1],
            // or if its state hash is not on that layer.
            var pair=parts[i+1].Split(',');if(pair.Length!=3 || !int.TryParse(pair[0],System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out int hash) || !StateWire.TryRead(pair[1]+","+pair[2],2,out var values) || values[0]<0 || values[0]>1 || values[1]<0 || values[1]>1 || !NativeAnimatorApi.HasState(anim,i,hash))continue;
            // Phase distance is measured around the cycle. Local 0.95 against remote 0.05 is
            // DeltaAngle(342°,18°) = 36°, which is 0.1, so there is no re-Play. A different state,
            // or drift above 0.15, forces one.
            var info=anim.GetCurrentAnimatorStateInfo(i);float distance=Mathf.Abs(Mathf.DeltaAngle(info.normalizedTime%1*360,values[0]*360))/360;
            if(info.fullPathHash!=hash || distance>.15f)anim.Play(hash,i,values[0]);
            anim.SetLayerWeight(i,values[1]);
        }
    }
    /// <summary>
    /// Speed is restored even when not suppressed. After that, only NavMeshAgent entries get their
    /// saved enabled flag back, and root motion is reset.
    /// </summary>
    public void Restore(){
        if(speedChanged && speedAnimator is not null && speedAnimator)speedAnimator.speed=previousSpeed;
        speedChanged=false;speedAnimator=null;
        if(!suppressed)return;if(animator is not null && animator)animator.applyRootMotion=rootMotion;
        for(int index=0;index<controllers.Count;index++)if(controllers[index] is NavMeshAgent agent && agent)agent.enabled=previous[index];
        previous.Clear();suppressed=false;
    }
    private void SyncReferences()
    {
        if(source==null || !source)return;
        // If the animator is swapped while suppressed, the new animator's current root-motion
        // setting becomes the value Restore will use.
        if(source.animMita){ if(animator==null || !animator || animator.GetInstanceID()!=source.animMita.GetInstanceID()){animator=source.animMita;if(suppressed)rootMotion=NativeAnimatorApi.ApplyRootMotion(animator);} }
        if(source.nma)AddController(source.nma);if(source.lookLife)AddController(source.lookLife);
    }
}
