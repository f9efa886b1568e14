/*
 * While a menu is open, disables the current EventSystem and every ButtonMouseMenu, rescanning at
 * most once every half second of real time. When the menu closes or the guard is disposed, each
 * component gets back the enabled value recorded for it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace MimeZa.GameIntegration;

public sealed class MenuInputGuard : IDisposable
{
    private readonly Dictionary<int, (Behaviour Object, bool Enabled)> guarded = new();
    private float nextScan;

    public void Update(bool open)
    {
        if (!open) { Dispose(); return; }
        if (Time.realtimeSinceStartup < nextScan) return;
        nextScan = Time.realtimeSinceStartup + 0.5f;
        if (EventSystem.current) Guard(EventSystem.current);
        foreach (var button in UnityEngine.Object.FindObjectsOfType<ButtonMouseMenu>()) Guard(button);
    }

    private void Guard(Behaviour component)
    {
        var id = component.GetInstanceID();
        // Components already guarded are skipped, so a rescan never records the disabled state as
        // the original.
        if (guarded.ContainsKey(id)) return;
        guarded.Add(id, (component, component.enabled));
        component.enabled = false;
    }

    public void Dispose()
    {
        foreach (var item in guarded.Values) if (item.Object) item.Object.enabled = item.Enabled;
        guarded.Clear();
        nextScan = 0;
    }
}
