// Stand-in for the game's world, which no registry serves: objects with network ids, players
// with inventories, the offering altar that summons a boss, the world's global keys, text
// localization, the on-screen messages, key input and preferences. Only the members that the
// plug-in calls are here, with what the example host needs to build a world.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public struct ZDOID
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public bool IsNone() { return UserID == 0L && ID == 0u; }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.UserID == b.UserID && a.ID == b.ID; }
    public static bool operator !=(ZDOID a, ZDOID b) { return !(a == b); }
    public override bool Equals(object other) { return other is ZDOID id && this == id; }
    public override int GetHashCode() { return UserID.GetHashCode() ^ ID.GetHashCode(); }
    public override string ToString() { return UserID + ":" + ID; }
}

/// <summary>A networked object's shared data: its id and position.</summary>
public class ZDO
{
    public ZDOID m_uid;
    private Vector3 m_position;

    public Vector3 GetPosition() { return m_position; }
    public void SetPosition(Vector3 position) { m_position = position; }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly long m_sessionID;
    private uint m_nextUid = 1u;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID) { m_sessionID = sessionID; }

    public ZDO CreateNewZDO(Vector3 position)
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(m_sessionID, m_nextUid++) };
        zdo.SetPosition(position);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        ZDO zdo;
        return id != ZDOID.None && m_objectsByID.TryGetValue(id, out zdo) ? zdo : null;
    }
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null; }
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public float m_health = 100f;

    public static List<Character> GetAllCharacters() { return s_characters; }

    /// <summary>A new character made from a prefab, at a place in the world.</summary>
    public static Character Spawn(GameObject prefab, Vector3 position)
    {
        GameObject instance = new GameObject(prefab.name);
        instance.transform.position = position;
        Character character = instance.AddComponent<Character>();
        Character original = prefab.GetComponent<Character>();
        if (original != null) character.m_name = original.m_name;
        s_characters.Add(character);
        return character;
    }

    public bool IsDead() { return m_health <= 0f; }
}

public class Player : Character
{
    public static Player m_localPlayer;
    public string m_playerName = "";
    public readonly Inventory m_inventory = new Inventory();

    public string GetPlayerName() { return m_playerName; }
    public Inventory GetInventory() { return m_inventory; }

    public void Message(MessageHud.MessageType type, string text)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, text);
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;

        public class SharedData
        {
            public string m_name = "";
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public void AddItem(string name, int stack)
    {
        ItemDrop.ItemData item = GetItem(name);
        if (item != null) item.m_stack += stack;
        else m_inventory.Add(new ItemDrop.ItemData { m_shared = { m_name = name }, m_stack = stack });
    }

    public ItemDrop.ItemData GetItem(string name)
    {
        foreach (ItemDrop.ItemData item in m_inventory) if (item.m_shared.m_name == name) return item;
        return null;
    }

    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory) if (item.m_shared.m_name == name) count += item.m_stack;
        return count;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) return;
            if (item.m_shared.m_name != name) continue;
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
    }
}

/// <summary>The world's global keys.</summary>
public class ZoneSystem
{
    public static ZoneSystem instance;
    public readonly List<string> m_globalKeys = new List<string>();

    public void SetGlobalKey(string name)
    {
        if (!m_globalKeys.Contains(name)) m_globalKeys.Add(name);
    }
}

/// <summary>
/// An altar that summons a boss. It takes either a number of one offering item from the player's
/// inventory, or, with item stands, the items on all of its stands. Summoning takes the offering,
/// spawns the boss at once and sets the altar's global key on the world. The methods that the
/// plug-in patches are kept out of line so that the patches take.
/// </summary>
public class OfferingBowl : MonoBehaviour
{
    public ItemDrop m_bossItem;
    public int m_bossItems = 1;
    public GameObject m_bossPrefab;
    public bool m_useItemStands;
    /// <summary>What each item stand holds; null or empty for an empty stand.</summary>
    public string[] m_itemStands = new string[0];
    public string m_setGlobalKey = "";
    public Vector3 m_spawnOffset = new Vector3(0f, 0f, 5f);
    public ZNetView m_nview;

    private Player m_interactUser;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Player user, ItemDrop.ItemData item)
    {
        if (m_useItemStands || m_bossItem == null || item == null
            || item.m_shared.m_name != m_bossItem.m_itemData.m_shared.m_name)
        {
            user.Message(MessageHud.MessageType.Center, "The altar does not take that.");
            return false;
        }
        if (user.GetInventory().CountItems(item.m_shared.m_name) < m_bossItems)
        {
            user.Message(MessageHud.MessageType.Center, "Not enough offerings: " + m_bossItems + " are needed.");
            return true;
        }
        m_interactUser = user;
        InitiateSpawnBoss(transform.position + m_spawnOffset, true);
        SetKey();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Player user, bool hold, bool alt)
    {
        if (hold || !m_useItemStands) return false;
        foreach (string item in m_itemStands)
        {
            if (string.IsNullOrEmpty(item))
            {
                user.Message(MessageHud.MessageType.Center, "Every item stand needs its offering.");
                return false;
            }
        }
        m_interactUser = user;
        InitiateSpawnBoss(transform.position + m_spawnOffset, false);
        SetKey();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InitiateSpawnBoss(Vector3 point, bool removeItemsFromInventory)
    {
        if (removeItemsFromInventory)
            m_interactUser.GetInventory().RemoveItem(m_bossItem.m_itemData.m_shared.m_name, m_bossItems);
        else
            for (int i = 0; i < m_itemStands.Length; i++) m_itemStands[i] = null;
        Character.Spawn(m_bossPrefab, point);
    }

    /// <summary>The boss spawns at once here, so no spawn is ever left waiting.</summary>
    public bool IsBossSpawnQueued() { return false; }

    private void SetKey()
    {
        if (!string.IsNullOrEmpty(m_setGlobalKey) && ZoneSystem.instance != null)
            ZoneSystem.instance.SetGlobalKey(m_setGlobalKey);
    }
}

/// <summary>Replaces each $word in a text with its translation, where one is known.</summary>
public class Localization
{
    public static Localization instance;
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public void AddWord(string key, string text) { m_translations[key] = text; }

    public string Localize(string text)
    {
        return Regex.Replace(text ?? "", @"\$(\w+)", match =>
        {
            string word;
            return m_translations.TryGetValue(match.Groups[1].Value, out word) ? word : match.Value;
        });
    }
}

/// <summary>The on-screen messages; each one shown is written to standard output.</summary>
public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showInLog = true, bool allowDuplicates = false)
    {
        Console.Out.WriteLine("HUD " + (type == MessageType.Center ? "center" : "top left") + ": " + text);
    }
}

/// <summary>Key input. The host puts the keys that went down into this frame's set.</summary>
public static class ZInput
{
    public static readonly HashSet<KeyCode> m_keysDown = new HashSet<KeyCode>();

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) { return m_keysDown.Contains(key); }
}

public static class PlatformPrefs
{
    private static readonly Dictionary<string, float> s_floats = new Dictionary<string, float>();

    public static float GetFloat(string key, float defaultValue)
    {
        float value;
        return s_floats.TryGetValue(key, out value) ? value : defaultValue;
    }
}

public class Game
{
    public static Game instance;
    public PlayerProfile m_playerProfile;

    public PlayerProfile GetPlayerProfile() { return m_playerProfile; }
}

public class PlayerProfile
{
    public string m_playerName = "";
    public string GetName() { return m_playerName; }
}
