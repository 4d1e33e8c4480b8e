/*
 * Runs a wave-based spawn area on the server in place of the base spawning. Each wave spawns the
 * monsters of one difficulty level and adds the level index to every monster's level. Each
 * LateUpdate scans the colliders within randomRadius: players keep the area active, and monsters
 * whose titles were registered delay the next wave. When no such monster has been seen for
 * levelAdvanceTime, the next wave spawns. After the last wave, SetPortal(true) is called and the
 * cycle restarts. A long absence of players resets the level and destroys the monsters this area
 * spawned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using LiteNetLib;
using LiteNetLibManager;
using UnityEngine;
using UnityEngine.Serialization;

namespace MultiplayerARPG
{
    public class ProgressiveMonsterSpawnArea : MonsterSpawnArea
    {
        /// <summary>
        /// One wave; SpawnMonsters spawns its monster list when this entry's index equals the
        /// current difficulty level.
        /// </summary>
        [Serializable]
        public class MonsterLevelData
        {
            public int level;
            public List<SpawnPrefabData> monsters;
        }

        [Header("Progressive Difficulty")]
        public int maxDifficultyLevel = 5;
        /// <summary>
        /// Seconds without a player in range before the difficulty resets.
        /// </summary>
        public float inactivityResetTime = 60f;
        /// <summary>
        /// Seconds without a registered monster in range before the next wave spawns.
        /// </summary>
        public float levelAdvanceTime = 5f;
        /// <summary>
        /// Seconds the portal stays open, and also the pause before the cycle restarts.
        /// </summary>
        public float activationTime = 20f;
        /// <summary>
        /// Index of the next wave in difficultyLevels; it is also added to each spawned monster's
        /// level.
        /// </summary>
        private int currentDifficultyLevel;
        private float lastPlayerActivityTime;
        private float lastMonsterActivityTime;

        private List<BaseMonsterCharacterEntity> spawnedMonsters = new List<BaseMonsterCharacterEntity>();
        /// <summary>
        /// Titles of all wave prefabs, filled by RegisterPrefabs; only monsters with these titles
        /// count as wave activity.
        /// </summary>
        private HashSet<string> monsterNames = new HashSet<string>();

        public List<MonsterLevelData> difficultyLevels = new List<MonsterLevelData>();

        [Header("Portal Settings")]
        public BaseGameEntity portal;
        private bool portalOpened;
        private bool initialPortalClosed;

        /// <summary>
        /// Set by player presence; the reset and the wave advance only run while it is true.
        /// </summary>
        private bool activeSpawn;


        /// <summary>
        /// Sets the layer and migrates the prefab, then starts ClosePortalInitially, which retries
        /// every 2 seconds until the portal closes.
        /// </summary>
        protected override void Awake()
        {
            gameObject.layer = PhysicLayers.IgnoreRaycast;
            MigrateAsset();
            Invoke(nameof(ClosePortalInitially), 2);
        }

        /// <summary>
        /// Moves a legacy monsterCharacterEntity into prefab and clears the old field, so this
        /// applies only once.
        /// </summary>
        private void MigrateAsset()
        {
            if (prefab == null && monsterCharacterEntity != null)
            {
                prefab = monsterCharacterEntity;
                monsterCharacterEntity = null;
            }
        }

        /// <summary>
        /// Registers every wave prefab with the network assets, since SpawnInternal creates
        /// instances by their hash asset id.
        /// </summary>
        public override void RegisterPrefabs()
        {
            for (int i = 0; i < difficultyLevels.Count; i++)
            {
                foreach (var monsterData in difficultyLevels[i].monsters)
                {
                    if (monsterData.prefab != null)
                    {
                        BaseGameNetworkManager.Singleton.Assets.RegisterPrefab(monsterData.prefab.Identity);
                        monsterNames.Add(monsterData.prefab.EntityTitle);
                    }
                }
            }
        }

        protected override BaseMonsterCharacterEntity SpawnInternal(BaseMonsterCharacterEntity prefab, int level)
        {
            if (BaseGameNetworkManager.Singleton.IsClient)
                return null;
            Vector3 position;
            if (GetRandomPosition(out position))
            {
                var instantiatedObject = BaseGameNetworkManager.Singleton.Assets.GetObjectInstance(prefab.Identity.HashAssetId, position, GetRandomRotation());
                var entity = instantiatedObject.GetComponent<BaseMonsterCharacterEntity>();
                // If no ground is found within 100 units, the instance is discarded and null is
                // returned, so a wave can be smaller than asked.
                if (!entity.FindGroundedPosition(position, 100f,
                        out position))
                {
                    BaseGameNetworkManager.Singleton.Assets.DestroyObjectInstance(instantiatedObject);
                    return null;
                }

                // Example: spawn level 3 during wave index 2 gives level 5. The index is raised
                // only after SpawnMonsters, so the first wave adds 0.
                entity.Level = level + currentDifficultyLevel;
                entity.Faction = faction;
                // The area argument is null; ResetDifficulty relies on this class's own
                // spawnedMonsters list instead.
                entity.SetSpawnArea(null, prefab, level, position);
                entity.Teleport(position, GetRandomRotation());
                entity.InitStats();
                // Spawned on the network only after level, faction, position and stats are set.
                BaseGameNetworkManager.Singleton.Assets.NetworkSpawn(instantiatedObject);
                spawnedMonsters.Add(entity);
                return entity;
            }

            return null;
        }

        /// <summary>
        /// Only the server runs the base LateUpdate and the activity scan.
        /// </summary>
        protected override void LateUpdate()
        {
            if (BaseGameNetworkManager.Singleton.IsClient)
                return;
            base.LateUpdate();
            DetectAndProcessActivity();
        }

        private void DetectAndProcessActivity()
        {
            Collider[] activityColliders = Physics.OverlapSphere(transform.position, randomRadius);

            foreach (Collider activityCollider in activityColliders)
            {  
                var playerCharacterEntity = activityCollider.GetComponent<PlayerCharacterEntity>();
                var monsterCharacterEntity = activityCollider.GetComponent<MonsterCharacterEntity>();

                // The timers are checked once per collider, so an empty overlap result changes
                // nothing that frame.
                if (playerCharacterEntity != null)
                {
                    // Player activity detected
                    lastPlayerActivityTime = Time.time;
                    activeSpawn = true;
                }
                else if (Time.time - lastPlayerActivityTime > inactivityResetTime && activeSpawn == true)
                {
                    // Reset difficulty due to inactivity
                    ResetDifficulty();
                    activeSpawn = false;
                }

                if (monsterCharacterEntity != null && monsterNames.Contains(monsterCharacterEntity.EntityTitle))
                {
                    // Monster activity detected
                    lastMonsterActivityTime = Time.time;
                }
                else if (Time.time - lastMonsterActivityTime > levelAdvanceTime && activeSpawn == true)
                {
                    // Advance difficulty if no monsters are spawned for a certain period
                    lastMonsterActivityTime = Time.time;
                    IncreaseDifficulty();
                }
            }
        }

        private void IncreaseDifficulty()
        {
            // With 3 entries, waves 0, 1 and 2 spawn on the first three calls, and the fourth call
            // takes the else branch.
            if (currentDifficultyLevel < difficultyLevels.Count)
            {
                SpawnMonsters();
                currentDifficultyLevel++;
            }
            else
            {
                // After the final wave, the level resets after activationTime seconds, and wave 0
                // spawns 5 seconds after that. No advance runs before that respawn.
                lastMonsterActivityTime = Time.time + activationTime + 5;
                Invoke(nameof(ResetDifficulty), activationTime);
                Invoke(nameof(IncreaseDifficulty), activationTime + 5);
                SetPortal(true); // Activate the portal
            }
        }

        /// <summary>
        /// The null check skips monsters Unity has already destroyed. Clearing the list keeps later
        /// resets from touching them again.
        /// </summary>
        private void ResetDifficulty()
        {
            currentDifficultyLevel = 0;
            foreach (var monster in spawnedMonsters)
            {
                if (monster != null)
                {
                    monster.NetworkDestroy();
                }
            }
            spawnedMonsters.Clear();
        }

        public void SpawnMonsters()
        {
            if (BaseGameNetworkManager.Singleton.IsClient)
                return;

            // Indexes difficultyLevels directly and relies on the bound check in
            // IncreaseDifficulty.
            foreach (var spawnData in difficultyLevels[currentDifficultyLevel].monsters)
            {
                // Spawn the specified amount of each monster type
                SpawnByAmount(spawnData.prefab, spawnData.level, spawnData.amount);
            }
        }

        /// <summary>
        /// Left empty so the base SpawnAll does not run; waves come only from IncreaseDifficulty.
        /// </summary>
        public override void SpawnAll()
        {
        }

        /// <summary>
        /// Returns null without spawning anything.
        /// </summary>
        public override Coroutine Spawn(BaseMonsterCharacterEntity prefab, int level, float delay)
        {
            return null;
        }

        /// <summary>
        /// This function will spawn monsters with specific amount
        /// </summary>
        public override void SpawnByAmount(BaseMonsterCharacterEntity prefab, int level, int amount)
        {
            // SpawnInternal may return null, and a failed spawn is not retried.
            for (var i = 0; i < amount; ++i)
            {
                SpawnInternal(prefab, level);
            }
        }

        /// <summary>
        /// Retries every 2 seconds until ClosePortal succeeds, for example while the portal is not
        /// yet spawned.
        /// </summary>
        public void ClosePortalInitially()
        {
            if (BaseGameNetworkManager.Singleton.IsClient)
                return;
            if (!ClosePortal())
                Invoke(nameof(ClosePortalInitially), 2);
        }

        /// <summary>
        /// Moves the portal 488 units, down to activate and up to deactivate, then teleports it
        /// there. Activation is refused while portalOpened is set, and otherwise it schedules
        /// ClosePortal after activationTime.
        /// </summary>
        public bool SetPortal(bool activate = true)
        {
            if (BaseGameNetworkManager.Singleton.IsClient)
                return false;

            Debug.Log($"ProgressiveMonsterSpawnArea::SetPortal({activate})");
            if (portal == null)
            {
                Debug.LogError("portal is NULL");
                return false;
            }

            Vector3 direction = Vector3.up;
            if (activate)
            {
                if (portalOpened)
                {
                    return false;
                }
                direction = Vector3.down;
                Invoke(nameof(ClosePortal), activationTime);
            }

            LiteNetLibIdentity portalIdentity = null;
            // Only a portal already spawned on the network can be moved; otherwise this returns
            // false.
            if (BaseGameNetworkManager.Singleton.Assets.TryGetSpawnedObject(portal.ObjectId, out portalIdentity))
            {
                Debug.LogError("Portal transformed.");
                portalIdentity.transform.Translate(direction * 488);
                portalIdentity.gameObject.GetComponent<BaseGameEntity>().Teleport(portalIdentity.transform.position, portalIdentity.transform.rotation);
                // Set for both directions; ClosePortal clears it after a successful move up.
                portalOpened = true;
                return true;
            }
            return false;
        }

        public bool ClosePortal()
        {
            if (BaseGameNetworkManager.Singleton.IsClient)
                return false;

            if (!SetPortal(false))
            {
                return false;
            }
            portalOpened = false;
            return true;
        }
    }
}
