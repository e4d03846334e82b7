// Stand-in for the game's own types (global namespace): characters, their data and items, checkpoint
// flags, the ancient statue, the map with its segments, campfires and peak, and the chaser. Plain
// state that the host sets and the mods read; the hook targets the plug-in patches are never inlined.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

public class Character : MonoBehaviourPun
{
    /// <summary>The players' characters.</summary>
    public static readonly List<Character> AllCharacters = new List<Character>();

    public string characterName;
    public CharacterData data;

    /// <summary>Off the map: where an idle chaser waits.</summary>
    public static Vector3 ScoutmasterHideySpot => new Vector3(0f, -1000f, 0f);

    public Vector3 Center => transform.position;

    public static bool PlayerIsDeadOrDown() =>
        AllCharacters.Any(c => c.data.dead || c.data.passedOut || c.data.fullyPassedOut);

    private void Awake()
    {
        data = GetComponent<CharacterData>();
        AllCharacters.Add(this);
    }

    private void OnDestroy() => AllCharacters.Remove(this);

    public void RPCA_ReviveAtPosition(Vector3 position, bool applyStatus, int segmentIndex)
    {
        data.dead = false;
        data.passedOut = false;
        data.fullyPassedOut = false;
        transform.position = position;
    }

    public void WarpPlayerRPC(Vector3 position, bool poof) => transform.position = position;
}

public class CharacterData : MonoBehaviour
{
    public bool dead;
    public bool passedOut;
    public bool fullyPassedOut;
    public bool isSkeleton;
    public float negativeStatus;
    public readonly string[] slots = new string[3];
    public string hand;

    private string[] _droppedSlots = new string[3];
    private string _droppedHand;

    public void SetSkeleton(bool value) => isSkeleton = value;

    public bool TryAddItem(string itemName)
    {
        int free = Array.IndexOf(slots, null);
        if (free < 0) return false;
        slots[free] = itemName;
        return true;
    }

    /// <summary>The character dies and its items fall where it lies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Die()
    {
        dead = true;
        passedOut = false;
        fullyPassedOut = false;
        _droppedSlots = (string[])slots.Clone();
        _droppedHand = hand;
        Array.Clear(slots);
        hand = null;
    }

    /// <summary>Revived at its checkpoint flag, the player gets back the items it dropped.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegainItems(PhotonView player)
    {
        Array.Copy(_droppedSlots, slots, slots.Length);
        hand = _droppedHand;
        _droppedSlots = new string[3];
        _droppedHand = null;
    }
}

/// <summary>An item lying in the world, named after its prefab.</summary>
public class Item : MonoBehaviour
{
    public static readonly string[] PrefabNames = { "Flag_Plantable_Checkpoint", "Bandages", "Rope", "Marshmallow" };

    public static bool Exists(string prefabName) => PrefabNames.Contains(prefabName);

    public static GameObject Spawn(string prefabName, Vector3 position)
    {
        if (!Exists(prefabName)) return null;
        GameObject item = new GameObject(prefabName);
        item.transform.position = position;
        item.AddComponent<Item>();
        return item;
    }
}

public class CheckpointFlag : MonoBehaviour
{
    public int color;

    /// <summary>Runs when the flag is planted, in its planter's colour.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetColor(int playerColor) => color = playerColor;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDisable()
    {
    }
}

/// <summary>The ancient statue of a segment.</summary>
public class RespawnChest : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnItems()
    {
        for (int i = 0; i < 2; i++)
        {
            Item.Spawn(Item.PrefabNames[UnityEngine.Random.Range(1, Item.PrefabNames.Length)], transform.position + new Vector3(i, 1f, 0f));
        }
    }
}

public class Campfire : MonoBehaviour
{
}

public static class GameHandler
{
    public static bool IsInGameplayScene
    {
        get
        {
            Scene scene = SceneManager.GetActiveScene();
            return scene.IsValid() && !scene.name.Contains("Airport") && !scene.name.Contains("Title");
        }
    }
}

public static class CharacterSpawner
{
    public static Vector3 RandomBaseCampOffset =>
        new Vector3(UnityEngine.Random.Range(-3f, 3f), 0f, UnityEngine.Random.Range(-3f, 3f));
}

public static class Ascents
{
    public static bool canReviveDead = true;
}

public class MapSegment
{
    public Transform baseCampSpawnPoint;
    public RespawnChest scoutStatue;
    /// <summary>The campfire that ends the segment; the peak has none.</summary>
    public Campfire campfire;
}

public class MapHandler : Singleton<MapHandler>
{
    public readonly List<MapSegment> segments = new List<MapSegment>();
    public int currentSegment;

    public static bool Exists => Instance != null;
    public static int CurrentSegmentNumber => Instance.currentSegment;
    public static Campfire CurrentCampfire => Instance.segments[Instance.currentSegment].campfire;
    public static RespawnChest CurrentScoutStatue => Instance.segments[Instance.currentSegment].scoutStatue;
    public static Transform CurrentBaseCampSpawnPoint => Instance.segments[Instance.currentSegment].baseCampSpawnPoint;

    public void ForceEnablePeak()
    {
        if (Singleton<PeakHandler>.Instance != null) Singleton<PeakHandler>.Instance.gameObject.SetActive(true);
    }
}

public class PeakHandler : Singleton<PeakHandler>
{
    public GameObject flareBox;
}

public class MountainProgressHandler : Singleton<MountainProgressHandler>
{
    public ProgressPoint[] progressPoints;

    public class ProgressPoint
    {
        public Transform transform;
    }
}

/// <summary>The chaser. The stand-in keeps its target and place; it does not walk or climb.</summary>
public class Scoutmaster : MonoBehaviourPun
{
    public Character currentTarget;
    public float chaseUntil;

    public void RPCA_SetCurrentTarget(int targetViewId, float seconds)
    {
        currentTarget = Character.AllCharacters.FirstOrDefault(c => c.photonView.ViewID == targetViewId);
        chaseUntil = Time.time + seconds;
    }

    public void WarpPlayerRPC(Vector3 position, bool poof) => transform.position = position;

    public void StopClimbingRpc(float delay)
    {
    }
}
