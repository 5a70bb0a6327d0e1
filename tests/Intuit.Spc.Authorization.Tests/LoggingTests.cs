using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Intuit.Spc.Authorization.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void TracedCallReachesLogFileOnlyAtLevelThatKeepsIt()
        {
            string logFile = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Intuit\Common\Authorization\v3\Logs"), "IntuitAuthLog.txt");
            TimeSpan kept = TimeSpan.FromSeconds(new Random().Next(100000, 999999));
            TimeSpan filtered = kept.Add(TimeSpan.FromMilliseconds(1));

            Logger.TraceSourceLevels = SourceLevels.All;
            new SessionPolicy().MaxIdleTimeUntilAutomaticSignOut = kept;
            Logger.TraceSourceLevels = SourceLevels.Warning;
            new SessionPolicy().MaxIdleTimeUntilAutomaticSignOut = filtered;

            string log = File.ReadAllText(logFile);
            Assert.Contains("INFO", log);
            Assert.Contains("value: '" + kept + "'", log);
            Assert.DoesNotContain("value: '" + filtered + "'", log);
        }
    }
}
