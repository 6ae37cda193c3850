// Stand-in for the emote framework (CustomEmotesAPI): the emote registry, the dancers (BoneMapper) and
// the emotes volume setting, under the names that SmugDanceFix reads through reflection.
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace EmotesAPI
{
    public class CustomEmotesAPI
    {
        public const string GUID = "com.weliveinasociety.CustomEmotesAPI";

        public static List<string> allClipNames = new List<string>();
        public static List<int> blacklistedClips = new List<int>();
    }

    public class CustomAnimationClip
    {
        public bool stopOnMove;
        public bool dimAudioWhenClose;
    }

    public class BoneMapper : MonoBehaviour
    {
        public static Dictionary<string, CustomAnimationClip> animClips = new Dictionary<string, CustomAnimationClip>();
        public static List<BoneMapper> allMappers = new List<BoneMapper>();

        public string currentClipName;
        public Animator a2;

        public void SetAnimationSpeed(float speed)
        {
            // Only a null Animator is skipped, since the stub's bool test checks null alone,
            // unlike Unity, where a destroyed Animator also tests false.
            if (a2)
                a2.speed = speed;
        }
    }

    public static class Settings
    {
        public static ConfigEntry<float> EmotesVolume =
            new ConfigFile(Path.Combine("BepInEx", "config", CustomEmotesAPI.GUID + ".cfg")).Bind("Audio", "EmotesVolume", 100f,
                new ConfigDescription("Volume of emote music, 0-100.", new AcceptableValueRange<float>(0f, 100f)));
    }
}
