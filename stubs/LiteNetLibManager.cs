// Stand-in for the game framework's network layer (LiteNetLibManager): the server and its clients
// run in one process, so a packet sent to all connections goes straight to the handlers that the
// clients registered for its message id.
using System;
using System.Collections.Generic;
using System.Linq;
using LiteNetLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LiteNetLibManager
{
    public class LiteNetLibIdentity : MonoBehaviour
    {
        public string AssetId;

        public int HashAssetId => AssetId.GetHashCode();
        public uint ObjectId { get; internal set; }
        public LiteNetLibGameManager Manager { get; internal set; }
    }

    public class LiteNetLibBehaviour : MonoBehaviour
    {
        public LiteNetLibIdentity Identity => GetComponent<LiteNetLibIdentity>();
        public LiteNetLibGameManager Manager => Identity.Manager;
        public uint ObjectId => Identity.ObjectId;
    }

    public class LiteNetLibGameManager
    {
        private readonly Dictionary<ushort, List<Action<object>>> clientHandlers = new Dictionary<ushort, List<Action<object>>>();

        public LiteNetLibGameManager()
        {
            Assets = new LiteNetLibAssets(this);
        }

        public LiteNetLibAssets Assets { get; }
        public bool IsClient { get; set; }

        /// <summary>
        /// Does nothing in this stub; in LiteNetLibManager it starts the server transport.
        /// </summary>
        public virtual void StartServer() { }

        /// <summary>
        /// Every handler registered for a message id is kept, and each is called in turn.
        /// LiteNetLibManager keeps one handler per id, so a later registration there replaces the
        /// earlier one.
        /// </summary>
        public void RegisterClientMessage(ushort messageType, Action<object> handler)
        {
            if (!clientHandlers.ContainsKey(messageType))
                clientHandlers[messageType] = new List<Action<object>>();
            clientHandlers[messageType].Add(handler);
        }

        public void ServerSendPacketToAllConnections<T>(byte dataChannel, DeliveryMethod deliveryMethod, ushort messageType, T message, Action<object> extraSerializer)
        {
            if (clientHandlers.TryGetValue(messageType, out List<Action<object>> handlers))
            {
                foreach (Action<object> handler in handlers.ToArray())
                    handler(message);
            }
        }
    }

    public class LiteNetLibAssets
    {
        private readonly LiteNetLibGameManager manager;
        private readonly Dictionary<int, LiteNetLibIdentity> prefabs = new Dictionary<int, LiteNetLibIdentity>();
        private readonly List<LiteNetLibIdentity> spawnedObjects = new List<LiteNetLibIdentity>();
        private uint lastObjectId;

        public LiteNetLibAssets(LiteNetLibGameManager manager)
        {
            this.manager = manager;
        }

        // A registered prefab is an asset, no longer part of the scene.
        public void RegisterPrefab(LiteNetLibIdentity prefab)
        {
            prefabs[prefab.HashAssetId] = prefab;
            prefab.gameObject.LeaveScene();
        }

        public LiteNetLibIdentity GetObjectInstance(int hashAssetId, Vector3 position, Quaternion rotation)
        {
            LiteNetLibIdentity instance = Object.Instantiate(prefabs[hashAssetId]);
            instance.transform.position = position;
            instance.transform.rotation = rotation;
            return instance;
        }

        public void NetworkSpawn(LiteNetLibIdentity identity)
        {
            identity.ObjectId = ++lastObjectId;
            identity.Manager = manager;
            spawnedObjects.Add(identity);
        }

        public void DestroyObjectInstance(LiteNetLibIdentity identity)
        {
            spawnedObjects.Remove(identity);
            Object.Destroy(identity.gameObject);
        }

        // A copy of the list, without the objects destroyed since they were spawned.
        public List<LiteNetLibIdentity> GetSpawnedObjects()
        {
            spawnedObjects.RemoveAll(x => !x);
            return spawnedObjects.ToList();
        }

        public bool TryGetSpawnedObject(uint objectId, out LiteNetLibIdentity identity)
        {
            identity = GetSpawnedObjects().Find(x => x.ObjectId == objectId);
            return identity != null;
        }
    }
}
