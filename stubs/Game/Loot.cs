// Stand-in for the host game's loot tables (spawn weights per pool, built from the item database's
// loot data by rarity, and their validation) and for an item's shown name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

public partial class LootData
{
    /// <summary>The spawn weight each rarity gives an item in a pool.</summary>
    public static readonly Dictionary<Rarity, int> RarityWeights = new Dictionary<Rarity, int>
    {
        [Rarity.Common] = 100, [Rarity.Uncommon] = 50, [Rarity.Rare] = 20,
        [Rarity.Epic] = 8, [Rarity.Legendary] = 3, [Rarity.Mythic] = 1,
    };

    /// <summary>Item id to spawn weight, for each pool.</summary>
    public static Dictionary<SpawnPool, Dictionary<ushort, int>> AllSpawnWeightData = new Dictionary<SpawnPool, Dictionary<ushort, int>>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PopulateLootData()
    {
        AllSpawnWeightData = new Dictionary<SpawnPool, Dictionary<ushort, int>>();
        foreach (SpawnPool pool in Enum.GetValues(typeof(SpawnPool)))
            if (pool != SpawnPool.None) AllSpawnWeightData[pool] = new Dictionary<ushort, int>();
        foreach (Item item in ItemDatabase.Instance.itemLookup.Values)
        {
            LootData loot = item.GetComponent<LootData>();
            if (loot == null) continue;
            foreach (var pool in AllSpawnWeightData)
                if (loot.spawnLocations.HasFlag(pool.Key)) pool.Value[item.itemID] = RarityWeights[loot.Rarity];
        }
        foreach (Dictionary<ushort, int> pool in AllSpawnWeightData.Values) ValidateSpawnPoolDictionary(pool);
    }

    /// <summary>Drops the ids the item database does not know.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ValidateSpawnPoolDictionary(Dictionary<ushort, int> spawnPool)
    {
        foreach (ushort id in spawnPool.Keys.ToList())
            if (!ItemDatabase.TryGetItem(id, out _)) spawnPool.Remove(id);
    }
}

public partial class Item
{
    /// <summary>The shown name: the localized text of the name id.</summary>
    public string GetItemName() => LocalizedText.GetText("NAME_" + UIData.itemName.ToUpperInvariant());
}
