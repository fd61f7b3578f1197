/*
 * Checks the two ways of holding back the communication log on the current async flow: a line
 * written inside a suppress scope never reaches the log file, while a line written inside a defer
 * scope stays out of it until Flush is called.
 */
using Inverter.Core.Diagnostics;

namespace Inverter.Tests;

public sealed class CommunicationLogRuleTests
{
    [Fact]
    public void SuppressedLinesAreDropped_DeferredLinesWaitForFlush()
    {
        // A fresh endpoint per run keeps lines from earlier runs and other tests in the shared log
        // file from matching.
        var endpoint = "log-rule-" + Guid.NewGuid().ToString("N");
        using (CommunicationLogService.SuppressCurrentAsyncLogs())
        {
            CommunicationLogService.WriteText("INFO", endpoint, "test", "suppressed");
        }

        using (var deferred = CommunicationLogService.DeferCurrentAsyncLogs())
        {
            CommunicationLogService.WriteText("INFO", endpoint, "test", "deferred");
            Assert.Empty(LinesOf(endpoint));
            deferred.Flush();
        }

        Assert.EndsWith("| deferred", Assert.Single(LinesOf(endpoint)));
    }

    /// <summary>
    /// With no log file yet, LinesOf returns an empty array, so the empty check inside the defer
    /// scope still passes on a first run.
    /// </summary>
    private static string[] LinesOf(string endpoint)
        => File.Exists(CommunicationLogService.LogFilePath)
            ? File.ReadLines(CommunicationLogService.LogFilePath).Where(line => line.Contains(endpoint)).ToArray()
            : [];
}
