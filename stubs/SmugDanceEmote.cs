// Stand-in for the SmugDanceEmote mod that SmugDanceFix patches: it registers the "Smug Dance" emote,
// cancels it while the local player moves, dances at the stage music's tempo and draws a screen
// distortion. The patched methods are not inlined, so Harmony's patches always run.
using System.Runtime.CompilerServices;
using BepInEx;
using EmotesAPI;
using RoR2;
using UnityEngine;

namespace SmugDanceEmote
{
    [BepInPlugin("com.themysticsword.smugdanceemote", "SmugDanceEmote", "1.0.0")]
    [BepInDependency(CustomEmotesAPI.GUID, BepInDependency.DependencyFlags.HardDependency)]
    public class SmugDanceEmotePlugin : BaseUnityPlugin
    {
        public const string EmoteName = "Smug Dance";

        public void Awake()
        {
            BoneMapper.animClips[EmoteName] = new CustomAnimationClip { stopOnMove = true };
            CustomEmotesAPI.allClipNames.Add(EmoteName);
        }

        public static class SmugDanceEmoteHelper
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool ShouldCancelEmote()
            {
                CharacterBody body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
                return body && body.isMoving;
            }
        }

        public class SmugDanceEmoteController : MonoBehaviour
        {
            public const float StageBPM = 120f;
            public const float DanceBPM = 103f;

            public bool playing;
            public BoneMapper mapper;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Update()
            {
                if (!playing)
                    return;
                if (SmugDanceEmoteHelper.ShouldCancelEmote())
                {
                    playing = false;
                    mapper.currentClipName = null;
                    return;
                }
                mapper.SetAnimationSpeed(StageBPM / DanceBPM);
            }
        }

        public class SmugDanceEmotePostProcessing : MonoBehaviour
        {
            public float intensity;

            /// <summary>The intensity the distortion was last drawn with.</summary>
            public float drawnIntensity;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void OnRenderImage()
            {
                drawnIntensity = intensity;
            }
        }
    }
}
