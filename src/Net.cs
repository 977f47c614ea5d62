/*
 * Syncs shared pins and explored-map data between clients and the server over one custom RPC, with
 * each package starting with an op byte. Clients send upserts, removes, check toggles and map
 * blobs to the server. The server updates its registry and blob table and broadcasts each change
 * to every peer. It also answers a snapshot request with the full pin and map state for the
 * requester alone. A server that has its own minimap feeds the same packages to HandleClient
 * in-process. The server loads saved state per world on first use and saves dirty state at most
 * every 5 seconds, and also when the world unloads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Huginn
{
    internal static class Net
    {
        const string RpcName = "huginn_v1";
        const byte OP_UPSERT = 1;
        const byte OP_REMOVE = 2;
        const byte OP_SNAPSHOT = 3;   // reply only: full state, sent straight back to the requester
        const byte OP_MAP = 4;
        const byte OP_MAPSNAP = 5;
        const byte OP_CHECK = 6;
        /// <summary>
        /// Sender id used when the server handles its own package. ToPeer delivers packages
        /// addressed to it in-process instead of over the network.
        /// </summary>
        const long LOCAL = long.MinValue;
        /// <summary>
        /// Written negated as the first int of the pins file, so EnsureLoaded can tell a versioned
        /// file from one that starts with a pin count.
        /// </summary>
        const int PinsFileVersion = 2;

        static CustomRPC _rpc;

        public static void Init()
        {
            // Must run before any send, since Broadcast and ToPeer use _rpc.
            _rpc = NetworkManager.Instance.AddRPC(RpcName, RpcServer, RpcClient);
        }

        /// <summary>
        /// Every package starts with the op byte, which both handlers read first.
        /// </summary>
        static ZPackage New(byte op) { var p = new ZPackage(); p.Write(op); return p; }

        static void ToServer(ZPackage pkg)
        {
            // Writing left the position at the end, so the package is rewound before the server
            // reads it locally as LOCAL.
            if (Env.IsServer) { pkg.SetPos(0); HandleServer(LOCAL, pkg); return; }
            if (_rpc != null && ZNet.instance != null)
                _rpc.SendPackage(ZRoutedRpc.instance.GetServerPeerID(), pkg);
        }

        /// <summary>
        /// Takes a builder instead of a package because local delivery needs a second package read
        /// from the start. The builder runs twice when HasMinimap is true.
        /// </summary>
        static void Broadcast(Func<ZPackage> build)
        {
            if (ZNet.instance == null) return;
            _rpc.SendPackage(ZNet.instance.m_peers, build());
            // The server runs HandleServer, not HandleClient, so a host that also
            // has a minimap would never see its own pins without this.
            if (Env.HasMinimap) { var p = build(); p.SetPos(0); HandleClient(0, p); }
        }

        static void ToPeer(long target, ZPackage pkg)
        {
            if (target == LOCAL) { pkg.SetPos(0); HandleClient(0, pkg); return; }
            _rpc.SendPackage(target, pkg);
        }

        // ----- send helpers (client side) -----

        public static void RequestSnapshot() { EnsureLoaded(); ToServer(New(OP_SNAPSHOT)); }

        public static void Upsert(SharedPin pin)
        {
            var p = New(OP_UPSERT);
            pin.Write(p);
            ToServer(p);
        }

        public static void Remove(string id)
        {
            var p = New(OP_REMOVE);
            p.Write(id);
            ToServer(p);
        }

        public static void SetChecked(string id, bool isChecked)
        {
            var p = New(OP_CHECK);
            p.Write(id);
            p.Write(isChecked);
            ToServer(p);
        }

        /// <summary>
        /// The server keeps only the latest blob for each playerId.
        /// </summary>
        public static void SendMap(long playerId, byte[] blob)
        {
            var p = New(OP_MAP);
            p.Write(playerId);
            p.Write(blob);
            ToServer(p);
        }

        // ----- RPC entry points -----

        static IEnumerator RpcServer(long sender, ZPackage pkg)
        {
            // The RPC handlers are coroutines. Both wrappers handle the package right away, then
            // yield once.
            HandleServer(sender, pkg);
            yield return null;
        }

        static IEnumerator RpcClient(long sender, ZPackage pkg)
        {
            HandleClient(sender, pkg);
            yield return null;
        }

        /// <summary>Server-side store of the authoritative pin state.</summary>
        static readonly Dictionary<string, SharedPin> Registry = new Dictionary<string, SharedPin>();
        static readonly Dictionary<long, byte[]> MapBlobs = new Dictionary<long, byte[]>();

        static void HandleServer(long sender, ZPackage pkg)
        {
            // Loads saved state before the first message changes the registry. An op that matches
            // no case is ignored.
            EnsureLoaded();
            var op = pkg.ReadByte();
            switch (op)
            {
                case OP_UPSERT:
                {
                    var pin = SharedPin.Read(pkg, true);
                    // Checked is the server's, not the writer's: re-sending a pin
                    // doesn't reset it to unchecked everywhere.
                    if (Registry.TryGetValue(pin.Id, out var prev)) pin.Checked = prev.Checked;
                    Registry[pin.Id] = pin;
                    // Boats are never saved, so a boat change does not mark the pins file dirty.
                    if (!pin.IsBoat) _dirtyPins = true;
                    // The lambda captures pin, so each call builds a fresh package from the stored
                    // pin.
                    Broadcast(() => { var p = New(OP_UPSERT); pin.Write(p); return p; });
                    break;
                }
                case OP_CHECK:
                {
                    var id = pkg.ReadString();
                    var chk = pkg.ReadBool();
                    // A toggle for an id the server does not hold is dropped and not broadcast.
                    if (Registry.TryGetValue(id, out var p))
                    {
                        p.Checked = chk;
                        if (!p.IsBoat) _dirtyPins = true;
                        Broadcast(() => { var r = New(OP_CHECK); r.Write(id); r.Write(chk); return r; });
                    }
                    break;
                }
                case OP_REMOVE:
                {
                    var id = pkg.ReadString();
                    // The removal is broadcast even when the id was not present, but the file is
                    // marked dirty only if something was removed.
                    if (Registry.Remove(id)) _dirtyPins = true;
                    Broadcast(() => { var r = New(OP_REMOVE); r.Write(id); return r; });
                    break;
                }
                case OP_MAP:
                {
                    // One blob per player; each client merges the others' blobs into its own map.
                    var pid = pkg.ReadLong();
                    var blob = pkg.ReadByteArray();
                    MapBlobs[pid] = blob;
                    _dirtyMap = true;
                    Broadcast(() => { var r = New(OP_MAP); r.Write(pid); r.Write(blob); return r; });
                    break;
                }
                case OP_SNAPSHOT:
                {
                    // Only the requester receives the full state.
                    SendSnapshotTo(sender);
                    break;
                }
            }
        }

        /// <summary>
        /// Sends two packages, pins first and then map blobs. Each holds a count followed by that
        /// many entries.
        /// </summary>
        static void SendSnapshotTo(long target)
        {
            var p = New(OP_SNAPSHOT);
            p.Write(Registry.Count);
            foreach (var pin in Registry.Values) pin.Write(p);
            ToPeer(target, p);

            var m = New(OP_MAPSNAP);
            m.Write(MapBlobs.Count);
            foreach (var kv in MapBlobs) { m.Write(kv.Key); m.Write(kv.Value); }
            ToPeer(target, m);
        }

        // ----- client receive -----

        static void HandleClient(long sender, ZPackage pkg)
        {
            // Applies server messages to PinBoard and merges map blobs.
            var op = pkg.ReadByte();
            switch (op)
            {
                case OP_UPSERT:
                    PinBoard.SetDesired(SharedPin.Read(pkg, true));
                    break;
                case OP_CHECK:
                {
                    var id = pkg.ReadString();
                    var chk = pkg.ReadBool();
                    PinBoard.SetChecked(id, chk);
                    break;
                }
                case OP_REMOVE:
                    PinBoard.RemoveDesired(pkg.ReadString());
                    break;
                case OP_SNAPSHOT:
                {
                    int n = pkg.ReadInt();
                    var list = new List<SharedPin>(n);
                    for (int i = 0; i < n; i++) list.Add(SharedPin.Read(pkg, true));
                    // A snapshot replaces the whole board instead of adding to it.
                    PinBoard.ReplaceAll(list);
                    break;
                }
                case OP_MAP:
                {
                    var pid = pkg.ReadLong();
                    var blob = pkg.ReadByteArray();
                    // The local player's own blob is skipped, since that data already comes from
                    // this client's map.
                    if (pid != Env.LocalPlayerId) MapShare.ApplyRemote(blob);
                    break;
                }
                case OP_MAPSNAP:
                {
                    int n = pkg.ReadInt();
                    for (int i = 0; i < n; i++)
                    {
                        var pid = pkg.ReadLong();
                        var blob = pkg.ReadByteArray();
                        if (pid != Env.LocalPlayerId) MapShare.ApplyRemote(blob);
                    }
                    break;
                }
            }
        }

        // ----- persistence: dedicated/host only -----
        // One pins file and one map file per world, under the config folder.

        static string SaveDir
        {
            get
            {
                var p = Path.Combine(Paths.ConfigPath, "Huginn");
                // Creates the folder on each access, so the file paths are always writable
                // locations.
                Directory.CreateDirectory(p);
                return p;
            }
        }

        /// <summary>
        /// One file per world. Example: a world named "My:World" gives "My_World.pins.dat" on
        /// systems where ':' is not allowed in file names.
        /// </summary>
        static string PinsFile { get { return Path.Combine(SaveDir, Sanitize(Env.WorldName) + ".pins.dat"); } }
        static string MapFile { get { return Path.Combine(SaveDir, Sanitize(Env.WorldName) + ".map.dat"); } }

        static string Sanitize(string name)
        {
            // Each character not allowed in file names becomes '_'.
            foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name;
        }

        static bool _loaded;

        public static void EnsureLoaded()
        {
            // Runs only on the server and only once ZNet is ready. _loaded is set before reading,
            // so a failed load is not retried for this world.
            if (_loaded || !Env.IsServer || !Env.ZNetReady) return;
            _loaded = true;

            try
            {
                if (File.Exists(PinsFile))
                {
                    var p = new ZPackage(File.ReadAllBytes(PinsFile));
                    // A negative leading int is a version marker: files that lack it are the
                    // original format.
                    int first = p.ReadInt();
                    bool current; int n;
                    // Example: a first int of -2 means a versioned file that counts as current
                    // because 2 >= 2, and the pin count follows. A first int of 5 means the older
                    // layout with 5 pins, read in the older format.
                    if (first < 0) { current = -first >= PinsFileVersion; n = p.ReadInt(); }
                    else { current = false; n = first; _dirtyPins = true; } // resave with a version marker
                    for (int i = 0; i < n; i++)
                    {
                        var pin = SharedPin.Read(p, current);
                        if (pin.IsBoat) { _dirtyPins = true; continue; } // a boat left over from an older build; migrate it away
                        if (!pin.IsPortal && !string.IsNullOrEmpty(pin.Name)) { pin.Name = ""; _dirtyPins = true; } // only portals carry names
                        Registry[pin.Id] = pin;
                    }
                }
                if (File.Exists(MapFile))
                {
                    var p = new ZPackage(File.ReadAllBytes(MapFile));
                    // The map file holds a count, then that many pairs of player id and blob.
                    int n = p.ReadInt();
                    for (int i = 0; i < n; i++)
                    {
                        var pid = p.ReadLong();
                        var blob = p.ReadByteArray();
                        MapBlobs[pid] = blob;
                    }
                }
                HuginnPlugin.Log.LogInfo(string.Format(
                    "Loaded {0} pins, {1} map blobs for '{2}'.", Registry.Count, MapBlobs.Count, Env.WorldName));
            }
            catch (Exception e)
            {
                HuginnPlugin.Log.LogWarning("Failed to load saved data: " + e.Message);
                // Keep the saved files as they were: the next save rewrites them from what was read.
                foreach (var f in new[] { PinsFile, MapFile }) if (File.Exists(f)) File.Copy(f, f + ".bak", true);
            }
        }

        static float _lastSave;

        public static void MaybeSave(float now)
        {
            if (!Env.IsServer) return;
            if (!_dirtyPins && !_dirtyMap) return;
            // Example: if the last save was at 9.0 and data is dirty at 12.0, the next save waits
            // until 14.0.
            if (now - _lastSave < 5f) return;
            _lastSave = now;
            Save();
        }

        /// <summary>
        /// Writes only the parts that are dirty. The flags are cleared after a successful write, so
        /// after a failed write MaybeSave tries again.
        /// </summary>
        public static void Save()
        {
            if (!Env.IsServer) return;
            try
            {
                if (_dirtyPins)
                {
                    var p = new ZPackage();
                    var keep = new List<SharedPin>();
                    foreach (var v in Registry.Values) if (!v.IsBoat) keep.Add(v); // boats are per-session, never persisted
                    // The version is written negated, then the count of pins kept.
                    p.Write(-PinsFileVersion); p.Write(keep.Count);
                    foreach (var v in keep) v.Write(p);
                    File.WriteAllBytes(PinsFile, p.GetArray());
                    _dirtyPins = false;
                }
                if (_dirtyMap)
                {
                    var p = new ZPackage();
                    p.Write(MapBlobs.Count);
                    foreach (var kv in MapBlobs) { p.Write(kv.Key); p.Write(kv.Value); }
                    File.WriteAllBytes(MapFile, p.GetArray());
                    _dirtyMap = false;
                }
            }
            catch (Exception e)
            {
                HuginnPlugin.Log.LogWarning("Failed to save data: " + e.Message);
            }
        }

        static bool _dirtyPins, _dirtyMap;

        /// <summary>
        /// Saves, then clears the state and _loaded, so the next world loads its own files rather
        /// than inheriting this one's data.
        /// </summary>
        public static void OnWorldUnload()
        {
            Save();
            Registry.Clear();
            MapBlobs.Clear();
            _loaded = false;
        }
    }
}
