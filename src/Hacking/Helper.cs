/*
 * Shared helpers that read text embedded as a manifest resource of this assembly, format a time
 * span as hours, minutes and seconds, and pick a random list element.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Hacking;

internal static class Helper
{
    public static Stream GetResourcesStream(string name)
    {
        return Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
    }

    public static string LoadTextFromResources(string name)
    {
        using var reader = new StreamReader(GetResourcesStream(name));
        return reader.ReadToEnd();
    }

    public static string FormatTime(TimeSpan time)
    {
        // TotalHours keeps counting past a day, so 26 h 3 min 4 s gives 26:03:04.
        return $"{(int)time.TotalHours:00}:{time.Minutes:00}:{time.Seconds:00}";
    }

    public static T GetRandom<T>(this List<T> list)
    {
        return list[UnityEngine.Random.Range(0, list.Count)];
    }
}
