/*
 * Harmony patches here change statuses and interactions by class. For a Tech Priest they skip
 * stamina grants, FasterBoi, infinite stamina, a listed set of healing and stamina afflictions and
 * Hunger reductions, and they zero one status slot on every update. Other classes get status
 * values raised or zeroed, both as reported by GetCurrentStatus and in currentStatuses after each
 * UpdateNormalStatuses. For a local wolf outside the day segment, the cannibal checks are forced
 * true, finishing the interaction calls GetEaten, other players' BecomeHuman is skipped and
 * UpdateName is replaced. Each prefix returns true to run the original and false to skip it.
 */
using Peak.Afflictions;
using UnityEngine;
using HarmonyLib;
using PeakClassMod.Utils;

namespace PeakClassMod.Patches
{
    // ============================================================
    // ==================== PATCHES DE AFLICCIONES ================
    // ============================================================

    [HarmonyPatch(typeof(Affliction_FasterBoi), "OnApplied")]
    public class TechPriestFasterBoiBlock
    {
        static bool Prefix(Affliction_FasterBoi __instance)
        {
            // Runs the original when the affliction has no character or the character is not a
            // Tech Priest, and skips it only for a Tech Priest.
            return __instance?.character == null || !ClassCheckUtil.IsTechPriest(__instance.character);
        }
    }

    // ============================================================
    // ==================== PATCHES DE STAMINA ====================
    // ============================================================

    [HarmonyPatch(typeof(Character), "AddExtraStamina")]
    public class TechPriestExtraStaminaPatch
    {
        /// <summary>
        /// Skipping AddExtraStamina means a Tech Priest never gains extra stamina through this
        /// call.
        /// </summary>
        static bool Prefix(Character __instance)
        {
            return __instance == null || !ClassCheckUtil.IsTechPriest(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), "SetExtraStamina")]
    public class TechPriestExtraStaminaPatch_Set
    {
        /// <summary>
        /// SetExtraStamina is blocked as well, so extra stamina cannot be written directly either.
        /// </summary>
        static bool Prefix(Character __instance)
        {
            return __instance == null || !ClassCheckUtil.IsTechPriest(__instance);
        }
    }

    [HarmonyPatch(typeof(CharacterAfflictions), "SubtractStatus")]
    public class TechPriestNoHungerReliefPatch
    {
        /// <summary>
        /// Only Hunger is protected here. Every other status type is still subtracted normally for
        /// a Tech Priest.
        /// </summary>
        static bool Prefix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType)
        {
            if (__instance?.character == null) return true;

            if (ClassCheckUtil.IsTechPriest(__instance.character))
            {
                if (statusType == CharacterAfflictions.STATUSTYPE.Hunger)
                {
                    return false; // Bloquear reducción de Hunger
                }
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(CharacterAfflictions), "AddAffliction")]
    public class TechPriestBlockAfflictionsPatch
    {
        /// <summary>
        /// Both a missing character and a null affliction fall through, so the original handles
        /// those cases.
        /// </summary>
        static bool Prefix(CharacterAfflictions __instance, Affliction affliction)
        {
            if (__instance?.character == null || affliction == null)
                return true;

            // For a Tech Priest the listed affliction types are refused before they reach the
            // list. Any other affliction is added as usual.
            if (ClassCheckUtil.IsTechPriest(__instance.character))
            {
                // Lista de aflicciones bloqueadas
                if (affliction is Affliction_AddBonusStamina ||
                    affliction is Affliction_InfiniteStamina ||
                    affliction is Affliction_RadiateInfiniteStam ||
                    affliction is Affliction_FasterBoi ||
                    affliction is Affliction_HealAll ||
                    affliction is Affliction_ClearAllStatus ||
                    affliction is Affliction_NoHunger)
                {
                    return false; // Bloquear aflicción
                }
            }
            return true;
        }
    }

    // Bloquear aplicación de Affliction_InfiniteStamina (omnistamina)
    [HarmonyPatch(typeof(Affliction_InfiniteStamina), "OnApplied")]
    public class TechPriestInfiniteStaminaPatch
    {
        /// <summary>
        /// Also guards OnApplied, so an InfiniteStamina that got into the list by another route
        /// does not take effect.
        /// </summary>
        static bool Prefix(Affliction_InfiniteStamina __instance)
        {
            return __instance?.character == null || !ClassCheckUtil.IsTechPriest(__instance.character);
        }
    }

    // Bloquear actualización de Affliction_InfiniteStamina
    [HarmonyPatch(typeof(Affliction_InfiniteStamina), "UpdateEffect")]
    public class TechPriestInfiniteStaminaPatch_Update
    {
        /// <summary>
        /// Skipping UpdateEffect every tick stops an already present InfiniteStamina from acting on
        /// a Tech Priest.
        /// </summary>
        static bool Prefix(Affliction_InfiniteStamina __instance)
        {
            return __instance?.character == null || !ClassCheckUtil.IsTechPriest(__instance.character);
        }
    }

    /// <summary>
    /// Postfixes run after the original, so they adjust the value or the array the game has just
    /// computed.
    /// </summary>
    [HarmonyPatch(typeof(CharacterAfflictions))]
    public static class ClassStatusOverride_Patch
    {
        [HarmonyPatch("GetCurrentStatus")]
        [HarmonyPostfix]
        public static void GetCurrentStatusPostfix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, ref float __result)
        {
            // Without a character no class can be checked, so the result is left untouched.
            if (__instance?.character == null) return;

            // Sobrescribir interpretación visual de Curse
            if (statusType == CharacterAfflictions.STATUSTYPE.Curse)
            {
                // The General and Medic floors apply only to the local character and only while
                // that class is active. For example, a General whose Curse reads 0.1 is reported
                // as 0.35, while 0.5 stays 0.5.
                if (__instance.character.IsLocal && ClassManager.IsGeneralActive() && ClassCheckUtil.IsGeneral(__instance.character))
                {
                    if (__result < ClassBalance.GENERAL_CURSE_MIN)
                        __result = ClassBalance.GENERAL_CURSE_MIN;
                }
                else if (__instance.character.IsLocal && ClassManager.IsMedicActive() && ClassCheckUtil.IsMedic(__instance.character))
                {
                    // The Medic floor works the same way with 0.15, for example 0.05 becomes 0.15.
                    if (__result < ClassBalance.MEDIC_CURSE)
                        __result = ClassBalance.MEDIC_CURSE;
                }
            }

            // Sobrescribir interpretación visual de Poison (para Mushroom)
            if (statusType == CharacterAfflictions.STATUSTYPE.Poison &&
                ClassCheckUtil.IsMushroom(__instance.character))
            {
                // Unlike the floors above, this override and the next one apply to any character
                // of that class, local or not.
                __result = 0f; // Esconder Poison del juego
            }

            // Sobrescribir interpretación visual de Spores (para Gobelintado)
            if (statusType == CharacterAfflictions.STATUSTYPE.Spores &&
                ClassCheckUtil.IsGobelin(__instance.character))
            {
                __result = 0f; // Esconder Spores del juego
            }
        }

        [HarmonyPatch("UpdateNormalStatuses")]
        [HarmonyPostfix]
        public static void UpdateNormalStatusesPostfix(CharacterAfflictions __instance)
        {
            // A null currentStatuses array is skipped, since every branch below indexes into it.
            if (__instance?.character == null || __instance.currentStatuses == null) return;

            Character character = __instance.character;

            // 🔹 BLOQUEO PARA TECH PRIEST (índice 7)
            if (ClassCheckUtil.IsTechPriest(character))
            {
                int weightIndex = (int)CharacterAfflictions.STATUSTYPE.Weight;
                // This runs after every UpdateNormalStatuses, so whatever the game accumulates in
                // slot 7 is reset to 0 on each update.
                __instance.currentStatuses[weightIndex] = 0f;
            }

            // 🔹 BLOQUEO PARA MUSHROOM (índice 3)
            if (ClassCheckUtil.IsMushroom(character))
            {
                int poisonIndex = (int)CharacterAfflictions.STATUSTYPE.Poison;
                // Mushroom has slot 3 zeroed on every update, alongside Poison being reported as 0
                // by GetCurrentStatus.
                __instance.currentStatuses[poisonIndex] = 0f;
            }

            // 🔹 BLOQUEO PARA GOBELIN (índice 10)
            if (ClassCheckUtil.IsGobelin(character))
            {
                int sporesIndex = (int)CharacterAfflictions.STATUSTYPE.Spores;
                // Gobelin has slot 10 zeroed on every update, alongside Spores being reported as 0
                // by GetCurrentStatus.
                __instance.currentStatuses[sporesIndex] = 0f;
            }

            // 🔸 FIX VISUAL PARA MEDIC (👒)
            if (character.IsLocal && ClassManager.IsMedicActive() && ClassCheckUtil.IsMedic(character))
            {
                int curseIndex = (int)CharacterAfflictions.STATUSTYPE.Curse;
                // Slot 5 (Curse) gets the same 0.15 floor for the local Medic as GetCurrentStatus
                // reports, for example 0.1 becomes 0.15.
                if (__instance.currentStatuses[curseIndex] < ClassBalance.MEDIC_CURSE)
                {
                    __instance.currentStatuses[curseIndex] = ClassBalance.MEDIC_CURSE;
                }
            }
            // The General floor is checked after the Medic floor. If both applied, the higher 0.35
            // would end up in slot 5.
            if (character.IsLocal && ClassManager.IsGeneralActive() && ClassCheckUtil.IsGeneral(character))
            {
                int curseIndex = (int)CharacterAfflictions.STATUSTYPE.Curse;
                if (__instance.currentStatuses[curseIndex] < ClassBalance.GENERAL_CURSE_MIN)
                {
                    __instance.currentStatuses[curseIndex] = ClassBalance.GENERAL_CURSE_MIN;
                }
            }
        }
    }

    // ============================================================
    // ================== PATCHES DE CUSTOMIZATION ===============
    // ============================================================

    [HarmonyPatch(typeof(CharacterCustomization), "BecomeHuman")]
    public static class CharacterCustomization_BecomeHuman_Patch
    {
        /// <summary>
        /// Only the local player's view changes. The wolf must be alive, DaySegmentUtils must
        /// report that it is not day, and the customization must belong to someone else.
        /// </summary>
        static bool Prefix(CharacterCustomization __instance)
        {
            Character localChar = Character.localCharacter;

            // 🔥 SOLO afecta al local si es wolf y no es de día (noche, tarde, noon)
            if (localChar != null &&
                ClassCheckUtil.IsWolf(localChar) &&
                !DaySegmentUtils.IsDay() &&
                !localChar.IsGhost &&
                __instance != null)
            {
                // The owning Character is looked up in the parents first, then on the same object.
                Character customizationChar = __instance.GetComponentInParent<Character>()
                                            ?? __instance.GetComponent<Character>();

                // Ignora BecomeHuman en la customization de otro jugador
                if (customizationChar != null && customizationChar != localChar)
                {
                    // BecomeHuman is skipped on other players, so a BecomeChicken applied by
                    // UpdateNamePrefix is not reverted while the condition holds.
                    return false;
                }
            }

            return true; // los demás casos siguen normal
        }
    }

    // ============================================================
    // ================== PATCHES DE INTERACTIBLES ================
    // ============================================================

    [HarmonyPatch(typeof(CharacterInteractible))]
    public static class CharacterInteractible_Cannibal_Patch
    {
        // IsCannibal
        [HarmonyPatch("IsCannibal")]
        [HarmonyPrefix]
        private static bool IsCannibalPrefix(CharacterInteractible __instance, ref bool __result)
        {
            // This is the shared wolf condition: a living local wolf outside the day segment, with
            // a target that is another player and not a bot.
            Character localChar = Character.localCharacter;

            // 🔥 SOLO afecta si es wolf y no es de día (noche, tarde, noon)
            if (localChar != null &&
                ClassCheckUtil.IsWolf(localChar) &&
                !DaySegmentUtils.IsDay() &&
                !localChar.IsGhost &&
                __instance != null &&
                __instance.character != null &&
                __instance.character != localChar &&
                !__instance.character.isBot)
            {
                // __result is what the skipped original returns, so every other player counts as a
                // cannibal target.
                __result = true;
                return false;
            }

            return true;
        }

        // IsPrimaryInteractible
        [HarmonyPatch("IsPrimaryInteractible")]
        [HarmonyPrefix]
        private static bool IsPrimaryInteractiblePrefix(CharacterInteractible __instance, Character interactor, ref bool __result)
        {
            // The interactor is used when given, and the local character otherwise. A remote wolf
            // interactor therefore also passes the condition.
            Character localChar = interactor ?? Character.localCharacter;

            // 🔥 SOLO afecta si es wolf y no es de día (noche, tarde, noon)
            if (localChar != null &&
                ClassCheckUtil.IsWolf(localChar) &&
                !DaySegmentUtils.IsDay() &&
                !localChar.IsGhost &&
                __instance != null &&
                __instance.character != null &&
                __instance.character != localChar &&
                !__instance.character.isBot)
            {
                // Forcing true makes the other player the primary interaction target for the wolf.
                __result = true;
                return false;
            }

            return true;
        }

        // IsConstantlyInteractable
        [HarmonyPatch("IsConstantlyInteractable")]
        [HarmonyPrefix]
        private static bool IsConstantlyInteractablePrefix(CharacterInteractible __instance, Character interactor, ref bool __result)
        {
            Character localChar = interactor ?? Character.localCharacter;

            // 🔥 SOLO afecta si es wolf y no es de día (noche, tarde, noon)
            if (localChar != null &&
                ClassCheckUtil.IsWolf(localChar) &&
                !DaySegmentUtils.IsDay() &&
                !localChar.IsGhost &&
                __instance != null &&
                __instance.character != null &&
                __instance.character != localChar &&
                !__instance.character.isBot)
            {
                // Forcing true keeps the interaction available continuously while the condition
                // holds.
                __result = true;
                return false;
            }

            return true;
        }

        // Interact_CastFinished
        [HarmonyPatch("Interact_CastFinished")]
        [HarmonyPrefix]
        private static bool Interact_CastFinishedPrefix(CharacterInteractible __instance, Character interactor)
        {
            // Unlike the checks above, this one also requires the interactor to be local and does
            // not exclude bots.
            Character localChar = interactor ?? Character.localCharacter;

            // 🔥 SOLO afecta si es wolf y no es de día (noche, tarde, noon) y el local
            if (localChar != null &&
                ClassCheckUtil.IsWolf(localChar) &&
                !DaySegmentUtils.IsDay() &&
                !localChar.IsGhost &&
                localChar.IsLocal &&
                __instance != null &&
                __instance.character != null &&
                __instance.character != localChar)
            {
                // The private GetEaten is called by reflection with the wolf as eater, and the
                // original finish step is then skipped.
                Traverse.Create(__instance)
                        .Method("GetEaten", new object[] { localChar })
                        .GetValue();

                return false;
            }

            return true; // flujo normal
        }
    }

    [HarmonyPatch(typeof(UIPlayerNames))]
    public static class UIPlayerNames_CannibalPatch
    {
        [HarmonyPatch("CanCannibalize")]
        [HarmonyPrefix]
        private static bool CanCannibalizePrefix(Character otherCharacter, ref bool __result)
        {
            // This uses the same condition as the CharacterInteractible checks, but always with
            // the local character, since no interactor is passed here.
            Character localChar = Character.localCharacter;

            // 🔥 SOLO afecta si es wolf y no es de día (noche, tarde, noon)
            if (localChar != null &&
                ClassCheckUtil.IsWolf(localChar) &&
                !DaySegmentUtils.IsDay() &&
                !localChar.IsGhost &&
                otherCharacter != null &&
                !otherCharacter.isBot &&
                otherCharacter != localChar)
            {
                // Forcing true lets the name UI treat every other non-bot player as
                // cannibalizable.
                __result = true;
                return false;
            }

            return true;
        }

        [HarmonyPatch("UpdateName")]
        [HarmonyPrefix]
        private static bool UpdateNamePrefix(UIPlayerNames __instance, int index, Vector3 position, bool visible, int speakingAmplitude)
        {
            // While the wolf condition holds, this prefix replaces UpdateName entirely. Every exit
            // inside the block returns false, so the original never runs.
            Character localChar = Character.localCharacter;

            // 🔥 SOLO afecta si es wolf y no es de día (noche, tarde, noon)
            if (localChar != null &&
                ClassCheckUtil.IsWolf(localChar) &&
                !DaySegmentUtils.IsDay() &&
                !localChar.IsGhost)
            {
                if (!Character.localCharacter)
                    return false;

                // An index past the text array would throw, so the update is dropped instead.
                if (index >= __instance.playerNameText.Length)
                    return false;

                PlayerName playerName = __instance.playerNameText[index];

                if (playerName == null ||
                    playerName.characterInteractable == null ||
                    playerName.characterInteractable.character == null)
                    return false;

                Character targetChar = playerName.characterInteractable.character;

                if (targetChar != localChar && !targetChar.isBot)
                {
                    // Players whose customization is not cannibalizable are switched to the
                    // chicken look on every name update.
                    if (targetChar.refs?.customization != null && !targetChar.refs.customization.isCannibalizable)
                    {
                        targetChar.refs.customization.BecomeChicken();
                    }
                }

                if (Camera.main != null)
                {
                    // The name label follows the world position projected into screen space. It is
                    // left where it is when there is no main camera.
                    playerName.transform.position = Camera.main.WorldToScreenPoint(position);
                }

                if (visible)
                {
                    playerName.gameObject.SetActive(true);
                    // Alpha changes by at most 5 per second, so a full fade from 0 to 1 or back
                    // takes about 0.2 seconds.
                    playerName.group.alpha = Mathf.MoveTowards(playerName.group.alpha, 1f, Time.deltaTime * 5f);
                }
                else
                {
                    playerName.group.alpha = Mathf.MoveTowards(playerName.group.alpha, 0f, Time.deltaTime * 5f);
                    // The object is deactivated only once the fade-out is nearly complete, below
                    // 0.01 alpha, so hiding does not cut off abruptly.
                    if (playerName.group.alpha < 0.01f && playerName.gameObject.activeSelf)
                    {
                        playerName.gameObject.SetActive(false);
                    }
                }

                return false;
            }

            return true;
        }
    }
}
