using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using Microsoft.Win32;
using UsbKey;
using Xunit;
using Zalrovo.Workdata;

namespace KyTests
{
    /// <summary>Auto-logon: the unlock state the logon UI reads, and the two entry points' refusals.</summary>
    public class UnlockTests
    {
        static void RecordLastUser(string value)
        {
            using (var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\KyMonitor"))
                k.SetValue("LastConsoleUser", value);
        }

        [Fact]
        public void PublishAndClearAsTheLogonUiSeesThem()
        {
            Assert.True(UsbKeyIpc.Publish(UsbKeyIpc.Decision.Allow, "bob", "KYPC", "secret"));
            string shown = StandIn.Python("logon_ui.py");
            Assert.Contains("decision=Allow", shown);
            Assert.Contains("user=bob domain=KYPC password_length=6", shown);
            Assert.DoesNotContain("secret", shown);

            Assert.True(UsbKeyIpc.Clear());
            Assert.Contains("decision=None", StandIn.Python("logon_ui.py"));
            Assert.Contains("user= domain= password_length=0", StandIn.Python("logon_ui.py"));
            Assert.DoesNotContain("secret", File.ReadAllText(Path.Combine(StandIn.Dir, "shm-Global_UsbKey.UnlockState"), System.Text.Encoding.Unicode));

            Assert.False(UsbKeyIpc.Publish(UsbKeyIpc.Decision.Allow, new string('u', 1000), "d", new string('p', 100)));
        }

        [Fact]
        public void NobodyLoggedOnGivesTheLastUserAndPublishesAllow()
        {
            StandIn.Console(null);
            RecordLastUser("KYPC\\carol");
            Assert.Equal("carol", UsbKeyUnlock.RequestLoginUser());
            Assert.False(UsbKeyUnlock.SubmitPasswordForLogin(""));
            Assert.True(UsbKeyUnlock.SubmitPasswordForLogin("pw"));
            Assert.Contains("decision=Allow seq=", StandIn.Python("logon_ui.py"));
            Assert.Contains("user=carol domain=KYPC password_length=2", StandIn.Python("logon_ui.py"));
        }

        [Fact]
        public void BothStepsAreRefusedWhileAUserIsLoggedOn()
        {
            StandIn.Console(null);
            RecordLastUser("dave");
            Assert.Equal("dave", UsbKeyUnlock.RequestLoginUser());
            UsbKeyIpc.Clear();
            StandIn.Console("dave");
            Assert.Null(UsbKeyUnlock.RequestLoginUser());
            Assert.False(UsbKeyUnlock.SubmitPasswordForLogin("pw"));
            Assert.Contains("decision=None", StandIn.Python("logon_ui.py"));
            StandIn.Console(null);
        }
    }

    /// <summary>The service as mono-service starts it, with the key stand-in attached.</summary>
    public class ServiceTests
    {
        static void Call(ServiceBase service, string method, params object[] args) =>
            service.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);

        [Fact]
        public void KeyConnectsTimerFrameIsAnsweredAndSessionLogonIsRecorded()
        {
            File.Delete(Path.Combine(Paths.Bin, "Save", "kytime.dat"));
            StandIn.Console("erin");
            using (var key = new Key())
            {
                var service = new Zalrovo.Service();
                try
                {
                    // connect: the state query, repeated until the key answers with a state report
                    Assert.True(key.WaitFor("frame: 03 F6 FC"));
                    key.Type("07 F6 FC 00 00 00 00");
                    key.Type("09 EA 00 F0 04 05 22 02 58");
                    Assert.True(key.WaitFor("frame: 0B EA 00 F0 04 05 22 00 00 02 58"));
                    Assert.True(File.Exists(Path.Combine(Paths.Bin, "Save", "kytime.dat")));
                    Assert.True(StandIn.WaitFor(() => StandIn.Log().Contains("StrMessage.exe 600 提示!")));

                    // session logon: the console user is recorded and the published state cleared
                    UsbKeyIpc.Publish(UsbKeyIpc.Decision.Allow, "x", "y", "z");
                    var logon = typeof(SessionChangeDescription).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance)[0]
                        .Invoke(new object[] { SessionChangeReason.SessionLogon, 1 });
                    Call(service, "OnSessionChange", logon);
                    using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\KyMonitor"))
                        Assert.Equal("erin", k.GetValue("LastConsoleUser"));
                    Assert.Contains("decision=None", StandIn.Python("logon_ui.py"));

                    // screen lock: the key is pulled after it was connected
                    key.Type("unplug");
                    Assert.True(StandIn.WaitFor(() => StandIn.Log().Contains("ScreenLock.exe")));
                }
                finally
                {
                    Call(service, "OnStop");
                    StandIn.Console(null);
                }
            }
        }
    }
}

namespace KyTests
{
    /// <summary>Logon reload rests on SessionMonitor: one event per console logon, with the admin flag from the token.</summary>
    public class SessionMonitorTests
    {
        [Fact]
        public void EachConsoleLogonIsReportedOnceWithWhetherTheUserIsAnAdministrator()
        {
            var seen = new System.Collections.Concurrent.ConcurrentQueue<(string, bool)>();
            StandIn.Console("frank");
            var monitor = new Zalrovo.LibZalrovo.SessionMonitor();
            monitor.OnUserLoggedIn += (user, admin) => seen.Enqueue((user, admin));
            monitor.StartMonitoring();
            Assert.True(StandIn.WaitFor(() => seen.Count == 1));
            StandIn.Console(null);
            System.Threading.Thread.Sleep(2500);
            StandIn.Console("grace", admin: true);
            Assert.True(StandIn.WaitFor(() => seen.Count == 2));
            System.Threading.Thread.Sleep(2500);
            StandIn.Console(null);
            Assert.Equal(new[] { ("frank", false), ("grace", true) }, seen.ToArray());
        }
    }
}
