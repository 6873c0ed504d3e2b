/*
 * Tests two core helpers. The first is a file logger that writes under the local application data
 * folder. It copies its last message into the current user's registry only after a diagnostics
 * switch is set there. The second is a release helper that must null the variable passed to it by
 * reference.
 */
using System;
using System.IO;
using CalraTor.OfficeAddins.Core;
using Microsoft.Win32;
using Xunit;

namespace CalraTor.OfficeAddins.Tests.Core
{
    public class ComHelpersTests
    {
        [Fact]
        public void LoggerWritesFileAndRegistryCopiesOnlyWhileEnabled()
        {
            // A new folder name on each run keeps the log file and the registry subtree apart from
            // earlier runs.
            var folder = "Test" + Guid.NewGuid().ToString("N");
            var supportKey = @"Software\CalraTor\Support\OfficeAddins\" + folder;
            try
            {
                var logger = new ComFileLogger(folder);
                logger.Info("first line");
                var expectedPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalraTor", "Logs", folder, "com-addin.log");
                Assert.Equal(expectedPath, logger.LogPath);
                Assert.Contains("[INFO] first line", File.ReadAllText(expectedPath));
                Assert.Null(Registry.CurrentUser.OpenSubKey(supportKey + @"\RegistryLog"));

                using (var config = Registry.CurrentUser.CreateSubKey(supportKey + @"\RegistryDiagnostics"))
                {
                    // The switch is set after the logger was built, so the logger must check for
                    // it when it writes, not when it is created.
                    config.SetValue("Enabled", "true");
                }

                logger.Warning("second line");
                using (var log = Registry.CurrentUser.OpenSubKey(supportKey + @"\RegistryLog"))
                {
                    Assert.Equal("second line", log.GetValue("LastMessage"));
                }
            }
            finally
            {
                // Passing false skips a subtree that was never made, so a failed assertion is not
                // hidden by a second exception.
                Registry.CurrentUser.DeleteSubKeyTree(supportKey, false);
            }
        }

        [Fact]
        public void FinalReleaseClearsTheCallersReference()
        {
            object held = new object();
            ComReleaseHelper.FinalRelease(ref held);
            Assert.Null(held);
        }
    }
}
