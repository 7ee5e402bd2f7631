/*
 * Starts the example twice against one target folder and expects the second run to report a
 * running instance and answer false, while the first answers true.
 */
using System;
using System.IO;
using Xunit;

namespace BrariVia.Tests
{
    public class InstanceTests : ServiceTest
    {
        [Fact]
        public void SecondCopy_StopsAtRunningInstance()
        {
            ServerUpdate(12, new BrariVia.de.dalmemex.soap.cPlugin[] {
                Plugin("Slow", "", "file", Path.Combine(Target, "missing"), Run("sh", "/bin", "-c \"touch busy; sleep 3\"", "File")) }, null);
            System.Diagnostics.Process first = StartExample("check " + Url + " 12 \"\" " + Target);
            // Polls every 100 ms, up to 100 times (about ten seconds), until the plugin command
            // creates busy in the target folder, so the second process starts during the first
            // one's three-second sleep.
            for (int i = 0; i < 100 && !File.Exists(Path.Combine(Target, "busy")); i++) System.Threading.Thread.Sleep(100);

            System.Diagnostics.Process second = StartExample("check " + Url + " 12 \"\" " + Target);
            String secondOutput = second.StandardOutput.ReadToEnd();
            second.WaitForExit();
            String firstOutput = first.StandardOutput.ReadToEnd();
            first.WaitForExit();

            Assert.Contains("OnUpdate: Finish: Find running Instance", secondOutput);
            Assert.Contains("check: False", secondOutput);
            Assert.Contains("check: True", firstOutput);
        }
    }
}
