/*
 * Keeps the wanted shared pins by id in Desired and mirrors them onto the game's Minimap in
 * Reconcile. Callers change Desired through SetDesired, RemoveDesired, SetChecked and ReplaceAll,
 * each of which bumps Version; nothing reaches the map until Reconcile runs. Applied records the
 * game pin made for each id and the category it was built from. With that record Reconcile can
 * update pins in place, rebuild them on a category change and remove those unwanted, hidden or
 * dormant.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Huginn
{
    // Desired pins (from all sources: own discoveries + imported sharers) reconciled against the
    // game's map pins.
    internal static class PinBoard
    {
        /// <summary>
        /// The category is stored beside the PinData because a changed category needs a pin rebuilt
        /// through Icons.MakePin rather than edited in place.
        /// </summary>
        private sealed class Live { public Minimap.PinData Data; public string Category; }

        private static readonly Dictionary<string, SharedPin> Desired = new Dictionary<string, SharedPin>();
        private static readonly Dictionary<string, Live> Applied = new Dictionary<string, Live>();
        private static Minimap _lastMinimap;

        // Bumped on every Desired mutation.
        public static int Version { get; private set; }
        private static void Touch()
        {
            // unchecked makes the counter wrap from int.MaxValue to int.MinValue instead of
            // throwing, even in a checked build.
            unchecked { Version++; }
        }

        // World changed (new Minimap instance): drop state so pins get re-applied to the new view.
        public static void Reset()
        {
            Desired.Clear();
            Applied.Clear();
            _lastMinimap = null;
            Touch();
        }

        public static bool Has(string id) { return Desired.ContainsKey(id); }

        public static bool HasSameCategory(string id, string category)
        {
            SharedPin pin;
            return Desired.TryGetValue(id, out pin) && pin.Category == category;
        }

        /// <summary>
        /// Also compares RegrowTicks, so a pin whose regrow time changed gives false here even
        /// where HasSameCategory gives true.
        /// </summary>
        public static bool Matches(string id, string category, long regrowTicks)
        {
            SharedPin pin;
            return Desired.TryGetValue(id, out pin) && pin.Category == category
                && pin.RegrowTicks == regrowTicks;
        }

        /// <summary>
        /// Dormant while the game clock's ticks are below RegrowTicks. RegrowTicks of zero or less,
        /// or no ZNet instance, means never dormant.
        /// </summary>
        private static bool IsDormant(SharedPin pin)
        {
            return pin.RegrowTicks > 0 && ZNet.instance != null
                && ZNet.instance.GetTime().Ticks < pin.RegrowTicks;
        }

        public static List<SharedPin> Snapshot()
        {
            return new List<SharedPin>(Desired.Values);
        }

        public static void SnapshotInto(List<SharedPin> buffer)
        {
            buffer.Clear();
            foreach (SharedPin pin in Desired.Values) buffer.Add(pin);
        }

        // True if this map pin belongs to a Huginn-managed (shared) pin.
        public static bool IsManaged(Minimap.PinData pin)
        {
            // Compares by reference, so only the exact PinData objects Reconcile created count;
            // another pin at the same spot is not managed.
            foreach (Live live in Applied.Values)
            {
                if (ReferenceEquals(live.Data, pin)) return true;
            }
            return false;
        }

        public static void SetDesired(SharedPin pin)
        {
            Desired[pin.Id] = pin;
            Touch();
        }

        public static void RemoveDesired(string id)
        {
            if (Desired.Remove(id)) Touch();
        }

        public static void SetChecked(string id, bool isChecked)
        {
            SharedPin pin;
            if (Desired.TryGetValue(id, out pin)) pin.Checked = isChecked;
            Touch();
        }

        // Toggles the checked ("cleared") state of the nearest visible applied pin within radius
        // and tells the server, so the state is shared with every sharer.
        public static void ToggleClearedAt(Vector3 world, float radius)
        {
            string bestId = null;
            Live bestLive = null;
            // Because best starts at radius, only pins strictly closer qualify. Example: radius 10
            // with pins at XZ distances 4, 7 and 12 picks the one at 4. Pins without a UI element
            // are still considered.
            float best = radius;
            foreach (KeyValuePair<string, Live> kv in Applied)
            {
                Minimap.PinData pin = kv.Value.Data;
                if (pin == null) continue;
                RectTransform ui = pin.m_uiElement;
                if (ui != null && !ui.gameObject.activeInHierarchy) continue; // filtered out of the map
                float d = Utils.DistanceXZ(world, pin.m_pos);
                if (d < best) { best = d; bestId = kv.Key; bestLive = kv.Value; }   // nearest wins
            }
            SharedPin shared;
            // If the nearest applied pin's id has left Desired since the last Reconcile, nothing
            // is toggled.
            if (bestId == null || !Desired.TryGetValue(bestId, out shared)) return;
            bool now = !shared.Checked;
            shared.Checked = now;          // keep desired in sync — Reconcile diffs against it
            bestLive.Data.m_checked = now;            // flip the live ui immediately
            if (Minimap.instance != null) Minimap.instance.m_pinUpdateRequired = true;
            Net.SetChecked(bestId, now);              // checked = used, for every sharer
        }

        /// <summary>
        /// Duplicate ids in the input keep the last pin. Applied is untouched, so the next
        /// Reconcile updates or removes map pins by diff.
        /// </summary>
        public static void ReplaceAll(IEnumerable<SharedPin> pins)
        {
            Desired.Clear();
            foreach (SharedPin pin in pins) Desired[pin.Id] = pin;
            Touch();
        }

        public static void Reconcile()
        {
            Minimap minimap = Minimap.instance;
            if (minimap == null) return;

            // The old PinData objects belong to the previous Minimap, so they are forgotten rather
            // than removed, and every desired pin is recreated on the new map.
            if (!ReferenceEquals(_lastMinimap, minimap))
            {
                Applied.Clear();
                _lastMinimap = minimap;
            }

            // 1) Add / update desired pins.
            foreach (KeyValuePair<string, SharedPin> kv in Desired)
            {
                SharedPin shared = kv.Value;

                // Hidden or dormant pins leave the map but stay in Desired, so a later Reconcile
                // restores them once visible or due.
                if (!Visibility.IsVisible(shared.Category) || IsDormant(shared))
                {
                    Live live;
                    if (Applied.TryGetValue(kv.Key, out live))
                    {
                        if (live.Data != null) minimap.RemovePin(live.Data);
                        Applied.Remove(kv.Key);
                    }
                    continue;
                }

                Live existing;
                if (Applied.TryGetValue(kv.Key, out existing))
                {
                    if (existing.Category != shared.Category)
                    {
                        // The checked flag is copied onto the rebuilt pin so a cleared state
                        // survives the category change.
                        minimap.RemovePin(existing.Data);
                        existing.Data = Icons.MakePin(shared);
                        existing.Data.m_checked = shared.Checked;
                        existing.Category = shared.Category;
                        minimap.m_pinUpdateRequired = true;
                    }
                    else
                    {
                        Minimap.PinData pin = existing.Data;
                        if (pin.m_pos != shared.Pos) pin.m_pos = shared.Pos;
                        if (pin.m_name != shared.Name) pin.m_name = shared.Name ?? string.Empty;
                        if (pin.m_checked != shared.Checked)   // received check flag → redraw checkmark
                        { pin.m_checked = shared.Checked; minimap.m_pinUpdateRequired = true; }
                    }
                }
                else
                {
                    Minimap.PinData pin = Icons.MakePin(shared);
                    pin.m_checked = shared.Checked;
                    Applied[kv.Key] = new Live { Data = pin, Category = shared.Category };
                    if (shared.Checked) minimap.m_pinUpdateRequired = true;   // new pin born checked
                }
            }

            // 2) Remove pins that are no longer desired.
            List<string> stale = null;
            // Stale ids are gathered first because Applied cannot change while it is enumerated;
            // the list is allocated only when something is stale.
            foreach (KeyValuePair<string, Live> kv in Applied)
            {
                if (!Desired.ContainsKey(kv.Key))
                {
                    (stale ?? (stale = new List<string>())).Add(kv.Key);
                }
            }
            if (stale != null)
            {
                foreach (string id in stale)
                {
                    Live live;
                    if (Applied.TryGetValue(id, out live) && live.Data != null) minimap.RemovePin(live.Data);
                    Applied.Remove(id);
                }
            }
        }
    }
}
