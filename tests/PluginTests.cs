/*
 * Tests the plugin's Awake and its settings against the emote registry, the config file it writes,
 * and the SmugDanceEmote plugin's controller and screen effect. Each test loads the plugin through
 * the Game base. It then changes a setting by binding it again, which returns the plugin's own
 * entry, so the plugin's SettingChanged handlers run. The settings are spread across the Emote and
 * Music sections of the file at ConfigPath.
 */
using System.IO;
using System.Reflection;
using EmotesAPI;
using RoR2;
using Xunit;
using static SmugDanceEmote.SmugDanceEmotePlugin;

namespace SmugDanceFix.Tests
{
    public class PluginTests : Game
    {
        /// <summary>
        /// The stub base class builds this same relative path from the plugin's GUID, under the
        /// working directory.
        /// </summary>
        private const string ConfigPath = "BepInEx/config/com.tellato.smugdancefix.cfg";

        [Fact]
        public void AwakeBindsTheSettingsStartsTheSongAndAdjustsTheEmote()
        {
            Load();

            CustomAnimationClip clip = BoneMapper.animClips["Smug Dance"];
            // With the settings as first bound, stopOnMove is cleared and dimAudioWhenClose is
            // set.
            Assert.False(clip.stopOnMove);
            Assert.True(clip.dimAudioWhenClose);
            Assert.Contains("[Info:SmugDanceFix] \"Smug Dance\": stopOnMove=False, dimAudioWhenClose=True, " +
                            "in emote list / random pool: yes (0 of 1)", log.ToString());
            Assert.DoesNotContain("[Warning", log.ToString());
            Assert.DoesNotContain("[Error", log.ToString());
            Assert.NotNull(typeof(MusicPlayer).GetField("thread", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
            string config = File.ReadAllText(ConfigPath);
            foreach (string key in new[] { "AllowMovement", "SyncDanceToMusic", "RemoveScreenFilter", "DimGameMusic",
                                           "Volume", "FullVolumeRange", "HearingRange", "FadeInSeconds", "FadeOutSeconds" })
                Assert.Contains($"\n{key} = ", config);
            // The newline before [Music] shows that another section is written ahead of it; the
            // stub's Save groups settings in the order they were bound.
            Assert.Contains("\n[Music]\n", config);
            Assert.Contains("\n## How long the music takes to fade in.\nFadeInSeconds = 2\n", config);
        }

        [Fact]
        public void AwakeWarnsWhenTheEmoteIsMissing()
        {
            BoneMapper.animClips.Clear();
            Load();

            Assert.Contains("[Warning:SmugDanceFix] CustomEmotesAPI has no \"Smug Dance\" emote", log.ToString());
        }

        [Fact]
        public void SettingsWrittenInTheFileTakeEffectWithinTheirRange()
        {
            Directory.CreateDirectory("BepInEx/config");
            // Bind reads "5" and converts it to 5f, and the entry's range clamps it to 2, which
            // Save then writes back over the 5.
            File.WriteAllText(ConfigPath, "[Emote]\nAllowMovement = false\n\n[Music]\nVolume = 5\n");
            SmugDanceFixPlugin plugin = Load();
            Dancer(0, 0, 0);
            Call(plugin, "Update");

            Assert.True(BoneMapper.animClips["Smug Dance"].stopOnMove);
            // One dancer at the origin plays at full level, and with the clamped Volume of 2 the
            // left target is 2.
            Assert.Equal(2f, MusicPlayer.TargetLeft);
            Assert.Contains("Volume = 2\n", File.ReadAllText(ConfigPath));
        }

        [Fact]
        public void ChangedSettingsAndTheGamesLoadReapplyTheEmote()
        {
            SmugDanceFixPlugin plugin = Load();
            // Binding an existing section and key returns the plugin's entry and ignores the
            // default given here. The default's type must still match the setting's, or the stub's
            // Bind creates a separate entry and no handler runs.
            plugin.Config.Bind("Emote", "DimGameMusic", true, "").Value = false;
            Assert.False(BoneMapper.animClips["Smug Dance"].dimAudioWhenClose);
            plugin.Config.Bind("Emote", "AllowMovement", true, "").Value = false;
            Assert.True(BoneMapper.animClips["Smug Dance"].stopOnMove);
            plugin.Config.Bind("Music", "FadeInSeconds", 2f, "").Value = 0.5f;
            Assert.Equal(0.5f, MusicPlayer.FadeInSeconds);

            // The emote registered again after Awake, as when the game loads, is adjusted once more.
            BoneMapper.animClips["Smug Dance"] = new CustomAnimationClip { dimAudioWhenClose = true };
            // onLoad is invoked directly and must adjust the replaced clip using the current
            // settings.
            RoR2Application.onLoad();
            Assert.True(BoneMapper.animClips["Smug Dance"].stopOnMove);
            Assert.False(BoneMapper.animClips["Smug Dance"].dimAudioWhenClose);
        }

        [Fact]
        public void AllowMovementKeepsAMovingPlayerDancing()
        {
            SmugDanceFixPlugin plugin = Load();
            SmugDanceEmoteController controller = new SmugDanceEmoteController { playing = true, mapper = Dancer(0, 0, 0) };
            // A moving body stops the dance and clears the clip name only when AllowMovement is
            // off.
            body.isMoving = true;
            controller.Update();
            Assert.True(controller.playing);

            plugin.Config.Bind("Emote", "AllowMovement", true, "").Value = false;
            controller.Update();
            Assert.False(controller.playing);
            Assert.Null(controller.mapper.currentClipName);
        }

        [Fact]
        public void SyncDanceToMusicDancesAtTheSongsTempo()
        {
            SmugDanceFixPlugin plugin = Load();
            SmugDanceEmoteController controller = new SmugDanceEmoteController { playing = true, mapper = Dancer(0, 0, 0) };
            controller.Update();
            // The speed is the tempo divided by 103: 128 when the dance is synced to the music,
            // and the controller's StageBPM otherwise.
            Assert.Equal(128f / 103f, controller.mapper.a2.speed, 4);

            plugin.Config.Bind("Emote", "SyncDanceToMusic", true, "").Value = false;
            controller.Update();
            Assert.Equal(SmugDanceEmoteController.StageBPM / 103f, controller.mapper.a2.speed, 4);
        }

        [Fact]
        public void RemoveScreenFilterDrawsTheEffectAtZero()
        {
            SmugDanceFixPlugin plugin = Load();
            SmugDanceEmotePostProcessing effect = new SmugDanceEmotePostProcessing { intensity = 1f };
            effect.OnRenderImage();
            Assert.Equal(0f, effect.drawnIntensity);

            plugin.Config.Bind("Emote", "RemoveScreenFilter", true, "").Value = false;
            // intensity is set to 1 again so the second render starts from the same input as the
            // first.
            effect.intensity = 1f;
            effect.OnRenderImage();
            Assert.Equal(1f, effect.drawnIntensity);
        }
    }
}
