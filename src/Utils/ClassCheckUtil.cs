/*
 * Decides whether a character plays a given class, with one method per class that all follow the
 * same pattern. A character qualifies if it is the local player and ClassManager reports that
 * class active, or if HatUtils.HasAnyHat finds one of the listed hat keywords on it. Only the
 * local player can pass the first branch, so every other player is recognised by hat alone. These
 * keyword arrays are kept apart from ClassInfoCatalog's HatKeywords, so editing one list leaves
 * the other unchanged.
 */
using Photon.Pun;
using UnityEngine;

namespace PeakClassMod.Utils;

public static class ClassCheckUtil
{
    /// <summary>
    /// The null check guards only the ClassManager branch, so a null ch still reaches HasAnyHat.
    /// Because of short-circuit evaluation, the hat lookup is skipped whenever the local class
    /// check already succeeds.
    /// </summary>
    public static bool IsGeneral(Character ch)
    {
        return (ch != null && ch.IsLocal && ClassManager.IsGeneralActive()) || HatUtils.HasAnyHat(ch, new string[] { "Hat_Bandana", "Hat_Captain", "Bandana", "Captain" });
    }

    public static bool IsTechPriest(Character ch)
    {
        return (ch != null && ch.IsLocal && ClassManager.IsTechPriestActive()) || HatUtils.HasAnyHat(ch, new string[] { "Hat_10_Crab", "Hat_Crab", "Crab Hat", "Crab" });
    }

    public static bool IsMedic(Character ch)
    {
        return (ch != null && ch.IsLocal && ClassManager.IsMedicActive()) || HatUtils.HasAnyHat(ch, new string[] { "Hat_Medic", "MedicHelmet", "Medic" });
    }

    public static bool IsMushroom(Character ch)
    {
        return (ch != null && ch.IsLocal && ClassManager.IsMushroomancerActive()) || HatUtils.HasAnyHat(ch, new string[] { "Hat_Mushroom", "Mushroom" });
    }

    public static bool IsRogue(Character ch)
    {
        return (ch != null && ch.IsLocal && ClassManager.IsRogueActive()) || HatUtils.HasAnyHat(ch, new string[] { "Hat_NinjaHeadband", "NinjaHeadband", "Ninja", "Headband" });
    }

    public static bool IsGreatEpee(Character ch)
    {
        return (ch != null && ch.IsLocal && ClassManager.IsGreatEpeeActive()) || HatUtils.HasAnyHat(ch, new string[] { "Hat_Propeller", "Propeller" });
    }

    public static bool IsAstronaut(Character ch)
    {
        return (ch != null && ch.IsLocal && ClassManager.IsAstronautActive()) || HatUtils.HasAnyHat(ch, new string[] { "Hat_Astronaut", "Astronaut" });
    }

    public static bool IsGobelin(Character ch)
    {
        return (ch != null && ch.IsLocal && ClassManager.IsGobelinActive()) || HatUtils.HasAnyHat(ch, new string[] { "Hat_Midsummer", "Midsummer", "Gobelin", "FlowerCrown" });
    }

    public static bool IsScout(Character ch)
    {
        return (ch != null && ch.IsLocal && ClassManager.IsScoutActive()) || HatUtils.HasAnyHat(ch, new string[] { "Hat_Scoutmaster", "Scoutmaster", "Scout" });
    }

    /// <summary>
    /// As in every method here, a remote character has ch.IsLocal false. For example, another
    /// player counts as Wolf only when HasAnyHat matches a keyword such as "WolfEars".
    /// </summary>
    public static bool IsWolf(Character ch)
    {
        return (ch != null && ch.IsLocal && ClassManager.IsWolfActive()) || HatUtils.HasAnyHat(ch, new string[] { "Hat_WolfEars", "WolfEars", "Wolf" });
    }

    public static bool IsCook(Character ch)
    {
        return (ch != null && ch.IsLocal && ClassManager.IsCookActive()) || HatUtils.HasAnyHat(ch, new string[] { "Hat_Chef", "Chef", "Cook" });
    }

    public static bool IsJester(Character ch)
    {
        return (ch != null && ch.IsLocal && ClassManager.IsJesterActive()) || HatUtils.HasAnyHat(ch, new string[] { "Hat_Jester", "JesterHat", "Jester", "Clown" });
    }

    public static bool IsPlague(Character ch)
    {
        return (ch != null && ch.IsLocal && ClassManager.IsPlagueActive()) || HatUtils.HasAnyHat(ch, new string[] { "Hat_Plague", "PlagueDoctor", "Plague" });
    }
}
