// Each test loads the plugin from a fresh config folder and enters a world through the example host.
using System;
using System.IO;
using Huginn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class WorldTest : IDisposable
{
    protected readonly string Dir = Directory.CreateTempSubdirectory("huginn").FullName;
    protected readonly StringWriter Out = new StringWriter();
    protected HuginnPlugin Plugin;

    protected WorldTest()
    {
        System.Console.SetOut(Out);
        Start();
    }

    /// <summary>Loads the plugin, enters the world, lets setup fill it and plays its first frame.</summary>
    protected void Start(string world = "test", long playerId = 1L, Action setup = null)
    {
        Plugin = Host.LoadPlugin(Dir);
        Host.EnterWorld(world);
        Player.m_localPlayer.m_playerID = playerId;
        setup?.Invoke();
        Host.Frame();
    }

    /// <summary>Leaves the world and ends the game, as closing it would.</summary>
    protected void Stop()
    {
        Host.ExitWorld();
        UnityEngine.Object.Destroy(Plugin.gameObject);
        Engine.Reset();
    }

    public void Dispose()
    {
        if (Player.m_localPlayer != null) Stop();
        Directory.Delete(Dir, true);
    }

    protected static Minimap Map => Minimap.instance;

    /// <summary>One frame a little longer than the interval, so a sweep or scan of that interval is due.</summary>
    protected static void After(float interval) { Engine.Step(interval + 0.1f); }

    protected static Minimap.PinData MapPin(float x, float z) => Map.m_pins.Find(p => p.m_pos.x == x && p.m_pos.z == z);

    protected static GameObject Prefab(string name, params Type[] components)
    {
        var go = new GameObject(name, components);
        ZNetScene.instance.m_prefabs.Add(go);
        return go;
    }

    protected static ZDO Spawn(string prefab, float x, float z) => ZDOMan.instance.CreateNewZDO(new Vector3(x, 0f, z), prefab.GetStableHashCode());

    /// <summary>A world object of the prefab with a network view and a T whose m_nview is that view.</summary>
    protected static T Placed<T>(string prefab, float x, float z) where T : Component
    {
        var go = new GameObject(prefab + "(Clone)");
        go.transform.position = new Vector3(x, 0f, z);
        var view = go.AddComponent<ZNetView>();
        view.m_zdo = Spawn(prefab, x, z);
        T c = go.AddComponent<T>();
        typeof(T).GetField("m_nview")?.SetValue(c, view);
        return c;
    }

    protected static void Upsert(string id, string category, float x, float z, string name = "")
    {
        Net.Upsert(new SharedPin { Id = id, Category = category, Name = name, Pos = new Vector3(x, 0f, z) });
    }

    protected string PinsFile(string world = "test") => Path.Combine(Dir, "Huginn", world + ".pins.dat");
}
