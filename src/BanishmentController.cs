using System.Collections.Generic;
using UnityEngine;

namespace PeakTwitchIntegration;

// SKELETON: to be replaced by the real implementation.
internal sealed class BanishmentController : MonoBehaviour
{
    internal static bool IsInputOpen => false;
    internal static bool IsSelectionWindowOpen => false;
    internal static void ApplyCrossLootProbability() { }
    internal static void ApplyCrossLootProbability(Dictionary<ushort, int> spawnPool) { }
    internal static void SuppressCharacterInput(CharacterInput input) { }
    internal static void ConsumePauseInput(CharacterInput input) { }
    internal static string GetBestName(Character character) => character.characterName;
    internal void Open(BanishmentItemBehaviour item) { }
    internal bool IsActorBanished(int actorNumber) => false;
}
