// The example host: plays the mod loader, the game and its players around the main mod and the Pandora
// plug-in. One command a line from standard input; what the mods log, toast and display is printed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Photon.Pun;
using Photon.Realtime;
using RollOfTheScout;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace RollOfTheScoutPandora.Example
{
    public static class Program
    {
        /// <summary>
        /// Each line of standard input goes, in order, to the one Host built for the whole run. The
        /// game folder must be the only argument; otherwise the usage line is printed and 2 is
        /// returned. An exception that Execute does not catch ends the run.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- GAME_FOLDER < session.txt");
                return 2;
            }
            Host host = new Host(args[0]);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                host.Execute(line);
            }
            return 0;
        }
    }

    public sealed class Host
    {
        /// <summary>
        /// Holds the two plug-ins in the order the loader made them. Set searches their config
        /// entries in this order, so when both mods share a key, the main mod's entry wins.
        /// </summary>
        private readonly List<BaseUnityPlugin> _plugins = new List<BaseUnityPlugin>();
        /// <summary>
        /// Holds each player's planted flags, oldest first, keyed by name. Leaving does not touch
        /// this map, so a player who rejoins under the same name finds the old flags still listed.
        /// </summary>
        private readonly Dictionary<string, List<CheckpointFlag>> _flags = new Dictionary<string, List<CheckpointFlag>>();
        /// <summary>
        /// Goes up by one at each join and never goes back, so actor numbers are never reused. The
        /// first player gets 1 and the second 2, even if the first has left.
        /// </summary>
        private int _lastActorNumber;

        /// <summary>A cleared world in the title scene, then the loader starts the main mod and the plug-in.</summary>
        public Host(string gameFolder)
        {
            // Clear destroys everything and returns to the Title scene before any plug-in exists.
            // Seeding Random with 1 makes the random draws repeat, so replaying the same session
            // file gives the same output.
            Engine.Clear();
            PhotonNetwork.LeaveRoom();
            PandoraModeBridge.Reset();
            Ascents.canReviveDead = true;
            UnityEngine.Random.InitState(1);
            // Each plug-in builds its config path from GameRootPath in its constructor, so the
            // folder must be set before the AddComponent calls below.
            Paths.GameRootPath = gameFolder;
            // Both plug-ins sit on one object kept across scene loads, so later scene commands
            // leave them alone. AddComponent runs each Awake at once, and the main mod comes
            // first, so its HostClassManager and Enabled entry are in place when the second
            // plug-in wakes.
            GameObject loader = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(loader);
            _plugins.Add(loader.AddComponent<RollOfTheScoutPlugin>());
            _plugins.Add(loader.AddComponent<Plugin>());
        }

        /// <summary>Runs one command; a mistyped one prints an error and the session goes on.</summary>
        public void Execute(string line)
        {
            // Everything after '#' is dropped, and the rest is split on any whitespace, which is
            // what the null separator array means. For example, "join  Ann  # here" gives ["join",
            // "Ann"], and a blank or comment-only line does nothing.
            string[] words = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return;
            }
            Console.WriteLine("> " + string.Join(" ", words));
            // Only mistakes in the input are caught: ArgumentException from the helpers below,
            // FormatException from the parsers and InvalidCastException from config conversion.
            // Anything else leaves Execute.
            try
            {
                Run(words);
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is InvalidCastException)
            {
                Console.WriteLine("error: " + e.Message);
            }
        }

        private void Run(string[] w)
        {
            switch (w[0])
            {
                case "room":
                    // A bare "room" passes an empty word, which Room tells apart from "client".
                    Room(w.Length > 1 ? w[1] : "");
                    break;
                case "scene":
                    LoadScene(Word(w, 1));
                    break;
                case "segment":
                    // The bounds 0 to 5 match the six segments BuildMountain makes. Outside a
                    // level there is no MapHandler to set.
                    int segment = int.Parse(Word(w, 1));
                    if (!MapHandler.Exists || segment < 0 || segment > 5) throw new ArgumentException("segment takes 0-5, in a level");
                    MapHandler.Instance.currentSegment = segment;
                    break;
                case "join":
                    Join(Word(w, 1), w.Length > 2 ? Position(w, 2) : (Vector3?)null);
                    break;
                case "leave":
                    // Only the player's object is destroyed; any flags stay listed under the name.
                    Object.Destroy(Find(w).gameObject);
                    break;
                case "move":
                    Find(w).transform.position = Position(w, 2);
                    break;
                case "die":
                    Die(Find(w));
                    break;
                case "passout":
                    // Without "full" as the third word, fullyPassedOut is set to false, so a plain
                    // passout also clears an earlier full one.
                    CharacterData data = Find(w).data;
                    data.passedOut = true;
                    data.fullyPassedOut = w.Length > 2 && w[2] == "full";
                    break;
                case "hurt":
                    // Each hurt adds 0.5 to negativeStatus, and Show reports any value above 0 as
                    // hurt.
                    Find(w).data.negativeStatus += 0.5f;
                    break;
                case "revive":
                    Revive(Find(w));
                    break;
                case "plant":
                    Plant(Find(w));
                    break;
                case "unplant":
                    Object.Destroy(TakeNewestFlag(Find(w)).gameObject);
                    break;
                case "regain":
                    Regain(Find(w));
                    break;
                case "statue":
                    Statue(Find(w));
                    break;
                case "give":
                    Give(Find(w), Word(w, 2));
                    break;
                case "set":
                    Set(Word(w, 1), string.Join(" ", w.Skip(2)));
                    break;
                case "wait":
                    // The seconds become whole frames of FrameSeconds, rounded. "wait 1" runs 20
                    // frames, "wait 0.02" rounds 0.4 down to none, and a negative time runs none.
                    for (long frames = (long)Math.Round(float.Parse(Word(w, 1), CultureInfo.InvariantCulture) / Engine.FrameSeconds); frames > 0; frames--)
                    {
                        Engine.Frame();
                    }
                    break;
                case "show":
                    Show();
                    break;
                default:
                    throw new ArgumentException("unknown command '" + w[0] + "'");
            }
        }

        /// <summary>
        /// A missing word is reported with the command's name, and Execute prints that as an error.
        /// </summary>
        private static string Word(string[] w, int index) =>
            index < w.Length ? w[index] : throw new ArgumentException("'" + w[0] + "' needs more words");

        /// <summary>
        /// The three numbers are read in the invariant culture, so "1.5" parses the same whatever
        /// the machine's locale.
        /// </summary>
        private static Vector3 Position(string[] w, int index) => new Vector3(
            float.Parse(Word(w, index), CultureInfo.InvariantCulture),
            float.Parse(Word(w, index + 1), CultureInfo.InvariantCulture),
            float.Parse(Word(w, index + 2), CultureInfo.InvariantCulture));

        /// <summary>
        /// Names match exactly and case-sensitively. Join keeps them unique, so at most one player
        /// can match.
        /// </summary>
        private static Character Find(string[] w) =>
            Character.AllCharacters.FirstOrDefault(c => c.characterName == Word(w, 1))
            ?? throw new ArgumentException("no player named " + w[1]);

        private static void Room(string how)
        {
            switch (how)
            {
                case "":
                case "client":
                    PhotonNetwork.EnterRoom(how == "");
                    break;
                case "leave":
                    PhotonNetwork.LeaveRoom();
                    break;
                default:
                    throw new ArgumentException("room takes nothing, 'client' or 'leave'");
            }
        }

        // A level scene holds the mountain: six segments, each with its base camp, ancient statue and the
        // campfire that ends it, then the summit with its flare box. The players start at the first base camp.
        // The scene's first frame runs at once.
        private static void LoadScene(string sceneName)
        {
            // Loading destroys every object not kept across loads, so the old mountain goes while
            // players and plug-ins stay. The mountain is built only for a gameplay scene and
            // before the frame runs, so that frame's Update already finds a MapHandler.
            SceneManager.LoadScene(sceneName);
            if (GameHandler.IsInGameplayScene)
            {
                BuildMountain();
            }
            Engine.Frame();
        }

        private static void BuildMountain()
        {
            MapHandler map = new GameObject("Map").AddComponent<MapHandler>();
            // Segment i's base camp is at height 100·i, its statue at x 20 and height 100·i+50,
            // and its campfire at 100·i+100, where the next camp begins. For segment 2 that gives
            // 200, 250 and 300. Segment 5 has no campfire, because the peak at 600 ends the climb.
            for (int i = 0; i < 6; i++)
            {
                map.segments.Add(new MapSegment
                {
                    baseCampSpawnPoint = Place("BaseCamp", 0f, 100f * i).transform,
                    scoutStatue = Place("AncientStatue", 20f, 100f * i + 50f).AddComponent<RespawnChest>(),
                    campfire = i < 5 ? Place("Campfire", 0f, 100f * i + 100f).AddComponent<Campfire>() : null
                });
            }
            GameObject peak = Place("Peak", 0f, 600f);
            // The inactive peak gets no Update from Engine.Frame. The flare box is its child, so
            // destroying the peak takes the box too.
            peak.SetActive(false);
            GameObject flareBox = Place("FlareBox", 0f, 600f);
            flareBox.transform.parent = peak.transform;
            peak.AddComponent<PeakHandler>().flareBox = flareBox;
            // Players survive scene loads, so the ones already joined are moved here. Players who
            // join later are placed by Join.
            foreach (Character c in Character.AllCharacters)
            {
                c.transform.position = MapHandler.CurrentBaseCampSpawnPoint.position;
            }
        }

        private static GameObject Place(string name, float x, float y)
        {
            GameObject thing = new GameObject(name);
            thing.transform.position = new Vector3(x, y, 0f);
            return thing;
        }

        private void Join(string name, Vector3? position)
        {
            // Names must be unique, because Find and the flag lists identify players by name
            // alone.
            if (Character.AllCharacters.Any(c => c.characterName == name)) throw new ArgumentException(name + " is here already");
            GameObject body = new GameObject(name);
            Object.DontDestroyOnLoad(body);
            // The owner gets the next actor number and the user id "user-" plus the name.
            body.AddComponent<PhotonView>().Owner = new Player(name, ++_lastActorNumber, "user-" + name);
            // CharacterData is added before Character, so it is already on the object when
            // Character's Awake runs inside AddComponent.
            body.AddComponent<CharacterData>();
            body.AddComponent<Character>().characterName = name;
            // Without a given position, a player appears at the current base camp when in a level,
            // and at the origin otherwise.
            body.transform.position = position ?? (MapHandler.Exists ? MapHandler.CurrentBaseCampSpawnPoint.position : Vector3.zero);
        }

        private static void Die(Character c)
        {
            if (c.data.dead) throw new ArgumentException(c.characterName + " is dead already");
            // Invincibility is checked before Die, so an invincible player is spared with a
            // printed note instead.
            if (HostClassManager.Instance.IsInvincible(c))
            {
                Console.WriteLine(c.characterName + " is invincible and does not die");
                return;
            }
            c.data.Die();
        }

        private static void Revive(Character c)
        {
            // Both dead and passed-out players can be revived, and the revive happens at the
            // player's own centre.
            if (!c.data.dead && !c.data.passedOut) throw new ArgumentException(c.characterName + " is not down");
            c.photonView.RPC("RPCA_ReviveAtPosition", RpcTarget.All, c.Center, true, -1);
        }

        private void Plant(Character c)
        {
            GameObject flag = new GameObject("Flag_Plantable_Checkpoint");
            // The flag stands at the planter's centre. It is added last to the planter's list, so
            // unplant and regain take the most recent flag first.
            flag.transform.position = c.Center;
            flag.AddComponent<PhotonView>().Owner = c.photonView.Owner;
            CheckpointFlag checkpoint = flag.AddComponent<CheckpointFlag>();
            if (!_flags.TryGetValue(c.characterName, out List<CheckpointFlag> flags))
            {
                _flags[c.characterName] = flags = new List<CheckpointFlag>();
            }
            flags.Add(checkpoint);
            checkpoint.SetColor(c.photonView.Owner.ActorNumber);
        }

        private CheckpointFlag TakeNewestFlag(Character c)
        {
            List<CheckpointFlag> flags = _flags.TryGetValue(c.characterName, out List<CheckpointFlag> list) ? list : new List<CheckpointFlag>();
            // A flag destroyed elsewhere compares equal to null and is pruned here. For example,
            // with [A, B] where B is gone, A is taken. An unknown name gets a fresh list that is
            // not stored, which leads to the "has no flag" error.
            flags.RemoveAll(f => f == null);
            if (flags.Count == 0) throw new ArgumentException(c.characterName + " has no flag");
            CheckpointFlag newest = flags[flags.Count - 1];
            flags.RemoveAt(flags.Count - 1);
            return newest;
        }

        // Revived at its newest flag, which is used up, the player regains its items.
        private void Regain(Character c)
        {
            // Only the dead can regain. The flag is taken from the list first, and its object is
            // destroyed only after its position has placed the revive one unit above it.
            if (!c.data.dead) throw new ArgumentException(c.characterName + " is not dead");
            CheckpointFlag flag = TakeNewestFlag(c);
            c.photonView.RPC("RPCA_ReviveAtPosition", RpcTarget.All, flag.transform.position + Vector3.up, false, -1);
            c.data.RegainItems(c.photonView);
            Object.Destroy(flag.gameObject);
        }

        private static void Statue(Character c)
        {
            if (!MapHandler.Exists) throw new ArgumentException("there is no statue outside a level");
            // The count is the change in active Items across SpawnItems. The player is used only
            // for the name in the message.
            int before = Object.FindObjectsOfType<Item>().Length;
            MapHandler.CurrentScoutStatue.SpawnItems();
            Console.WriteLine(c.characterName + " opens the ancient statue: " + (Object.FindObjectsOfType<Item>().Length - before) + " items");
        }

        private static void Give(Character c, string item)
        {
            if (!Item.Exists(item)) throw new ArgumentException("unknown item " + item);
            // An unknown item is an error, while a full inventory is only printed and does not
            // stop the session.
            if (!c.data.TryAddItem(item)) Console.WriteLine(c.characterName + "'s inventory is full");
        }

        // A config entry of either mod by its key (an empty value when none is given), or the game's switch.
        private void Set(string key, string value)
        {
            // An empty value for a bool entry fails to convert and is printed as an error.
            // bool.Parse accepts "true" and "false" in any letter case.
            if (key == "canReviveDead")
            {
                Ascents.canReviveDead = bool.Parse(value);
                return;
            }
            // Entries are matched by key alone, whatever their section, in the order of _plugins.
            ConfigEntryBase entry = _plugins.SelectMany(p => p.Config).FirstOrDefault(e => e.Definition.Key == key)
                ?? throw new ArgumentException("no config key " + key);
            entry.SetSerializedValue(value);
        }

        private static void Show()
        {
            // The snapshot has the clock, then each player, then chasers and active items, then
            // the bridge. A player line shows the class and the first state that applies among
            // dead, fully passed out, passed out and alive, for example "Ann: None, alive, at
            // (0.00, 0.00, 0.00), slots [...], hand -".
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "time {0:0.00} s", Time.time));
            foreach (Character c in Character.AllCharacters)
            {
                CharacterData d = c.data;
                Console.WriteLine(c.characterName + ": " + HostClassManager.Instance.GetClassOf(c)
                    + (d.dead ? ", dead" : d.fullyPassedOut ? ", fully passed out" : d.passedOut ? ", passed out" : ", alive")
                    + (d.isSkeleton ? ", skeleton" : "") + (HostClassManager.Instance.IsInvincible(c) ? ", invincible" : "")
                    + (d.negativeStatus > 0f ? ", hurt" : "") + ", at " + c.Center
                    + ", slots [" + string.Join(", ", d.slots.Select(s => s ?? "-")) + "], hand " + (d.hand ?? "-"));
            }
            foreach (Scoutmaster chaser in Object.FindObjectsOfType<Scoutmaster>())
            {
                // A chaser counts as chasing only while it has a target and the clock is still
                // before chaseUntil.
                bool chasing = chaser.currentTarget != null && Time.time < chaser.chaseUntil;
                Console.WriteLine("chaser at " + chaser.transform.position + (chasing ? ", chasing " + chaser.currentTarget.characterName : ", idle"));
            }
            foreach (Item item in Object.FindObjectsOfType<Item>())
            {
                Console.WriteLine("item " + item.name + " at " + item.transform.position);
            }
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "bridge: Active={0} DisplayActive={1} OverridesActive={2} ReclassDisabled={3} SuppressAssignments={4} "
                + "PandoraMaxPlayers={5} PandoraBoxIntervalSeconds={6} PandoraBoxRadius={7} NextPandoraBoxAt={8:0.00}",
                PandoraModeBridge.Active, PandoraModeBridge.DisplayActive, PandoraModeBridge.OverridesActive,
                PandoraModeBridge.ReclassDisabled, PandoraModeBridge.SuppressAssignments, PandoraModeBridge.PandoraMaxPlayers,
                PandoraModeBridge.PandoraBoxIntervalSeconds, PandoraModeBridge.PandoraBoxRadius, PandoraModeBridge.NextPandoraBoxAt));
        }
    }
}
