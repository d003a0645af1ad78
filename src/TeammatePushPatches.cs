/*
 * Makes CharacterAnimations show a reach pose while TeammatePushController reports a visual push
 * gesture. The reaching flag is forced on only for the duration of each animation call and then
 * restored, so other code still sees the real value.
 */
using HarmonyLib;

namespace PeakTwitchIntegration
{
    [HarmonyPatch(typeof(CharacterAnimations), "Update")]
    internal static class TeammatePushReachAnimationUpdatePatch
    {
        private static void Prefix(Character ___character, out bool __state)
        {
            CharacterData data = ___character != null ? ___character.data : null;
            // Saves the real flag before it may be forced; a null character or missing data saves
            // false.
            __state = data != null && data.isReaching;

            if (data != null && TeammatePushController.IsVisualPushGestureActive(___character))
            {
                data.isReaching = true;
            }
        }

        private static void Postfix(Character ___character, bool __state)
        {
            CharacterData data = ___character != null ? ___character.data : null;
            if (data != null)
            {
                // Restores the saved value, so a character that was not reaching goes back from
                // true to false once Update returns.
                data.isReaching = __state;
            }
        }
    }

    [HarmonyPatch(typeof(CharacterAnimations), "LateUpdate")]
    internal static class TeammatePushReachAnimationLateUpdatePatch
    {
        /// <summary>
        /// Repeats the same save, force and restore steps, because the flag was restored after
        /// Update and LateUpdate needs it forced again.
        /// </summary>
        private static void Prefix(Character ___character, out bool __state)
        {
            CharacterData data = ___character != null ? ___character.data : null;
            __state = data != null && data.isReaching;

            if (data != null && TeammatePushController.IsVisualPushGestureActive(___character))
            {
                data.isReaching = true;
            }
        }

        private static void Postfix(Character ___character, bool __state)
        {
            CharacterData data = ___character != null ? ___character.data : null;
            if (data != null)
            {
                data.isReaching = __state;
            }
        }
    }
}
