using System;
using Lc.Common;
using UnityEngine;

namespace Lifeline;

/// <summary>
/// The mod's only poller: runs the session tick every frame, guarded.
/// </summary>
sealed class Runner : MonoBehaviour
{
    static Runner _instance;
    /// <summary>
    /// Cached once so each frame reuses the same delegate instead of allocating one.
    /// </summary>
    static readonly Action TickAction = Session.Tick;

    internal static void Ensure()
    {
        // Only one runner, kept across scene loads.
        if (_instance != null) return;
        var go = new GameObject("LifelineRunner");
        DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;
        _instance = go.AddComponent<Runner>();
    }

    void Update()
    {
        if (!ReflectionGuard.IsEnabled("Lifeline.Tick")) return;
        ReflectionGuard.Run("Lifeline.Tick", TickAction);
    }
}
