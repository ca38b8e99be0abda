/*
 * Runs KyMonitorSetup.exe under mono as a separate process and checks what it prints and the
 * service it leaves behind. Run is shared by both test classes. It puts the stubs bin folder first
 * on PATH, closes standard input and collects all output. One test runs a lone copy of the
 * installer to get its missing-file error. The other runs it from the build folder, then asks
 * sc.exe for the configuration the installer wrote.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace KyTests
{
    /// <summary>KyMonitorSetup.exe started as its user starts it.</summary>
    public class InstallerTests
    {
        /// <summary>
        /// Returns everything the installer printed once it has exited, and fails the test if
        /// exiting takes longer than 30 seconds.
        /// </summary>
        internal static string Run(string exe, string args = "")
        {
            var psi = new ProcessStartInfo("mono", $"\"{exe}\" {args}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
            };
            // cmd.exe and sc.exe stand-ins first on PATH
            psi.EnvironmentVariables["PATH"] = Path.Combine(StandIn.Stubs, "bin") + ":" + psi.EnvironmentVariables["PATH"];
            using (var p = Process.Start(psi))
            {
                // Closing input at once means a wait for a key press meets end of input instead of
                // blocking the run.
                p.StandardInput.Close();
                // Reading to the end before WaitForExit keeps a full output pipe from holding the
                // process up.
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(30000));
                return output;
            }
        }

        [Fact]
        public void WithoutKyMonitorBesideItPrintsTheMissingFileError()
        {
            // The folder holds no KyMonitor.exe, so the installer has to stop before its install
            // step.
            string dir = Path.Combine(Path.GetTempPath(), "kysetup-alone");
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, "KyMonitorSetup.exe");
            File.Copy(Path.Combine(Paths.Bin, "KyMonitorSetup.exe"), exe, true);
            string output = Run(exe);
            Assert.Contains("错误: 找不到服务程序 " + Path.Combine(dir, "KyMonitor.exe"), output);
            Assert.DoesNotContain("正在安装服务", output);
        }
    }

    public class InstallerServiceTests
    {
        [Fact]
        public void InstallerCreatesAndConfiguresTheServiceThenReportsServiceControllerError()
        {
            // Without services.json, no service exists yet and CreateService has to succeed.
            File.Delete(Path.Combine(StandIn.Dir, "services.json"));
            string output = InstallerTests.Run(Path.Combine(Paths.Bin, "KyMonitorSetup.exe"));
            Assert.Contains("命令输出: [SC] CreateService SUCCESS", output);
            // The text is the default message of .NET's NotImplementedException, expected after
            // the service has been created and configured.
            Assert.Contains("✗ 安装过程中发生错误: The method or operation is not implemented.", output);
            Assert.Contains("程序将在2秒后自动退出", output);

            string qc = StandIn.Run(Path.Combine(StandIn.Stubs, "bin", "sc.exe"), "qc KyMonitor");
            Assert.Contains("START_TYPE         : 2   AUTO_START  (DELAYED)", qc);
            Assert.Contains("BINARY_PATH_NAME   : " + Path.Combine(Paths.Bin, "KyMonitor.exe"), qc);
            Assert.Contains("DEPENDENCIES       : Tcpip\n                           : Netman\n                           : Afd", qc);
            Assert.Contains("DISPLAY_NAME       : 系统关机监控服务", qc);
            Assert.Contains("DESCRIPTION:  监控GUI通信状态，通信中断时强制关机", StandIn.Run(Path.Combine(StandIn.Stubs, "bin", "sc.exe"), "qdescription KyMonitor"));
            string failure = StandIn.Run(Path.Combine(StandIn.Stubs, "bin", "sc.exe"), "qfailure KyMonitor");
            // 86400 s is one day; the count below expects exactly three restart actions, each with
            // a 60 s delay.
            Assert.Contains("RESET_PERIOD (in seconds)    : 86400", failure);
            Assert.Equal(3, failure.Split('\n').Count(l => l.Contains("RESTART -- Delay = 60000 milliseconds.")));
        }
    }

    static class Paths
    {
        public static string Bin => System.AppDomain.CurrentDomain.BaseDirectory;
    }
}
