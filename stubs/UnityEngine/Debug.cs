// Stands in for Unity's Debug: Log writes one line to standard output; LogWarning, LogError and
// LogException write one line to standard error.
using System;

namespace UnityEngine;

public static class Debug
{
    public static void Log(object message) => Console.Out.WriteLine(message);
    public static void Log(object message, Object context) => Log(message);
    public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
    public static void LogWarning(object message, Object context) => LogWarning(message);
    public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    public static void LogError(object message, Object context) => LogError(message);
    public static void LogException(Exception exception) =>
        Console.Error.WriteLine("Exception: " + exception.ToString().Replace(Environment.NewLine, " | "));
    public static void LogException(Exception exception, Object context) => LogException(exception);
}
