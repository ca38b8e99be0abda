/*
 * Drives KyMonitor's timer path inside the test process. Frames built by Frame go through
 * Zalrovo.MaService.RevUSB, and the OnShutdown event reports the state byte and the seconds that
 * were worked out. The save file kytime.dat under Bin/Save links the tests: arming writes it, a
 * stop frame deletes it, and Reload reads it back as a logon would. Shutdown is checked by the
 * values its TimerChanged event reports, Service.MaService by which frames it keeps and which it
 * forwards, and the byte helpers by round trips. The extern alias takes Ksb from the KyMonitor
 * assembly.
 */
extern alias KyMonitor;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using Xunit;
using Zalrovo.LibZalrovo;

namespace KyTests
{
    /// <summary>KyMonitor's timed shutdown: frames through MaService as Service joins it, TimerNode and Kyf.</summary>
    public class TimerFrameTests
    {
        static string SavePath => Path.Combine(Paths.Bin, "Save", "kytime.dat");
        /// <summary>
        /// Whole seconds since local midnight, 0 to 86399.
        /// </summary>
        static int Now => (int)DateTime.Now.TimeOfDay.TotalSeconds;

        /// <summary>
        /// Feeds one frame to a fresh MaService and returns the last OnShutdown arguments; the
        /// value stays int.MinValue when the frame never reaches OnShutdown.
        /// </summary>
        static (byte comm, int value) Route(params byte[] frame)
        {
            var ma = new Zalrovo.MaService();
            (byte, int) got = (0, int.MinValue);
            ma.OnShutdown += (c, v) => got = (c, v);
            ma.RevUSB(frame);
            return got;
        }

        /// <summary>
        /// Builds a timer frame: length byte, 0xEA, state at 3, type at 6, then the parameters
        /// big-endian. One value below 65536 takes two bytes (9 in all), a larger one four bytes
        /// (11), and two values four bytes each (15). Frame(0xF0, 0x22, 600) gives 09 EA 00 F0 04
        /// 05 22 02 58, as 600 is 0x0258.
        /// </summary>
        static byte[] Frame(byte state, byte type, params int[] para)
        {
            byte[] f = new byte[para.Length == 2 ? 15 : para[0] < 65536 ? 9 : 11];
            f[0] = (byte)f.Length; f[1] = 0xEA; f[3] = state; f[4] = 4; f[5] = 5; f[6] = type;
            if (f.Length == 9) { f[7] = (byte)(para[0] >> 8); f[8] = (byte)para[0]; }
            else for (int i = 0; i < para.Length; i++) for (int b = 0; b < 4; b++) f[7 + 4 * i + b] = (byte)(para[i] >> (24 - 8 * b));
            return f;
        }

        [Fact]
        public void CountdownFrameIsSavedAndReachesShutdownWithItsSeconds()
        {
            var got = Route(Frame(0xF0, 0x22, 600));
            Assert.Equal(0xF0, got.comm);
            // 599 allows for a second boundary passing between arming and reporting.
            Assert.InRange(got.value, 599, 600);
            Assert.True(File.Exists(SavePath));
            // The status frame the service sends back carries the type at 6 and the seconds at 7..10.
            TimerNode.SetSta(0xF0);
            // Here 600 fills four bytes, 00 00 02 58, so the reply is 11 bytes though the request
            // carried it in two.
            Assert.Equal(new byte[] { 11, 0xEA, 0, 0xF0, 4, 5, 0x22, 0, 0, 0x02, 0x58 }, TimerNode.RetSta(600));
        }

        [Fact]
        public void TimeOfDayFrameGivesSecondsUntilThatTime()
        {
            int now = Now;
            // The expected value is 70000 minus the current second of the day, one lower if the
            // clock ticks meanwhile; 70000 needs four bytes, so this frame is 11 long.
            Assert.InRange(Route(Frame(0xF0, 0x32, 70000)).value, 70000 - now - 1, 70000 - now);
        }

        [Fact]
        public void UsageWindowRunsToItsEndInsideAndThirtyOutside()
        {
            int now = Now;
            // Inside the window the countdown runs to the window's end, about 1000 s here.
            Assert.InRange(Route(Frame(0xF0, 0x42, now - 100, now + 1000)).value, 999, 1000);
            // The end is only 10 s away, yet the test expects exactly 30.
            Assert.InRange(Route(Frame(0xF0, 0x42, now - 100, now + 10)).value, 30, 30);
            // A window that has not begun also gives 30.
            Assert.Equal(30, Route(Frame(0xF0, 0x42, now + 500, now + 1000)).value);
        }

        [Fact]
        public void StopFrameDeletesTheSaveAndReachesShutdown()
        {
            Route(Frame(0xF0, 0x22, 600));
            // The stop frame reports zero seconds with its own state byte, 0xF8.
            var got = Route(Frame(0xF8, 0x22, 600));
            Assert.Equal((0xF8, 0), got);
            Assert.False(File.Exists(SavePath));
            Assert.False(Kyf.Read());
            // With nothing saved, a 0xF1 frame also reports zero seconds.
            Assert.Equal((0xF1, 0), Route(Frame(0xF1, 0x22, 600)));
        }

        /// <summary>The logon reload: the saved timer read back and processed.</summary>
        static int Reload()
        {
            TimerNode.Init();
            Assert.True(Kyf.Read());
            var ma = new Zalrovo.MaService();
            int value = 0;
            ma.OnShutdown += (c, v) => value = v;
            ma.ProcessTimeData();
            return value;
        }

        [Fact]
        public void ReadAfterSaveRearmsTheCountdownAndAfterMidnightGivesThirty()
        {
            Route(Frame(0xF0, 0x22, 600));
            // 598 allows up to two seconds between saving and reading back.
            Assert.InRange(Reload(), 598, 600);

            // kytime.dat as Kyf writes it: the second of the day it was saved (the day's last),
            // the length, the frame
            byte[] frame = Frame(0xF0, 0x22, 600);
            using (var w = new BinaryWriter(File.Create(SavePath)))
            {
                // BinaryWriter writes these ints little-endian; 86399 lies after the current
                // second except in the day's final second, so the save looks as if it came from an
                // earlier day.
                w.Write(86399);
                w.Write(frame.Length);
                w.Write(frame);
            }
            // A save whose countdown can no longer be current reports 30 rather than what is left
            // of 600.
            Assert.Equal(30, Reload());
            File.Delete(SavePath);
        }

        [Fact]
        public void FrameOfUnknownLengthIsNotArmed()
        {
            // Ten bytes matches none of the lengths 9, 11 or 15 that Frame builds, and OnShutdown
            // must not fire.
            Assert.Equal(int.MinValue, Route(new byte[] { 10, 0xEA, 0, 0xF0, 4, 5, 0x22, 0, 0, 1 }).value);
        }
    }

    /// <summary>The shutdown countdown behind the timer frames.</summary>
    public class ShutdownTests
    {
        [Fact]
        public void PauseResumeStopAndTheSixtyAndTenSecondMarks()
        {
            using (var s = new Shutdown())
            {
                // A concurrent queue lets the handler add values from any thread while the test
                // thread reads them.
                var seen = new System.Collections.Concurrent.ConcurrentQueue<int>();
                s.TimerChanged += seen.Enqueue;
                // 61 s is expected to report 60 when the count gets there; pausing then reports
                // -60, resuming 60 again and stopping 0.
                s.Start(61);
                Assert.True(StandIn.WaitFor(() => seen.Contains(60), 3000));
                s.PlayPause();
                s.PlayPause();
                s.Stop();
                // The exact array also proves nothing else was reported between these calls.
                Assert.Equal(new[] { 60, -60, 60, 0 }, seen.ToArray());

                s.Start(11);
                Assert.True(StandIn.WaitFor(() => seen.Contains(10), 3000));
                s.Stop();
                // PlayPause after Stop adds no value.
                s.PlayPause();
                Assert.Equal(new[] { 60, -60, 60, 0, 10, 0 }, seen.ToArray());
            }
        }

        [Fact]
        public void AtZeroItAsksWindowsToShutDown()
        {
            using (var s = new Shutdown())
            {
                string error = null;
                s.ErrorOccurred += e => error = e;
                s.Start(1);
                // The shutdown request appears as a line in the StandIn log; 4 s leaves room for
                // the one-second count.
                Assert.True(StandIn.WaitFor(() => StandIn.Log().Contains("InitiateSystemShutdownEx: shutdown requested"), 4000));
                Assert.Null(error);
            }
        }
    }

    /// <summary>The other MaService (Service namespace): service frames vs frames for the GUI.</summary>
    public class GuiMaServiceTests
    {
        [Fact]
        public void ServiceFramesStayAndOthersPassThrough()
        {
            var ma = new Service.MaService();
            byte[] toGui = null, toUsb = null;
            (byte, int) shutdown = (0, -1);
            ma.OnSendGUI += d => toGui = d;
            ma.OnSendUSB += d => toUsb = d;
            ma.OnShutdown += (c, v) => shutdown = (c, v);

            // The service frame carries one byte more than the timer frame it wraps.
            ma.RevUSB(new byte[] { 11, 0xF0, 0xEA, 0, 0xF0, 4, 5, 0x22, 0x02, 0x58, 0 });
            // After the length byte and 0xF0 comes the timer frame from 0xEA on, then a trailing
            // 0; its 02 58 is 600 s.
            Assert.Equal(0xF0, shutdown.Item1);
            Assert.InRange(shutdown.Item2, 599, 600);
            // This frame goes straight back to USB with a 0 appended, and nothing reaches the GUI.
            ma.RevUSB(new byte[] { 3, 0xF0, 0xF2 });
            Assert.Equal(new byte[] { 3, 0xF0, 0xF2, 0 }, toUsb);
            Assert.Null(toGui);

            // A frame of neither kind is forwarded as the same array instance, from USB to GUI and
            // from GUI to USB.
            byte[] other = { 3, 0xF6, 0xFC };
            ma.RevUSB(other);
            Assert.Same(other, toGui);
            ma.RevGUI(other);
            Assert.Same(other, toUsb);
        }

        [Fact]
        public void GuiTimerFrameWhoseCountdownHasRunOutIsThirty()
        {
            var ma = new Service.MaService();
            int value = 0;
            ma.OnShutdown += (c, v) => value = v;
            ma.RevUSB(new byte[] { 11, 0xF0, 0xEA, 0, 0xF0, 4, 5, 0x22, 0x02, 0x58, 0 });
            TimerNode.timeSave -= 1000; // read back 1000 s after it was saved: the 600 s are over
            ma.ProcessTimeData();
            // A countdown that has run out gives 30, as for the timer frames above.
            Assert.Equal(30, value);
            File.Delete(Path.Combine(Paths.Bin, "Save", "kytime.dat"));
        }

        [Fact]
        public void GuiCountdownRequestStartsStrMessageInTheUserSession()
        {
            // With alice at the console, the GUI request is expected to start StrMessage.exe with
            // 10 seconds and the title 提示!.
            StandIn.Console("alice");
            new Service.MaService().RevGUI(new byte[] { 3, 0xF0, 0xF4 });
            Assert.Contains("cmdline=" + Path.Combine(Paths.Bin, "StrMessage.exe") + " 10 提示!", StandIn.Log());
            // With nobody logged on, StartMessage must add nothing to the log.
            StandIn.Console(null);
            int before = StandIn.Log().Length;
            ProgramRun.StartMessage("x");
            Assert.Equal(before, StandIn.Log().Length);
        }
    }
}

namespace KyTests
{
    using Ksb = KyMonitor::LibZalrovo.Ksb;

    /// <summary>The byte helpers behind the key's frames: LibZalrovo.Ksb, Solvodex.Ksb and NodeX.</summary>
    public class FrameBytesTests
    {
        [Fact]
        public void VariableLengthItemsDecodeEmptyAndTheLastOneCanBeDeleted()
        {
            // An empty string survives encoding and decoding.
            Assert.Equal("", Ksb.UTF8X(Ksb.UTF8X("")));
            byte[] items = { 1, 0x41, 1, 0x42 };
            // With 2, the last item {1, 0x42} is removed and true returned.
            Assert.True(Ksb.DelectX(ref items, 2));
            Assert.Equal(new byte[] { 1, 0x41 }, items);
        }

        [Fact]
        public void SolvodexStringsRoundTripAndLongFramesPrintEveryLine()
        {
            // Lengths on both sides of 127 are round-tripped.
            foreach (string s in new[] { "abc", new string('x', 126), new string('y', 200) })
                Assert.Equal(s, Solvodex.Ksb.UTF8X(Solvodex.Ksb.UTF8X(s)));
            byte[] frame = new byte[40];
            frame[0] = 39;
            // 40 bytes print 16 to a line: offsets 0000, 0010 and 0020, the last line holding 8
            // bytes.
            string[] lines = Solvodex.Ksb.StrComm(frame).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(new[] { "0000  ", "0010  ", "0020  " }, lines.Select(l => l.Substring(0, 6)));
            Assert.Equal(8, lines[2].Split(' ').Count(b => b.Length == 2));
            Assert.False(Solvodex.Ksb.SumCheck(new byte[] { 10, 1, 2 }));
        }

        [Fact]
        public void NodeXRecordsFillToTheirLastByteAndReadBackFromTheStart()
        {
            // Get returns the live record, so the array fetched before the Set calls already holds
            // their bytes.
            var write = new Zalrovo.Workdata.NodeX(5);
            byte[] record = write.Get();
            write.Set(0x01020304);
            write.Set((byte)9);
            // The first byte is 6, the array's own length; the int follows big-endian as 1 2 3 4,
            // then the byte 9.
            Assert.Equal(new byte[] { 6, 1, 2, 3, 4, 9 }, record);
            var read = new Zalrovo.Workdata.NodeX(5);
            // A second NodeX reads the values back in the order they were set.
            Assert.True(read.Set(record));
            Assert.Equal(0x01020304, read.GetInt());
            Assert.Equal(9, read.GetByte());
        }
    }
}
