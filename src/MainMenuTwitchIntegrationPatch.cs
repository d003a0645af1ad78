/*
 * Adds an entry point to the game's main and pause menus through Harmony postfixes, and lets the
 * menu controller suspend the pause handler's Update. The main menu gets an overlay canvas with a
 * corner button whose icon is drawn pixel by pixel into a texture. The pause menu gets a clone of
 * an existing button, relabeled and spliced into explicit navigation. Both paths hand the button
 * to TwitchIntegrationMenuController.Initialize, guard against a second copy, and log failures
 * instead of letting them escape Start.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PeakTwitchIntegration;

[HarmonyPatch(typeof(MainMenu), "Start")]
internal static class MainMenuTwitchIntegrationPatch
{
	private const string RootName = "PeakTwitchIntegration_Menu";

	[HarmonyPostfix]
	private static void Postfix(MainMenu __instance)
	{
		if (__instance == null) return;

		Scene scene = __instance.gameObject.scene;
		// The root's name marks the menu as already built, so a repeated Start in the same scene
		// adds nothing.
		if (!scene.IsValid() || HasMenu(scene)) return;

		try
		{
			AddMenu(scene);
		}
		catch (Exception exception)
		{
			Plugin.Log.LogError(
				$"Could not add the TelveRen menu: {exception}"
			);
		}
	}

	private static bool HasMenu(Scene scene)
	{
		foreach (GameObject root in scene.GetRootGameObjects())
		{
			if (root.name == RootName) return true;
		}

		return false;
	}

	private static void AddMenu(Scene menuScene)
	{
		Texture2D logoTexture = CreateTwitchLogoTexture();
		Sprite logo = Sprite.Create(
			logoTexture,
			new Rect(0f, 0f, logoTexture.width, logoTexture.height),
			new Vector2(0.5f, 0.5f),
			100f
		);
		logo.name = "PEAK Twitch logo";

		var root = new GameObject(RootName, typeof(RectTransform), typeof(Canvas),
			typeof(CanvasScaler), typeof(GraphicRaycaster), typeof(TwitchLogoAssetOwner),
			typeof(TwitchIntegrationMenuController));
		// New objects land in the active scene; moving the root keeps it where HasMenu looks.
		SceneManager.MoveGameObjectToScene(root, menuScene);

		var canvas = root.GetComponent<Canvas>();
		canvas.renderMode = RenderMode.ScreenSpaceOverlay;
		canvas.sortingOrder = 100;

		var scaler = root.GetComponent<CanvasScaler>();
		scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
		scaler.referenceResolution = new Vector2(1920f, 1080f);
		scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
		// Scales against 1920x1080, weighting width and height equally, so the button's 64-unit
		// size follows the screen size.
		scaler.matchWidthOrHeight = 0.5f;

		TwitchLogoAssetOwner logoOwner = root.GetComponent<TwitchLogoAssetOwner>();
		logoOwner.Texture = logoTexture;
		logoOwner.Sprite = logo;

		var buttonObject = new GameObject(
			"OpenTwitchIntegration",
			typeof(RectTransform),
			typeof(CanvasRenderer),
			typeof(Image),
			typeof(Button)
		);
		buttonObject.transform.SetParent(root.transform, false);

		RectTransform rect = buttonObject.GetComponent<RectTransform>();
		// Anchor and pivot at (1,1) pin the button's top-right corner to the screen's top-right
		// corner; the negative offset moves it 22 units left and down.
		rect.anchorMin = Vector2.one;
		rect.anchorMax = Vector2.one;
		rect.pivot = Vector2.one;
		rect.anchoredPosition = new Vector2(-22f, -22f);
		rect.sizeDelta = new Vector2(64f, 64f);

		var image = buttonObject.GetComponent<Image>();
		image.sprite = logo;
		image.preserveAspect = true;
		image.raycastTarget = true;

		var button = buttonObject.GetComponent<Button>();
		button.targetGraphic = image;
		ColorBlock colors = button.colors;
		colors.normalColor = new Color(1f, 1f, 1f, 0.82f);
		colors.highlightedColor = Color.white;
		colors.pressedColor = new Color(0.78f, 0.68f, 0.96f, 1f);
		colors.selectedColor = colors.highlightedColor;
		colors.fadeDuration = 0.08f;
		button.colors = colors;

		root.GetComponent<TwitchIntegrationMenuController>().Initialize(button, buttonObject);

		Plugin.Log.LogInfo("Added the compact Twitch logo button to the main menu.");
	}

	private static Texture2D CreateTwitchLogoTexture()
	{
		const int textureSize = 256;
		var violet = new Color32(145, 70, 255, 255);
		var white = new Color32(255, 255, 255, 255);
		var transparent = new Color32(0, 0, 0, 0);
		var pixels = new Color32[textureSize * textureSize];
		Array.Fill(pixels, transparent);

		// A compact, filled Twitch glitch mark: a violet speech bubble, a white face and
		// two violet eyes.
		var outerPolygon = new[]
		{
			new Vector2(20f, 236f), new Vector2(228f, 236f), new Vector2(228f, 88f),
			new Vector2(180f, 40f), new Vector2(124f, 40f), new Vector2(88f, 4f),
			new Vector2(88f, 40f), new Vector2(20f, 40f),
		};
		var innerPolygon = new[]
		{
			new Vector2(48f, 208f), new Vector2(200f, 208f), new Vector2(200f, 104f),
			new Vector2(164f, 68f), new Vector2(136f, 68f), new Vector2(100f, 32f),
			new Vector2(100f, 68f), new Vector2(48f, 68f),
		};

		// Later fills overwrite earlier ones, so this order sets the layering.
		FillPolygon(pixels, textureSize, outerPolygon, violet);
		FillPolygon(pixels, textureSize, innerPolygon, white);
		FillRectangle(pixels, textureSize, 88, 112, 112, 176, violet);
		FillRectangle(pixels, textureSize, 144, 112, 168, 176, violet);

		var texture = new Texture2D(textureSize, textureSize, TextureFormat.RGBA32, false)
		{
			name = "PEAK Twitch logo",
			filterMode = FilterMode.Bilinear,
			wrapMode = TextureWrapMode.Clamp,
		};
		texture.SetPixels32(pixels);
		// No mipmaps are generated, and the second argument makes the texture non-readable,
		// dropping its CPU-side pixel copy after upload.
		texture.Apply(false, true);
		return texture;
	}

	private static void FillPolygon(
		Color32[] pixels, int textureSize, Vector2[] polygon, Color32 color)
	{
		// Tests each pixel's centre; row y maps to index y*size+x, with y = 0 as the bottom row in
		// Unity textures.
		for (int y = 0; y < textureSize; y++)
		{
			for (int x = 0; x < textureSize; x++)
			{
				if (ContainsPoint(polygon, x + 0.5f, y + 0.5f))
					pixels[y * textureSize + x] = color;
			}
		}
	}

	private static bool ContainsPoint(Vector2[] polygon, float x, float y)
	{
		// Even-odd ray casting: each edge that straddles the point's horizontal line and crosses
		// it to the right flips the result. Edges with both ends on one side, horizontal ones
		// included, are skipped, which also avoids dividing by zero.
		bool inside = false;
		for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
		{
			Vector2 current = polygon[i];
			Vector2 previous = polygon[j];
			if ((current.y > y) == (previous.y > y)) continue;

			float edgeX = (previous.x - current.x) * (y - current.y) /
				(previous.y - current.y) + current.x;
			if (x < edgeX) inside = !inside;
		}

		return inside;
	}

	private static void FillRectangle(
		Color32[] pixels, int textureSize, int left, int bottom, int right, int top,
		Color32 color)
	{
		// Bounds are half-open: 88 to 112 fills 24 columns. Callers must keep the coordinates
		// inside the texture.
		for (int y = bottom; y < top; y++)
		{
			for (int x = left; x < right; x++)
				pixels[y * textureSize + x] = color;
		}
	}
}

[HarmonyPatch(typeof(PauseMenuMainPage), "Start")]
internal static class PauseMenuTwitchIntegrationPatch
{
	private const string ButtonName = "PeakTwitchIntegration_PauseMenuButton";

	[HarmonyPostfix]
	private static void Postfix(PauseMenuMainPage __instance)
	{
		// A controller already on the page means the button was added before.
		if (__instance == null ||
			__instance.GetComponent<TwitchIntegrationMenuController>() != null) return;

		try
		{
			// Reads the private settings button by reflection as the template, else uses the
			// resume button; the clone takes on the template's look and layout.
			var settingsField = AccessTools.Field(typeof(PauseMenuMainPage), "m_settingsButton");
			Button template = settingsField != null
				? settingsField.GetValue(__instance) as Button
				: null;
			if (template is null) template = __instance.resumeButton;

			if (template == null || template.transform.parent == null)
			{
				Plugin.Log.LogWarning(
					"Could not add the Twitch Integration button because the pause " +
					"menu had no usable button template."
				);
				return;
			}

			GameObject buttonObject = UnityEngine.Object.Instantiate(
				template.gameObject,
				template.transform.parent,
				false
			);
			buttonObject.name = ButtonName;
			// The clone starts as the last child; this moves it right after the template, and the
			// clamp keeps the index in range.
			buttonObject.transform.SetSiblingIndex(Mathf.Min(
				template.transform.GetSiblingIndex() + 1,
				buttonObject.transform.parent.childCount - 1
			));

			foreach (LocalizedText localizedText in buttonObject.GetComponentsInChildren<LocalizedText>(true))
				localizedText.enabled = false;

			foreach (TMP_Text label in buttonObject.GetComponentsInChildren<TMP_Text>(true))
			{
				label.text = "TELVEREN";
				label.enableAutoSizing = true;
				label.fontSizeMin = 10f;
			}

			var button = buttonObject.GetComponent<Button>();
			// Clears runtime listeners before the controller takes over the button.
			button.onClick.RemoveAllListeners();
			button.interactable = true;
			ConfigureNavigation(template, button);

			var controller = __instance.gameObject.AddComponent<TwitchIntegrationMenuController>();
			controller.Initialize(button, buttonObject);

			buttonObject.SetActive(true);

			Plugin.Log.LogInfo(
				"Added the TelveRen button to the pause menu."
			);
		}
		catch (Exception exception)
		{
			Plugin.Log.LogError(
				"Could not add the TelveRen button to the pause menu: " +
				$"{exception}"
			);
		}
	}

	private static void ConfigureNavigation(Button template, Button button)
	{
		Navigation templateNavigation = template.navigation;
		// Non-explicit modes need no links set by hand, so copying the template's settings is
		// enough.
		if (templateNavigation.mode != Navigation.Mode.Explicit)
		{
			button.navigation = templateNavigation;
			return;
		}

		// Insert the new button directly below the template in the explicit navigation chain.
		Selectable priorBottom = templateNavigation.selectOnDown;

		// Example: a template leading down to A becomes template, new button, A. Navigation is a
		// struct, so each edited copy must be written back to its Selectable.
		Navigation buttonNavigation = templateNavigation;
		buttonNavigation.selectOnUp = template;
		buttonNavigation.selectOnDown = priorBottom;
		button.navigation = buttonNavigation;

		templateNavigation.selectOnDown = button;
		template.navigation = templateNavigation;

		// Unity's bool conversion is false for a missing or destroyed selectable. A's up link is
		// changed only when A uses explicit navigation.
		if (priorBottom && priorBottom.navigation.mode == Navigation.Mode.Explicit)
		{
			Navigation bottomNavigation = priorBottom.navigation;
			bottomNavigation.selectOnUp = button;
			priorBottom.navigation = bottomNavigation;
		}
	}
}

[HarmonyPatch(typeof(PauseMenuHandler), "Update")]
internal static class PauseMenuHandlerUpdatePatch
{
	[HarmonyPrefix]
	private static bool Prefix()
	{
		// Returning false skips PauseMenuHandler.Update entirely while the controller's flag is
		// set.
		return !TwitchIntegrationMenuController.ShouldBlockPauseMenuUpdate;
	}
}
