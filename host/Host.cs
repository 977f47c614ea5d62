/*
 * The example host: plays the mod loader's and the game's part for HuginnPlugin. It gives the
 * plugin its config folder and creates it as the loader does (Awake runs), starts a world as a
 * host (a server with a minimap and a spawned local player), steps a frame after each line typed
 * on standard input, which goes to the game's console, and at the end of input leaves the world.
 * Usage: Huginn.Host [world] [config folder]
 */
using BepInEx;
using Huginn;
using UnityEngine;

public static class Host
{
    public const float FrameSeconds = 1f / 30f;

    public static HuginnPlugin LoadPlugin(string configPath)
    {
        Paths.ConfigPath = configPath;
        return new GameObject("BepInEx_Manager").AddComponent<HuginnPlugin>();
    }

    public static void EnterWorld(string world)
    {
        ZNet.instance = new ZNet { m_worldName = world };
        ZRoutedRpc.instance = new ZRoutedRpc();
        ZNetScene.instance = new ZNetScene();
        ZDOMan.instance = new ZDOMan();
        ZoneSystem.instance = new ZoneSystem();
        ObjectDB.instance = new ObjectDB();
        WorldGenerator.instance = new WorldGenerator();
        Console.instance = new Console();
        Minimap.instance = new Minimap();
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer.m_playerID = 1L;
    }

    /// <summary>The player and the scene go first, so the frame that sees them gone still has the server to save.</summary>
    public static void ExitWorld()
    {
        Object.Destroy(Player.m_localPlayer.gameObject);
        Player.m_localPlayer = null;
        ZNetScene.instance = null;
        Frame();
        Minimap.instance = null;
        ZNet.instance = null;
        ZDOMan.instance = null;
        ZoneSystem.instance = null;
    }

    public static void Frame() { Engine.Step(FrameSeconds); }

    public static void Main(string[] args)
    {
        LoadPlugin(args.Length > 1 ? args[1] : Paths.ConfigPath);
        EnterWorld(args.Length > 0 ? args[0] : "world");
        Frame();
        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            Console.instance.TryRunCommand(line);
            Frame();
        }
        ExitWorld();
    }
}
