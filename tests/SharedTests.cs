/*
 * Tests parts shared across the mod, as used by the ability. Radiation still kills a player hiding
 * in rock form, and a wav file placed next to the plug-in replaces the generated fire sound. The
 * sound test writes a real file and resets the private static loaded flag by reflection so that
 * sounds load again. In finally it always deletes the file and resets the flag, so later tests
 * load sounds as usual.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BoplFixedMath;
using MiraVia.Abilities.CancerBeam;
using UnityEngine;
using Xunit;
using static MiraVia.Tests.Play;

namespace MiraVia.Tests
{
    /// <summary>The mod's shared parts, as the ability uses them.</summary>
    public class SharedTests
    {
        // A player hidden in rock form when the radiation runs out still dies, credited to the shooter.
        [Fact]
        public void RadiationKillsAPlayerHiddenInRockForm()
        {
            Run(@"water -6
                platform 0 -2 14 1
                player 1 -8 0 Cancerous_Beam
                player 2 8 0 Rock
                at 0.1 1 press 0 1 0
                at 0.6 1 release 0
                time 1");
            // Player 2's radiation is set to run out after 0.5 and its ability button is pressed.
            // Two steps later its slime is inactive in rock form, and after 40 more steps it must
            // be dead and credited to player 1.
            Radiation.DebugSetRemaining(2, (Fix)0.5);
            P(2).abilityButtons[0] = true;
            Steps(2);
            Assert.False(MiraVia.Shared.PlayerKill.SlimeOf(P(2)).gameObject.activeSelf);
            Steps(40);
            Assert.False(P(2).IsAlive);
            Assert.Equal(1, P(2).KilledBy);
        }

        // A wav beside the plug-in takes the place of the sound the mod would make itself.
        [Fact]
        public void WavBesideThePluginReplacesTheMadeSound()
        {
            string wav = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "kanser_isin_ates.wav");
            FieldInfo loaded = typeof(CancerSounds).GetField("loaded", BindingFlags.NonPublic | BindingFlags.Static);
            // Four 16-bit samples at 22050 Hz: zero, half scale, negative half scale and the
            // largest positive value.
            File.WriteAllBytes(wav, Wav(new short[] { 0, 16384, -16384, 32767 }, 22050));
            try
            {
                loaded.SetValue(null, false);
                Run(@"space
                    platform 0 -2 8 1
                    player 1 -6 0 Cancerous_Beam
                    at 0.1 1 press 0 0 1
                    at 0.3 1 release 0
                    time 0.35");
                // The clip is found among the clips every source has played, by its name prefix.
                // Single requires exactly one such play.
                AudioClip fire = Object.FindObjectsOfType<AudioSource>().SelectMany(s => s.played).Select(p => p.clip).Single(c => c.name.StartsWith("kanser_isin_ates"));
                Assert.Equal(22050, fire.frequency);
                var samples = new float[4];
                fire.GetData(samples, 0);
                // Each short is divided by 32768: 16384 gives 0.5, -16384 gives -0.5, and 32767
                // gives just under one.
                Assert.Equal(new[] { 0f, 0.5f, -0.5f, 32767f / 32768f }, samples);
            }
            finally
            {
                File.Delete(wav);
                loaded.SetValue(null, false);
            }
        }

        /// <summary>A mono 16-bit RIFF wave file of these samples.</summary>
        private static byte[] Wav(short[] samples, int rate)
        {
            var s = new MemoryStream();
            var w = new BinaryWriter(s);
            // The RIFF size is 36 plus the data bytes: 4 for WAVE, 24 for the fmt chunk and 8 for
            // the data header. Four samples give 36 plus 8, that is 44.
            w.Write("RIFF".ToCharArray()); w.Write(36 + samples.Length * 2); w.Write("WAVE".ToCharArray());
            // The fields are PCM format 1, one channel and the sample rate. Then come a byte rate
            // of rate times 2 and a block align of 2 for one 16-bit channel, then 16 bits per
            // sample.
            w.Write("fmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data".ToCharArray()); w.Write(samples.Length * 2);
            // BinaryWriter writes each short little-endian, which is the byte order the wave
            // format uses.
            foreach (short v in samples) w.Write(v);
            return s.ToArray();
        }
    }
}
