using Newtonsoft.Json;
using System;
using System.Runtime.CompilerServices;

namespace Resto.Front.Api.ECRXConnectGE.Extensions;

/// <summary>
/// Start, finish and debug entries of the plug-in, written through the host's log. A value is
/// written after the message as one line of JSON.
/// </summary>
internal static class PluginLog
{
    public static void StartMethod(this ILog log, string message = "", object value = null, [CallerMemberName] string method = "")
        => log.Info($"Start {method} {Format(message, value)}");

    public static void FinishMethod(this ILog log, string message = "", object value = null, [CallerMemberName] string method = "")
        => log.Info($"Finish {method} {Format(message, value)}");

    public static void DebugInfo(this ILog log, string message, object value = null) => log.Info(Format(message, value));

    public static void DebugWarn(this ILog log, string message, object value = null) => log.Warn(Format(message, value));

    public static void DebugError(this ILog log, string message, object value = null) => log.Error(Format(message, value));

    private static string Format(string message, object value) => value switch
    {
        null => message,
        Exception ex => $"{message} {ex}",
        _ => $"{message} {JsonConvert.SerializeObject(value)}"
    };
}
