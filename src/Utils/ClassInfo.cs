/*
 * Holds a fixed catalog of the playable classes, each with an id, a display name, hat keywords,
 * short summaries and colour-tagged detail lines. The static constructor fills the list once, and
 * GetAll returns entries in that order. GetById finds an entry by id, ignoring case. GetHatTexture
 * turns an entry's hat keywords into an icon by searching the game's Customization hat options.
 * Found icons are cached per class id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeakClassMod.Utils;

/// <summary>
/// A plain data record with public fields. Every entry is filled in the catalog's static
/// constructor and none is changed afterwards.
/// </summary>
public class ClassInfo
{
    /// <summary>
    /// The lookup key for GetById and the key of the hat texture cache, both compared ignoring
    /// case. Ids can contain punctuation, as "Tech-Priest" does, so callers must pass the exact
    /// spelling apart from case.
    /// </summary>
    public string Id;
    public string DisplayName;
    /// <summary>
    /// Substrings searched for in hat option names, tried in array order. The first keyword that
    /// matches any usable hat wins, so more specific keywords such as "Hat_Bandana" are listed
    /// before short ones like "Captain".
    /// </summary>
    public string[] HatKeywords;
    /// <summary>
    /// Brief plain-text summaries of perks and drawbacks, one per element.
    /// </summary>
    public string[] ShortBullets;
    /// <summary>
    /// Uses Unity rich-text colour tags. Lines starting with "+" share one colour, "*" lines share
    /// another and "-" lines a third, so a new line should copy the tag of its kind.
    /// </summary>
    public string[] DetailedLines;
}

public static class ClassInfoCatalog
{
    /// <summary>
    /// Built once in the static constructor and exposed read-only through GetAll.
    /// </summary>
    private static readonly List<ClassInfo> _classes;
    /// <summary>
    /// Maps a class id to its found hat texture, ignoring case. Only successful lookups are stored,
    /// so a class whose hat is not found is searched again on every call.
    /// </summary>
    private static readonly Dictionary<string, Texture> _hatTextureCache;

    /// <summary>
    /// Returns the live list typed as read-only. A caller could still cast it back to List, so the
    /// catalog relies on callers not doing so.
    /// </summary>
    public static IReadOnlyList<ClassInfo> GetAll()
    {
        return _classes;
    }

    /// <summary>
    /// Returns null for null, empty or any casing of "None", and also for unknown ids. Callers
    /// therefore need a null check either way. For example, "medic" returns the Medic entry.
    /// </summary>
    public static ClassInfo GetById(string classId)
    {
        if (string.IsNullOrEmpty(classId) || classId.Equals("None", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // A linear scan over the dozen or so entries, returning the first id that matches ignoring
        // case.
        for (int i = 0; i < _classes.Count; i++)
        {
            if (_classes[i].Id.Equals(classId, StringComparison.OrdinalIgnoreCase))
            {
                return _classes[i];
            }
        }
        return null;
    }

    /// <summary>
    /// Returns a cached texture when one is present. Otherwise it searches the Customization
    /// singleton's hats, caches the first hit and returns it. It returns null when info is null,
    /// the singleton or its hat list is missing, nothing matches or any exception is thrown.
    /// </summary>
    public static Texture GetHatTexture(ClassInfo info)
    {
        if (info == null)
        {
            return null;
        }
        Texture value;
        // Texture is a Unity object, so a cached texture that Unity has since destroyed compares
        // equal to null. In that case the search runs again and the entry is overwritten.
        if (_hatTextureCache.TryGetValue(info.Id, out value) && value != null)
        {
            return value;
        }
        // Any exception raised while reading the customization data is swallowed, and the method
        // falls through to return null without caching.
        try
        {
            Customization instance = Zorro.Core.Singleton<Customization>.Instance;
            if (instance == null || instance.hats == null)
            {
                return null;
            }
            // The outer loop runs over keywords and the inner loop over hats, so keyword priority
            // beats hat order. For General, a hat whose name contains "Hat_Bandana" is chosen
            // before any "Captain" hat, even if the Captain hat comes earlier in the list.
            foreach (string keyword in info.HatKeywords)
            {
                foreach (CustomizationOption hat in instance.hats)
                {
                    // Matching is a case-insensitive substring test on the option name. Blank
                    // options and options without a texture are skipped, so the returned value is
                    // never null.
                    if (hat != null && !hat.isBlank && hat.texture != null && hat.name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _hatTextureCache[info.Id] = hat.texture;
                        return hat.texture;
                    }
                }
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Runs once before the first use of any member. The cache is created with a case-insensitive
    /// comparer to match the way GetById compares ids.
    /// </summary>
    static ClassInfoCatalog()
    {
        _hatTextureCache = new Dictionary<string, Texture>(StringComparer.OrdinalIgnoreCase);
        // List order is the order GetAll returns. Each Id here must match the ids used elsewhere
        // to pick classes, since GetById compares against these strings.
        _classes = new List<ClassInfo>
        {
            new ClassInfo
            {
                Id = "Scout",
                DisplayName = "Scout",
                HatKeywords = new string[] { "Scoutmaster", "Hat_Scout", "Scout" },
                ShortBullets = new string[] { "Stamina cost x0.8", "Weight impact x0.5", "Hunger x1.7" },
                DetailedLines = new string[] { "<color=#7CFF9B>+ Stamina cost reduced by 20% (x0.8)</color>", "<color=#7CFF9B>+ Carrying weight reduced by 50% (x0.5)</color>", "<color=#FF8585>- Hunger increases 70% faster (x1.7)</color>" }
            },
            new ClassInfo
            {
                Id = "Medic",
                DisplayName = "Medic",
                HatKeywords = new string[] { "MedicHelmet", "Hat_Medic", "Medic" },
                ShortBullets = new string[] { "[H] Heal 10% (10 uses)", "Starts: Medkit + Cure-All", "15% permanent Curse" },
                DetailedLines = new string[] { "<color=#FFE066>* Key [H] : Heal 10% Injury (10 uses, 2s cd)</color>", "<color=#FFE066>* Starts with FirstAidKit & Cure-All</color>", "<color=#FF8585>- Permanent 15% Curse floor</color>" }
            },
            new ClassInfo
            {
                Id = "Tech-Priest",
                DisplayName = "Tech-Priest",
                HatKeywords = new string[] { "Hat_10_Crab", "Crab" },
                ShortBullets = new string[] { "100% Weight immune", "Starts: 2x ChainShooter", "Cannot eat / heal, Hunger x1.5" },
                DetailedLines = new string[] { "<color=#7CFF9B>+ 100% immune to Weight</color>", "<color=#FFE066>* Starts with 2x ChainShooter</color>", "<color=#FF8585>- Cannot consume food, meds or stamina buffs</color>", "<color=#FF8585>- Hunger x1.5 (utilities still usable)</color>" }
            },
            new ClassInfo
            {
                Id = "Mushroomancer",
                DisplayName = "Mushroomancer",
                HatKeywords = new string[] { "Hat_Mushroom", "Mushroom" },
                ShortBullets = new string[] { "Poison immune", "Low stam -> free fungus (+2% Curse)", "Starts: 3 Shroomberries" },
                DetailedLines = new string[] { "<color=#7CFF9B>+ 100% immune to Poison</color>", "<color=#7CFF9B>+ At <=5% stamina: spawns a utility fungus</color>", "<color=#FFE066>* Starts with 3 random Shroomberries</color>", "<color=#FF8585>- +2% Curse per generated fungus</color>" }
            },
            new ClassInfo
            {
                Id = "GreatEpee",
                DisplayName = "GreatEpee",
                HatKeywords = new string[] { "Hat_Propeller", "Propeller" },
                ShortBullets = new string[] { "Permanent speed boost", "Falls asleep every 30-60s" },
                DetailedLines = new string[] { "<color=#7CFF9B>+ Permanent FasterBoi movement speed boost</color>", "<color=#FF8585>- Narcolepsy: falls asleep every 30-60s</color>" }
            },
            new ClassInfo
            {
                Id = "Rogue",
                DisplayName = "Rogue",
                HatKeywords = new string[] { "NinjaHeadband", "Hat_NinjaHeadband", "Ninja", "Headband" },
                ShortBullets = new string[] { "Infinite air jumps (uses stam)", "Starts: 2x RopeSpool", "Stamina cost x1.7" },
                DetailedLines = new string[] { "<color=#7CFF9B>+ Infinite mid-air jumps (uses stamina)</color>", "<color=#FFE066>* Starts with 2x RopeSpool</color>", "<color=#FF8585>- All stamina costs x1.7</color>" }
            },
            new ClassInfo
            {
                Id = "General",
                DisplayName = "General",
                HatKeywords = new string[] { "Hat_Bandana", "Hat_Captain", "Bandana", "Captain" },
                ShortBullets = new string[] { "35% permanent Curse", "Hunger x2.0 & Weight x2.0" },
                DetailedLines = new string[] { "<color=#FF8585>- Permanent 35% Curse floor</color>", "<color=#FF8585>- Hunger x2.0 and Weight x2.0</color>", "<color=#FFE066>* Hardcore challenge class</color>" }
            },
            new ClassInfo
            {
                Id = "Astronaut",
                DisplayName = "Astronaut",
                HatKeywords = new string[] { "Hat_Astronaut", "Astronaut" },
                ShortBullets = new string[] { "Super jump + low gravity (1.8s)", "Sprint x1.7, BalloonBunch", "Hunger x1.3" },
                DetailedLines = new string[] { "<color=#7CFF9B>+ Super jump (1200) & 1.8s low-gravity glide</color>", "<color=#7CFF9B>+ Sprint x1.7 (max walk speed 1.6)</color>", "<color=#FFE066>* Starts with BalloonBunch</color>", "<color=#FF8585>- Hunger x1.3</color>" }
            },
            new ClassInfo
            {
                Id = "Gobelin",
                DisplayName = "Gobelin",
                HatKeywords = new string[] { "Hat_Midsummer", "Midsummer", "FlowerCrown", "Gobelin" },
                ShortBullets = new string[] { "Size x0.5, Spores immune", "Infinite Blowgun (+5% Curse/shot)", "Natural food only" },
                DetailedLines = new string[] { "<color=#7CFF9B>+ Size x0.5 & 100% Spores/Chaos immune</color>", "<color=#7CFF9B>+ Infinite Blowgun (+5% Curse per shot)</color>", "<color=#FFE066>* Starts with Blowgun & MagicBean</color>", "<color=#FF8585>- Cannot eat packaged food</color>" }
            },
            new ClassInfo
            {
                Id = "Wolf",
                DisplayName = "Wolf",
                HatKeywords = new string[] { "Hat_WolfEars", "WolfEars", "Wolf_ears", "Wolf" },
                ShortBullets = new string[] { "Day: heal allies, Climb x1.3", "Night: Sprint x1.3, cannibalism", "No backpack" },
                DetailedLines = new string[] { "<color=#7CFF9B>+ Day: Climb x1.3 & heals allies within 10m</color>", "<color=#7CFF9B>+ Night: Sprint x1.3 & cannibalism</color>", "<color=#FF8585>- Night: Hunger x1.3 & hurts nearby allies</color>", "<color=#FF8585>- Cannot wear a backpack</color>" }
            },
            new ClassInfo
            {
                Id = "Cook",
                DisplayName = "Cook",
                HatKeywords = new string[] { "Hat_Chef", "Chef", "Cook" },
                ShortBullets = new string[] { "Cooked food: +25% stamina", "[G]/[F] Pick up portable stove", "Hunger x1.3" },
                DetailedLines = new string[] { "<color=#7CFF9B>+ Cooked food grants +25% stamina & extra</color>", "<color=#FFE066>* Key [G] / [F] : Pick up placed stove</color>", "<color=#FFE066>* Starts with Portable Stove</color>", "<color=#FF8585>- Hunger x1.3, cannot eat raw food</color>" }
            },
            new ClassInfo
            {
                Id = "Jester",
                DisplayName = "Jester",
                HatKeywords = new string[] { "Hat_Jester", "JesterHat", "Jester", "Clown" },
                ShortBullets = new string[] { "[T] Roulette (60s), [Y]/[V] Coin (120s)", "Starts: PandorasBox", "Damage taken x1.2" },
                DetailedLines = new string[] { "<color=#FFE066>* Key [T] : Transmute item roulette (60s cd)</color>", "<color=#FFE066>* Key [Y] / [V] : Coin flip -> 7s inf. stam (120s)</color>", "<color=#FFE066>* Starts with PandorasBox</color>", "<color=#FF8585>- All damage & afflictions taken x1.2</color>" }
            },
            new ClassInfo
            {
                Id = "Plague",
                DisplayName = "Plague",
                HatKeywords = new string[] { "Hat_Plague", "PlagueDoctor", "Plague" },
                ShortBullets = new string[] { "Poison heals Injury (1:1); Tick = +5% stam", "[K] Spawn tick (15m, max 3); feed = Medkit", "Meds hurt! +5-20% wt/tick; 0 tick = bleed" },
                DetailedLines = new string[] { "<color=#7CFF9B>+ Poison immune & converts Poison into Injury heal (1:1)</color>", "<color=#7CFF9B>+ Each tick bite grants +5% extra stamina</color>", "<color=#7CFF9B>+ Feeding your removed tick heals ally (Medkit)</color>", "<color=#FFE066>* Key [K] : Spawn extra tick (15m cd, max 3)</color>", "<color=#FF8585>- Medkits/Bandages/Cure-All inflict Injury instead</color>", "<color=#FF8585>- +5% to +20% Weight per tick; 0 ticks = bleed + 60s regen</color>" }
            }
        };
    }
}
