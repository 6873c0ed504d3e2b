/*
 * Runs OfficeRunningCheck.exe under mono as a child process and checks its exit code. The code
 * must be 0 while no Office process runs. It must be the Office-running code while a process named
 * EXCEL is alive. That EXCEL process is a renamed copy of /bin/sleep, so the check can only be
 * going by the process name.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CalraTor.OfficeAddins.Tests.Core
{
    public class OfficeRunningCheckTests
    {
        // The process exit status is cut to its low 8 bits off Windows.
        private static readonly int OfficeRunningExitCode =
            Environment.OSVersion.Platform == PlatformID.Win32NT ? 17001 : 17001 & 0xFF;

        private static int RunCheck()
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OfficeRunningCheck.exe");
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" Test Uninstall") { UseShellExecute = false };
            // No display: the warning box fails and the check must still answer.
            info.EnvironmentVariables.Remove("DISPLAY");
            using (var process = Process.Start(info))
            {
                // The 60-second limit makes a hung check fail this assertion instead of stalling
                // the test run.
                Assert.True(process.WaitForExit(60000), "the check did not end");
                return process.ExitCode;
            }
        }

        [Fact]
        public void AnswersZeroWithoutOfficeAndOfficeRunningCodeWhileExcelRuns()
        {
            Assert.Equal(0, RunCheck());

            var fakeExcel = Path.Combine(Path.GetTempPath(), "calrator-test-" + Guid.NewGuid().ToString("N"), "EXCEL");
            Directory.CreateDirectory(Path.GetDirectoryName(fakeExcel));
            File.Copy("/bin/sleep", fakeExcel);
            using (var excel = Process.Start(new ProcessStartInfo(fakeExcel, "60") { UseShellExecute = false }))
            {
                try
                {
                    // Off Windows, 17001 & 0xFF gives 105, since 17001 = 66 * 256 + 105.
                    Assert.Equal(OfficeRunningExitCode, RunCheck());
                }
                finally
                {
                    // The sleep process is killed even when the assertion fails. The test waits
                    // for it to exit before the folder and its executable are deleted.
                    excel.Kill();
                    excel.WaitForExit();
                    Directory.Delete(Path.GetDirectoryName(fakeExcel), true);
                }
            }
        }
    }
}
