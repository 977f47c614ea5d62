/*
 * Adds and removes ore map pins through Harmony patches on the game's mining targets. Damage
 * postfixes on MineRock and MineRock5 react only to hits by the local player and pass the rock's
 * prefab name and position to OnStruck. OnStruck looks the prefab up in the parsed HitPinPrefabs
 * table and sends a new pin to Net.Upsert. The destroy-side patches resolve the pin id in a prefix
 * while the net view is still valid and carry it to the postfix in Harmony's __state. The postfix
 * calls Net.Remove only when the deposit turned out to be gone.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace Huginn
{
    // Map pin "on strike" for ore deposits: a pin is added when the local player hits a configured
    // ore rock, and removed once that deposit is fully destroyed.
    internal static class OreStrike
    {
        // Prefab → icon item + pin label, parsed from the HitPinPrefabs config.
        private static readonly Dictionary<string, Ore> Map = new Dictionary<string, Ore>();

        private sealed class Ore { public string IconItem; public string Label; }

        // Parse HitPinPrefabs ("prefab=IconItem=Label,prefab2=IconItem2=Label2") into Map.
        private static string _raw;
        /// <summary>
        /// Reparses only when the config string differs from the cached _raw, so each hit normally
        /// costs one string compare. Example: "a=b=c, x=y" gives Map["a"] = {IconItem "b", Label
        /// "c"} and skips "x=y" because it has fewer than three parts. Fields past the third are
        /// ignored, and a repeated prefab keeps its last entry.
        /// </summary>
        private static void Refresh()
        {
            if (_raw == Cfg.HitPinPrefabs.Value) return;
            _raw = Cfg.HitPinPrefabs.Value;
            Map.Clear();
            if (string.IsNullOrEmpty(_raw)) return;
            foreach (string raw in _raw.Split(','))
            {
                string e = raw.Trim(); if (e.Length == 0) continue;
                string[] p = e.Split('=');
                if (p.Length >= 3) Map[p[0].Trim()] = new Ore { IconItem = p[1].Trim(), Label = p[2].Trim() };
            }
        }

        // OnStruck adds the pin for a hit deposit, HitPinId builds the pin id, DepositPinId
        // resolves the id used when a deposit is destroyed.
        private static void OnStruck(string prefab, Vector3 pos)
        {
            if (!Cfg.AutoPinResources.Value || prefab == null) return;
            Refresh();
            Ore ore; if (!Map.TryGetValue(prefab, out ore)) return;            // not an ore we've configured
            string id = HitPinId(ore, pos);
            if (PinBoard.Has(id)) return;                                       // already recorded (same deposit, same id)
            // The category carries the icon item while the id carries the label, so prefabs
            // sharing a label and cell share one pin even if their icons differ.
            Net.Upsert(new SharedPin { Id = id, Category = "ore:" + ore.IconItem, Name = string.Empty, Pos = pos });
        }

        private static string HitPinId(string prefab, Vector3 pos)
        {
            if (prefab == null) return null;
            Refresh();
            Ore ore; if (!Map.TryGetValue(prefab, out ore)) return null;
            return HitPinId(ore, pos);
        }
        /// <summary>
        /// Builds the id from the label plus SharedPin.Cell of the position at the ClusterMerge
        /// setting. Hits whose positions give the same cell value and label therefore map to one
        /// id, which OnStruck's PinBoard.Has check turns into a single pin.
        /// </summary>
        private static string HitPinId(Ore ore, Vector3 pos)
            => "ore:" + ore.Label + "@" + SharedPin.Cell(pos, Cfg.ClusterMerge.Value);

        /// <summary>
        /// Tries Scanner.OrePinId first and falls back to the hit-pin id, so destruction can remove
        /// a pin keyed by either source. A null result makes the postfixes skip removal.
        /// </summary>
        private static string DepositPinId(string prefab, Vector3 pos)
            => Scanner.OrePinId(prefab, pos) ?? HitPinId(prefab, pos);

        [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.Damage))]
        private static class MineRock5_Damage_Patch
        {
            static void Postfix(MineRock5 __instance, HitData hit)
            {
                if (__instance == null || hit == null) return;
                if (hit.GetAttacker() != Player.m_localPlayer) return;         // your own hits
                OnStruck(Prefabs.Name(__instance.m_nview), __instance.transform.position);
            }
        }

        // Resolve the pin id before the damage is applied; remove the pin once every part is destroyed.
        [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.DamageArea))]
        private static class MineRock5_DamageArea_Patch
        {
            /// <summary>
            /// Harmony hands the out __state value to the matching postfix; the name and position
            /// are read here, before DamageArea runs.
            /// </summary>
            private static void Prefix(MineRock5 __instance, out string __state)
            {
                __state = null;
                ZNetView n = __instance != null ? __instance.m_nview : null;
                if (n != null && n.IsValid())
                    __state = DepositPinId(Prefabs.Name(n), __instance.transform.position);
            }

            private static void Postfix(MineRock5 __instance, string __state)
            {
                // m_allDestroyed is read after DamageArea has applied its damage, so the pin goes
                // only on the hit that finishes the last part.
                if (__state != null && __instance != null && __instance.m_allDestroyed)
                    Net.Remove(__state);
            }
        }

        [HarmonyPatch(typeof(MineRock), nameof(MineRock.Damage))]
        private static class MineRock_Damage_Patch
        {
            static void Postfix(MineRock __instance, HitData hit)
            {
                if (__instance == null || hit == null) return;
                if (hit.GetAttacker() != Player.m_localPlayer) return;
                OnStruck(Prefabs.Name(__instance.m_nview), __instance.transform.position);
            }
        }

        // Resolve the pin id before the hit; remove the pin when the rock's view is gone or all
        // its parts are destroyed.
        [HarmonyPatch(typeof(MineRock), "RPC_Hit")]
        private static class MineRock_RPC_Hit_Patch
        {
            private static void Prefix(MineRock __instance, out string __state)
            {
                __state = null;
                ZNetView n = __instance != null ? __instance.m_nview : null;
                if (n != null && n.IsValid())
                    __state = DepositPinId(Prefabs.Name(n), __instance.transform.position);
            }

            private static void Postfix(MineRock __instance, string __state)
            {
                if (__state == null || __instance == null) return;
                ZNetView n = __instance.m_nview;
                // A missing or invalid view counts as the rock being gone; otherwise AllDestroyed
                // decides, and an exception from it keeps the pin.
                bool gone = n == null || !n.IsValid();
                if (!gone)
                    try { gone = __instance.AllDestroyed(); } catch { gone = false; }
                if (gone) Net.Remove(__state);
            }
        }

        // Destructible deposits: the id is resolved in the prefix while the view is still valid.
        // If the object spawned on destruction resolves to the same id, the deposit lives on in
        // it, so the pin is kept.
        [HarmonyPatch(typeof(Destructible), nameof(Destructible.Destroy))]
        private static class Destructible_Destroy_Patch
        {
            private static void Prefix(Destructible __instance, out string __state)
            {
                __state = null;
                ZNetView n = __instance != null ? __instance.m_nview : null;
                if (n == null || !n.IsValid()) return;
                Vector3 p = __instance.transform.position;
                __state = DepositPinId(Prefabs.Name(n), p);
                GameObject sp = __instance.m_spawnWhenDestroyed;
                // Both ids are computed at the same position, so a spawned prefab that resolves to
                // the same id clears the state and the postfix leaves the pin alone.
                if (__state != null && sp != null && DepositPinId(sp.name, p) == __state)
                    __state = null;                                            // one deposit, one key
            }

            private static void Postfix(string __state)
            {
                if (__state != null) Net.Remove(__state);
            }
        }
    }
}
