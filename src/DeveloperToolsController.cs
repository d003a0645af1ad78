/*
 * Spawns one passive test bot near the local player from a level's bot prefab, turns off its bot
 * control, tags it with a marker, and tracks its root and an optional HUD. A Harmony prefix then
 * skips the game's end-game check while that bot is alive. Update polls the configured key and
 * retries HUD creation each frame. Every spawn first removes all earlier bots. Access depends on
 * Photon: anyone outside a room, but only the master client inside one; losing access removes
 * every bot and HUD.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PeakTwitchIntegration;

/// <summary>
/// Host-only spawner for a passive PEAK bot that can be pushed while testing.
/// </summary>
internal sealed class DeveloperToolsController : MonoBehaviour
{
	private const string DummyName = "[DEV] PUSH TEST DUMMY";

	private readonly List<GameObject> _spawnedRoots = new();
	private Character _activeDummy;
	private GameObject _dummyHudRoot;
	private string _status = "Enable the test-bot spawner, then press the configured key.";

	internal string Status => _status;

	/// <summary>
	/// True outside any Photon room, so offline play always has access; inside a room only the
	/// master client does.
	/// </summary>
	internal bool CanUseDeveloperTools => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

	internal string AccessStatus
	{
		get
		{
			if (!CanUseDeveloperTools)
				return "HOST ONLY: The lobby host controls the test-bot spawner.";
			if (!PhotonNetwork.InRoom)
				return "Available outside a multiplayer room and to the lobby host.";
			return "Host access confirmed. Only you can spawn the local test bot.";
		}
	}

	internal int ActiveDummyCount
	{
		get
		{
			RemoveMissingReferences();
			return _spawnedRoots.Count;
		}
	}

	internal bool HasLivingTestBot
	{
		get
		{
			RemoveMissingReferences();
			return _activeDummy != null && _activeDummy.data != null &&
				_activeDummy.gameObject.activeInHierarchy && !_activeDummy.data.dead;
		}
	}

	private void Update()
	{
		// Once access is lost, any remaining bot or HUD is removed and the locked status is
		// rewritten each frame until access returns.
		if (!CanUseDeveloperTools)
		{
			if (_spawnedRoots.Count > 0 || _activeDummy != null || _dummyHudRoot != null)
				RemoveTestBots();
			_status = "Test-bot spawning is locked to the lobby host.";
			return;
		}

		if (!Plugin.DeveloperToolsEnabled) return;
		if (BanishmentController.IsInputOpen) return;

		RemoveMissingReferences();
		// HUD creation can fail until the game's HUD exists; retrying here is how the bar appears
		// later, as the spawn status says it will.
		if (_activeDummy != null && _dummyHudRoot == null)
			_dummyHudRoot = TryCreateDummyHud(_activeDummy);

		Keyboard keyboard = Keyboard.current;
		if (keyboard != null && keyboard[Plugin.DeveloperTestBotSpawnKey].wasPressedThisFrame)
			SpawnOrReplaceTestBot();
	}

	internal void SpawnOrReplaceTestBot()
	{
		if (!CanUseDeveloperTools)
		{
			_status = "Test-bot spawning is locked to the lobby host.";
			Plugin.Log.LogWarning(_status);
			return;
		}

		if (!Plugin.DeveloperToolsEnabled)
		{
			_status = "Test-bot spawning is disabled.";
			return;
		}

		Character local = Character.localCharacter;
		if (local == null || local.data == null || local.data.dead || local.data.fullyPassedOut)
		{
			_status = "Enter a playable PEAK level before spawning a test bot.";
			return;
		}

		BotSpawner spawner = FindBotSpawner();
		if (spawner == null || spawner.botPrefab == null)
		{
			_status = "This level has no loaded PEAK bot prefab.";
			Plugin.Log.LogWarning(_status);
			return;
		}

		// Removal comes after all the early returns, so a failed precondition leaves the current
		// bot in place, and at most one bot is tracked at a time.
		RemoveTestBots();

		try
		{
			Vector3 position = FindSpawnPosition(local);
			GameObject root = Instantiate(spawner.botPrefab, position, Quaternion.identity);
			root.name = "PEAK Developer Push Test Dummy";

			Character dummy = root.GetComponentInChildren<Character>(true);
			if (dummy == null)
			{
				Destroy(root);
				_status = "PEAK's bot prefab did not contain a Character component.";
				Plugin.Log.LogWarning(_status);
				return;
			}

			// The marker lets RemoveTestBots find this bot even outside the tracking list, and it
			// points back to the whole prefab root rather than the child holding Character.
			DeveloperTestBotMarker marker = dummy.gameObject.GetComponent<DeveloperTestBotMarker>()
				?? dummy.gameObject.AddComponent<DeveloperTestBotMarker>();
			marker.SpawnedRoot = root;

			dummy.isBot = true;
			dummy.isZombie = false;
			dummy.isScoutmaster = false;
			// Sets the property's backing field by reflection; if no such field exists, the
			// null-conditional call skips the write and the prefab's name stays.
			AccessTools.Field(typeof(Character), "<characterName>k__BackingField")?.SetValue(dummy, DummyName);

			DisableBotControl(root);
			_spawnedRoots.Add(root);
			_activeDummy = dummy;
			_dummyHudRoot = TryCreateDummyHud(dummy);

			_status = _dummyHudRoot != null
				? "Spawned [DEV] PUSH TEST DUMMY with a live damage/status bar. It keeps the run active if you die, so you can test Poltergeist as a ghost."
				: "Spawned [DEV] PUSH TEST DUMMY. It keeps the run active if you die; its damage/status bar will appear when PEAK's HUD is ready.";
			Plugin.Log.LogInfo(_status);
		}
		catch (Exception exception)
		{
			_status = "Could not spawn the PEAK test bot. See the BepInEx log.";
			Plugin.Log.LogError($"Developer test-bot spawn failed: {exception}");
		}
	}

	internal void RemoveTestBots()
	{
		RemoveDummyHud();
		_activeDummy = null;

		foreach (GameObject root in _spawnedRoots)
		{
			if (root != null) Destroy(root);
		}
		_spawnedRoots.Clear();

		// Second sweep over every loaded marker, inactive ones included, catches bots no longer
		// held in the list. Each one destroys its recorded root, or the marker's own object when
		// that root is gone.
		foreach (DeveloperTestBotMarker marker in Resources.FindObjectsOfTypeAll<DeveloperTestBotMarker>())
		{
			if (marker == null) continue;

			GameObject root = marker.SpawnedRoot != null ? marker.SpawnedRoot : marker.gameObject;
			if (root != null) Destroy(root);
		}

		_status = "Removed all developer test bots.";
	}

	private static GameObject TryCreateDummyHud(Character target)
	{
		try
		{
			return DeveloperDummyHudFactory.TryCreate(target, DummyName);
		}
		catch (Exception exception)
		{
			Plugin.Log.LogWarning($"Developer dummy HUD creation failed: {exception}");
			return null;
		}
	}

	private void RemoveDummyHud()
	{
		if (_dummyHudRoot != null) Destroy(_dummyHudRoot);
		_dummyHudRoot = null;
	}

	/// <summary>
	/// Prefers an active spawner with a prefab; otherwise it takes the first loaded spawner,
	/// inactive ones included, that has one. Returns null when there is none.
	/// </summary>
	private static BotSpawner FindBotSpawner()
	{
		BotSpawner spawner = FindAnyObjectByType<BotSpawner>();
		if (spawner != null && spawner.botPrefab != null) return spawner;

		return Resources.FindObjectsOfTypeAll<BotSpawner>()
			.FirstOrDefault(candidate => candidate != null && candidate.botPrefab != null);
	}

	private static Vector3 FindSpawnPosition(Character local)
	{
		// Horizontal facing comes from the camera when there is one, else from the character.
		// Looking straight up or down leaves a near-zero vector, so world forward is used instead.
		Vector3 forward = Vector3.ProjectOnPlane(local.transform.forward, Vector3.up);
		if (MainCamera.instance != null)
			forward = Vector3.ProjectOnPlane(MainCamera.instance.transform.forward, Vector3.up);
		if (forward.sqrMagnitude < 0.0001f) forward = Vector3.forward;
		forward.Normalize();

		Vector3 target = local.Center + forward;
		// Casts down 10 units from 3 units above a point 1 unit ahead of the character's centre,
		// covering 3 above to 7 below it. RaycastAll returns hits unordered, hence the sort. The
		// nearest hit not on the local player's own colliders is used, raised by 0.2; with no such
		// hit, the bot is placed 0.5 above the point.
		RaycastHit[] hits = Physics.RaycastAll(
			target + Vector3.up * 3f,
			Vector3.down,
			10f,
			Physics.DefaultRaycastLayers,
			QueryTriggerInteraction.Ignore
		);
		Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));

		foreach (RaycastHit hit in hits)
		{
			if (hit.collider.GetComponentInParent<Character>() != local)
				return hit.point + Vector3.up * 0.2f;
		}

		return target + Vector3.up * 0.5f;
	}

	private static void DisableBotControl(GameObject spawnedRoot)
	{
		// Disables every behaviour, active or not, that is one of the named bot types, whose type
		// name starts with Bot, or is named Navigator, so the body stays passive.
		foreach (MonoBehaviour behaviour in spawnedRoot.GetComponentsInChildren<MonoBehaviour>(true))
		{
			if (behaviour == null || behaviour is DeveloperTestBotMarker) continue;

			string typeName = behaviour.GetType().Name;
			if (behaviour is Bot || behaviour is BotToCharacterTranslator || behaviour is BotMoverRagdoll ||
				typeName.StartsWith("Bot", StringComparison.Ordinal) || typeName == "Navigator")
			{
				behaviour.enabled = false;
			}
		}
	}

	private void RemoveMissingReferences()
	{
		_spawnedRoots.RemoveAll(root => root == null);
		// Unity's overloaded == reports a destroyed object as null; reassigning drops the stale
		// reference, and the vanished bot's HUD is removed with it.
		if (_activeDummy == null)
		{
			_activeDummy = null;
			RemoveDummyHud();
		}
	}

	private void OnDestroy()
	{
		RemoveTestBots();
	}
}

internal sealed class DeveloperTestBotMarker : MonoBehaviour
{
	internal GameObject SpawnedRoot { get; set; }
}

/// <summary>
/// Keeps the run going while a living test bot exists, so a dead local player can keep testing.
/// </summary>
[HarmonyPatch(typeof(Character), "CheckEndGame")]
internal static class DeveloperTestBotGameEndPatch
{
	/// <summary>
	/// Returning false from a Harmony prefix skips the original CheckEndGame, so the run cannot end
	/// while a living test bot exists; with no controller the check runs normally.
	/// </summary>
	[HarmonyPrefix]
	private static bool Prefix()
	{
		DeveloperToolsController tools = Plugin.DeveloperTools;
		return tools == null || !tools.HasLivingTestBot;
	}
}
