using System;
using TMPro;
using UnityEngine;

namespace PeakTwitchIntegration;

/// <summary>
/// A second PEAK-style bar under the game's HUD for the developer push dummy: its stamina, each
/// affliction it has and the damage it has taken.
/// </summary>
internal static class DeveloperDummyHudFactory
{
	private static readonly STATUSTYPE[] StatusTypes = (STATUSTYPE[])Enum.GetValues(typeof(STATUSTYPE));

	/// <summary>The bar's root, or null while the game's HUD is not there yet.</summary>
	internal static GameObject TryCreate(Character target, string name)
	{
		if (GUIManager.instance == null || GUIManager.instance.hudRoot == null) return null;

		GameObject root = new GameObject("TelveRen Dummy Bar", typeof(RectTransform));
		root.transform.SetParent(GUIManager.instance.hudRoot, false);
		RectTransform rect = (RectTransform)root.transform;
		rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.zero;
		rect.anchoredPosition = new Vector2(40f, 150f);
		rect.sizeDelta = new Vector2(640f, 80f);
		TextMeshProUGUI text = root.AddComponent<TextMeshProUGUI>();
		text.fontSize = 22f;
		text.raycastTarget = false;

		DummyBar bar = root.AddComponent<DummyBar>();
		bar.Target = target;
		bar.Title = name;
		bar.Text = text;
		bar.Last = Array.ConvertAll(StatusTypes, type => target.refs.afflictions.GetCurrentStatus(type));
		bar.Refresh();
		return root;
	}

	private sealed class DummyBar : MonoBehaviour
	{
		internal Character Target;
		internal string Title;
		internal TMP_Text Text;
		internal float[] Last;
		private float _damage;

		private void Update()
		{
			// The bar goes with its dummy.
			if (Target == null) Destroy(gameObject);
			else Refresh();
		}

		internal void Refresh()
		{
			string line = $"{Title}\nSTAMINA {Percent(Target.data.currentStamina)}";
			for (int i = 0; i < StatusTypes.Length; i++)
			{
				float value = Target.refs.afflictions.GetCurrentStatus(StatusTypes[i]);
				// Damage taken is the sum of every increase of an affliction.
				if (value > Last[i]) _damage += value - Last[i];
				Last[i] = value;
				if (value > 0f) line += $"   {StatusTypes[i].ToString().ToUpperInvariant()} {Percent(value)}";
			}
			Text.text = line + $"   DAMAGE TAKEN {Percent(_damage)}";
		}

		private static string Percent(float value) => Mathf.RoundToInt(value * 100f) + "%";
	}
}
