/*
 * Forces the dontMove, stopMouseMove and blockInteractive fields of one PlayerMove instance on for
 * the length of each of its Update and FixedUpdate calls. PlayerInputGuard chooses the instance.
 * The nested Hooks class patches both methods on first use and maps instance IDs to their owning
 * guard. For each call on a registered instance, Prefix creates a PlayerInputLease that saves the
 * three fields and writes blocking values. Finalizer disposes the lease, which restores the fields
 * after the method runs, even when it throws.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;

namespace MimeZa.GameIntegration;

public sealed class PlayerInputLease : IDisposable
{
    private readonly Func<bool> readMove;
    private readonly Func<bool> readMouse;
    private readonly Action<bool> writeMove;
    private readonly Action<bool> writeMouse;
    private readonly Func<int> readInteractive;
    private readonly Action<int> writeInteractive;
    private readonly bool move;
    private readonly bool mouse;
    private readonly int interactive;
    private readonly int imposedInteractive;
    private bool disposed;

    public PlayerInputLease(Func<bool> readMove, Action<bool> writeMove, Func<bool> readMouse, Action<bool> writeMouse,
        Func<int> readInteractive, Action<int> writeInteractive)
    {
        this.readMove = readMove; this.writeMove = writeMove; this.readMouse = readMouse; this.writeMouse = writeMouse;
        this.readInteractive = readInteractive; this.writeInteractive = writeInteractive;
        move = readMove(); mouse = readMouse(); interactive = readInteractive();
        // At least 1 is imposed: a stored 0 becomes 1, while 3 stays 3.
        imposedInteractive = Math.Max(1, interactive);
        writeMove(true); writeMouse(true); writeInteractive(imposedInteractive);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Each field is restored only if it still holds the imposed value, so a change the game
        // made during the call is kept. The nested finally blocks make sure every restore is
        // attempted even if an earlier delegate throws.
        try { if (readMove()) writeMove(move); }
        finally
        {
            try { if (readMouse()) writeMouse(mouse); }
            finally { if (readInteractive() == imposedInteractive) writeInteractive(interactive); }
        }
    }
}

public sealed class PlayerInputGuard : IDisposable
{
    private int target;
    private bool disposed;

    public void SetTarget(PlayerMove? native, bool blocked)
    {
        if (disposed) return;
        // An id of 0 means no target: either blocking is off, or the object is null or destroyed.
        var id = blocked && native is not null && native ? native.GetInstanceID() : 0;
        if (target != id)
        {
            if (target != 0) Hooks.Remove(target, this);
            target = id;
        }
        // The registration is renewed on every call, so this guard takes the ID back if another
        // guard claimed it.
        if (id != 0) Hooks.Add(id, this);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        if (target != 0) Hooks.Remove(target, this);
        target = 0;
    }

    public static int PatchFailures => Hooks.PatchFailures;

    private static class Hooks
    {
        private static readonly Dictionary<int, PlayerInputGuard> owners = new();
        private static readonly Harmony harmony = new("dev.vamps.misidecoop.player-input");
        private static bool installed;
        internal static int PatchFailures { get; private set; }

        internal static void Add(int id, PlayerInputGuard owner)
        {
            if (!installed)
            {
                // The installed flag is set before patching, so failed patches are not retried.
                // Each method that fails adds one to PatchFailures.
                installed = true;
                foreach (var method in new[] { "Update", "FixedUpdate" })
                    try
                    {
                        var original = AccessTools.DeclaredMethod(typeof(PlayerMove), method) ?? throw new MissingMethodException("PlayerMove", method);
                        // The method is patched only after NativePatchSafety.IsSafe approves it.
                        if (!NativePatchSafety.IsSafe(original)) throw new InvalidOperationException("Player input native body is not uniquely audited.");
                        harmony.Patch(original, prefix: new HarmonyMethod(typeof(Hooks), nameof(Prefix)), finalizer: new HarmonyMethod(typeof(Hooks), nameof(Finalizer)));
                    }
                    catch { PatchFailures++; }
            }
            owners[id] = owner;
        }

        internal static void Remove(int id, PlayerInputGuard owner)
        {
            // The entry is removed only when it still belongs to this owner, so one guard can't
            // drop another guard's newer claim.
            if (owners.TryGetValue(id, out var current) && ReferenceEquals(current, owner)) owners.Remove(id);
        }

        private static void Prefix(PlayerMove __instance, out PlayerInputLease? __state)
        {
            __state = null;
            // No lease is made for instances that are destroyed, unregistered or owned by a
            // disposed guard. __state then stays null and Finalizer does nothing.
            if (!__instance || !owners.TryGetValue(__instance.GetInstanceID(), out var owner) || owner.disposed) return;
            // Each delegate checks __instance on every use, so after destruction reads give false
            // or 0 and writes are skipped.
            __state = new(() => __instance && __instance.dontMove, x => { if (__instance) __instance.dontMove = x; },
                () => __instance && __instance.stopMouseMove, x => { if (__instance) __instance.stopMouseMove = x; },
                () => __instance ? __instance.blockInteractive : 0,
                x => { if (__instance) __instance.blockInteractive = x; });
        }

        private static Exception? Finalizer(Exception? __exception, PlayerInputLease? __state)
        {
            // A failed restore is counted rather than thrown. The original exception is returned
            // unchanged, so Harmony rethrows it, while a null lets the call finish normally.
            try { __state?.Dispose(); } catch { PatchFailures++; }
            return __exception;
        }
    }
}
