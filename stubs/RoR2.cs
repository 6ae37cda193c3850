// Stand-in for the game: the local user's body, the pause flag, the console's convars and the load
// event, as SmugDanceFix and the emote mod's stand-in read them. The host's part (example/, tests/)
// plays the game's role of setting them.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class RoR2Application : MonoBehaviour
    {
        public static Action onLoad;
    }

    public class CharacterBody : MonoBehaviour
    {
        /// <summary>Set while the player's movement keys are held.</summary>
        public bool isMoving;

        public Vector3 corePosition => transform.position;
    }

    public class LocalUser
    {
        public CharacterBody cachedBody;
    }

    public static class LocalUserManager
    {
        public static readonly List<LocalUser> localUsersList = new List<LocalUser>();

        public static LocalUser GetFirstLocalUser()
        {
            return localUsersList.Count > 0 ? localUsersList[0] : null;
        }
    }

    public static class PauseManager
    {
        public static bool isPaused;
    }

    public class Console : MonoBehaviour
    {
        public static Console instance;

        private readonly Dictionary<string, ConVar.BaseConVar> conVars = new Dictionary<string, ConVar.BaseConVar>();

        public void RegisterConVar(ConVar.BaseConVar conVar)
        {
            conVars[conVar.name] = conVar;
        }

        public ConVar.BaseConVar FindConVar(string name)
        {
            return conVars.TryGetValue(name, out ConVar.BaseConVar conVar) ? conVar : null;
        }
    }
}

namespace RoR2.ConVar
{
    public class BaseConVar
    {
        public readonly string name;
        private readonly string value;

        public BaseConVar(string name, string value)
        {
            this.name = name;
            this.value = value;
        }

        public string GetString() => value;
    }
}
