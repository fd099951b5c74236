using System;
using System.Collections.Generic;

namespace Lc.Common;

/// <summary>
/// Runs code that reaches into the game, so a failure costs one call and not the frame. A failure that
/// shows the game lacks a member (a missing field, method or type) turns that name off for good; any
/// other failure is tried again on the next call. Each name's failure is logged once.
/// </summary>
public static class ReflectionGuard
{
    static readonly HashSet<string> Off = new();

    public static bool IsEnabled(string name) => !Off.Contains(name);

    public static void Run(string name, Action body) =>
        Run<object>(name, () => { body(); return null; }, null);

    public static T Run<T>(string name, Func<T> body, T fallback)
    {
        if (Off.Contains(name)) return fallback;
        try { return body(); }
        catch (Exception e)
        {
            var missing = e is MissingMemberException || e is TypeLoadException;
            if (missing) Off.Add(name);
            Log.ErrorOnce("ReflectionGuard." + name, name + (missing
                ? " is off: the game lacks a member it needs: " : " failed: ") + e);
            return fallback;
        }
    }
}
