/*
 * Looks up game items by loosely written names and maps an item to its database key. A
 * case-insensitive dictionary is built from every loaded Item and rebuilt when it is older than
 * five minutes. Get tries an exact key, then a normalized key, then substring matching in either
 * direction. GetDatabaseID searches the item database by reference, then by name, and falls back
 * to the item's own id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Zorro.Core;

namespace PeakClassMod.Utils
{
    public static class ItemCache
    {
        private static Dictionary<string, Item> _byName;
        private static float _lastRefreshTime;

        private static string Normalize(string input)
        {
            if (string.IsNullOrEmpty(input)) return "";
            // Worked example: "Energy-Drink (Clone)" becomes "Energy-Drink(Clone)", then
            // "EnergyDrink(Clone)", then "EnergyDrink", then "energydrink". Spaces go first, so
            // the spaced " (Clone)" suffix is removed too.
            return input.Replace(" ", "").Replace("-", "").Replace("_", "").Replace("(Clone)", "").Trim().ToLowerInvariant();
        }

        public static void Refresh()
        {
            // FindObjectsOfTypeAll also returns prefabs and inactive objects, so items not in the
            // scene are indexed as well.
            _byName = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
            foreach (var it in Resources.FindObjectsOfTypeAll<Item>())
            {
                if (it == null) continue;
                string raw = it.name;
                if (string.IsNullOrEmpty(raw)) continue;
                string cleaned = raw.Replace("(Clone)", "").Trim();
                string norm = Normalize(raw);

                // Each item is stored under its raw, cleaned and normalized names. When names
                // collide, the first item seen keeps the key, except that an item without the
                // clone suffix takes the cleaned and normalized keys from a spawned copy.
                bool isCopy = raw.Contains("(Clone)");
                if (!_byName.ContainsKey(raw)) _byName[raw] = it;
                if (!_byName.ContainsKey(cleaned) || !isCopy && _byName[cleaned].name.Contains("(Clone)")) _byName[cleaned] = it;
                if (!_byName.ContainsKey(norm) || !isCopy && _byName[norm].name.Contains("(Clone)")) _byName[norm] = it;
            }
            _lastRefreshTime = Time.time;
        }

        public static Item Get(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Rebuilds on first use and whenever 300 seconds have passed since the last refresh.
            if (_byName == null || Time.time - _lastRefreshTime > ClassBalance.ITEM_CACHE_DURATION)
                Refresh();

            if (_byName.TryGetValue(name, out var result))
                return result;

            string targetNorm = Normalize(name);
            if (_byName.TryGetValue(targetNorm, out result))
                return result;

            // fuzzy
            foreach (var kv in _byName)
            {
                // The first entry found in dictionary enumeration order wins. A short name can
                // therefore match any longer key that contains it.
                string keyNorm = Normalize(kv.Key);
                if (keyNorm.Contains(targetNorm) || targetNorm.Contains(keyNorm))
                    return kv.Value;
            }

            return null;
        }

        /// <summary>
        /// Returns 0 for a null item. Otherwise it tries three passes over itemLookup: same object
        /// or Equals, case-insensitive name without "(Clone)", then normalized name. Exceptions are
        /// swallowed.
        /// </summary>
        public static ushort GetDatabaseID(Item item)
        {
            if (item == null) return 0;
            try
            {
                var db = SingletonAsset<ItemDatabase>.Instance;
                if (db != null && db.itemLookup != null)
                {
                    // Direct reference lookup
                    foreach (var kvp in db.itemLookup)
                    {
                        if (kvp.Value == item || (kvp.Value != null && kvp.Value.Equals(item)))
                            return kvp.Key;
                    }
                    // Cleaned GameObject name fallback
                    string targetName = item.gameObject.name.Replace("(Clone)", "").Trim();
                    foreach (var kvp in db.itemLookup)
                    {
                        if (kvp.Value != null && string.Equals(kvp.Value.gameObject.name.Replace("(Clone)", "").Trim(), targetName, StringComparison.OrdinalIgnoreCase))
                            return kvp.Key;
                    }
                    string norm = Normalize(targetName);
                    foreach (var kvp in db.itemLookup)
                    {
                        if (kvp.Value != null && Normalize(kvp.Value.gameObject.name) == norm)
                            return kvp.Key;
                    }
                }
            }
            catch { }
            // Reached when no pass matched or the database was unavailable.
            return item.itemID;
        }
    }
}
