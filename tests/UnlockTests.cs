/*
 * Exercises the unlock and logon path: UsbKeyUnlock called directly, and the Zalrovo.Service that
 * the ServiceRun fixture runs against key.py. Lines typed to key.py are frames the key sends.
 * Lines starting "frame:" in its output are frames the service sent to it, so each check records
 * key.Output.Length first and searches only after it. ServiceRun is built once for all
 * ServiceTests, and several tests end by typing a state report so the next one starts with the
 * query answered. The registry value and logon_ui.py's printed decision show what is left for the
 * logon screen.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using UsbKey;
using Xunit;
using Zalrovo.LibZalrovo;
using Zalrovo.Workdata;

namespace KyTests
{
    /// <summary>Auto-logon's refusals that the key's frames don't reach.</summary>
    public class UnlockTests
    {
        /// <summary>
        /// Writes LastConsoleUser under HKLM\SOFTWARE\KyMonitor, creating the key when needed; the
        /// service's session logon writes the same value.
        /// </summary>
        internal static void RecordLastUser(string value)
        {
            using (var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\KyMonitor"))
                k.SetValue("LastConsoleUser", value);
        }

        [Fact]
        public void PasswordIsRefusedBeforeTheUserWasAskedForAndWhenEmpty()
        {
            StandIn.Console(null);
            UsbKeyUnlock.OnUserSessionStarted();
            // A password is refused before RequestLoginUser has been called.
            Assert.False(UsbKeyUnlock.SubmitPasswordForLogin("pw"));
            RecordLastUser("carol");
            Assert.Equal("carol", UsbKeyUnlock.RequestLoginUser());
            // An empty password is refused even after the user has been named.
            Assert.False(UsbKeyUnlock.SubmitPasswordForLogin(""));
            // decision=None means nothing is published for the logon screen.
            Assert.Contains("decision=None", StandIn.Python("logon_ui.py"));
        }
    }

    /// <summary>The service as mono-service starts it, once for all ServiceTests (Kyu is static, as in the
    /// service's process), with the key stand-in attached; OnStop at the end.</summary>
    public sealed class ServiceRun : IDisposable
    {
        public readonly Key Key;
        readonly Zalrovo.Service service;

        public ServiceRun()
        {
            // No saved countdown and no console user, so the service starts without a timer to
            // reload.
            File.Delete(Path.Combine(Paths.Bin, "Save", "kytime.dat"));
            StandIn.Console(null);
            Key = new Key();
            // Building the Service is expected to open the key, which then sees the state query.
            service = new Zalrovo.Service();
            // connect: the state query, repeated until the key answers with a state report
            Assert.True(Key.WaitFor("frame: 03 F6 FC"));
        }

        /// <summary>
        /// Invokes a non-public instance method of the service by name, such as OnStop or
        /// OnSessionChange; a wrong name leaves GetMethod null and the Invoke call throws.
        /// </summary>
        public void Call(string method, params object[] args) =>
            service.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);

        public void Dispose()
        {
            Call("OnStop");
            Key.Dispose();
            StandIn.Console(null);
        }
    }

    public class ServiceTests : IClassFixture<ServiceRun>
    {
        /// <summary>
        /// Countdown600 is Frame(0xF0, 0x22, 600) written in hex; Stop differs only in the state
        /// byte, 0xF8.
        /// </summary>
        const string Countdown600 = "09 EA 00 F0 04 05 22 02 58", Stop = "09 EA 00 F8 04 05 22 02 58";
        readonly ServiceRun run;
        readonly Key key;

        public ServiceTests(ServiceRun run)
        {
            this.run = run;
            key = run.Key;
        }

        /// <summary>
        /// The log text written after the given length.
        /// </summary>
        static string NewLog(int mark) => StandIn.Log().Substring(mark);

        [Fact]
        public void KeyIsReopenedAndQueriedAgainAfterAFailedWrite()
        {
            // A state report from the key, so the service starts from an answered query.
            key.Type("07 F6 FC 00 00 00 00");
            int mark = key.Output.Length;
            // longer than the device's output report: Windows refuses the write
            Assert.False(Kyu.SendDirect(new byte[70]));
            // The failed write makes the service reopen interface mi_01 and send a fresh state
            // query after that reopen.
            Assert.True(key.WaitFor("host opened interface mi_01", mark));
            Assert.True(key.WaitFor("frame: 03 F6 FC", key.Output.IndexOf("host opened interface mi_01", mark)));
            key.Type("07 F6 FC 00 00 00 00");
        }

        [Fact]
        public void AShortFrameWaitsBehindTheLongFramesPackets()
        {
            key.Type("07 F6 FC 00 00 00 00");
            // Half a second for the state report to be handled before sending.
            Thread.Sleep(500);
            int mark = key.Output.Length;
            // 100 bytes go out as several reports, and the F6 FC frame queued right after must
            // arrive only behind them.
            Assert.True(Kyu.Send(new byte[100].Select(b => (byte)0x11).ToArray()));
            Kyu.Send(0xF6, 0xFC);
            Assert.True(key.WaitFor("frame: 03 F6 FC", mark));
            string seen = key.Output.Substring(mark);
            // A report starting 00 11 11 must come before the short frame in the key's output.
            int second = seen.IndexOf("report: 00 11 11");
            Assert.InRange(second, 0, seen.IndexOf("frame: 03 F6 FC"));
            key.Type("07 F6 FC 00 00 00 00");
        }

        [Fact]
        public void AManualDisconnectStaysDisconnectedUntilInitAgain()
        {
            Kyu.DisConnect();
            int mark = key.Output.Length;
            // 2.5 s without the service reopening the interface shows that the disconnect holds.
            Thread.Sleep(2500);
            Assert.DoesNotContain("host opened interface", key.Output.Substring(mark));
            // Init on faceSub connects again, and the state query follows.
            Kyu.Init(null, UsbInterface.faceSub);
            Assert.True(key.WaitFor("frame: 03 F6 FC", mark));
            key.Type("07 F6 FC 00 00 00 00");
        }

        [Fact]
        public void CountdownFrameIsSavedAnsweredAndShownInTheUsersSession()
        {
            StandIn.Console("erin");
            int mark = key.Output.Length;
            key.Type(Countdown600);
            // The reply is 11 bytes, with 600 in four bytes, 00 00 02 58, as TimerNode.RetSta
            // builds it.
            Assert.True(key.WaitFor("frame: 0B EA 00 F0 04 05 22 00 00 02 58", mark));
            Assert.True(File.Exists(Path.Combine(Paths.Bin, "Save", "kytime.dat")));
            // With erin logged on, StrMessage.exe is started with 600 and 提示!.
            Assert.True(StandIn.WaitFor(() => StandIn.Log().Contains("StrMessage.exe 600 提示!")));
            // The stop frame disarms the countdown, so later tests start without one.
            key.Type(Stop);
            Assert.True(key.WaitFor("frame: 0B EA 00 F8", mark));
        }

        [Fact]
        public void SessionLogonRecordsTheConsoleUserAndClearsTheLogonUi()
        {
            StandIn.Console("erin");
            UsbKeyIpc.Publish(UsbKeyIpc.Decision.Allow, "x", "y", "z");
            // SessionChangeDescription has no public constructor, so the non-public one builds a
            // SessionLogon change for session 1.
            run.Call("OnSessionChange", typeof(SessionChangeDescription).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance)[0]
                .Invoke(new object[] { SessionChangeReason.SessionLogon, 1 }));
            using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\KyMonitor"))
                Assert.Equal("erin", k.GetValue("LastConsoleUser"));
            // The Allow decision published above has to be cleared by the logon.
            Assert.Contains("decision=None", StandIn.Python("logon_ui.py"));
        }

        [Fact]
        public void SavedCountdownIsRearmedWhenANonAdministratorLogsOnButNotForAnAdministrator()
        {
            StandIn.Console(null);
            Thread.Sleep(5500); // the session monitor's earlier logons (2 s poll, 3 s wait) are handled
            int mark = key.Output.Length;
            key.Type(Countdown600);
            Assert.True(key.WaitFor("frame: 0B EA 00 F0", mark));
            try
            {
                mark = key.Output.Length;
                // The log length before henry logs on, so only what follows is searched.
                int log = StandIn.Log().Length;
                StandIn.Console("henry");
                // A non-administrator logon reloads the saved countdown, and the service sends the
                // status frame again.
                Assert.True(key.WaitFor("frame: 0B EA 00 F0 04 05 22 00 00 02", mark));
                // Some seconds have passed since arming, so 590 to 599 are accepted.
                Assert.True(StandIn.WaitFor(() => System.Text.RegularExpressions.Regex.IsMatch(NewLog(log), @"StrMessage\.exe 59\d 提示!")));

                mark = key.Output.Length;
                log = StandIn.Log().Length;
                StandIn.Console("ivy", admin: true);
                // The same 5.5 s as above, enough for the monitor to handle ivy's logon.
                Thread.Sleep(5500);
                Assert.DoesNotContain("frame: 0B EA", key.Output.Substring(mark));
                Assert.DoesNotContain("StrMessage", NewLog(log));
            }
            finally
            {
                // Logging off and stopping the countdown also run when a check fails.
                StandIn.Console(null);
                key.Type(Stop);
            }
        }

        [Fact]
        public void EncryptedKeyGetsTheLastUserAndPublishesItsPasswordOnlyWhileNobodyIsLoggedOn()
        {
            StandIn.Console(null);
            UnlockTests.RecordLastUser("KYPC\\bob");
            UsbKeyIpc.Clear();
            int mark = key.Output.Length;
            key.Type("07 F6 FC 20 00 00 00"); // state report, IsEncrypt
            // The service answers with the recorded user name without its domain: length 3, then
            // the bytes of bob.
            Assert.True(key.WaitFor("frame: 07 F8 D4 03 62 6F 62", mark));
            key.Type("0A F8 D4 06 70 77 31 32 33 34"); // password pw1234
            // While nobody is logged on, the password from the key is published as Allow.
            Assert.True(StandIn.WaitFor(() => StandIn.Python("logon_ui.py").Contains("decision=Allow seq=")));
            // Name and domain come from KYPC\bob, and only the password's length is shown.
            Assert.Contains("user=bob domain=KYPC password_length=6", StandIn.Python("logon_ui.py"));

            UsbKeyIpc.Clear();
            StandIn.Console("dave");
            mark = key.Output.Length;
            key.Type("07 F6 FC 20 00 00 00");
            key.Type("0A F8 D4 06 70 77 31 32 33 34");
            // One second for any reply to appear; with dave logged on, none may.
            Thread.Sleep(1000);
            Assert.DoesNotContain("frame: 07 F8 D4", key.Output.Substring(mark));
            Assert.Contains("decision=None", StandIn.Python("logon_ui.py"));
            StandIn.Console(null);
        }

        [Fact]
        public void PullingTheKeyStartsTheScreenLock()
        {
            StandIn.Console("erin");
            int log = StandIn.Log().Length, mark = key.Output.Length;
            key.Type("unplug");
            // Pulling the key while erin is logged on starts ScreenLock.exe.
            Assert.True(StandIn.WaitFor(() => NewLog(log).Contains("ScreenLock.exe")));
            key.Type("plug");
            // Plugging it back in makes the service query the state again.
            Assert.True(key.WaitFor("frame: 03 F6 FC", mark));
            key.Type("07 F6 FC 00 00 00 00");
        }
    }
}
