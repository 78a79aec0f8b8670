/*
 * Describes one wheel result: either an item with its database ID, or a hazard with a name, icon,
 * color and the status it applies. Factory methods build each kind, and RandomHazard picks one of
 * four hazards with equal chance.
 */
using UnityEngine;

namespace PeakClassMod.Handlers;

/// <summary>
/// Data for a single roulette card: either an item or a hazard.
/// </summary>
public class RouletteCardData
{
    public Item item;
    public ushort itemID;
    public bool isHazard;

    // For hazard cards:
    public string hazardName;
    public string hazardIcon;
    public Color hazardColor;
    public CharacterAfflictions.STATUSTYPE hazardStatus;

    /// <summary>
    /// An ID of 0 is treated as unset and is looked up from the item, so callers may leave it out.
    /// </summary>
    public static RouletteCardData ItemCard(Item itm, ushort id = 0)
    {
        if (id == 0 && itm != null)
            id = PeakClassMod.Utils.ItemCache.GetDatabaseID(itm);

        return new RouletteCardData
        {
            item = itm,
            itemID = id,
            isHazard = false
        };
    }

    public static RouletteCardData HazardCard(string name, string icon, Color color, CharacterAfflictions.STATUSTYPE status)
    {
        return new RouletteCardData
        {
            isHazard = true,
            hazardName = name,
            hazardIcon = icon,
            hazardColor = color,
            hazardStatus = status
        };
    }

    public static RouletteCardData RandomHazard()
    {
        // Integer Range excludes 4, so r runs from 0 to 3 and each hazard has a one in four
        // chance; 3 falls through to the default POISON case.
        int r = Random.Range(0, 4);
        switch (r)
        {
            case 0: return HazardCard("CURSE", "☠️", new Color(0.85f, 0.10f, 0.95f), CharacterAfflictions.STATUSTYPE.Curse);
            case 1: return HazardCard("BURNING", "🔥", new Color(1.0f, 0.35f, 0.05f), CharacterAfflictions.STATUSTYPE.Hot);
            case 2: return HazardCard("FREEZING", "❄️", new Color(0.20f, 0.75f, 1.0f), CharacterAfflictions.STATUSTYPE.Cold);
            default: return HazardCard("POISON", "☣️", new Color(0.25f, 0.95f, 0.30f), CharacterAfflictions.STATUSTYPE.Poison);
        }
    }
}
