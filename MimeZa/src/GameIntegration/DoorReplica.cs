/*
 * Mirrors a door's local transform together with its lock, open and angle fields to and from a
 * ten-value StateWire string, and can drive the door open or shut by angle. Capture packs the
 * state. Apply checks a received string, calls Suppress to disable the door component and make its
 * rigidbody kinematic, and then writes the values. Restore undoes Suppress using the values
 * recorded on its first call. Command acts only on doors that CanMirror accepts and that are
 * active and unlocked.
 */
using UnityEngine;

namespace MimeZa.GameIntegration;

internal sealed class DoorReplica
{
    private readonly ObjectDoor door;
    private bool suppressed;
    private bool wasEnabled;
    private bool wasKinematic;
    private Rigidbody? body;

    public DoorReplica(ObjectDoor door) { this.door = door; }
    public bool Alive => door && door.transform;
    public Vector3 Position => door.transform.position;
    /// <summary>
    /// A door can be mirrored only when it has no anim reference, no event animations and no
    /// bundled doors.
    /// </summary>
    internal static bool CanMirror(ObjectDoor? candidate) =>
        candidate && !candidate.anim && (candidate.eventsAnimation is null || candidate.eventsAnimation.Length == 0) &&
        (candidate.bundleDoors is null || candidate.bundleDoors.Length == 0);

    public bool CanCommand => Alive && CanMirror(door) && door.gameObject.activeInHierarchy && !door.lockDoor;

    public string Capture()
    {
        var p = door.transform.localPosition; var r = door.transform.localRotation;
        return StateWire.Pack(p.x, p.y, p.z, r.x, r.y, r.z, r.w, door.lockDoor ? 1 : 0, door.open ? 1 : 0, door.angleNow);
    }

    public void Suppress()
    {
        if (!Alive) return;
        // The original enabled and kinematic values are recorded only on the first call, so the
        // repeated Suppress calls made by Apply don't overwrite them with suppressed values.
        if (!suppressed)
        {
            wasEnabled = door.enabled;
            body = door.rb ? door.rb : door.GetComponent<Rigidbody>();
            if (body) wasKinematic = body.isKinematic;
            suppressed = true;
        }
        door.enabled = false;
        if (body != null && body) body.isKinematic = true;
    }

    public void Apply(string state)
    {
        if (!Alive || !StateWire.TryRead(state, 10, out var values)) return;
        // The squared quaternion length must lie between 0.9 and 1.1 (for example, (0,0,0,1) gives
        // 1), and both flags must be exactly 0 or 1. Otherwise the whole state is dropped before
        // anything changes.
        var squaredLength = values[3] * values[3] + values[4] * values[4] + values[5] * values[5] + values[6] * values[6];
        if (squaredLength < 0.9f || squaredLength > 1.1f || (values[7] != 0 && values[7] != 1) || (values[8] != 0 && values[8] != 1)) return;
        Suppress();
        door.transform.localPosition = new Vector3(values[0], values[1], values[2]);
        door.transform.localRotation = new Quaternion(values[3], values[4], values[5], values[6]).normalized;
        door.lockDoor = values[7] == 1; door.open = values[8] == 1; door.angleNow = values[9];
    }

    public bool Command(bool open)
    {
        if (!CanCommand) return false;
        // The target is 75 degrees when opening and 0 when closing.
        var angle = open ? 75f : 0f;
        if (door.hj && door.hj.useLimits)
        {
            var limits = door.hj.limits;
            // If the hinge allows under 15 degrees of positive swing but at least 15 degrees of
            // negative swing, opening goes the other way. For example, limits of -90 to 10 give
            // -75.
            if (open && limits.max < 15 && limits.min <= -15) angle = -75f;
            angle = Mathf.Clamp(angle, limits.min, limits.max);
            // If the clamped open angle is under 15 degrees in size, the door counts as unable to
            // open. For example, limits of 0 to 10 clamp 75 down to 10, so the call returns false.
            if (open && Mathf.Abs(angle) < 15) return false;
        }
        // If the door is already opening toward an angle within 0.1 of the target, the call
        // reports success without issuing the command again.
        if (door.openAngle && Mathf.Abs(door.openAngleRotate - angle) < 0.1f) return true;
        door.OpenAngle(angle); return true;
    }

    public void Restore()
    {
        if (!suppressed) return;
        if (body != null && body) body.isKinematic = wasKinematic;
        if (door) door.enabled = wasEnabled;
        // Clearing body makes the next Suppress read the rigidbody and original values again.
        body = null; suppressed = false;
    }
}
