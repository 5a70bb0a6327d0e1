/*
 * Checks that setting a session-policy value is traced to the shared log file, including from a
 * second thread, and that the trace level filters records.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Intuit.Spc.Authorization.Tests
{
    [Collection(TestIdentityService.CollectionName)]
    public class LoggingTests
    {
        [Fact]
        public void TracedCallReachesLogFileOnlyAtLevelThatKeepsIt()
        {
            string logFile = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Intuit\Common\Authorization\v3\Logs"), "IntuitAuthLog.txt");
            // A random duration makes the values unique to this run, so text left in the log file
            // by earlier runs cannot satisfy the assertions. The other two values differ from it
            // by one and two milliseconds.
            TimeSpan first = TimeSpan.FromSeconds(new Random().Next(100000, 999999));
            TimeSpan fromOtherThread = first.Add(TimeSpan.FromMilliseconds(1));
            TimeSpan filtered = first.Add(TimeSpan.FromMilliseconds(2));

            Logger.TraceSourceLevels = SourceLevels.All;
            new SessionPolicy().MaxIdleTimeUntilAutomaticSignOut = first;
            // A record from another thread is not held up by the first thread's writes.
            var otherThread = new Thread(() => new SessionPolicy().MaxIdleTimeUntilAutomaticSignOut = fromOtherThread);
            otherThread.Start();
            // Joining with a timeout fails the test instead of hanging if the other thread is
            // blocked.
            Assert.True(otherThread.Join(TimeSpan.FromSeconds(5)));
            // At Warning level, the trace for the third setter call must be dropped.
            Logger.TraceSourceLevels = SourceLevels.Warning;
            new SessionPolicy().MaxIdleTimeUntilAutomaticSignOut = filtered;

            string log = File.ReadAllText(logFile);
            Assert.Contains("value: '" + first + "'", log);
            Assert.Contains("value: '" + fromOtherThread + "'", log);
            Assert.DoesNotContain("value: '" + filtered + "'", log);
        }
    }
}
