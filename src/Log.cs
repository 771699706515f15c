/*
 * Static logging facade that passes each message to one BepInEx ManualLogSource at the chosen
 * level, with the current UTC time prefixed.
 */
using System;
using BepInEx.Logging;

internal class Log
{
    /// <summary>
    /// Stays null until CreateInstance runs, so any logging call before that throws a
    /// NullReferenceException; calling it again replaces the source.
    /// </summary>
    private static Log _instance;
    private ManualLogSource _source;

    public static Log CreateInstance(ManualLogSource source)
    {
        _instance = new Log() { _source = source };
        return _instance;
    }

    private Log()
    {
    }

    public static void Info(object msg)
    {
        _instance._source.LogInfo(FormatMessage(msg));
    }

    public static void Message(object msg)
    {
        _instance._source.LogMessage(FormatMessage(msg));
    }

    public static void Debug(object msg)
    {
        _instance._source.LogDebug(FormatMessage(msg));
    }

    public static void Warning(object msg)
    {
        _instance._source.LogWarning(FormatMessage(msg));
    }

    public static void Error(object msg)
    {
        _instance._source.LogError(FormatMessage(msg));
    }

    public static void Fatal(object msg)
    {
        _instance._source.LogFatal(FormatMessage(msg));
    }

    private static string FormatMessage(object msg)
    {
        // DateTime's default ToString follows the current culture, so the timestamp's format can
        // vary between machines.
        return $"[{DateTime.UtcNow}] {msg}";
    }
}
