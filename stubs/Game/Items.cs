// Stand-in for the host game's items: the item component with its networked instance data, item
// components, the item database and the loot tables that spawn pools draw from.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public enum DataEntryKey : byte { ItemUses, CookedAmount, Fuel }

public abstract class DataEntryValue { }

public sealed class IntItemData : DataEntryValue
{
    public int Value;
}

public sealed class ItemInstanceData
{
    public readonly Dictionary<DataEntryKey, DataEntryValue> data = new Dictionary<DataEntryKey, DataEntryValue>();

    public bool TryGetDataEntry<T>(DataEntryKey key, out T value) where T : DataEntryValue
    {
        value = data.TryGetValue(key, out DataEntryValue entry) ? entry as T : null;
        return value != null;
    }
}

[Serializable]
public sealed class ItemUIData
{
    public string itemName;
    public string mainInteractPrompt;
    public Texture2D icon;
}

public partial class Item : MonoBehaviourPun
{
    public ushort itemID;
    public ItemUIData UIData = new ItemUIData();
    public ItemInstanceData data;
    public Action OnPrimaryFinishedCast;

    private void Awake() => data = new ItemInstanceData();

    public T GetData<T>(DataEntryKey key) where T : DataEntryValue, new()
    {
        if (!data.TryGetDataEntry(key, out T value)) data.data[key] = value = new T();
        return value;
    }

    /// <summary>Host side: the holder finishes casting the item's primary action.</summary>
    public void FinishCastPrimary() => OnPrimaryFinishedCast?.Invoke();

    [PunRPC]
    public void SetItemInstanceDataRPC(ItemInstanceData instanceData)
    {
        data = instanceData;
        foreach (ItemComponent component in GetComponents<ItemComponent>()) component.OnInstanceDataSet();
    }
}

public abstract class ItemComponent : MonoBehaviourPun
{
    public Item item;
    public virtual void Awake() => item = GetComponent<Item>();
    public virtual void OnEnable() { }
    public virtual void OnDisable() { }
    public abstract void OnInstanceDataSet();
}

public enum Rarity { Common, Uncommon, Rare, Epic, Legendary, Mythic }

[Flags]
public enum SpawnPool { None = 0, Beach = 1, Luggage = 2, LuggageAncient = 4 }

public partial class LootData : MonoBehaviour
{
    public SpawnPool spawnLocations;
    public Rarity Rarity;
}

/// <summary>Every item the game knows, by id; its prefabs are in Photon's pool as "0_Items/" + name.</summary>
public class ItemDatabase : Zorro.Core.Singleton<ItemDatabase>
{
    public Dictionary<ushort, Item> itemLookup = new Dictionary<ushort, Item>();

    public static bool TryGetItem(ushort itemID, out Item item)
    {
        item = null;
        return Instance != null && Instance.itemLookup.TryGetValue(itemID, out item);
    }
}
