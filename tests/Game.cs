using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using EmotesAPI;
using RoR2;
using SmugDanceEmote;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmugDanceFix.Tests
{
    /// <summary>
    /// The host's part for each test, in a new working directory: the emote mod loaded, the local
    /// player's body and the main camera at the origin (right along +x), and the log captured.
    /// </summary>
    public abstract class Game
    {
        protected readonly StringWriter log = new StringWriter();
        protected readonly CharacterBody body = new CharacterBody();

        protected Game()
        {
            string directory = Path.Combine(Path.GetTempPath(), "smugdancefix-" + Guid.NewGuid());
            Directory.CreateDirectory(directory);
            Directory.SetCurrentDirectory(directory);
            System.Console.SetOut(log);
            BoneMapper.animClips.Clear();
            BoneMapper.allMappers.Clear();
            CustomEmotesAPI.allClipNames.Clear();
            Settings.EmotesVolume.Value = 100f;
            LocalUserManager.localUsersList.Clear();
            LocalUserManager.localUsersList.Add(new LocalUser { cachedBody = body });
            Camera.main = new Camera();
            RoR2.Console.instance = null;
            RoR2Application.onLoad = null;
            PauseManager.isPaused = false;
            MusicPlayer.Wanted = false;
            new SmugDanceEmotePlugin().Awake();
        }

        /// <summary>Creates the plug-in and calls Awake by name, as the loader and the engine do.</summary>
        protected static SmugDanceFixPlugin Load()
        {
            SmugDanceFixPlugin plugin = new SmugDanceFixPlugin();
            Call(plugin, "Awake");
            return plugin;
        }

        protected static void Call(object target, string method)
        {
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, null);
        }

        protected static BoneMapper Dancer(float x, float y, float z)
        {
            BoneMapper mapper = new BoneMapper { currentClipName = "Smug Dance", a2 = new Animator() };
            mapper.transform.position = new Vector3(x, y, z);
            BoneMapper.allMappers.Add(mapper);
            return mapper;
        }

        protected static void Wait(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < 5000)
                Thread.Sleep(10);
            Assert.True(done());
        }
    }
}
