/*
 * Decides whether a remote peer's camera could be looking at a box. Watches requires three things:
 * the caller's line-of-sight flag, Eligible's checks that the peer record is fresh and sane, and
 * Intersects. Intersects builds a view frustum from yaw, pitch, field of view and aspect, then
 * tests an axis-aligned box against its planes. FreezeChase is a separate gate that is true only
 * for a host, with a remote watcher, when not destroyed and not a victim kill.
 */
using System.Numerics;

namespace MimeZa.GameIntegration;

public readonly record struct MitaGazeBounds(Vector3 Center,Vector3 Extents);

public static class MitaGazePolicy
{
    public static bool Watches(MitaPeerPosition peer,string scene,string localPlayerId,float now,MitaGazeBounds bounds,bool lineOfSight)
        => lineOfSight && Eligible(peer,scene,localPlayerId,now) && Intersects(peer,bounds);
    /// <summary>
    /// A peer fails if it was last seen more than 2 units before now or after now, if pitch is
    /// beyond ±90, if field of view is outside 20–150, or if aspect is outside 0.2–8. Eye
    /// coordinates and aspect are checked only when HasView is set.
    /// </summary>
    public static bool Eligible(MitaPeerPosition peer,string scene,string localPlayerId,float now)
        => peer.Connected && !string.IsNullOrWhiteSpace(peer.PlayerId) && peer.PlayerId!=localPlayerId && peer.Scene==scene &&
           float.IsFinite(now) && float.IsFinite(peer.LastSeen) && peer.LastSeen<=now && now-peer.LastSeen<=2 &&
           Finite(peer.X) && Finite(peer.Y) && Finite(peer.Z) &&
           float.IsFinite(peer.ViewYaw) && float.IsFinite(peer.Pitch) && Math.Abs(peer.Pitch)<=90 &&
           float.IsFinite(peer.FieldOfView) && peer.FieldOfView is >=20 and <=150 &&
           (!peer.HasView || Finite(peer.EyeX) && Finite(peer.EyeY) && Finite(peer.EyeZ) && float.IsFinite(peer.ViewAspect) && peer.ViewAspect is >=.2f and <=8);
    /// <summary>
    /// With no reported view, the eye is taken as 1.65 above the peer position.
    /// </summary>
    public static Vector3 Eye(MitaPeerPosition peer)=>peer.HasView?new Vector3(peer.EyeX,peer.EyeY,peer.EyeZ):new Vector3(peer.X,peer.Y+1.65f,peer.Z);
    public static bool Intersects(MitaPeerPosition peer,MitaGazeBounds bounds)
    {
        if(!Finite(bounds.Center) || !Finite(bounds.Extents) || bounds.Extents.X<0 || bounds.Extents.Y<0 || bounds.Extents.Z<0)return false;
        const float degree=MathF.PI/180f;
        var eye=Eye(peer);
        if(!Finite(eye))return false;
        float yaw=peer.ViewYaw*degree;
        float pitch=peer.Pitch*degree;
        float cy=MathF.Cos(yaw),sy=MathF.Sin(yaw),cp=MathF.Cos(pitch),sp=MathF.Sin(pitch);
        // At yaw 0 and pitch 0 this gives forward (0,0,1), right (1,0,0) and the third vector
        // (0,1,0). Positive pitch turns forward toward −Y.
        var forward=new Vector3(sy*cp,-sp,cy*cp);
        var right=new Vector3(cy,0f,-sy);
        var down=new Vector3(sy*sp,cp,cy*sp);
        float vertical=MathF.Tan(peer.FieldOfView*.5f*degree);
        // These are half-extent tangents. For a field of view of 60, vertical is tan 30° ≈ 0.577.
        // With the default 16:9 aspect, horizontal is ≈ 1.026.
        float horizontal=vertical*(peer.HasView?peer.ViewAspect:16f/9f);
        if(!float.IsFinite(vertical) || !float.IsFinite(horizontal) || vertical<=0 || horizontal<=0)return false;
        var relative=bounds.Center-eye;
        // All five normals point into the frustum. For a point along forward + t·right, the side
        // planes give h + t ≥ 0 and h − t ≥ 0, so |t| ≤ h. The box is rejected only when it lies
        // wholly outside one plane.
        return Plane(relative,bounds.Extents,forward) && Plane(relative,bounds.Extents,forward*horizontal+right) && Plane(relative,bounds.Extents,forward*horizontal-right) && Plane(relative,bounds.Extents,forward*vertical+down) && Plane(relative,bounds.Extents,forward*vertical-down);
    }
    public static bool FreezeChase(bool host,bool remoteWatching,bool destroyed,bool victimKill)=>host && remoteWatching && !destroyed && !victimKill;
    /// <summary>
    /// This adds the box centre's signed distance to the box's projected half-size. With normal
    /// (0,0,1), centre z = −2 and extent z = 1, the result is −2 + 1 = −1, so the box is outside.
    /// </summary>
    private static bool Plane(Vector3 relative,Vector3 extents,Vector3 normal)=>Vector3.Dot(relative,normal)+Vector3.Dot(extents,Vector3.Abs(normal))>=0;
    private static bool Finite(Vector3 value)=>Finite(value.X) && Finite(value.Y) && Finite(value.Z);
    /// <summary>
    /// Also treats any magnitude above 100000 as invalid.
    /// </summary>
    private static bool Finite(float value)=>float.IsFinite(value) && Math.Abs(value)<=100000;
}
