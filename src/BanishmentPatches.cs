/*
 * Harmony patches that connect the game to BanishmentController. They rename two localization ids,
 * stop the cross item from cooking, and reapply the cross loot probability after loot data is
 * built or validated. While the controller reports its input or selection window open, they also
 * keep the cursor locked, replace character input sampling, clear UI button presses and skip the
 * paused update. Each patch reads controller state on every call, so closing the window restores
 * normal game behavior on the next call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Photon.Voice.Unity;
using UnityEngine;

namespace PeakTwitchIntegration
{
    [HarmonyPatch(typeof(LocalizedText), nameof(LocalizedText.GetText),
        new Type[] { typeof(string), typeof(bool) })]
    internal static class BanishmentCrossLocalizationPatch
    {
        // Runs after the original lookup and overwrites the result only for these two ids,
        // compared without regard to case. German gets German text, every other language gets
        // English, and any other id keeps the game's text.
        private static void Postfix(string id, ref string __result)
        {
            if (string.Equals(id, "NAME_BANISHMENT CROSS", StringComparison.OrdinalIgnoreCase))
            {
                __result = LocalizedText.CURRENT_LANGUAGE ==
                    LocalizedText.Language.GERMAN
                        ? "Bannkreuz"
                        : "Banishment Cross";
            }
            else if (string.Equals(
                         id,
                         "BANISH GHOST",
                         StringComparison.OrdinalIgnoreCase))
            {
                __result = LocalizedText.CURRENT_LANGUAGE ==
                    LocalizedText.Language.GERMAN
                        ? "Geist verbannen"
                        : "banish ghost";
            }
        }
    }

    [HarmonyPatch(typeof(ItemCooking), "UpdateCookedBehavior")]
    internal static class BanishmentCrossCookingPatch
    {
        /// <summary>
        /// Skipping the cooked update for the Banishment Cross keeps it from being cooked; everything
        /// else cooks as usual.
        /// </summary>
        private static bool Prefix(ItemCooking __instance)
        {
            // A null component or a missing Item gives null, which lets the original cooking
            // update run.
            Item item = __instance != null ? __instance.GetComponent<Item>() : null;
            // Returning false skips UpdateCookedBehavior, and that happens only when itemID equals
            // CrossItemId.
            return item == null || item.itemID != BanishmentController.CrossItemId;
        }
    }

    [HarmonyPatch(typeof(LootData), nameof(LootData.PopulateLootData))]
    internal static class BanishmentCrossLootProbabilityPatch
    {
        private static void Postfix()
        {
            // Runs after PopulateLootData has filled the loot data, so the cross probability is
            // applied on top of freshly built values.
            BanishmentController.ApplyCrossLootProbability();
        }
    }

    [HarmonyPatch(typeof(LootData), nameof(LootData.ValidateSpawnPoolDictionary))]
    internal static class BanishmentCrossValidatedLootProbabilityPatch
    {
        private static void Postfix(Dictionary<ushort, int> spawnPool)
        {
            // Passes the pool the game has just validated, so the controller adjusts that same
            // dictionary.
            BanishmentController.ApplyCrossLootProbability(spawnPool);
        }
    }

    [HarmonyPatch(typeof(CursorHandler), "Update")]
    internal static class BanishmentCursorPatch
    {
        private static bool Prefix()
        {
            if (!BanishmentController.IsSelectionWindowOpen)
            {
                return true;
            }

            // The cursor is forced locked and hidden, and returning false skips
            // CursorHandler.Update so it cannot unlock the cursor while the window is open.
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            return false;
        }
    }

    [HarmonyPatch]
    internal static class BanishmentInputCharacterInputPatch
    {
        private static MethodBase TargetMethod()
        {
            // Names the Sample(bool) overload explicitly so that only this overload gets patched.
            return AccessTools.Method(
                typeof(CharacterInput),
                nameof(CharacterInput.Sample),
                new Type[] { typeof(bool) });
        }

        private static bool Prefix(CharacterInput __instance)
        {
            if (!BanishmentController.IsInputOpen)
            {
                return true;
            }

            // The original sampling is skipped and the controller handles the input instead.
            BanishmentController.SuppressCharacterInput(__instance);
            return false;
        }

        private static void Postfix(CharacterInput __instance)
        {
            // Harmony runs postfixes even when the prefix skipped the original, so this runs on
            // every sample, whether or not input is open.
            BanishmentController.ConsumePauseInput(__instance);
        }
    }

    [HarmonyPatch(typeof(UIInputHandler), nameof(UIInputHandler.Sample))]
    internal static class BanishmentInputUiInputPatch
    {
        private static void Postfix(UIInputHandler __instance)
        {
            if (!BanishmentController.IsInputOpen)
            {
                return;
            }

            // Clears the four presses after Sample sets them, so menus ignore confirm, cancel and
            // tab while input is open.
            __instance.confirmWasPressed = false;
            __instance.cancelWasPressed = false;
            __instance.tabLeftWasPressed = false;
            __instance.tabRightWasPressed = false;
        }
    }

    [HarmonyPatch(typeof(GUIManager), "UpdatePaused")]
    internal static class BanishmentPauseMenuGuardPatch
    {
        private static bool Prefix()
        {
            // Skips UpdatePaused while input is open, so the pause menu cannot change state then.
            return !BanishmentController.IsInputOpen;
        }
    }
}
