/*
 * Registers five Jotunn console commands and runs an optional automatic purge once per world. The
 * purge command and MaybePurgeOnLoad share PurgeForeignPins, which removes map pins whose owner id
 * is non-zero and not the local player's. huginn.clearpins removes pins by distance but asks
 * PinBoard.IsManaged to spare the pins PinBoard placed. The other commands only read game state
 * and write it to the console and the BepInEx log. Reset clears the once-per-world flag so the
 * automatic purge can run again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Huginn
{
    // Map cleanup and diagnostic console commands: remove pins copied onto your map from other
    // players (their m_ownerID differs from yours), clear pins around you, and log pin, location
    // and hovered-object details.
    internal static class PinCleanup
    {
        // Read-only diagnostic: summarize all map pins (type, owner, sample names) to the log.
        private sealed class DumpCommand : ConsoleCommand
        {
            public override string Name { get { return "huginn.dumppins"; } }
            public override string Help { get { return "Log a summary of all map pins (type, owner, names) for diagnostics."; } }
            /// <summary>
            /// Groups pins by the integer value of their type. Each group counts all its pins,
            /// foreign ones (a non-zero owner other than the local player) and pins with m_save
            /// set, and keeps up to six distinct non-empty names as a sample.
            /// </summary>
            public override void Run(string[] args)
            {
                Minimap map = Minimap.instance;
                Player me = Player.m_localPlayer;
                if (map == null || me == null) { Console.instance?.Print("Huginn: no map loaded."); return; }
                long self = me.GetPlayerID();
                var groups = new Dictionary<int, (int count, int foreign, int saved, HashSet<string> names)>();
                foreach (Minimap.PinData pin in map.m_pins)
                {
                    if (pin == null) continue;
                    int t = (int)pin.m_type;
                    var g = groups.TryGetValue(t, out var cur) ? cur : (count: 0, foreign: 0, saved: 0, names: new HashSet<string>());
                    g.count++;
                    if (pin.m_ownerID != 0 && pin.m_ownerID != self) g.foreign++;
                    if (pin.m_save) g.saved++;
                    // The count is checked before adding, so at most six names are kept, and a
                    // repeated name does not grow the set.
                    if (g.names.Count < 6 && !string.IsNullOrEmpty(pin.m_name)) g.names.Add(pin.m_name);
                    // The tuple is a value type, so the updated copy must be written back, while
                    // the names set is a reference shared by both copies.
                    groups[t] = g;
                }
                Console.instance?.Print($"Huginn: {map.m_pins.Count} pins across {groups.Count} type(s):");
                HuginnPlugin.Log.LogInfo($"=== huginn.dumppins: {map.m_pins.Count} pins ===");
                foreach (var kv in groups)
                {
                    var g = kv.Value;
                    string sample = g.names.Count > 0 ? string.Join(", ", g.names) : "(unnamed)";
                    string line = $"  PinType {kv.Key}: {g.count} pins (foreign={g.foreign}, saved={g.saved}) e.g. [{sample}]";
                    Console.instance?.Print(line);
                    HuginnPlugin.Log.LogInfo(line);
                }
            }
        }

        // Diagnostic: log every placed location name with its biome, sorted.
        // Optional filter narrows to names/biomes containing the given substring.
        private sealed class LocationsCommand : ConsoleCommand
        {
            public override string Name { get { return "huginn.locations"; } }
            public override string Help { get { return "Log all world Location names grouped by biome (optionally filtered): huginn.locations [filter]"; } }
            /// <summary>
            /// Only the first argument is used, as a case-insensitive substring filter on the biome
            /// text or the prefab name. Entries without a prefab name or with a quantity of zero or
            /// less are skipped.
            /// </summary>
            public override void Run(string[] args)
            {
                ZoneSystem zs = ZoneSystem.instance;
                if (zs == null) { Console.instance?.Print("Huginn: ZoneSystem not ready."); return; }
                string filter = args != null && args.Length > 0 ? args[0] : null;
                var rows = new List<string>();
                foreach (var loc in zs.m_locations)
                {
                    if (loc == null || string.IsNullOrEmpty(loc.m_prefabName) || loc.m_quantity <= 0) continue;
                    string biome = loc.m_biome.ToString();
                    bool match = filter == null
                        || biome.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
                        || loc.m_prefabName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
                    // The biome is left-aligned to 26 characters so the prefab names line up.
                    // Because every row starts with it, the sort keeps rows of one biome together
                    // and orders them by prefab name.
                    if (match) rows.Add($"{biome,-26} {loc.m_prefabName} (q{loc.m_quantity})");
                }
                rows.Sort();
                HuginnPlugin.Log.LogInfo($"=== huginn.locations: {rows.Count} placed locations" + (filter != null ? $" matching '{filter}'" : "") + " ===");
                foreach (string r in rows) HuginnPlugin.Log.LogInfo("  " + r);
                Console.instance?.Print($"Huginn: logged {rows.Count} locations to LogOutput.log.");
            }
        }

        // Diagnostic: identify what the player is LOOKING AT — the hovered object's prefab name
        // plus MineRock / MineRock5 / component hints, printed to the console and the log.
        private sealed class LookingAtCommand : ConsoleCommand
        {
            public override string Name { get { return "huginn.lookingat"; } }
            public override string Help { get { return "Print the prefab name of the object you're looking at."; } }
            /// <summary>
            /// Takes the player's hovered object and climbs to its ZNetView for the prefab name,
            /// falling back to the stripped object name if there is none. It then searches that
            /// object's children and parents for a MineRock, then a MineRock5, and describes only
            /// the first kind found. Otherwise it lists the distinct component type names,
            /// including those on inactive children.
            /// </summary>
            public override void Run(string[] args)
            {
                Player me = Player.m_localPlayer;
                GameObject hit = me != null ? me.m_hovering : null;
                if (hit == null) { Console.instance?.Print("Huginn: not looking at anything (aim at it and try again)."); return; }
                ZNetView nz = hit.GetComponentInParent<ZNetView>();
                string prefab = nz != null ? Prefabs.Name(nz) : Prefabs.Strip(hit.name);
                string detail;
                GameObject go = nz != null ? nz.gameObject : hit.gameObject;
                MineRock mr = go.GetComponentInChildren<MineRock>() ?? go.GetComponentInParent<MineRock>();
                MineRock5 m5 = go.GetComponentInChildren<MineRock5>() ?? go.GetComponentInParent<MineRock5>();
                if (mr != null)
                {
                    // An exception from AllDestroyed is reported as false instead of aborting the
                    // command.
                    bool allDead; try { allDead = mr.AllDestroyed(); } catch { allDead = false; }
                    detail = $" [MineRock, removeWhenDestroyed={mr.m_removeWhenDestroyed}, allDestroyed={allDead}]";
                }
                else if (m5 != null)
                {
                    bool allDead; try { allDead = m5.AllDestroyed(); } catch { allDead = false; }
                    // Reports destroyed when either the method or the m_allDestroyed field says
                    // so.
                    detail = $" [MineRock5, allDestroyed={allDead || m5.m_allDestroyed}]";
                }
                else
                {
                    var names = new HashSet<string>();
                    foreach (MonoBehaviour c in go.GetComponentsInChildren<MonoBehaviour>(true)) if (c != null) names.Add(c.GetType().Name);
                    detail = " [components: " + (names.Count > 0 ? string.Join(", ", names) : "none") + "]";
                }
                Console.instance?.Print("Huginn: looking at '" + prefab + "'" + detail);
                HuginnPlugin.Log.LogInfo("[LookingAt] " + prefab + detail);
            }
        }

        // Remove every map pin that another player owns (pins copied during map exchange).
        private sealed class PurgeCommand : ConsoleCommand
        {
            public override string Name { get { return "huginn.purgeforeignpins"; } }
            public override string Help { get { return "Remove pins copied onto your map from other players (cartography table). Your own pins and Huginn's pins are kept."; } }
            /// <summary>
            /// Both the map and the local player are required, since ownership is judged against
            /// the player's id. The printed count is PurgeForeignPins' return value.
            /// </summary>
            public override void Run(string[] args)
            {
                if (Minimap.instance == null || Player.m_localPlayer == null) { Console.instance?.Print("Huginn: can't purge pins — no map loaded."); return; }
                int removed = PurgeForeignPins();
                Console.instance?.Print($"Huginn: removed {removed} imported foreign pin(s).");
                HuginnPlugin.Log.LogInfo($"huginn.purgeforeignpins removed {removed} pin(s).");
            }
        }

        // Clear every map pin within <radius> of the player, skipping Huginn's managed pins.
        private sealed class ClearRadiusCommand : ConsoleCommand
        {
            public override string Name { get { return "huginn.clearpins"; } }
            public override string Help { get { return "huginn.clearpins <radius> — remove map pins within <radius> meters of you. Affects your own and other mods' pins; Huginn's managed pins are kept."; } }
            public override void Run(string[] args)
            {
                Minimap map = Minimap.instance;
                Player me = Player.m_localPlayer;
                if (map == null || me == null) { Console.instance?.Print("Huginn: no map loaded."); return; }
                // Parsing uses the invariant culture, so "12.5" reads the same under any system
                // locale. A missing, unparsable, zero or negative radius prints usage and removes
                // nothing.
                if (args == null || args.Length < 1
                    || !float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float radius) || radius <= 0f)
                {
                    Console.instance?.Print("Usage: huginn.clearpins <radius>   e.g. huginn.clearpins 50");
                    return;
                }
                Vector3 c = me.transform.position;
                // Distances are compared squared on the XZ plane, height is ignored and the edge
                // is inclusive. Example: radius 50 gives r2 2500, and a pin 30 m away on x and 40
                // m on z gives 900 + 1600 = 2500, so it is removed.
                float r2 = radius * radius;
                // Pins are gathered first and removed afterwards, so m_pins is not changed while
                // it is being enumerated.
                List<Minimap.PinData> doomed = null;
                foreach (Minimap.PinData pin in map.m_pins)
                {
                    if (pin == null || PinBoard.IsManaged(pin)) continue;
                    float dx = pin.m_pos.x - c.x, dz = pin.m_pos.z - c.z;
                    if (dx * dx + dz * dz <= r2) (doomed ?? (doomed = new List<Minimap.PinData>())).Add(pin);
                }
                if (doomed == null) { Console.instance?.Print($"Huginn: no removable pins within {radius:0}m."); return; }
                foreach (Minimap.PinData pin in doomed) map.RemovePin(pin);
                Console.instance?.Print($"Huginn: removed {doomed.Count} pin(s) within {radius:0}m.");
                HuginnPlugin.Log.LogInfo($"huginn.clearpins {radius:0} removed {doomed.Count} pin(s).");
            }
        }

        /// <summary>
        /// Set by MaybePurgeOnLoad and cleared only by Reset, so the automatic purge runs at most
        /// once between resets.
        /// </summary>
        private static bool _purgedThisWorld;

        public static void Init()
        {
            CommandManager.Instance.AddConsoleCommand(new PurgeCommand());
            CommandManager.Instance.AddConsoleCommand(new DumpCommand());
            CommandManager.Instance.AddConsoleCommand(new ClearRadiusCommand());
            CommandManager.Instance.AddConsoleCommand(new LookingAtCommand());
            CommandManager.Instance.AddConsoleCommand(new LocationsCommand());
        }

        public static void Reset() { _purgedThisWorld = false; }

        // Auto-purge once per world after the map loads, if the user opted in.
        public static void MaybePurgeOnLoad()
        {
            // The flag is set only after the config and readiness checks pass, so calls made
            // before the map and player exist return and can try again. Once set, it stays set
            // even if nothing was removed.
            if (_purgedThisWorld) return;
            if (!Cfg.RemoveImportedPinsOnLoad.Value) return;
            if (Minimap.instance == null || Player.m_localPlayer == null) return;
            _purgedThisWorld = true;
            int removed = PurgeForeignPins();
            if (removed > 0) HuginnPlugin.Log.LogInfo($"RemoveImportedPinsOnLoad: cleared {removed} imported foreign pin(s).");
        }

        // Remove every pin owned by another player (non-zero owner id that isn't yours).
        // Returns the number removed.
        public static int PurgeForeignPins()
        {
            Minimap map = Minimap.instance;
            Player me = Player.m_localPlayer;
            if (map == null || me == null) return 0;
            long selfId = me.GetPlayerID();
            List<Minimap.PinData> doomed = null;
            foreach (Minimap.PinData pin in map.m_pins)
            {
                // Pins with owner id zero and the local player's own pins are skipped. Example:
                // with your id 7, pins owned by 0 and 7 stay, and one owned by 9 is collected.
                if (pin == null || pin.m_ownerID == 0 || pin.m_ownerID == selfId) continue;
                (doomed ?? (doomed = new List<Minimap.PinData>())).Add(pin);
            }
            // Returns 0 without allocating when nothing matched; otherwise removal waits until
            // enumeration has finished.
            if (doomed == null) return 0;
            foreach (Minimap.PinData pin in doomed) map.RemovePin(pin);
            return doomed.Count;
        }
    }
}
