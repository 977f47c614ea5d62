/*
 * Loads the plugin: binds config, sets up Net and PinCleanup, applies all Harmony patches, and
 * creates a hidden runner that lives across scene loads. Each frame the runner detects entering or
 * leaving a world, resets every module's state on those edges, and runs the per-module ticks.
 * Server ticks (portals, boats, structures, saving) run when ZNet reports a server, and map ticks
 * run when a minimap exists, so a host runs both. Each tick is isolated by a try/catch and can be
 * timed for the slow-tick log.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace Huginn
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class HuginnPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "belvanex.huginn";
        public const string PluginName = "Huginn Map";
        public const string PluginVersion = "1.0.7";

        internal static ManualLogSource Log;
        private readonly Harmony _harmony = new Harmony(PluginGuid);

        private void Awake()
        {
            Log = Logger;
            // Cfg.Init runs first, so the Cfg entries that the runner's ticks read are already
            // bound when Update starts.
            Cfg.Init(Config);
            Net.Init();
            PinCleanup.Init();
            _harmony.PatchAll();

            // The runner object survives scene loads and is hidden and not saved, so its Update
            // keeps driving ticks through menus and world changes.
            var go = new GameObject("Huginn_Runner");
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<HuginnRunner>();
            Log.LogInfo("Huginn Map v" + PluginVersion + " loaded.");
        }

        private void OnDestroy()
        {
            if (_harmony != null)
                _harmony.UnpatchSelf();
        }
    }

    internal class HuginnRunner : MonoBehaviour
    {
        private bool _active;
        private float _reconcileTimer;
        /// <summary>
        /// Starting at -1 makes the first active frame reconcile whenever PinBoard.Version differs
        /// from it.
        /// </summary>
        private int _reconciledVersion = -1;
        // Report a tick to the slow-tick diag (Cfg.LogSlowTicks) when it exceeds this, in ms.
        private const double SlowTickMs = 3.0;
        private static int _warns;
        /// <summary>
        /// One stopwatch is enough, because the ticks run one after another on the main thread.
        /// </summary>
        private static readonly System.Diagnostics.Stopwatch _sw = new System.Diagnostics.Stopwatch();

        private void Update()
        {
            var now = Time.time;
            var wasActive = _active;
            var isActive = Env.WorldActive;
            // Edge detection ensures OnEnter and OnExit run once per transition, not every frame.
            if (isActive && !wasActive)
            {
                _active = true;
                OnEnter();
            }
            else if (!isActive && wasActive)
            {
                _active = false;
                OnExit();
            }
            if (!isActive) return;

            if (Env.IsServer)
            {
                Net.EnsureLoaded();
                Tick("Portals", now, Portals.Tick);
                Tick("Boats", now, Boats.Tick);
                Tick("Structures", now, Structures.Tick);
                Net.MaybeSave(now);
            }

            if (Env.HasMinimap)
            {
                Tick("PinCleanup", PinCleanup.MaybePurgeOnLoad);
                Tick("Scanner", now, Scanner.Tick);
                Tick("MapShare", now, MapShare.Tick);
                // Reconcile on a version change, or every 0.5s.
                if (PinBoard.Version != _reconciledVersion || now - _reconcileTimer > 0.5f)
                {
                    _reconcileTimer = now;
                    _reconciledVersion = PinBoard.Version;
                    Tick("PinBoard", PinBoard.Reconcile);
                }
                Tick("PinFilterUI", PinFilterUI.Tick);
            }
        }

        // ---------- Per-tick hitch diag (Cfg.LogSlowTicks) ----------

        private static bool Diag { get { return Cfg.LogSlowTicks != null && Cfg.LogSlowTicks.Value; } }

        private static void Tick(string name, float now, System.Action<float> body)
        {
            var diag = Diag;
            if (diag) _sw.Restart();
            try { body(now); }
            catch (System.Exception ex) { Warn(name, ex); return; }
            Report(diag, name);
        }

        private static void Tick(string name, System.Action body)
        {
            var diag = Diag;
            if (diag) _sw.Restart();
            try { body(); }
            catch (System.Exception ex) { Warn(name, ex); return; }
            Report(diag, name);
        }

        private static void Report(bool diag, string name)
        {
            if (!diag) return;
            _sw.Stop();
            var ms = _sw.Elapsed.TotalMilliseconds;
            // Only ticks of 3 ms or more are reported, and only while LogSlowTicks is on.
            if (ms >= SlowTickMs)
                HuginnPlugin.Log.LogWarning("[slow] " + name + " tick took " + ms.ToString("F1") + " ms");
        }

        private void OnEnter()
        {
            Icons.Reset();
            PinBoard.Reset();
            MapShare.Reset();
            WorldScan.Reset();
            Boats.Reset();
            Portals.Reset();
            Structures.Reset();
            PinCleanup.Reset();
            Visibility.Reset();
            PinFilterUI.Reset();
            // The server's store is loaded before a host client asks for its snapshot in the next
            // step.
            if (Env.IsServer) Net.EnsureLoaded();
            // Only clients with a minimap request a snapshot; a dedicated server skips it.
            if (Env.HasMinimap) Net.RequestSnapshot();
            HuginnPlugin.Log.LogInfo("Huginn active.");
        }

        private void OnExit()
        {
            // Net.OnWorldUnload runs before the resets, while the module state is still intact.
            if (Env.IsServer) Net.OnWorldUnload();
            Icons.Reset();
            PinBoard.Reset();
            MapShare.Reset();
            WorldScan.Reset();
            Boats.Reset();
            Portals.Reset();
            Structures.Reset();
            PinCleanup.Reset();
            Visibility.Reset();
            PinFilterUI.Reset();
        }

        private static void Warn(string where, System.Exception e)
        {
            // The counter is shared by every tick and never reset, so at most 20 warnings are
            // logged in total.
            if (_warns++ < 20) HuginnPlugin.Log.LogWarning(where + " tick error: " + e.Message);
        }
    }
}
