// Stand-in for REPOLib, the game's modding library: enemy content, registering an enemy into the
// game's monster draw (also into a director that appears later) and spawning it. Not the real REPOLib.
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Objects.Sdk
{
    public class EnemyContent : ScriptableObject
    {
        private EnemySetup _setup;
        private List<GameObject> _spawnObjects;

        public EnemySetup Setup => _setup;
        public List<GameObject> SpawnObjects => _spawnObjects;
    }
}

namespace REPOLib.Modules
{
    public static class Enemies
    {
        internal static readonly List<EnemySetup> registered = new List<EnemySetup>();

        /// <summary>Points the setup's spawn objects at the content's prefabs and puts it into the monster draw.</summary>
        public static void RegisterEnemy(Objects.Sdk.EnemyContent content)
        {
            EnemySetup setup = content.Setup;
            foreach (GameObject prefab in content.SpawnObjects)
                setup.spawnObjects.Add(new PrefabRef { Prefab = prefab });
            registered.Add(setup);
            if (EnemyDirector.instance) AddTo(EnemyDirector.instance);
        }

        /// <summary>Adds every registered setup to the director's list for its difficulty.</summary>
        internal static void AddTo(EnemyDirector director)
        {
            foreach (EnemySetup setup in registered)
            {
                EnemyParent parent = setup.spawnObjects.Count > 0 && setup.spawnObjects[0].Prefab
                    ? setup.spawnObjects[0].Prefab.GetComponent<EnemyParent>() : null;
                if (!parent) continue;
                List<EnemySetup> list = parent.difficulty == EnemyParent.Difficulty.Difficulty1 ? director.enemiesDifficulty1
                    : parent.difficulty == EnemyParent.Difficulty.Difficulty2 ? director.enemiesDifficulty2
                    : director.enemiesDifficulty3;
                if (!list.Contains(setup)) list.Add(setup);
            }
        }

        /// <summary>Instantiates the setup's prefabs at the place and rotation and spawns them.</summary>
        public static List<EnemyParent> SpawnEnemy(EnemySetup enemySetup, Vector3 position, Quaternion rotation, bool spawnDespawned)
        {
            List<EnemyParent> spawned = new List<EnemyParent>();
            foreach (PrefabRef p in enemySetup.spawnObjects)
                spawned.Add(StandInHost.SpawnPrefab(p.Prefab, position, rotation));
            return spawned;
        }
    }
}
