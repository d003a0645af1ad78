using System.Collections.Generic;
using UnityEngine;

namespace PeakTwitchIntegration;

/// <summary>
/// Hosts the Cannon Launch coroutines and draws the on-screen countdowns: reward title, target
/// player and whole seconds left, in real time, several at once.
/// </summary>
internal sealed class CannonLaunchRuntime : MonoBehaviour
{
    private readonly List<(int Actor, float EndsAt, string Title)> _countdowns = new();
    private GUIStyle _style;

    internal void ShowCountdown(int actorNumber, int seconds, string rewardTitle) =>
        _countdowns.Add((actorNumber, Time.unscaledTime + seconds, rewardTitle));

    internal void ClearCountdowns() => _countdowns.Clear();

    private void Update() => _countdowns.RemoveAll(countdown => Time.unscaledTime >= countdown.EndsAt);

    private void OnGUI()
    {
        if (_countdowns.Count == 0) return;
        _style ??= new GUIStyle(GUI.skin.box) { fontSize = 28, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        for (int i = 0; i < _countdowns.Count; i++)
        {
            var countdown = _countdowns[i];
            int left = Mathf.CeilToInt(countdown.EndsAt - Time.unscaledTime);
            GUI.Box(new Rect((Screen.width - 560f) * 0.5f, 120f + i * 70f, 560f, 60f),
                $"{countdown.Title}: {BestName(countdown.Actor)} in {left}", _style);
        }
    }

    /// <summary>The nickname, else the character name, of the actor's character.</summary>
    private static string BestName(int actorNumber) =>
        PlayerHandler.TryGetCharacter(actorNumber, out Character character) && character != null
            ? BanishmentController.GetBestName(character)
            : "Player " + actorNumber;
}
