// The host's part and no more: loads the plug-ins as the mod loader does, sets up the game's scene and
// runs frames at about 60 a second as the engine does. Each argument x,y,z places one dancer (metres).
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using EmotesAPI;
using RoR2;
using SmugDanceEmote;
using SmugDanceFix;
using UnityEngine;
using static SmugDanceEmote.SmugDanceEmotePlugin;

// The engine calls a plug-in's Awake, Update and OnDestroy by name.
static void Call(object target, string method) =>
    target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, null);

new SmugDanceEmotePlugin().Awake();
SmugDanceFixPlugin plugin = new SmugDanceFixPlugin();
Call(plugin, "Awake");

RoR2.Console.instance = new RoR2.Console();
RoR2.Console.instance.RegisterConVar(new RoR2.ConVar.BaseConVar("volume_master", "100"));
RoR2.Console.instance.RegisterConVar(new RoR2.ConVar.BaseConVar("volume_sfx", "100"));
CharacterBody body = new CharacterBody();
LocalUserManager.localUsersList.Add(new LocalUser { cachedBody = body });
Camera.main = new Camera();
SmugDanceEmoteController[] dancers = (args.Length > 0 ? args : new[] { "5,0,0" }).Select(place =>
{
    float[] xyz = place.Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
    BoneMapper mapper = new BoneMapper { currentClipName = "Smug Dance", a2 = new Animator() };
    mapper.transform.position = new Vector3(xyz[0], xyz[1], xyz[2]);
    BoneMapper.allMappers.Add(mapper);
    return new SmugDanceEmoteController { playing = true, mapper = mapper };
}).ToArray();
SmugDanceEmotePostProcessing effect = new SmugDanceEmotePostProcessing { intensity = 1f };
RoR2Application.onLoad?.Invoke();

// 3 s of dancing, 1 s moving, 1 s paused, then every dance ends and the music fades out.
Stopwatch clock = Stopwatch.StartNew();
for (int frame = 1, second = 1; clock.Elapsed.TotalSeconds < 7.5; frame++)
{
    double time = clock.Elapsed.TotalSeconds;
    body.isMoving = time >= 3 && time < 4;
    PauseManager.isPaused = time >= 4 && time < 5;
    if (time >= 5)
        foreach (SmugDanceEmoteController dancer in dancers)
        {
            dancer.playing = false;
            dancer.mapper.currentClipName = null;
        }
    Call(plugin, "Update");
    foreach (SmugDanceEmoteController dancer in dancers)
        dancer.Update();
    effect.OnRenderImage();
    if (time >= second)
    {
        second++;
        System.Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
            "{0:F1} s: wanted={1} paused={2} left={3:F3} right={4:F3} device={5} dancers=[{6}] filter={7}",
            time, MusicPlayer.Wanted, MusicPlayer.Paused, MusicPlayer.TargetLeft, MusicPlayer.TargetRight,
            MusicPlayer.DeviceOpen ? "open" : "closed",
            string.Join(" ", dancers.Select(d => string.Format(CultureInfo.InvariantCulture, "{0}/{1:F3}", d.playing ? "playing" : "stopped", d.mapper.a2.speed))),
            effect.drawnIntensity));
    }
    Thread.Sleep(System.Math.Max(0, (int)(frame * 1000 / 60 - clock.ElapsedMilliseconds)));
}

Call(plugin, "OnDestroy");
