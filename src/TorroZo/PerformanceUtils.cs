using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace TorroZo;

public static class PerformanceUtils
{
    /// <summary>Logs the message at the given level when the stopwatch has reached the threshold</summary>
    public static void CheckAndAlertPerformance(Stopwatch sw, string message, int defaultThresholdMs, LogLevel level)
    {
        if (sw.ElapsedMilliseconds < defaultThresholdMs)
            return;
        if (level >= LogLevel.Error)
            OeCore.LogError(message);
        else if (level == LogLevel.Warning)
            OeCore.LogWarning(message);
        else
            OeCore.LogInformation(message);
    }
}
