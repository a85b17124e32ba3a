// Stands in for the modding library REPOLib (the plug-in's dependency "REPOLib"): network prefabs
// kept in the Resources table under their id, enemies spawned from their setups, and the valuables
// handed to it.
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class NetworkPrefabs
    {
        public static PrefabRef RegisterNetworkPrefab(string prefabId, GameObject prefab)
        {
            if (Resources.Table.ContainsKey(prefabId)) return null;
            Resources.Table[prefabId] = prefab;
            return new PrefabRef { PrefabName = prefab.name, ResourcePath = prefabId };
        }

        public static GameObject SpawnNetworkPrefab(PrefabRef prefab, Vector3 position, Quaternion rotation)
        {
            // The copy is made locally with Object.Instantiate and switched on, whereas REPOLib
            // instantiates the prefab through Photon when the session is multiplayer.
            var copy = Object.Instantiate(Resources.Load<GameObject>(prefab.ResourcePath));
            copy.transform.SetPositionAndRotation(position, rotation);
            copy.SetActive(true);
            return copy;
        }
    }

    public static class Enemies
    {
        public static List<EnemyParent> SpawnEnemy(EnemySetup enemySetup, Vector3 position, Quaternion rotation, bool spawnDespawned)
        {
            var made = new List<EnemyParent>();
            foreach (var spawn in enemySetup.spawnObjects)
            {
                var parent = NetworkPrefabs.SpawnNetworkPrefab(spawn, position, rotation).GetComponent<EnemyParent>();
                EnemyDirector.instance.enemiesSpawned.Add(parent);
                made.Add(parent);
            }
            return made;
        }
    }

    public static class Valuables
    {
        public static readonly List<GameObject> Registered = new();
        public static void RegisterValuable(GameObject prefab) => Registered.Add(prefab);
    }
}
