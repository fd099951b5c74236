using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace Lc.Common;

/// <summary>
/// The mod's log. Lines go to the console until LogBepInEx.Init hands them to the loader's log.
/// </summary>
public static class Log
{
    static readonly HashSet<string> Once = new();
    internal static ManualLogSource Source;

    public static void Info(string message) => Write(0, message);
    public static void Warn(string message) => Write(1, message);
    public static void Error(string message) => Write(2, message);

    /// <summary>Only the first message under a key is logged; later ones are dropped.</summary>
    public static void WarnOnce(string key, string message) { if (Once.Add(key)) Warn(message); }
    public static void ErrorOnce(string key, string message) { if (Once.Add(key)) Error(message); }

    static void Write(int level, string message)
    {
        if (Source == null) { Console.WriteLine(message); return; }
        if (level == 0) Source.LogInfo(message);
        else if (level == 1) Source.LogWarning(message);
        else Source.LogError(message);
    }
}

public static class LogBepInEx
{
    /// <summary>Sends every later Log line to the loader's log under this source.</summary>
    public static void Init(ManualLogSource source) => Log.Source = source;
}
