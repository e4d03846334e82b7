/*
 * Sets up a BepInEx plugin that binds this mode's settings and uses Harmony to hook
 * CheckpointFlag, CharacterData and RespawnChest methods. The four postfixes pass flag-planted,
 * flag-removed, item-regain and death events to the PandoraModeManager singleton, but only on the
 * master client. A prefix on RespawnChest.SpawnItems asks that manager whether the original should
 * run. Settings are bound at the start of Awake, before any patch is applied or the manager is
 * created.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RollOfTheScoutPandora
{
    // The start: the loader creates this beside the main mod. It binds the config, patches the game's
    // hook methods and sets the mode's state machine going, kept across scene loads.
    [BepInPlugin(Guid, "RollOfTheScoutPandora", "1.0.0")]
    [BepInDependency("RollOfTheScout")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also serves as the Harmony instance id, so UnpatchAll(Guid) in OnDestroy removes only
        /// the patches this instance added.
        /// </summary>
        public const string Guid = "RollOfTheScoutPandora";

        private Harmony _harmony;

        /// <summary>
        /// Static and assigned in Awake, so it stays null until the plugin has woken.
        /// </summary>
        public static BepInEx.Logging.ManualLogSource Log { get; private set; }

        private void Awake()
        {
            Log = Logger;
            // Runs first in Awake, so the config entries are assigned before any hook or the
            // manager can read them.
            PandoraModeConfig.Initialize(Config);
            _harmony = new Harmony(Guid);
            // Target methods are found by their string name through AccessTools.Method, while
            // nameof ties each postfix name to its real CheckpointPatches member.
            Patch(typeof(CheckpointFlag), "SetColor", nameof(CheckpointPatches.SetColorPostfix));
            Patch(typeof(CheckpointFlag), "OnDisable", nameof(CheckpointPatches.OnDisablePostfix));
            Patch(typeof(CharacterData), "RegainItems", nameof(CheckpointPatches.RegainItemsPostfix));
            Patch(typeof(CharacterData), "Die", nameof(CheckpointPatches.DiePostfix));
            // Added as a prefix rather than a postfix because a Harmony prefix that returns false
            // stops the original SpawnItems from running.
            _harmony.Patch(AccessTools.Method(typeof(RespawnChest), "SpawnItems"),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(RespawnChestSpawnItemsPrefix)));

            // A new GameObject has no parent, which DontDestroyOnLoad needs in order to keep it
            // across scene loads.
            GameObject manager = new GameObject("PandoraModeManager");
            DontDestroyOnLoad(manager);
            manager.AddComponent<PandoraModeManager>();
        }

        private void OnDestroy()
        {
            // The null-conditional covers the case where Awake failed before the Harmony instance
            // was assigned.
            _harmony?.UnpatchAll(Guid);
        }

        /// <summary>
        /// Every patch added through this helper is a postfix taken from CheckpointPatches.
        /// </summary>
        private void Patch(System.Type type, string method, string postfix)
        {
            _harmony.Patch(AccessTools.Method(type, method), postfix: new HarmonyMethod(typeof(CheckpointPatches), postfix));
        }

        // The statue's items are skipped while the mode says so.
        private static bool RespawnChestSpawnItemsPrefix()
        {
            // When no manager exists, this returns true and the chest spawns items as normal. When
            // a manager exists, it returns false, skipping the items, only if the manager asks for
            // suppression.
            return PandoraModeManager.Instance == null || !PandoraModeManager.Instance.ShouldSuppressRespawnChestItems();
        }
    }

    // Patches for the base-mod hook methods. All postfixes are filtered to the master client.
    public static class CheckpointPatches
    {
        public static void SetColorPostfix(CheckpointFlag __instance)
        {
            // Every postfix returns at once on other clients, so the manager sees these events
            // only on the master client.
            if (!PhotonNetwork.IsMasterClient) return;
            PandoraModeManager.Instance?.OnCheckpointFlagPlanted(__instance);
        }

        public static void OnDisablePostfix(CheckpointFlag __instance)
        {
            if (!PhotonNetwork.IsMasterClient) return;
            PandoraModeManager.Instance?.OnCheckpointFlagRemoved(__instance);
        }

        /// <summary>
        /// Harmony fills __args with the original call's arguments. The first PhotonView argument
        /// that leads to a Character, either on itself or on a parent, takes priority over the
        /// CharacterData's own owner. For example, with arguments (flag, PhotonView of player B),
        /// player B is reported even if __instance belongs to someone else.
        /// </summary>
        public static void RegainItemsPostfix(CharacterData __instance, object[] __args)
        {
            if (!PhotonNetwork.IsMasterClient) return;
            Character target = null;
            if (__args != null)
            {
                foreach (object arg in __args)
                {
                    if (arg is PhotonView view)
                    {
                        target = view.GetComponent<Character>();
                        if (target == null) target = view.GetComponentInParent<Character>();
                        // Stops at the first view that resolves. A PhotonView with no Character
                        // lets the loop go on to later arguments.
                        if (target != null) break;
                    }
                }
            }
            // Used only when no argument resolved. If this also fails, nothing is reported.
            if (target == null) target = CharacterOf(__instance);
            if (target == null) return;
            PandoraModeManager.Instance?.OnCheckpointRegain(target);
        }

        public static void DiePostfix(CharacterData __instance)
        {
            if (!PhotonNetwork.IsMasterClient) return;
            // Unlike RegainItems, only the dying CharacterData's own object and its parents are
            // searched.
            Character target = CharacterOf(__instance);
            if (target == null) return;
            PandoraModeManager.Instance?.OnCharacterDied(target);
        }

        // Resolves the Character owning a given CharacterData.
        private static Character CharacterOf(CharacterData data)
        {
            // A null instance gives null, which each caller treats as "no character" and returns.
            if (data == null) return null;
            Character c = data.GetComponent<Character>();
            // The data's own object is checked first. The parent chain is searched only if that
            // finds nothing.
            if (c == null) c = data.GetComponentInParent<Character>();
            return c;
        }
    }

    // Every value is bound under one section so BepInEx writes a complete, documented config
    // template on first start even while the mode is disabled.
    public static class PandoraModeConfig
    {
        /// <summary>
        /// Every key below sits under this one section, and its name holds both languages like the
        /// keys do.
        /// </summary>
        private const string SectionName = "PandoraBattleRoyale潘多拉大乱斗";

        public static ConfigEntry<bool> Enabled { get; private set; }
        public static ConfigEntry<float> PreparationSeconds { get; private set; }
        public static ConfigEntry<float> PandoraEffectRadius { get; private set; }
        public static ConfigEntry<float> TeleportDelaySeconds { get; private set; }
        public static ConfigEntry<string> WinnerRewardItem { get; private set; }
        public static ConfigEntry<int> WinnerRewardCount { get; private set; }

        // Anti-isolation teleport.
        public static ConfigEntry<bool> AntiIsolationTeleportEnabled { get; private set; }
        public static ConfigEntry<float> AntiIsolationTeleportRadius { get; private set; }

        // Isolated Scoutmaster spawn.
        public static ConfigEntry<bool> IsolatedScoutmasterEnabled { get; private set; }
        public static ConfigEntry<float> IsolatedScoutmasterRadius { get; private set; }

        public static void Initialize(ConfigFile config)
        {
            // Off by default. Per its description, it is read once when a run leaves the airport,
            // so changes made during a run do not take effect until the next one.
            Enabled = Bind(config, "Enabled启用", false,
                "Enable the Pandora Battle Royale mode. Default false. Read once when leaving the airport for a run.",
                "是否启用「潘多拉大乱斗」模式。默认 false；每局仅在离开机场进入关卡时读取一次。");

            PreparationSeconds = Bind(config, "PreparationSeconds准备期时长", 150f,
                "Preparation time at the start of each level, in seconds. Default 150. All alive players receive invincibility every 10 seconds during this period.",
                "每关开场的准备期时长（秒）。默认 150；准备期内全体存活玩家每 10 秒获得一次无敌。");

            PandoraEffectRadius = Bind(config, "PandoraEffectRadius潘多拉作用半径", 30f,
                "Effective radius of Pandora's box effect in this mode, in metres. Default 30. Overrides the main mod value while the mode is active.",
                "本模式下潘多拉魔盒的作用半径（米）。默认 30；模式激活时覆盖主模组同名配置。");

            TeleportDelaySeconds = Bind(config, "TeleportDelaySeconds传送延迟", 3f,
                "Delay between the winner being determined and teleporting to the current level's summit campfire / the Peak summit, in seconds. Default 3. The timer restarts if the winner dies and is revived.",
                "赢家判定后到传送至当前关卡山顶篝火 / 顶峰山顶的延迟（秒）。默认 3；赢家死亡并被复活后重新计时。");

            // Stored as a prefab name string. It is not checked against existing prefabs here.
            WinnerRewardItem = Bind(config, "WinnerRewardItem赢家奖励物品", "Flag_Plantable_Checkpoint",
                "Prefab name of the winner reward item. Default Flag_Plantable_Checkpoint (the vanilla checkpoint flag).",
                "赢家奖励物品的预制体名。默认 Flag_Plantable_Checkpoint（原版检查点旗标）。");

            // The description gives 0 as the way to turn the reward off. Negative values are not
            // rejected here.
            WinnerRewardCount = Bind(config, "WinnerRewardCount赢家奖励物品倍数", 1,
                "How many reward items the winner receives. 0 disables the reward. Default 1.",
                "赢家获得的奖励物品数量。设为 0 表示不发放。默认 1。");

            AntiIsolationTeleportEnabled = Bind(config, "AntiIsolationTeleportEnabled防孤立传送启用", true,
                "During the battle (after preparation, before a winner), every 10 s teleport one isolated Pandora's Child to another random Pandora's Child. Default true.",
                "战斗期间（准备期结束、赢家判定前），每 10 秒把 1 名孤立潘多拉之子传送到随机另一名潘多拉之子处。默认启用。");

            // The two isolation radii are separate entries, so the teleport and the Scoutmaster
            // feature can use different distances.
            AntiIsolationTeleportRadius = Bind(config, "AntiIsolationTeleportRadius防孤立传送半径", 150f,
                "Isolation radius for the teleport feature, in metres. A Pandora's Child with no other Pandora's Child inside this radius is considered isolated. Default 150.",
                "防孤立传送的孤立判定半径（米）：半径内没有其他潘多拉之子即视为孤立。默认 150。");

            IsolatedScoutmasterEnabled = Bind(config, "IsolatedScoutmasterEnabled孤立童军领队启用", false,
                "During the battle, every 15 s spawn a Scoutmaster 10 m outside an isolated Pandora's Child; it chases for 30 s, at most 2 per player. Default false.",
                "战斗期间每 15 秒在孤立潘多拉之子半径 10 米外生成 1 名童军领队，追击 30 秒；每名玩家同时最多 2 名。默认关闭。");

            IsolatedScoutmasterRadius = Bind(config, "IsolatedScoutmasterRadius孤立童军领队半径", 150f,
                "Isolation radius for the Scoutmaster feature, in metres. Default 150.",
                "孤立童军领队的孤立判定半径（米）。默认 150。");
        }

        /// <summary>
        /// The English and Chinese descriptions are joined by one newline, with English first, into
        /// a single ConfigDescription that has no value range set.
        /// </summary>
        private static ConfigEntry<T> Bind<T>(ConfigFile config, string key, T defaultValue, string descriptionEnglish, string descriptionChinese)
        {
            return config.Bind<T>(SectionName, key, defaultValue,
                new ConfigDescription(descriptionEnglish + "\n" + descriptionChinese));
        }
    }
}
