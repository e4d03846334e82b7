// Stand-in for the main mod this plug-in extends (namespace RollOfTheScout): its own plug-in with the
// master switch, the record of each character's class, the host helpers and the bridge that the Pandora
// mode drives. Toasts and the status panel are printed as a player would see them.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RollOfTheScout
{
    [BepInPlugin(Guid, "RollOfTheScout", "1.0.0")]
    public class RollOfTheScoutPlugin : BaseUnityPlugin
    {
        public const string Guid = "RollOfTheScout";

        private void Awake()
        {
            ModConfig.General.Enabled = Config.Bind("General", "Enabled", true,
                new ConfigDescription("Master switch of the main mod."));
            gameObject.AddComponent<HostClassManager>();
        }
    }

    public static class ModConfig
    {
        public static class General
        {
            public static ConfigEntry<bool> Enabled;
        }
    }

    public enum ClassType
    {
        None,
        Pandora
    }

    public class HostClassManager : MonoBehaviour
    {
        private static readonly string[] StatusNames = { "classless", "Pandora", "passed out", "dead" };

        internal readonly Dictionary<Character, ClassType> classes = new Dictionary<Character, ClassType>();
        internal readonly Dictionary<Character, float> invincibleUntil = new Dictionary<Character, float>();
        private int _sceneHandle;
        private int _segment;

        public static HostClassManager Instance { get; private set; }

        /// <summary>0 until the first level; one more at each new level.</summary>
        public int LevelSerial { get; private set; }

        public ClassType GetClassOf(Character character) =>
            classes.TryGetValue(character, out ClassType type) ? type : ClassType.None;

        public bool ModeHasClassEntry(Character character) => classes.ContainsKey(character);

        public Character FindCharacterOfPlayer(Player player) =>
            Character.AllCharacters.FirstOrDefault(c => c.photonView.Owner == player);

        public bool IsInvincible(Character character) =>
            invincibleUntil.TryGetValue(character, out float until) && Time.time < until;

        private void Awake() => Instance = this;

        private void OnDestroy()
        {
            if (ReferenceEquals(Instance, this)) Instance = null;
        }

        // A new level starts on the first frame of a level scene and at each segment change.
        private void Update()
        {
            if (!GameHandler.IsInGameplayScene) return;
            int scene = SceneManager.GetActiveScene().handle;
            int segment = MapHandler.Exists ? MapHandler.CurrentSegmentNumber : 0;
            if (scene == _sceneHandle && segment == _segment) return;
            _sceneHandle = scene;
            _segment = segment;
            PandoraModeBridge.RaiseNewLevelStarted(++LevelSerial);
        }

        // The status panel is sent once at the end of a frame in which a sync was asked for.
        private void LateUpdate()
        {
            if (!PandoraModeBridge.displaySyncRequested) return;
            PandoraModeBridge.displaySyncRequested = false;
            Console.WriteLine("[panel] " + string.Join(" | ",
                Character.AllCharacters.Select(c => c.characterName + ": " + StatusNames[PandoraModeBridge.StatusOf(c)])));
        }
    }

    public static class HostApi
    {
        public static void FillActiveCharacters(List<Character> characters)
        {
            characters.Clear();
            characters.AddRange(Character.AllCharacters);
        }

        public static void ClearAllNegativeStatuses(Character character) => character.data.negativeStatus = 0f;

        public static bool GiveItemToInventorySlots(Character character, string itemName) =>
            Item.Exists(itemName) && character.data.TryAddItem(itemName);

        public static bool GiveItemForceHold(Character character, string itemName)
        {
            if (!Item.Exists(itemName) || character.data.hand != null) return false;
            character.data.hand = itemName;
            return true;
        }

        public static GameObject SpawnWorldItem(string itemName, Vector3 position, Quaternion rotation) =>
            Item.Spawn(itemName, position);

        public static GameObject SpawnItemFixedNearCampfire(string itemName, Vector3 position) =>
            Item.Spawn(itemName, position + new Vector3(1f, 0.5f, 0f));
    }

    /// <summary>What a mode may switch in the main mod.</summary>
    public static class PandoraModeBridge
    {
        private const float InvincibleSeconds = 10f;

        public static bool Active;
        public static bool DisplayActive;
        public static bool OverridesActive;
        public static bool ReclassDisabled;
        public static bool SuppressAssignments;
        public static int PandoraMaxPlayers = 1;
        public static float PandoraBoxIntervalSeconds = 30f;
        public static float PandoraBoxRadius = 10f;
        /// <summary>When the Pandora boxes next open.</summary>
        public static float NextPandoraBoxAt;
        internal static bool displaySyncRequested;

        public static event Action<int> NewLevelStarted;

        internal static void RaiseNewLevelStarted(int serial) => NewLevelStarted?.Invoke(serial);

        public static void Reset()
        {
            Active = DisplayActive = OverridesActive = ReclassDisabled = SuppressAssignments = false;
            PandoraMaxPlayers = 1;
            PandoraBoxIntervalSeconds = 30f;
            PandoraBoxRadius = 10f;
        }

        public static void ClearAllClasses() => HostClassManager.Instance?.classes.Clear();

        /// <summary>Sets the class; Pandora is refused once PandoraMaxPlayers others hold it.</summary>
        public static bool ForceAssign(Character character, ClassType type)
        {
            HostClassManager manager = HostClassManager.Instance;
            if (manager == null || character == null) return false;
            if (type == ClassType.Pandora && manager.GetClassOf(character) != ClassType.Pandora
                && manager.classes.Count(p => p.Value == ClassType.Pandora && p.Key != null) >= PandoraMaxPlayers)
            {
                return false;
            }
            manager.classes[character] = type;
            return true;
        }

        public static void GrantInvincible(Character character, string reason)
        {
            if (HostClassManager.Instance != null) HostClassManager.Instance.invincibleUntil[character] = Time.time + InvincibleSeconds;
        }

        public static void ResetPandoraTimers() => NextPandoraBoxAt = Time.time + PandoraBoxIntervalSeconds;

        /// <summary>0 classless, 1 Pandora, 2 passed out, 3 dead.</summary>
        public static int StatusOf(Character character)
        {
            if (character.data.dead) return 3;
            if (character.data.passedOut || character.data.fullyPassedOut) return 2;
            return HostClassManager.Instance != null && HostClassManager.Instance.GetClassOf(character) == ClassType.Pandora ? 1 : 0;
        }

        public static void RequestDisplaySync() => displaySyncRequested = true;

        public static void ShowToast(string text) => Console.WriteLine("[toast] " + text);

        public static string StableIdOf(Character character) => character.photonView?.Owner?.UserId;

        /// <summary>A new chaser, that far from the victim in a random direction, chasing it for those seconds.</summary>
        public static PhotonView SpawnScoutmaster(Character victim, float distance, float seconds)
        {
            float angle = UnityEngine.Random.Range(0f, 2f * MathF.PI);
            GameObject chaser = new GameObject("Scoutmaster");
            chaser.transform.position = victim.Center + new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle)) * distance;
            PhotonView view = chaser.AddComponent<PhotonView>();
            chaser.AddComponent<Scoutmaster>();
            view.RPC("RPCA_SetCurrentTarget", RpcTarget.All, victim.photonView.ViewID, seconds);
            return view;
        }
    }
}
