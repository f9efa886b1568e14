using System;
using System.Collections.Generic;
using UnityEngine;
using MimeZa.Networking;

namespace MimeZa.PlayerSync;

/// <summary>Captures the game's own PlayerMove.</summary>
public sealed class LocalPlayer {
    public PlayerMove Controller { get; private set; }
    public string Status => (Controller ? "PlayerMove bound" : "Waiting for gameplay player") + (GameIntegration.PlayerInputGuard.PatchFailures==0?"":"; input guard errors "+GameIntegration.PlayerInputGuard.PatchFailures);
    /// <summary>
    /// Releases the input guard and cursor before rebinding, then prefers the GameController's
    /// player over any PlayerMove found in the scene.
    /// </summary>
    public void Bind() {
        ReleaseInput();
        var game = UnityEngine.Object.FindObjectOfType<GameController>();
        Controller = game && game.scrpm ? game.scrpm : UnityEngine.Object.FindObjectOfType<PlayerMove>();
    }
    /// <summary>
    /// Samples the local pose: without a controller it sends a zero position that still carries
    /// camera data.
    /// </summary>
    public PlayerPose Capture(string scene) {
        if(!Controller)return CaptureView(new(scene,0,0,0,0));
        var p = Controller.transform.position;
        Animator animator=Controller.animPerson;
        var layers=new List<AnimationLayer>(4);
        // Layers are read only once the animator reports as initialized, and at most four are
        // read, matching AnimationWire's limit.
        if(animator&&GameIntegration.NativeAnimatorApi.IsInitialized(animator))for(int i=0;i<Math.Min(animator.layerCount,4);i++) {
            var state=animator.GetCurrentAnimatorStateInfo(i);layers.Add(new(state.fullPathHash,state.normalizedTime));
        }
        return CaptureView(new(scene,p.x,p.y,p.z,Controller.transform.eulerAngles.y,AnimationWire.Encode(layers)));
    }
    private static PlayerPose CaptureView(PlayerPose pose) {
        Camera camera=Camera.main;
        if(camera) {
            var r=camera.transform.eulerAngles;var eye=camera.transform.position;
            // DeltaAngle maps the 0–360 Euler pitch to -180..180, so 350 becomes -10 before it is
            // clamped to ±90.
            float pitch=Mathf.Clamp(Mathf.DeltaAngle(0,r.x),-90,90);
            return pose with{Pitch=pitch,FieldOfView=Mathf.Clamp(camera.fieldOfView,20,150),ViewYaw=r.y,ViewAspect=Mathf.Clamp(camera.aspect,.2f,8),HasView=true,EyeX=eye.x,EyeY=eye.y,EyeZ=eye.z};
        }
        // Without a camera, HasView stays unset and the view yaw falls back to the body yaw.
        return pose with{ViewYaw=pose.Yaw};
    }
    readonly GameIntegration.PlayerInputGuard inputGuard=new();
    /// <summary>
    /// The cursor state is saved once per open period, so the menu's own unlocked cursor is never
    /// saved as the state to restore.
    /// </summary>
    bool _cursorSaved;bool _wasCursorVisible;CursorLockMode _wasCursorLock;
    public void MenuInput(bool open) {
        inputGuard.SetTarget(Controller,open);
        if(open&&!_cursorSaved) { _wasCursorVisible=Cursor.visible; _wasCursorLock=Cursor.lockState; _cursorSaved=true; }
        if(open){Cursor.visible=true;Cursor.lockState=CursorLockMode.None;return;}
        ReleaseInput();
    }
    /// <summary>
    /// Clears the guard target and restores the saved cursor only if one was saved, so repeated
    /// calls leave the cursor alone.
    /// </summary>
    public void ReleaseInput() {
        inputGuard.SetTarget(null,false);
        if(!_cursorSaved)return;
        Cursor.visible=_wasCursorVisible;Cursor.lockState=_wasCursorLock;_cursorSaved=false;
    }
}
