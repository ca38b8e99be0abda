using System.Diagnostics;
using System.IO;
using Xunit;

namespace KyTests
{
    /// <summary>KyMonitorSetup.exe started as its user starts it.</summary>
    public class InstallerTests
    {
        internal static string Run(string exe, string args = "")
        {
            var psi = new ProcessStartInfo("mono", $"\"{exe}\" {args}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
            };
            using (var p = Process.Start(psi))
            {
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(30000));
                return output;
            }
        }

        [Fact]
        public void WithoutKyMonitorBesideItPrintsTheMissingFileError()
        {
            string dir = Path.Combine(Path.GetTempPath(), "kysetup-alone");
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, "KyMonitorSetup.exe");
            File.Copy(Path.Combine(Paths.Bin, "KyMonitorSetup.exe"), exe, true);
            string output = Run(exe);
            Assert.Contains("错误: 找不到服务程序 " + Path.Combine(dir, "KyMonitor.exe"), output);
            Assert.DoesNotContain("正在安装服务", output);
        }
    }

    static class Paths
    {
        public static string Bin => System.AppDomain.CurrentDomain.BaseDirectory;
    }
}
