// Stand-in for the game (its global-namespace classes that ClockDaddy calls), which cannot be had
// here. It keeps a world the host sets up: a day clock that EnvMan advances one game second per real
// second (a day is 1800 s, so a game hour is 75 real seconds), weighted weather per biome, players with
// their in-bed flags, the network's player list and RPCs, and the UI's open/closed flags. Its own
// plain rules: WorldGenerator puts the Ashlands south of z = -6000 and the Deep North north of
// z = 6000; RescaleDayFraction is the identity.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Heightmap
{
    public enum Biome { None, Meadows, Swamp, Mountain, BlackForest, Plains, AshLands, DeepNorth, Ocean, Mistlands }
}

public class EnvSetup
{
    public string m_name;
}

public class EnvEntry
{
    public EnvSetup m_env;
    public float m_weight = 1f;
    public bool m_ashlandsOverride;
    public bool m_deepnorthOverride;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    /// <summary>Host flag: whether the game lets anyone sleep now.</summary>
    public static bool s_canSleep = true;

    public long m_dayLengthSec = 1800;
    public double m_totalSeconds;
    public long m_environmentDuration = 666;
    /// <summary>The current environment period, negative while an environment is forced.</summary>
    public long m_environmentPeriod;
    public Heightmap.Biome m_currentBiome = Heightmap.Biome.Meadows;
    public readonly Dictionary<Heightmap.Biome, List<EnvEntry>> m_environments = new Dictionary<Heightmap.Biome, List<EnvEntry>>();
    /// <summary>Host: the environment forced here (a crypt, say), or null.</summary>
    public EnvSetup m_forcedEnvironment;

    private void Awake() => instance = this;

    private void Update()
    {
        m_totalSeconds += Time.deltaTime;
        m_environmentPeriod = m_forcedEnvironment != null ? -1 : (long)m_totalSeconds / m_environmentDuration;
    }

    public static bool CanSleep() => s_canSleep;

    public float RescaleDayFraction(float fraction) => fraction;

    public float GetDayFraction() => (float)(m_totalSeconds % m_dayLengthSec / m_dayLengthSec);

    public int GetDay() => (int)(m_totalSeconds / m_dayLengthSec);

    public int GetCurrentDay() => GetDay();

    public List<EnvEntry> GetAvailableEnvironments(Heightmap.Biome biome) =>
        m_environments.TryGetValue(biome, out var list) ? list : null;

    /// <summary>Picks by weight with UnityEngine.Random.</summary>
    public EnvSetup SelectWeightedEnvironment(List<EnvEntry> environments)
    {
        float r = UnityEngine.Random.Range(0f, environments.Sum(e => e.m_weight));
        foreach (var e in environments)
        {
            if (r < e.m_weight) return e.m_env;
            r -= e.m_weight;
        }
        return environments[environments.Count - 1].m_env;
    }

    /// <summary>The forced environment, else the period's pick, seeded by the period, with the overrides where the player stands.</summary>
    public EnvSetup GetCurrentEnvironment()
    {
        if (m_forcedEnvironment != null) return m_forcedEnvironment;
        var list = GetAvailableEnvironments(m_currentBiome);
        if (list == null || list.Count == 0) return null;
        UnityEngine.Random.InitState((int)m_environmentPeriod);
        var env = SelectWeightedEnvironment(list);
        var at = Player.m_localPlayer?.m_position ?? new Vector3();
        foreach (var e in list)
        {
            if (e.m_ashlandsOverride && WorldGenerator.IsAshlands(at.x, at.z)) env = e.m_env;
            if (e.m_deepnorthOverride && WorldGenerator.IsDeepnorth(at.x, at.z)) env = e.m_env;
        }
        return env;
    }
}

public static class WorldGenerator
{
    public static bool IsAshlands(float x, float z) => z < -6000f;
    public static bool IsDeepnorth(float x, float z) => z > 6000f;
}

public static class Utils
{
    private static readonly Camera MainCamera = new Camera();

    /// <summary>The camera, at the local player's position; none without a local player.</summary>
    public static Camera GetMainCamera()
    {
        if (Player.m_localPlayer == null) return null;
        MainCamera.transform.position = Player.m_localPlayer.m_position;
        return MainCamera;
    }
}

public class Player
{
    public static Player m_localPlayer;
    /// <summary>The players loaded on this machine.</summary>
    public static readonly List<Player> s_players = new List<Player>();

    public ZDO m_zdo;
    public Vector3 m_position;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public bool m_sleeping;
    public bool m_dead;

    public static List<Player> GetAllPlayers() => s_players;
    public bool InBed() => m_zdo.GetBool(ZDOVars.s_inBed);
    public bool IsSleeping() => m_sleeping;
    public bool IsDead() => m_dead;
    public Heightmap.Biome GetCurrentBiome() => m_biome;
}

public static class ZDOVars
{
    public static readonly int s_inBed = 1;
}

public struct ZDOID
{
    public long m_id;
    public bool IsNone() => m_id == 0;
}

public class ZDO
{
    public ZDOID m_uid;
    private readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();

    public bool GetBool(int hash, bool defaultValue = false) => m_bools.TryGetValue(hash, out var v) ? v : defaultValue;
    public void Set(int hash, bool value) => m_bools[hash] = value;
}

public class ZDOMan
{
    public static ZDOMan instance;
    /// <summary>The objects this machine holds: a server holds every player's, a client only those in reach.</summary>
    public readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();

    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out var zdo) ? zdo : null;
}

public class ZNet
{
    public static ZNet instance;

    public class PlayerInfo
    {
        public ZDOID m_characterID;
    }

    public bool m_isServer;
    /// <summary>Everyone connected.</summary>
    public readonly List<PlayerInfo> m_players = new List<PlayerInfo>();

    public bool IsServer() => m_isServer;
    public List<PlayerInfo> GetPlayerList() => m_players;

    public List<ZDO> GetAllCharacterZDOS() =>
        m_players.Select(p => ZDOMan.instance.GetZDO(p.m_characterID)).Where(z => z != null).ToList();
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    public long m_id = 1;
    private readonly Dictionary<string, List<Delegate>> m_functions = new Dictionary<string, List<Delegate>>();

    public void Register<T1, T2>(string name, Action<long, T1, T2> f)
    {
        if (!m_functions.TryGetValue(name, out var list)) m_functions[name] = list = new List<Delegate>();
        list.Add(f);
    }

    /// <summary>Recorded, then handed to every handler registered here under that name.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        HostLog.Write("rpc " + methodName + " " + string.Join(" ", parameters));
        if (m_functions.TryGetValue(methodName, out var list))
            foreach (var f in list) f.DynamicInvoke(new object[] { m_id }.Concat(parameters).ToArray());
    }
}

public class MessageHud
{
    public static MessageHud instance;

    public enum MessageType { TopLeft = 1, Center = 2 }

    public void ShowMessage(MessageType type, string text, int amount, object icon, bool flag1, bool flag2) =>
        HostLog.Write("message " + type + ": " + text);
}

public class PlayerProfile
{
    /// <summary>Host: whether the player has a bed of their own.</summary>
    public bool m_customSpawnPoint = true;
    public bool HaveCustomSpawnPoint() => m_customSpawnPoint;
}

public class Game
{
    public static Game instance;
    public PlayerProfile m_playerProfile = new PlayerProfile();
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class Chat
{
    public static Chat instance;
    public bool m_focus;
    public bool HasFocus() => m_focus;
}

// The UI's flags, each set by the host.
public static class Console
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public static class TextInput
{
    public static bool s_visible;

    // Not inlined, or ClockDaddy's Harmony postfix would never reach its callers.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => s_visible;
}

public static class Minimap
{
    public static bool s_open;
    public static bool IsOpen() => s_open;
}

public static class Hud
{
    public static bool s_userHidden;
    public static bool IsUserHidden() => s_userHidden;
}

public static class InventoryGui
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public static class Menu
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public static class StoreGui
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}
