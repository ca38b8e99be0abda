/*
 * Helpers the tests use to drive the stubs folder and the key.py process. StandIn reads the log
 * and sets the console user through files in the KY_STUB_DIR folder, starts helper programs and
 * polls conditions. Key keeps key.py running, gathers its printed lines in the background and
 * types lines to its input.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace KyTests
{
    /// <summary>The Windows stand-in's state folder (KY_STUB_DIR) and the key stand-in, as tests drive them.</summary>
    static class StandIn
    {
        public static string Dir => Environment.GetEnvironmentVariable("KY_STUB_DIR");
        /// <summary>
        /// The stubs folder lies two levels above the build output folder.
        /// </summary>
        public static string Stubs => Path.GetFullPath(Path.Combine(Paths.Bin, "..", "..", "stubs"));

        /// <summary>
        /// A missing log reads as empty, so offsets taken from it start at 0.
        /// </summary>
        public static string Log() => File.Exists(Path.Combine(Dir, "log")) ? File.ReadAllText(Path.Combine(Dir, "log")) : "";

        /// <summary>Logs a user on at the console (null: nobody).</summary>
        public static void Console(string user, bool admin = false)
        {
            string userFile = Path.Combine(Dir, "user"), adminFile = Path.Combine(Dir, "admin");
            // An empty admin file marks the console user as an administrator; without the file the
            // user is not one.
            if (user == null) File.Delete(userFile); else File.WriteAllText(userFile, user);
            if (admin) File.WriteAllText(adminFile, ""); else File.Delete(adminFile);
        }

        public static string Python(string script, string args = "") => Run("python3", $"\"{Path.Combine(Stubs, script)}\" {args}");

        public static string Run(string program, string args)
        {
            using (var p = Process.Start(new ProcessStartInfo(program, args)
            { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Output is read to its end before WaitForExit, so a full pipe cannot stall the
                // child process.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        public static bool WaitFor(Func<bool> condition, int ms = 8000)
        {
            // Polls every 100 ms until ms have passed, then checks once more, so a condition met
            // right at the deadline still counts.
            for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < ms; Thread.Sleep(100))
                if (condition()) return true;
            return condition();
        }
    }

    /// <summary>stubs/key.py running as the USB key: what it prints, and lines typed to it.</summary>
    public sealed class Key : IDisposable
    {
        readonly Process process;
        readonly System.Text.StringBuilder output = new System.Text.StringBuilder();

        public Key()
        {
            process = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(StandIn.Stubs, "key.py")}\"")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            // Lines arrive on another thread, so the builder is locked both here and when Output
            // reads it.
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            // The constructor fails the test unless key.py prints its plugged-in line within the
            // default 8 s.
            Assert(WaitFor("key plugged in"));
        }

        public string Output { get { lock (output) return output.ToString(); } }
        public void Type(string line) => process.StandardInput.WriteLine(line);
        /// <summary>Waits for text in what the key printed from position since on.</summary>
        public bool WaitFor(string text, int since = 0) => StandIn.WaitFor(() => Output.IndexOf(text, since) >= 0);
        static void Assert(bool ok) => Xunit.Assert.True(ok, "key stand-in did not start");

        public void Dispose()
        {
            Type("quit");
            // quit asks key.py to end; it is killed if it has not exited after 3 s.
            if (!process.WaitForExit(3000)) process.Kill();
        }
    }
}
