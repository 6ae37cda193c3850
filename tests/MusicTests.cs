/*
 * Runs the plugin's Update over dancers placed by the Game base and checks what MusicPlayer is
 * asked to do: whether music is wanted, the left and right targets, and the pause state. Other
 * tests load songs built by Song, record the PCM the device writes, and check fading, pausing and
 * closing. MusicPlayer keeps its state in statics that every test shares, so a test that needs a
 * fresh device first waits for the earlier one to close.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using RoR2;
using Xunit;

namespace SmugDanceFix.Tests
{
    public class MusicTests : Game
    {
        /// <summary>
        /// Sets the variable in the C library's environment, where native code reads it; overwrite
        /// 1 replaces an earlier value. The call resolves only where libc.so.6 can be loaded.
        /// </summary>
        [DllImport("libc.so.6")]
        private static extern int setenv(string name, string value, int overwrite);

        /// <summary>A mono SDMA song at 44100 Hz.</summary>
        private static byte[] Song(byte[] nibbles, int frames)
        {
            return Encoding.ASCII.GetBytes("SDMA").Concat(BitConverter.GetBytes(44100)).Concat(BitConverter.GetBytes((short)1))
                .Concat(BitConverter.GetBytes(frames)).Concat(nibbles).ToArray();
        }

        [Fact]
        public void TheLoudestDancerSetsTheLevelAndThePan()
        {
            SmugDanceFixPlugin plugin = Load();
            Dancer(35, 0, 0);
            Call(plugin, "Update");
            // 35 m between 10 and 60 gives 1 - 25 / 50 = 0.5, panned right by 0.35.
            Assert.True(MusicPlayer.Wanted);
            // The far left side gets 0.5 × (1 - 0.35) = 0.325.
            Assert.Equal(0.325f, MusicPlayer.TargetLeft, 3);
            Assert.Equal(0.5f, MusicPlayer.TargetRight, 3);

            // A second dancer 5 m away on the left is inside full range, so its level of 1 wins
            // and the right side becomes the quieter one: 1 × 0.65.
            Dancer(-5, 0, 0);
            Call(plugin, "Update");
            Assert.Equal(1f, MusicPlayer.TargetLeft, 3);
            Assert.Equal(0.65f, MusicPlayer.TargetRight, 3);
        }

        [Fact]
        public void OnlyAnEnabledSmugDanceIsHeardAndThePauseFollowsTheGame()
        {
            SmugDanceFixPlugin plugin = Load();
            Dancer(0, 0, 0).currentClipName = "Other";
            Dancer(0, 0, 0).a2.enabled = false;
            PauseManager.isPaused = true;
            Call(plugin, "Update");

            Assert.False(MusicPlayer.Wanted);
            Assert.True(MusicPlayer.Paused);
        }

        [Fact]
        public void TheGamesAndTheEmotesVolumesScaleTheMusic()
        {
            RoR2.Console.instance = new RoR2.Console();
            RoR2.Console.instance.RegisterConVar(new RoR2.ConVar.BaseConVar("volume_master", "50"));
            RoR2.Console.instance.RegisterConVar(new RoR2.ConVar.BaseConVar("volume_sfx", "40"));
            EmotesAPI.Settings.EmotesVolume.Value = 50f;
            SmugDanceFixPlugin plugin = Load();
            Dancer(0, 0, 0);
            Call(plugin, "Update");

            // 0.5 master × 0.4 sfx × 0.5 emotes × level 1 at the origin gives 0.1 on each side.
            Assert.Equal(0.1f, MusicPlayer.TargetLeft, 3);
            Assert.Equal(0.1f, MusicPlayer.TargetRight, 3);
        }

        [Fact]
        public void TheSongFadesInAtUpdatesVolumeAndOutUntilTheDeviceCloses()
        {
            SmugDanceFixPlugin plugin = Load();
            MusicPlayer.FadeInSeconds = MusicPlayer.FadeOutSeconds = 0.2f;
            Wait(() => !MusicPlayer.DeviceOpen);
            string output = Path.GetFullPath("music.raw");
            setenv("WINMM_OUT", output, 1);
            // Code 7 again and again climbs to full scale and stays there.
            Assert.True(MusicPlayer.Load(Song(Enumerable.Repeat((byte)0x77, 22050).ToArray(), 44100)));
            long written = MusicPlayer.FramesWritten;
            Dancer(35, 0, 0);
            Call(plugin, "Update");
            // 20 × 2205 = 44100 frames, which is one second at 44100 Hz and well past the 0.2 s
            // fade-in.
            Wait(() => MusicPlayer.FramesWritten > written + 20 * 2205);
            // While the game is paused the device holds its queue, so no buffer is refilled.
            PauseManager.isPaused = true;
            Call(plugin, "Update");
            Thread.Sleep(100);
            long held = MusicPlayer.FramesWritten;
            Thread.Sleep(200);
            Assert.Equal(held, MusicPlayer.FramesWritten);
            PauseManager.isPaused = false;
            EmotesAPI.BoneMapper.allMappers.Clear();
            Call(plugin, "Update");
            Wait(() => !MusicPlayer.DeviceOpen);

            byte[] bytes = File.ReadAllBytes(output);
            // Each written frame is 4 bytes: a 16-bit left sample, then a 16-bit right one.
            short[] left = Enumerable.Range(0, bytes.Length / 4).Select(i => BitConverter.ToInt16(bytes, i * 4)).ToArray();
            short[] right = Enumerable.Range(0, bytes.Length / 4).Select(i => BitConverter.ToInt16(bytes, i * 4 + 2)).ToArray();
            Assert.InRange(left[0], (short)0, (short)10);
            // Frame 2205 falls at 50 ms, a quarter of the way through the 0.2 s fade-in, so left
            // has risen above zero but is still under half its 0.325 target.
            Assert.InRange(left[2205], 1, 32767 * 0.325 / 2);
            // Peaks within 1 % below each target show that the fade reaches full level and does
            // not overshoot.
            Assert.InRange(left.Max(), 32767 * 0.325 * 0.99, 32767 * 0.325);
            Assert.InRange(right.Max(), 32767 * 0.5 * 0.99, 32767 * 0.5);
            Assert.Equal(0, left[left.Length - 1]);
            Assert.Equal(0, right[right.Length - 1]);
        }

        [Fact]
        public void LoadRefusesABadSongAndTheDecoderFollowsTheWorkedExample()
        {
            // Only the tag differs from a valid header, so the tag alone causes the refusal.
            Assert.False(MusicPlayer.Load(Encoding.ASCII.GetBytes("SDMB").Concat(Song(new byte[3], 5).Skip(4)).ToArray()));
            // 5 frames need 3 bytes.
            Assert.False(MusicPlayer.Load(Song(new byte[2], 5)));
            byte[] song = Song(new byte[] { 0x75, 0, 0 }, 5);
            Assert.True(MusicPlayer.Load(song));

            // Next takes the song and a frame index and keeps its step between calls, so call
            // order matters: the second result is 11 + 22 = 33.
            object left = typeof(MusicPlayer).GetField("left", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            MethodInfo next = left.GetType().GetMethod("Next");
            // Code 7 at step 7 adds 0 + 7 + 3 + 1 = 11 and moves to step 16, where code 5 adds 2 + 16 + 4 = 22.
            Assert.Equal((short)11, next.Invoke(left, new object[] { song, 0 }));
            Assert.Equal((short)33, next.Invoke(left, new object[] { song, 1 }));
        }

        [Fact]
        public void OnDestroyStopsThePlayerAndClosesTheDevice()
        {
            SmugDanceFixPlugin plugin = Load();
            Dancer(0, 0, 0);
            Call(plugin, "Update");
            Wait(() => MusicPlayer.DeviceOpen);

            // The device must be closed by the time OnDestroy returns and must stay closed
            // afterwards.
            Call(plugin, "OnDestroy");
            Assert.False(MusicPlayer.DeviceOpen);
            Thread.Sleep(100);
            Assert.False(MusicPlayer.DeviceOpen);
        }
    }
}
