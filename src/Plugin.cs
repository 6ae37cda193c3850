/*
 * Plays a looping embedded song while a player nearby does the Smug Dance emote, and changes how
 * that emote behaves through reflection and Harmony patches. Awake loads the packed audio into
 * MusicPlayer and starts its background thread, which opens a winmm output device only while
 * Wanted is set. Each Unity frame, Update finds the loudest dancing BoneMapper, turns its distance
 * and screen side into left and right volumes, and publishes them through MusicPlayer's volatile
 * fields. The audio thread reads those fields once per buffer, fades gain in or out, decodes 4-bit
 * samples as it goes, and closes the device once fully faded and drained.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EmotesAPI;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace SmugDanceFix
{
    /// <summary>
    /// Holds all audio state as statics. Only the thread started by Start touches the device and
    /// the decoders; the game thread talks to it through the volatile fields.
    /// </summary>
    internal static class MusicPlayer
    {
        /// <summary>
        /// Frames per output buffer. At a rate of 22050 this is 0.1 s, so the eight buffers can
        /// queue up to 0.8 s of audio ahead.
        /// </summary>
        private const int BufferFrames = 2205;
        private const int BufferCount = 8;
        /// <summary>
        /// Passed as the device id so winmm picks the default output device.
        /// </summary>
        private const int WAVE_MAPPER = -1;
        /// <summary>
        /// Makes winmm signal the event handle given to waveOutOpen whenever a buffer finishes,
        /// which wakes Run's wait early.
        /// </summary>
        private const int CALLBACK_EVENT = 0x00050000;
        /// <summary>
        /// Bit in a header's dwFlags that winmm sets once it has finished playing that buffer.
        /// </summary>
        private const int WHDR_DONE = 1;

        /// <summary>
        /// Set by the game thread when any dancer is found. While true, Run opens the device and
        /// fades in; while false, it fades out and then closes.
        /// </summary>
        public static volatile bool Wanted;
        public static volatile bool Paused;
        /// <summary>
        /// Per-channel volume targets before fading. Run reads them once per buffer and ramps
        /// toward them across that buffer.
        /// </summary>
        public static volatile float TargetLeft;
        public static volatile float TargetRight;
        public static volatile float FadeInSeconds = 2f;
        public static volatile float FadeOutSeconds = 1.5f;

        /// <summary>
        /// Running count of frames handed to winmm; only the audio thread increments it.
        /// </summary>
        internal static long FramesWritten;
        internal static volatile bool DeviceOpen;

        /// <summary>
        /// Header size and the dwFlags offset are computed once, so Run can poll for completion by
        /// reading the flag straight from unmanaged memory.
        /// </summary>
        private static readonly int headerSize = Marshal.SizeOf(typeof(WaveHeader));
        private static readonly int flagsOffset = (int)Marshal.OffsetOf(typeof(WaveHeader), "dwFlags");
        /// <summary>
        /// Step sizes for the decoder, indexed 0 to 88 by Channel.index.
        /// </summary>
        private static readonly short[] Steps = {
            7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45, 50, 55, 60,
            66, 73, 80, 88, 97, 107, 118, 130, 143, 157, 173, 190, 209, 230, 253, 279, 307, 337, 371,
            408, 449, 494, 544, 598, 658, 724, 796, 876, 963, 1060, 1166, 1282, 1411, 1552, 1707, 1878,
            2066, 2272, 2499, 2749, 3024, 3327, 3660, 4026, 4428, 4871, 5358, 5894, 6484, 7132, 7845,
            8630, 9493, 10442, 11487, 12635, 13899, 15289, 16818, 18500, 20350, 22385, 24623, 27086,
            29794, 32767,
        };
        /// <summary>
        /// Change applied to Channel.index for each 4-bit code. The sign bit is ignored, so
        /// magnitudes 0-3 shrink the step and 4-7 grow it.
        /// </summary>
        private static readonly sbyte[] IndexStep = { -1, -1, -1, -1, 2, 4, 6, 8, -1, -1, -1, -1, 2, 4, 6, 8 };

        /// <summary>
        /// The whole buffer passed to Load, header included; channel data is read from offset 14
        /// on.
        /// </summary>
        private static byte[] data;
        private static int rate;
        private static int frames;
        /// <summary>
        /// Decoder state for each output side. For mono input both start at the same offset and so
        /// produce identical samples.
        /// </summary>
        private static Channel left, right;
        private static Thread thread;
        private static volatile bool quit;

        /// <summary>
        /// Decodes one channel in sequence. Value and index carry over between calls, so frames
        /// must be requested in order, starting from value 0 and index 0, to reproduce the song.
        /// </summary>
        private class Channel
        {
            public int start;
            public int value;
            public int index;

            /// <summary>
            /// Two frames share a byte: even frames use the high nibble, odd frames the low one.
            /// With index 0 (step 7) and code 5: diff = 0 + 7 + 1 = 8, value rises by 8, and index
            /// moves to 4.
            /// </summary>
            public short Next(byte[] data, int frame)
            {
                int b = data[start + (frame >> 1)];
                int code = (frame & 1) == 0 ? b >> 4 : b & 15;
                int step = Steps[index];
                // The step for this frame was already fetched, so the updated index only affects
                // the next frame.
                index = Math.Min(88, Math.Max(0, index + IndexStep[code]));
                // Starts from an eighth of the step. Code bits 4, 2 and 1 add the full, half and
                // quarter step, and bit 8 subtracts the total instead of adding it.
                int diff = step >> 3;
                if ((code & 4) != 0)
                    diff += step;
                if ((code & 2) != 0)
                    diff += step >> 1;
                if ((code & 1) != 0)
                    diff += step >> 2;
                value = (code & 8) != 0 ? value - diff : value + diff;
                // Clamped to the 16-bit range so large accumulated steps cannot wrap.
                value = Math.Max(short.MinValue, Math.Min(short.MaxValue, value));
                return (short)value;
            }
        }

        /// <summary>
        /// Native PCM format block passed to waveOutOpen. The layout is sequential, so field order
        /// must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WaveFormat
        {
            public short wFormatTag, nChannels;
            public int nSamplesPerSec, nAvgBytesPerSec;
            public short nBlockAlign, wBitsPerSample, cbSize;
        }

        /// <summary>
        /// Native buffer header. Run keeps one per buffer in unmanaged memory so winmm can update
        /// dwFlags while the buffer plays.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WaveHeader
        {
            public IntPtr lpData;
            public int dwBufferLength, dwBytesRecorded;
            public IntPtr dwUser;
            public int dwFlags, dwLoops;
            public IntPtr lpNext, reserved;
        }

        /// <summary>
        /// Expects four tag bytes, the sample rate as Int32 at offset 4, the channel count as Int16
        /// at 8, and the frame count as Int32 at 10, followed by each channel's packed nibbles.
        /// Returns false if the data is too short or the tag differs.
        /// </summary>
        public static bool Load(byte[] sdm)
        {
            if (sdm == null || sdm.Length < 14 || sdm[0] != 'S' || sdm[1] != 'D' || sdm[2] != 'M' || sdm[3] != 'A')
                return false;
            rate = BitConverter.ToInt32(sdm, 4);
            int channels = BitConverter.ToInt16(sdm, 8);
            frames = BitConverter.ToInt32(sdm, 10);
            // Bytes per channel at two frames per byte, rounded up; 5 frames need 3 bytes.
            int half = (frames + 1) / 2;
            // Only the first two channels are ever read, but the length check covers every
            // declared channel.
            if (channels < 1 || sdm.Length < 14 + channels * half)
                return false;
            data = sdm;
            left = new Channel { start = 14 };
            right = new Channel { start = channels > 1 ? 14 + half : 14 };
            return true;
        }

        /// <summary>
        /// Does nothing until Load has succeeded, or while a thread already exists. The thread
        /// idles until Wanted becomes true.
        /// </summary>
        public static void Start()
        {
            if (data == null || thread != null)
                return;
            quit = false;
            // A background thread, so one that outlives Stop's wait cannot keep the process alive.
            thread = new Thread(Run) { IsBackground = true, Name = "SmugDanceFix" };
            thread.Start();
        }

        public static void Stop()
        {
            // Run checks quit once per loop, and each loop waits at most 20 ms. The join gives it
            // up to 500 ms to exit and run its cleanup.
            quit = true;
            thread?.Join(500);
            thread = null;
        }

        [DllImport("winmm.dll")]
        private static extern int waveOutOpen(out IntPtr handle, int deviceId, ref WaveFormat format, IntPtr callback, IntPtr instance, int flags);

        [DllImport("winmm.dll")]
        private static extern int waveOutPrepareHeader(IntPtr handle, IntPtr header, int size);

        [DllImport("winmm.dll")]
        private static extern int waveOutWrite(IntPtr handle, IntPtr header, int size);

        [DllImport("winmm.dll")]
        private static extern int waveOutUnprepareHeader(IntPtr handle, IntPtr header, int size);

        [DllImport("winmm.dll")]
        private static extern int waveOutPause(IntPtr handle);

        [DllImport("winmm.dll")]
        private static extern int waveOutRestart(IntPtr handle);

        [DllImport("winmm.dll")]
        private static extern int waveOutReset(IntPtr handle);

        [DllImport("winmm.dll")]
        private static extern int waveOutClose(IntPtr handle);

        /// <summary>
        /// Waits for a finished buffer or 20 ms, opens the device lazily, follows the pause flag,
        /// and refills each free buffer with freshly decoded, volume-scaled samples. Closes the
        /// device once faded out and drained.
        /// </summary>
        private static void Run()
        {
            AutoResetEvent bufferDone = new AutoResetEvent(false);
            IntPtr[] headers = new IntPtr[BufferCount];
            IntPtr[] sampleBuffers = new IntPtr[BufferCount];
            bool[] queued = new bool[BufferCount];
            // Interleaved stereo 16-bit staging area: 4 bytes per frame, 8820 bytes per buffer. It
            // is copied into the matching unmanaged buffer before each write.
            byte[] samples = new byte[BufferFrames * 4];
            for (int k = 0; k < BufferCount; k++)
            {
                // Header and sample memory last for the whole thread and are reused each time the
                // device reopens; they are freed only in finally.
                headers[k] = Marshal.AllocHGlobal(headerSize);
                sampleBuffers[k] = Marshal.AllocHGlobal(samples.Length);
            }

            IntPtr handle = IntPtr.Zero;
            bool paused = false;
            int frame = 0;
            float gain = 0;
            float prevLeft = 0, prevRight = 0;

            try
            {
                while (!quit)
                {
                    bufferDone.WaitOne(20);
                    bool wanted = Wanted;

                    // The device is opened only while music is wanted, so no output stream is held
                    // while nobody dances.
                    if (handle == IntPtr.Zero)
                    {
                        if (!wanted)
                            continue;
                        WaveFormat format = new WaveFormat
                        {
                            wFormatTag = 1,
                            nChannels = 2,
                            nSamplesPerSec = rate,
                            wBitsPerSample = 16,
                            nBlockAlign = 4,
                            nAvgBytesPerSec = rate * 4,
                        };
                        // If opening fails, wait a second before retrying rather than retrying
                        // every 20 ms.
                        if (waveOutOpen(out handle, WAVE_MAPPER, ref format, bufferDone.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, CALLBACK_EVENT) != 0)
                        {
                            handle = IntPtr.Zero;
                            Thread.Sleep(1000);
                            continue;
                        }
                        // Each header is prepared once per opening and reused by every write;
                        // Close unprepares all of them.
                        for (int k = 0; k < BufferCount; k++)
                        {
                            Marshal.StructureToPtr(
                                new WaveHeader { lpData = sampleBuffers[k], dwBufferLength = samples.Length },
                                headers[k], false);
                            waveOutPrepareHeader(handle, headers[k], headerSize);
                            queued[k] = false;
                        }
                        // Every opening restarts the song from its first frame, with fresh
                        // decoders and zero gain, so playback fades in from silence.
                        frame = 0;
                        left.value = left.index = right.value = right.index = 0;
                        gain = prevLeft = prevRight = 0;
                        paused = false;
                        DeviceOpen = true;
                    }

                    // The local copy tracks the device's state, so pause and restart are sent only
                    // when the flag changes.
                    if (Paused != paused)
                    {
                        paused = Paused;
                        if (paused)
                            waveOutPause(handle);
                        else
                            waveOutRestart(handle);
                    }

                    bool busy = false;
                    for (int k = 0; k < BufferCount; k++)
                    {
                        // A queued buffer whose done flag is still clear is still playing; it is
                        // skipped and marks the device busy.
                        if (queued[k] && (Marshal.ReadInt32(headers[k], flagsOffset) & WHDR_DONE) == 0)
                        {
                            busy = true;
                            continue;
                        }
                        queued[k] = false;
                        // Once fully faded out, free buffers are no longer written, so the queue
                        // drains.
                        if (!wanted && gain <= 0)
                            continue;

                        // Seconds covered by one buffer; gain moves by this fraction of the fade
                        // time per buffer. At rate 22050 with a 2 s fade-in, gain rises 0.05 per
                        // buffer and reaches 1 after 20 buffers. Fade times below 0.01 s count as
                        // 0.01 s.
                        float step = (float)BufferFrames / rate;
                        gain = wanted
                            ? Math.Min(1f, gain + step / Math.Max(0.01f, FadeInSeconds))
                            : Math.Max(0f, gain - step / Math.Max(0.01f, FadeOutSeconds));

                        // Squaring the gain makes the fade start gently: gain 0.5 gives a volume
                        // factor of 0.25.
                        float fade = gain * gain;
                        float targetLeft = TargetLeft * fade;
                        float targetRight = TargetRight * fade;

                        for (int m = 0; m < BufferFrames; m++)
                        {
                            // Linearly interpolate the volume within each buffer to avoid click artifacts
                            float t = (m + 1f) / BufferFrames;
                            float currentLeft = prevLeft + (targetLeft - prevLeft) * t;
                            float currentRight = prevRight + (targetRight - prevRight) * t;

                            int l = (int)(left.Next(data, frame) * currentLeft);
                            int r = (int)(right.Next(data, frame) * currentRight);
                            // At the end of the song, the position and both decoders reset
                            // together, so each loop plays exactly like the first pass.
                            if (++frame >= frames)
                            {
                                frame = 0;
                                left.value = left.index = right.value = right.index = 0;
                            }
                            // Volumes above 1 (the configured volume goes up to 2) can push
                            // samples past 16 bits, so they are clamped before writing.
                            l = Math.Max(short.MinValue, Math.Min(short.MaxValue, l));
                            r = Math.Max(short.MinValue, Math.Min(short.MaxValue, r));
                            // Each sample is written low byte first, left then right, as the
                            // 16-bit PCM format expects.
                            samples[m * 4] = (byte)l;
                            samples[m * 4 + 1] = (byte)(l >> 8);
                            samples[m * 4 + 2] = (byte)r;
                            samples[m * 4 + 3] = (byte)(r >> 8);
                        }

                        // The next buffer's ramp starts from these values, keeping volume
                        // continuous across buffers.
                        prevLeft = targetLeft;
                        prevRight = targetRight;

                        Marshal.Copy(samples, 0, sampleBuffers[k], samples.Length);
                        waveOutWrite(handle, headers[k], headerSize);
                        queued[k] = busy = true;
                        FramesWritten += BufferFrames;
                    }

                    // Closes only when no music is wanted, gain has reached zero, and no buffer is
                    // still playing or just written.
                    if (!wanted && gain <= 0 && !busy)
                        Close(ref handle, headers);
                }
            }
            catch (Exception e)
            {
                // Any exception ends the thread, but finally still closes the device and frees the
                // unmanaged memory.
                SmugDanceFixPlugin.Log.LogWarning($"Music stream stopped: {e}");
            }
            finally
            {
                Close(ref handle, headers);
                for (int k = 0; k < BufferCount; k++)
                {
                    Marshal.FreeHGlobal(headers[k]);
                    Marshal.FreeHGlobal(sampleBuffers[k]);
                }
                bufferDone.Close();
            }
        }

        /// <summary>
        /// Reset returns every queued buffer so each header can be unprepared before closing.
        /// Zeroing the handle makes repeated calls do nothing.
        /// </summary>
        private static void Close(ref IntPtr handle, IntPtr[] headers)
        {
            if (handle == IntPtr.Zero)
                return;
            waveOutReset(handle);
            foreach (IntPtr header in headers)
                waveOutUnprepareHeader(handle, header, headerSize);
            waveOutClose(handle);
            handle = IntPtr.Zero;
            DeviceOpen = false;
        }
    }

    /// <summary>
    /// Hard dependencies make sure both the emotes API and the dance emote plugin load first, since
    /// Awake and PatchSmugDanceEmote use their types.
    /// </summary>
    [BepInPlugin(GUID, "SmugDanceFix", Version)]
    [BepInDependency("com.weliveinasociety.CustomEmotesAPI", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(SmugDanceGUID, BepInDependency.DependencyFlags.HardDependency)]
    public class SmugDanceFixPlugin : BaseUnityPlugin
    {
        public const string GUID = "com.tellato.smugdancefix";
        public const string Version = "1.0.1";

        private const string SmugDanceGUID = "com.themysticsword.smugdanceemote";
        private const string EmoteName = "Smug Dance";
        /// <summary>
        /// The ratio of these tempos is the animation speed used when syncing: 128 / 103 ≈ 1.24.
        /// </summary>
        private const float SongBPM = 128f;   // Peace & Tranquility
        private const float DanceBPM = 103f;

        internal static ManualLogSource Log;

        private static ConfigEntry<bool> allowMovement;
        private static ConfigEntry<bool> syncDance;
        private static ConfigEntry<bool> dimGameMusic;
        private static ConfigEntry<bool> removeScreenFilter;
        private static ConfigEntry<float> volume;
        private static ConfigEntry<float> fullVolumeRange;
        private static ConfigEntry<float> hearingRange;

        /// <summary>
        /// Non-public fields of the emotes API, resolved once in Awake and read by
        /// ApplyEmoteSettings and Update.
        /// </summary>
        private static FieldInfo animClipsField;
        private static FieldInfo allMappersField;
        private static FieldInfo clipNameField;
        private static FieldInfo emoteAnimatorField;
        private static FieldInfo stopOnMoveField;
        private static FieldInfo dimField;
        private static FieldInfo allClipNamesField;
        private static FieldInfo blacklistField;
        private static FieldInfo emotesVolumeField;

        /// <summary>
        /// Fade times are pushed into MusicPlayer now and again whenever those settings change.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            allowMovement = Config.Bind("Emote", "AllowMovement", true,
                "Keep dancing while walking, sprinting and jumping (attacking still stops the emote).");
            syncDance = Config.Bind("Emote", "SyncDanceToMusic", true,
                "Dance at Peace and Tranquility's tempo (128 BPM) instead of the stage music's.");
            removeScreenFilter = Config.Bind("Emote", "RemoveScreenFilter", true,
                "Turn off the screen distortion SmugDanceEmote fades in while you dance " +
                "(its optional Retro filters still work).");
            dimGameMusic = Config.Bind("Emote", "DimGameMusic", true,
                "Lower the game's music near someone doing the Smug Dance (CustomEmotesAPI's dimming, " +
                "like BadAssEmotes' music emotes).");

            volume = Config.Bind("Music", "Volume", 1f,
                new ConfigDescription(
                    "Music volume. Also scaled by the game's Master and SFX volume and CustomEmotesAPI's Emotes Volume.",
                    new AcceptableValueRange<float>(0f, 2f)));
            fullVolumeRange = Config.Bind("Music", "FullVolumeRange", 10f,
                "Other players' Smug Dance music is at full volume within this many metres...");
            hearingRange = Config.Bind("Music", "HearingRange", 60f,
                "...and fades out completely at this distance.");
            var fadeIn = Config.Bind("Music", "FadeInSeconds", 2f, "How long the music takes to fade in.");
            var fadeOut = Config.Bind("Music", "FadeOutSeconds", 1.5f, "How long the music takes to fade out after the dance stops.");
            MusicPlayer.FadeInSeconds = fadeIn.Value;
            fadeIn.SettingChanged += (s, e) => MusicPlayer.FadeInSeconds = fadeIn.Value;
            MusicPlayer.FadeOutSeconds = fadeOut.Value;
            fadeOut.SettingChanged += (s, e) => MusicPlayer.FadeOutSeconds = fadeOut.Value;

            Assembly api = typeof(CustomEmotesAPI).Assembly;
            animClipsField = AccessTools.Field(typeof(BoneMapper), "animClips");
            allMappersField = AccessTools.Field(typeof(BoneMapper), "allMappers");
            clipNameField = AccessTools.Field(typeof(BoneMapper), "currentClipName");
            // Update checks the animator in this field, so a mapper that still names the clip but
            // whose animator is disabled does not count as dancing.
            emoteAnimatorField = AccessTools.Field(typeof(BoneMapper), "a2");
            stopOnMoveField = AccessTools.Field(typeof(CustomAnimationClip), "stopOnMove");
            dimField = AccessTools.Field(typeof(CustomAnimationClip), "dimAudioWhenClose");
            allClipNamesField = AccessTools.Field(typeof(CustomEmotesAPI), "allClipNames");
            blacklistField = AccessTools.Field(typeof(CustomEmotesAPI), "blacklistedClips");
            emotesVolumeField = AccessTools.Field(api.GetType("EmotesAPI.Settings"), "EmotesVolume");

            // If Load rejects the embedded song, the music thread is never started, but the emote
            // changes below still apply.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("peace_and_tranquility.sdm"))
            using (MemoryStream mem = new MemoryStream())
            {
                s.CopyTo(mem);
                if (MusicPlayer.Load(mem.ToArray()))
                    MusicPlayer.Start();
                else
                    Log.LogError("Couldn't read the embedded music.");
            }

            PatchSmugDanceEmote();

            ApplyEmoteSettings();
            allowMovement.SettingChanged += (s, e) => ApplyEmoteSettings();
            dimGameMusic.SettingChanged += (s, e) => ApplyEmoteSettings();
            // Applied again once the game has finished loading, so the clip is adjusted even if it
            // was not registered during Awake.
            RoR2Application.onLoad += ApplyEmoteSettings;
        }

        private void OnDestroy()
        {
            MusicPlayer.Stop();
        }

        /// <summary>
        /// Types are looked up by name in the dance emote plugin. Each patch is applied only if its
        /// method is found, and a missing one is logged without blocking the others.
        /// </summary>
        private void PatchSmugDanceEmote()
        {
            Harmony harmony = new Harmony(GUID);
            Type helper = AccessTools.TypeByName("SmugDanceEmote.SmugDanceEmotePlugin+SmugDanceEmoteHelper");
            Type controller = AccessTools.TypeByName("SmugDanceEmote.SmugDanceEmotePlugin+SmugDanceEmoteController");
            Type effect = AccessTools.TypeByName("SmugDanceEmote.SmugDanceEmotePlugin+SmugDanceEmotePostProcessing");
            MethodInfo shouldCancel = helper != null ? AccessTools.Method(helper, "ShouldCancelEmote") : null;
            MethodInfo update = controller != null ? AccessTools.Method(controller, "Update") : null;
            MethodInfo render = effect != null ? AccessTools.Method(effect, "OnRenderImage") : null;
            if (shouldCancel != null)
                harmony.Patch(shouldCancel, prefix: new HarmonyMethod(typeof(SmugDanceFixPlugin), nameof(ShouldCancelPrefix)));
            else
                Log.LogWarning("SmugDanceEmote's cancel check wasn't found; moving may still stop the dance.");
            if (update != null)
                harmony.Patch(update, postfix: new HarmonyMethod(typeof(SmugDanceFixPlugin), nameof(ControllerUpdatePostfix)));
            else
                Log.LogWarning("SmugDanceEmote's dance controller wasn't found; the dance won't follow the song's tempo.");
            if (render != null)
                harmony.Patch(render, prefix: new HarmonyMethod(typeof(SmugDanceFixPlugin), nameof(RenderImagePrefix)));
            else
                Log.LogWarning("SmugDanceEmote's screen effect wasn't found; it can't be turned off.");
        }

        /// <summary>
        /// Harmony passes the patched instance's private intensity field by reference; zeroing it
        /// before rendering removes the distortion.
        /// </summary>
        private static void RenderImagePrefix(ref float ___intensity)
        {
            if (removeScreenFilter.Value)
                ___intensity = 0;
        }

        /// <summary>
        /// Returning true lets the original cancel check run. Otherwise the check is skipped and
        /// reports that the emote should not be cancelled.
        /// </summary>
        private static bool ShouldCancelPrefix(ref bool __result)
        {
            if (!allowMovement.Value)
                return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// Runs after the controller's own Update each frame and sets the mapper's speed while the
        /// dance is playing.
        /// </summary>
        private static void ControllerUpdatePostfix(bool ___playing, BoneMapper ___mapper)
        {
            if (syncDance.Value && ___playing && ___mapper)
                ___mapper.SetAnimationSpeed(SongBPM / DanceBPM);
        }

        /// <summary>
        /// Sets the clip's stop-on-move and dimming flags from config, then logs whether the emote
        /// is listed and not blacklisted by its index. Failures are logged rather than thrown into
        /// the setting-change and load events that also call this.
        /// </summary>
        private static void ApplyEmoteSettings()
        {
            try
            {
                IDictionary clips = (IDictionary)animClipsField.GetValue(null);
                if (clips == null || !clips.Contains(EmoteName))
                {
                    Log.LogWarning($"CustomEmotesAPI has no \"{EmoteName}\" emote; is SmugDanceEmote installed?");
                    return;
                }
                object clip = clips[EmoteName];
                stopOnMoveField.SetValue(clip, !allowMovement.Value);
                dimField.SetValue(clip, dimGameMusic.Value);

                var names = (List<string>)allClipNamesField.GetValue(null);
                var blacklist = blacklistField.GetValue(null) as List<int>;
                int index = names?.IndexOf(EmoteName) ?? -1;
                Log.LogInfo($"\"{EmoteName}\": stopOnMove={!allowMovement.Value}, dimAudioWhenClose={dimGameMusic.Value}, " +
                            $"in emote list / random pool: {(index >= 0 && (blacklist == null || !blacklist.Contains(index)) ? "yes" : "NO")} ({index} of {names?.Count})");
            }
            catch (Exception e)
            {
                Log.LogError("Couldn't adjust the Smug Dance emote: " + e);
            }
        }

        /// <summary>
        /// Each frame, finds the loudest dancer as heard from the local body (or the camera, or the
        /// world origin). Then it publishes the pause state, whether music is wanted, and the left
        /// and right volumes.
        /// </summary>
        private void Update()
        {
            List<BoneMapper> mappers = allMappersField.GetValue(null) as List<BoneMapper>;
            Camera camera = Camera.main;
            CharacterBody body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            Vector3 listener = body ? body.corePosition : (camera ? camera.transform.position : Vector3.zero);
            // Starting below zero means a dancer at intensity 0, beyond hearing range, still sets
            // Wanted, so the stream stays open at zero volume instead of closing.
            float level = -1f;
            float pan = 0f;
            if (mappers != null)
            {
                foreach (BoneMapper mapper in mappers)
                {
                    if (!mapper || (string)clipNameField.GetValue(mapper) != EmoteName)
                        continue;
                    if (!(emoteAnimatorField.GetValue(mapper) is Animator animator) || !animator || !animator.enabled)
                        continue;
                    Vector3 source = mapper.transform.position;
                    float distance = Vector3.Distance(listener, source);
                    float full = Mathf.Max(0f, fullVolumeRange.Value);
                    // Hearing range is kept at least 0.01 beyond full range, so the division below
                    // never hits zero. With 10 and 60, a dancer at 35 m gives 1 - 25 / 50 = 0.5.
                    float silent = Mathf.Max(full + 0.01f, hearingRange.Value);
                    float intensity = distance <= full ? 1f : Mathf.Clamp01(1f - (distance - full) / (silent - full));
                    // Only a louder dancer replaces the current choice; on a tie the first one
                    // found wins.
                    if (intensity <= level)
                        continue;
                    level = intensity;
                    // Pan is the dancer's direction projected onto the camera's right vector,
                    // scaled to at most ±0.35. Within 1 m it stays centred.
                    pan = camera && distance > 1f
                        ? Vector3.Dot((source - camera.transform.position).normalized, camera.transform.right) * 0.35f
                        : 0f;
                }
            }
            MusicPlayer.Paused = PauseManager.isPaused;
            // With no dancer, the targets below keep their old values, so Run fades out from the
            // last volumes.
            MusicPlayer.Wanted = level >= 0f;
            if (level < 0f)
                return;
            float master = level * Mathf.Max(0f, volume.Value) * GameVolume("volume_master") * GameVolume("volume_sfx") * EmotesVolume();
            // Panning only lowers the far side: pan 0.35 gives left 0.65 and right 1, each times
            // master.
            MusicPlayer.TargetLeft = master * Mathf.Min(1f, 1f - pan);
            MusicPlayer.TargetRight = master * Mathf.Min(1f, 1f + pan);
        }

        /// <summary>
        /// The emotes API keeps its volume as a percentage in a ConfigEntry; 1 is used when the
        /// field is missing or unreadable.
        /// </summary>
        private static float EmotesVolume()
        {
            try
            {
                return emotesVolumeField?.GetValue(null) is ConfigEntry<float> entry
                    ? Mathf.Clamp01(entry.Value / 100f)
                    : 1f;
            }
            catch
            {
                return 1f;
            }
        }

        /// <summary>
        /// Reads a console variable holding a percentage, parsed with the invariant culture, and
        /// returns it as 0 to 1. A missing console or variable, or a parse failure, gives 1.
        /// </summary>
        private static float GameVolume(string name)
        {
            try
            {
                RoR2.Console cvars = RoR2.Console.instance;
                RoR2.ConVar.BaseConVar conVar = cvars ? cvars.FindConVar(name) : null;
                if (conVar != null && float.TryParse(conVar.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out float percent))
                    return Mathf.Clamp01(percent / 100f);
            }
            catch
            {
            }
            return 1f;
        }
    }
}
