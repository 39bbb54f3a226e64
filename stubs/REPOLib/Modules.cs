// Stand-in for the REPOLib modding library: the game's item catalog, and spawning a prefab as a network object.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace REPOLib.Modules {
public static class Items {
    public static IReadOnlyList<Item> AllItems => StatsManager.instance ? StatsManager.instance.items : new List<Item>();
}

public static class NetworkPrefabs {
    /// <summary>A live copy of the prefab; in a room its views get ids as it wakes.</summary>
    public static GameObject SpawnNetworkPrefab(PrefabRef prefabRef, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) {
        if (prefabRef == null || !prefabRef.IsValid()) return null;
        GameObject spawned = Object.Instantiate(prefabRef.Prefab, position, rotation);
        PhotonView view = spawned.GetComponent<PhotonView>();
        if (view) view.InstantiationData = data;
        return spawned;
    }
}
}
