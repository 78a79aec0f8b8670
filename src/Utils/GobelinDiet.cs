/*
 * Sorts game items into natural food, medical supplies, food in general and packaged food, using
 * item names, display names, tag bits and attached action components. IsPackagedFood builds on the
 * other three: it rules out medical items first, then natural ones, and only then tests for food.
 * Name checks are lowercase substring tests, so one keyword can match many item names; a packaged
 * keyword of three letters or fewer must stand as a word of its own.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeakClassMod.Utils;

public static class GobelinDiet
{
    /// <summary>
    /// Exact names, compared ignoring case. They count as natural even when they are not food at
    /// all, such as RopeSpool or ChainShooter.
    /// </summary>
    private static readonly HashSet<string> NaturalItemNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Shroomberry_Red", "Shroomberry_Yellow", "Shroomberry_Purple", "Shroomberry_Blue", "Shroomberry_Green", "ShelfShroom", "BounceShroom", "CloudFungus", "HealingPuffShroom", "PoisonShroom",
        "MagicBean", "HealingDart Variant", "HealingDart", "BalloonBunch", "RopeSpool", "ChainShooter"
    };

    private static readonly string[] NaturalKeywords = new string[]
    {
        "shroom", "mushroom", "berry", "shroomberry", "insect", "bug", "raw", "fish", "meat", "plant",
        "herb", "puff", "spore", "healingpuff", "bean", "magicbean", "worm", "fly", "centipede", "beetle",
        "grub", "root", "seed", "fern", "flower", "cactus", "aloe", "bird", "egg"
    };

    private static readonly string[] PackagedKeywords = new string[]
    {
        "packaged", "bar", "energybar", "granola", "can", "canned", "chips", "cracker", "ration", "soda",
        "cola", "candy", "chocolate", "cookie", "marshmallow", "pie", "drink", "snack", "soup", "tuna",
        "sardine", "noodles", "mre", "bread", "energydrink", "popcorn", "crisps", "pastry", "meatpie", "peanuts",
        "nuts", "jerky", "beef", "cheese", "sausage", "bacon", "sandwich", "burger", "hotdog", "pizza",
        "pasta", "ramen", "cereal", "gum", "cake"
    };

    public static bool IsNaturalFood(Item item)
    {
        if (item == null)
        {
            return false;
        }
        // Strips the "(Clone)" suffix that Unity adds to spawned copies. For example,
        // "Shroomberry_Red(Clone)" becomes "shroomberry_red" and matches the set.
        string goName = (item.name ?? "").Replace("(Clone)", "").Trim().ToLowerInvariant();
        string uiName = (item.UIData?.itemName ?? "").ToLowerInvariant();
        if (NaturalItemNames.Contains(item.name) || NaturalItemNames.Contains(goName))
        {
            return true;
        }
        // Item tag bits 4, 8 or 0x80 each mark an item as natural, whatever its name.
        if (((int)item.itemTags & 4) != 0 || ((int)item.itemTags & 8) != 0 || ((int)item.itemTags & 0x80) != 0)
        {
            return true;
        }
        // Checks both the object name and the display name, so a keyword in either one is enough.
        foreach (string keyword in NaturalKeywords)
        {
            if (goName.Contains(keyword) || uiName.Contains(keyword))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True when the name or display name contains a medical keyword, when any Action_ModifyStatus
    /// changes Injury or Poison, or when the item has Action_ClearAllStatus.
    /// </summary>
    public static bool IsMedicalItem(Item item)
    {
        if (item == null)
        {
            return false;
        }
        string goName = (item.name ?? "").ToLowerInvariant();
        string uiName = (item.UIData?.itemName ?? "").ToLowerInvariant();
        string[] medicalKeywords = new string[] { "bandage", "firstaid", "medkit", "kit", "salve", "splint", "pill", "cure", "healingpuff", "puff" };
        foreach (string keyword in medicalKeywords)
        {
            if (goName.Contains(keyword) || uiName.Contains(keyword))
            {
                return true;
            }
        }
        // Component checks run only after no keyword has matched, so they catch healing items
        // whose names give no hint.
        foreach (Action_ModifyStatus modifyStatus in item.GetComponents<Action_ModifyStatus>())
        {
            if (modifyStatus.statusType == CharacterAfflictions.STATUSTYPE.Injury || modifyStatus.statusType == CharacterAfflictions.STATUSTYPE.Poison)
            {
                return true;
            }
        }
        if (item.GetComponent<Action_ClearAllStatus>() != null)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Medical items are excluded first. Any one of the following then makes an item food: tag bit
    /// 2, an eat, drink or consume animation on either component, a Hunger status modifier, or
    /// Action_RestoreHunger.
    /// </summary>
    public static bool IsFood(Item item)
    {
        if (item == null)
        {
            return false;
        }
        // Without this step, items such as HealingPuffShroom, which also restore status, could be
        // counted as food.
        if (IsMedicalItem(item))
        {
            return false;
        }
        if (((int)item.itemTags & 2) != 0)
        {
            return true;
        }
        Action_PlayAnimation playAnimation = item.GetComponent<Action_PlayAnimation>();
        if (playAnimation != null && !string.IsNullOrEmpty(playAnimation.animationName))
        {
            string animName = playAnimation.animationName.ToLowerInvariant();
            if (animName.Contains("eat") || animName.Contains("drink") || animName.Contains("consume"))
            {
                return true;
            }
        }
        ItemUseFeedback useFeedback = item.GetComponent<ItemUseFeedback>();
        if (useFeedback != null && !string.IsNullOrEmpty(useFeedback.useAnimation))
        {
            string animName = useFeedback.useAnimation.ToLowerInvariant();
            if (animName.Contains("eat") || animName.Contains("drink") || animName.Contains("consume"))
            {
                return true;
            }
        }
        foreach (Action_ModifyStatus modifyStatus in item.GetComponents<Action_ModifyStatus>())
        {
            if (modifyStatus.statusType == CharacterAfflictions.STATUSTYPE.Hunger)
            {
                return true;
            }
        }
        if (item.GetComponent<Action_RestoreHunger>() != null)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// The order decides ties. HealingPuffShroom matches "puff" as medical and is rejected before
    /// the natural check. A non-natural item with tag bit 2 is treated as packaged even if no
    /// packaged keyword appears in its name.
    /// </summary>
    public static bool IsPackagedFood(Item item)
    {
        if (item == null)
        {
            return false;
        }
        if (IsMedicalItem(item))
        {
            return false;
        }
        if (IsNaturalFood(item))
        {
            return false;
        }
        if (IsFood(item))
        {
            return true;
        }
        // Keyword fallback for items that no food test recognised, for example an item whose
        // display name contains "granola" but has no hunger component.
        string goName = (item.name ?? "").Replace("(Clone)", "").Trim().ToLowerInvariant();
        string uiName = (item.UIData?.itemName ?? "").ToLowerInvariant();
        foreach (string keyword in PackagedKeywords)
        {
            if (HasKeyword(goName, keyword) || HasKeyword(uiName, keyword))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A substring test, except that a keyword of three letters or fewer must stand as a word of
    /// its own, so "can" matches "tin can" but not "cannon" or "scanner".
    /// </summary>
    internal static bool HasKeyword(string text, string keyword)
    {
        if (keyword.Length > 3)
        {
            return text.Contains(keyword);
        }
        for (int i = text.IndexOf(keyword, StringComparison.Ordinal); i >= 0; i = text.IndexOf(keyword, i + 1, StringComparison.Ordinal))
        {
            int end = i + keyword.Length;
            if ((i == 0 || !char.IsLetter(text[i - 1])) && (end == text.Length || !char.IsLetter(text[end])))
            {
                return true;
            }
        }
        return false;
    }
}
