/*
 * Keeps the map filter's show/hide choice per pin category, stored in Cfg.PinVisibility as
 * "category=1,category=0". A category seen for the first time takes Cfg.DefaultPinVisible and is
 * stored at once, so a later change of that setting leaves it alone. Reset forgets the state read
 * from the setting, so the next world reads it again.
 */
using System.Collections.Generic;

namespace Huginn
{
    internal static class Visibility
    {
        private static Dictionary<string, bool> _shown;

        public static void Reset() { _shown = null; }

        public static bool IsVisible(string category)
        {
            bool visible;
            if (!Load().TryGetValue(category, out visible)) Set(category, visible = Cfg.DefaultPinVisible.Value);
            return visible;
        }

        public static void Set(string category, bool visible)
        {
            Load()[category] = visible;
            Save();
        }

        public static void SetMany(IEnumerable<string> categories, bool visible)
        {
            var shown = Load();
            foreach (string c in categories) shown[c] = visible;
            Save();
        }

        private static Dictionary<string, bool> Load()
        {
            if (_shown != null) return _shown;
            _shown = new Dictionary<string, bool>();
            // The value is split at the last '=', since a category may hold any other character
            // but ','.
            foreach (string e in (Cfg.PinVisibility.Value ?? "").Split(','))
            {
                int i = e.LastIndexOf('=');
                if (i > 0) _shown[e.Substring(0, i)] = e.Substring(i + 1) == "1";
            }
            return _shown;
        }

        private static void Save()
        {
            var parts = new List<string>();
            foreach (KeyValuePair<string, bool> kv in _shown) parts.Add(kv.Key + (kv.Value ? "=1" : "=0"));
            Cfg.PinVisibility.Value = string.Join(",", parts);
        }
    }
}
