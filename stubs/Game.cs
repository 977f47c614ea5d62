/*
 * Stand-in for the game's own types (the global namespace and Splatform): a plain replacement with
 * the members the mod calls. The host sets the singletons. ZPackage really writes and reads its
 * values, ZDOMan really keeps the world's network objects, and Minimap really holds pins and an
 * explored mask that GetSharedMapData / ReadExploredArray / AddSharedMapData round-trip. The
 * methods the mod patches are kept from inlining so Harmony's patches always run.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace Splatform
{
    public struct PlatformUserID { }
}

public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same across runs, unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            int h = 5381;
            foreach (char c in s) h = h * 33 ^ c;
            return h;
        }
    }
}

public static class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return (float)System.Math.Sqrt(dx * dx + dz * dz);
    }
}

public static class Version
{
    public enum SharedMap { V1 = 1 }
}

public class ZPackage
{
    private readonly MemoryStream _stream = new MemoryStream();
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage() { _writer = new BinaryWriter(_stream); _reader = new BinaryReader(_stream); }
    public ZPackage(byte[] data) : this() { _stream.Write(data, 0, data.Length); _stream.Position = 0; }

    public void Write(byte value) { _writer.Write(value); }
    public void Write(int value) { _writer.Write(value); }
    public void Write(long value) { _writer.Write(value); }
    public void Write(bool value) { _writer.Write(value); }
    public void Write(string value) { _writer.Write(value); }
    public void Write(byte[] value) { _writer.Write(value.Length); _writer.Write(value); }
    public void Write(Vector3 value) { _writer.Write(value.x); _writer.Write(value.y); _writer.Write(value.z); }

    public byte ReadByte() => _reader.ReadByte();
    public int ReadInt() => _reader.ReadInt32();
    public long ReadLong() => _reader.ReadInt64();
    public bool ReadBool() => _reader.ReadBoolean();
    public string ReadString() => _reader.ReadString();
    public byte[] ReadByteArray() => _reader.ReadBytes(_reader.ReadInt32());
    public Vector3 ReadVector3() => new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());

    public void SetPos(int pos) { _stream.Position = pos; }
    public byte[] GetArray() => _stream.ToArray();
}

public record struct ZDOID(long UserID, uint ID)
{
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_pickedTime = "picked_time".GetStableHashCode();
}

public class ZDO
{
    public ZDOID m_uid;
    internal int m_prefab;
    internal Vector3 m_position;
    internal bool m_valid = true;
    private readonly Dictionary<int, object> _values = new Dictionary<int, object>();

    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) { m_position = pos; }
    public bool IsValid() => m_valid;
    public void Set(int hash, object value) { _values[hash] = value; }
    public string GetString(int hash, string defaultValue) => _values.TryGetValue(hash, out var v) ? (string)v : defaultValue;
    public bool GetBool(int hash, bool defaultValue) => _values.TryGetValue(hash, out var v) ? (bool)v : defaultValue;
    public long GetLong(int hash, long defaultValue) => _values.TryGetValue(hash, out var v) ? (long)v : defaultValue;
}

public class ZDOMan
{
    public static ZDOMan instance;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint _nextId;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(1L, ++_nextId), m_prefab = prefabHash, m_position = position };
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
    }
}

public class ZNetPeer
{
    public long m_uid;
    public Vector3 m_refPos;
}

public class ZNet
{
    public static ZNet instance;
    public string m_worldName = "world";
    public bool m_isServer = true, m_isDedicated;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public string GetWorldName() => m_worldName;
    /// <summary>The world clock, which runs with the frames.</summary>
    public System.DateTime GetTime() => new System.DateTime(2000, 1, 1).AddSeconds(Time.time);
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public long m_id;
    public long m_serverPeerID;
    public long GetServerPeerID() => m_serverPeerID;
}

public class ZNetScene
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public GameObject GetPrefab(int hash) => m_prefabs.Find(p => p.name.GetStableHashCode() == hash);
    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public ZDO GetZDO() => m_zdo;
}

public static class ZInput
{
    public static Vector3 pointerPosition;
}

public class Heightmap
{
    public enum Biome { None, Meadows, Swamp, Mountain, BlackForest, Plains, AshLands, DeepNorth, Ocean, Mistlands }
}

public class WorldGenerator
{
    public static WorldGenerator instance;
    /// <summary>The stand-in's world is one meadow.</summary>
    public Heightmap.Biome GetBiome(Vector3 point) => Heightmap.Biome.Meadows;
}

public record struct Vector2i(int x, int y);

public class ZoneSystem
{
    public class ZoneLocation
    {
        public string m_prefabName;
        public int m_quantity;
        public Heightmap.Biome m_biome;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }

    public static ZoneSystem instance;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
    /// <summary>How many zones around a player stay loaded.</summary>
    public int m_activeArea = 2;

    public static Vector2i GetZone(Vector3 point) => new Vector2i(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f));
}

public class Localization
{
    public static Localization instance;
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();
    /// <summary>
    /// Only the whole string is looked up, after any leading '$' is removed, and a miss returns the
    /// text unchanged. The game's Localize instead replaces each $token inside the text.
    /// </summary>
    public string Localize(string text) => m_translations.TryGetValue(text.TrimStart('$'), out var t) ? t : text;
}

public class Console
{
    public static Console instance;
    /// <summary>The console commands by name, with what each runs on its arguments.</summary>
    public static readonly Dictionary<string, System.Action<string[]>> commands = new Dictionary<string, System.Action<string[]>>();

    public void Print(string text) { System.Console.WriteLine(text); }

    public void TryRunCommand(string text)
    {
        string[] words = text.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (commands.TryGetValue(words[0], out var run)) run(words[1..]);
        else Print("Unknown command: " + words[0]);
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name;
            public Sprite[] m_icons;
        }
        public SharedData m_shared = new SharedData();
    }
    public ItemData m_itemData = new ItemData();
}

public class ObjectDB
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public GameObject GetItemPrefab(string name) => m_items.Find(i => i.name == name);
}

public class Character : MonoBehaviour { }

public class HitData
{
    public Character m_attacker;
    public Character GetAttacker() => m_attacker;
}

public class Piece : MonoBehaviour
{
    public string m_name;
    public Sprite m_icon;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources() { }
}

public class Player : Character
{
    public static Player m_localPlayer;
    public long m_playerID;
    public GameObject m_hovering;
    public long GetPlayerID() => m_playerID;

    /// <summary>Builds the piece at pos as a new network object.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 pos)
    {
        ZDOMan.instance.CreateNewZDO(pos, piece.gameObject.name.GetStableHashCode());
        return true;
    }
}

public class TeleportWorld : MonoBehaviour
{
    public ZNetView m_nview;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetText(string text) { m_nview.GetZDO().Set(ZDOVars.s_tag, text); }
}

public class Ship : MonoBehaviour { }

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public float m_respawnTimeMinutes;
}

public class UITooltip : MonoBehaviour
{
    public string m_text;
}

public class WearNTear : MonoBehaviour
{
    public ZNetView m_nview;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy() { ZDOMan.instance.DestroyZDO(m_nview.GetZDO()); Object.Destroy(gameObject); }
}

public class Destructible : MonoBehaviour
{
    public ZNetView m_nview;
    public GameObject m_spawnWhenDestroyed;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy() { ZDOMan.instance.DestroyZDO(m_nview.GetZDO()); Object.Destroy(gameObject); }
}

/// <summary>
/// A deposit of m_parts parts. A hit goes to the deposit's owner as RPC_Hit, which the network
/// delivers after Damage returns, so the host calls it; each one breaks a part, and the last one
/// removes the rock.
/// </summary>
public class MineRock : MonoBehaviour
{
    public ZNetView m_nview;
    public bool m_removeWhenDestroyed = true;
    public int m_parts = 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Hit(long sender, HitData hit)
    {
        if (m_parts > 0) m_parts--;
        if (AllDestroyed() && m_removeWhenDestroyed) ZDOMan.instance.DestroyZDO(m_nview.GetZDO());
    }

    public bool AllDestroyed() => m_parts <= 0;
}

/// <summary>A deposit of m_areas areas; as with MineRock, the owner's DamageArea follows Damage, and each breaks one.</summary>
public class MineRock5 : MonoBehaviour
{
    public ZNetView m_nview;
    public bool m_allDestroyed;
    public int m_areas = 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DamageArea(HitData hit)
    {
        if (m_areas <= 0) return false;
        m_allDestroyed = --m_areas == 0;
        return true;
    }

    public bool AllDestroyed() => m_allDestroyed;
}

public class Minimap
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4 }
    public enum MapMode { None, Small, Large }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save, m_checked;
        public long m_ownerID;
        public Sprite m_icon;
        public RectTransform m_uiElement;
    }

    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    public static Minimap instance;
    public int m_textureSize = 256;
    public BitArray m_explored = new BitArray(256 * 256), m_exploredOthers = new BitArray(256 * 256);
    public Texture2D m_fogTexture = new Texture2D(256, 256, TextureFormat.RGBA32, false);
    public List<PinData> m_pins = new List<PinData>();
    public List<SpriteData> m_icons = new List<SpriteData>();
    public float m_removeRadius = 128f, m_largeZoom = 0.1f;
    public bool m_pinUpdateRequired;
    public MapMode m_mode = MapMode.Small;
    public RawImage m_mapImageLarge = new GameObject("map_large", typeof(RectTransform)).AddComponent<RawImage>();

    /// <summary>
    /// The author argument is dropped, and the pin gets no icon sprite. The game keeps the author
    /// on the pin and gives the pin the sprite of its type.
    /// </summary>
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID, Splatform.PlatformUserID author)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) { m_pins.Remove(pin); }

    /// <summary>The large map shows one metre a pixel, with the world's centre at the screen's origin.</summary>
    public Vector3 ScreenToWorldPoint(Vector3 screen) => new Vector3(screen.x, 0f, screen.y);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftClick() { }

    /// <summary>
    /// Only the bit is set here. The game also marks the cell in the fog texture, so the map shows
    /// it as explored by others.
    /// </summary>
    public bool ExploreOthers(int x, int y)
    {
        int i = x + y * m_textureSize;
        if (m_exploredOthers[i]) return false;
        m_exploredOthers[i] = true;
        return true;
    }

    /// <summary>Version, size, every cell known to this player, then the sharer's id and saved pins.</summary>
    public byte[] GetSharedMapData(byte[] oldMapData)
    {
        var pkg = new ZPackage();
        pkg.Write((int)Version.SharedMap.V1);
        pkg.Write(m_textureSize);
        for (int i = 0; i < m_explored.Length; i++) pkg.Write(m_explored[i] || m_exploredOthers[i]);
        pkg.Write(Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L);
        List<PinData> saved = m_pins.FindAll(p => p.m_save);
        pkg.Write(saved.Count);
        foreach (PinData p in saved) { pkg.Write(p.m_name); pkg.Write(p.m_pos); pkg.Write((int)p.m_type); pkg.Write(p.m_checked); }
        return pkg.GetArray();
    }

    public bool[] ReadExploredArray(ZPackage pkg, Version.SharedMap version)
    {
        if (pkg.ReadInt() != m_textureSize) return null;
        var cells = new bool[m_textureSize * m_textureSize];
        for (int i = 0; i < cells.Length; i++) cells[i] = pkg.ReadBool();
        return cells;
    }

    /// <summary>Reveals the sharer's cells as explored by others and copies the sharer's pins.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddSharedMapData(byte[] dataArray)
    {
        var pkg = new ZPackage(dataArray);
        bool[] cells = ReadExploredArray(pkg, (Version.SharedMap)pkg.ReadInt());
        if (cells == null) return false;
        bool changed = false;
        for (int i = 0; i < cells.Length; i++)
            if (cells[i] && !m_explored[i] && ExploreOthers(i % m_textureSize, i / m_textureSize)) changed = true;
        long owner = pkg.ReadLong();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            string name = pkg.ReadString();
            Vector3 pos = pkg.ReadVector3();
            var type = (PinType)pkg.ReadInt();
            bool isChecked = pkg.ReadBool();
            if (m_pins.Exists(p => p.m_pos == pos && p.m_type == type)) continue;
            AddPin(pos, type, name, true, isChecked, owner, default);
            changed = true;
        }
        return changed;
    }
}
