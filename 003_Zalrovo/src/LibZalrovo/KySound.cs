/*
 * Plays WAV files embedded in the executing assembly, addressed by resource name relative to that
 * assembly's name. The fixed-sound methods play only when the matching Ks flag is true.
 */
using Zalrovo.KyFile;
using System.IO;
using System.Media;
using System.Reflection;

namespace LibZalrovo
{
    public class KySound
    {
        public static void PlayEmbeddedSound(string resourceName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            // Manifest names are prefixed with the assembly name, so "KyMessage.ok.wav" becomes
            // "<assembly>.KyMessage.ok.wav".
            var fullResourceName = $"{assembly.GetName().Name}.{resourceName}";

            using (Stream stream = assembly.GetManifestResourceStream(fullResourceName))
            {
                // A missing resource returns null here, and nothing plays.
                if (stream != null)
                {
                    using (SoundPlayer player = new SoundPlayer(stream))
                    {
                        player.Play();
                    }
                }
            }
        }
        public static void Ok() { if (Ks.IsMuteRun) PlayEmbeddedSound("KyMessage.ok.wav"); }
        public static void Ng() { if (Ks.IsMuteRun) PlayEmbeddedSound("KyMessage.ng.wav"); }
        public static void Play(bool flag) { if (Ks.IsMuteRun){ if (flag) PlayEmbeddedSound("KyMessage.ok.wav"); else PlayEmbeddedSound("KyMessage.ng.wav"); } }
        public static void Beep() { if (Ks.IsMuteBeep) PlayEmbeddedSound("KyMessage.beep1.wav"); }
    }
}
