// Stand-in for the game framework (MultiplayerARPG, DevExtension): plain entities, items, quests,
// summons, chat and the server's handlers, with only the members that this project calls. The host
// fills GameInstance and starts the server (the example's scene does).
using System;
using System.Collections.Generic;
using System.Linq;
using LiteNetLib;
using LiteNetLibManager;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DevExtension
{
    public class CategoryAttribute : Attribute
    {
        public CategoryAttribute(int order, string category) { }
    }
}

namespace MultiplayerARPG
{
    public static class PhysicLayers
    {
        public const int IgnoreRaycast = 2;
    }

    public enum UITextKeys { NONE, UI_ERROR_NOT_ENOUGH_ITEMS }

    public enum SummonType { None, Skill }

    public enum ChatChannel { Local, Global }

    public struct ChatMessage
    {
        public ChatChannel channel;
        public string message;
        public string senderName;
        public long timestamp;
    }

    public class Faction { }

    public class BaseItem
    {
        public string Title { get; set; }
    }

    public struct ItemAmount
    {
        public BaseItem item;
        public int amount;
    }

    public class Quest
    {
        public int DataId { get; set; }
        public string DefaultTitle { get; set; }
        public string DefaultDescription { get; set; }
        public ItemAmount[] taskItems = new ItemAmount[0];
        public ItemAmount[] rewardItems = new ItemAmount[0];
    }

    public class CharacterQuest
    {
        public int dataId;
        public bool isComplete;

        public Quest GetQuest() => GameInstance.Quests.TryGetValue(dataId, out Quest quest) ? quest : null;
    }

    public static class GameDataHelpers
    {
        public static Dictionary<BaseItem, int> CombineItems(ItemAmount[] sourceItems, Dictionary<BaseItem, int> targetDictionary)
        {
            targetDictionary ??= new Dictionary<BaseItem, int>();
            foreach (ItemAmount itemAmount in sourceItems)
            {
                targetDictionary.TryGetValue(itemAmount.item, out int amount);
                targetDictionary[itemAmount.item] = amount + itemAmount.amount;
            }
            return targetDictionary;
        }
    }

    public interface IPlayerCharacterData
    {
        string CharacterName { get; }
    }

    public class BaseGameEntity : LiteNetLibBehaviour
    {
        public string EntityTitle;

        public virtual string Title => EntityTitle;

        public void Teleport(Vector3 position, Quaternion rotation)
        {
            transform.position = position;
            transform.rotation = rotation;
        }

        public void NetworkDestroy() => Manager.Assets.DestroyObjectInstance(Identity);
    }

    public class NpcEntity : BaseGameEntity { }

    public class WarpPortalEntity : BaseGameEntity { }

    public class BaseCharacterEntity : BaseGameEntity
    {
        public int Level { get; set; }
        public Faction Faction { get; set; }
        public List<CharacterSummon> Summons { get; } = new List<CharacterSummon>();
        public BaseCharacterEntity Entity => this;

        public void InitStats()
        {
            // No stats in this stand-in.
        }
    }

    public class BasePlayerCharacterEntity : BaseCharacterEntity, IPlayerCharacterData
    {
        public string CharacterName { get; set; }
        public int Gold { get; set; }
        public List<CharacterQuest> Quests { get; } = new List<CharacterQuest>();
        public Dictionary<BaseItem, int> NonEquipItems { get; } = new Dictionary<BaseItem, int>();
        public override string Title => CharacterName;

        public void AcceptQuest(int questDataId)
        {
            if (!Quests.Exists(x => x.dataId == questDataId))
                Quests.Add(new CharacterQuest { dataId = questDataId });
        }

        public void AbandonQuest(int questDataId) => Quests.RemoveAll(x => x.dataId == questDataId && !x.isComplete);

        // Takes the quest's task items and gives its reward items, when the character holds them.
        public bool CompleteQuest(int questDataId)
        {
            CharacterQuest characterQuest = Quests.Find(x => x.dataId == questDataId && !x.isComplete);
            if (characterQuest == null)
                return false;
            Quest quest = characterQuest.GetQuest();
            if (!HasEnoughNonEquipItemAmounts(GameDataHelpers.CombineItems(quest.taskItems, null), out _, out _))
                return false;
            DecreaseItems(quest.taskItems);
            IncreaseItems(quest.rewardItems);
            characterQuest.isComplete = true;
            return true;
        }

        public bool HasEnoughNonEquipItemAmounts(Dictionary<BaseItem, int> itemAmounts, out UITextKeys gameMessage, out Dictionary<BaseItem, int> usageItems)
        {
            usageItems = new Dictionary<BaseItem, int>(itemAmounts);
            bool enough = itemAmounts.All(x => NonEquipItems.TryGetValue(x.Key, out int amount) && amount >= x.Value);
            gameMessage = enough ? UITextKeys.NONE : UITextKeys.UI_ERROR_NOT_ENOUGH_ITEMS;
            return enough;
        }

        public void IncreaseItems(ItemAmount[] itemAmounts) => ChangeItems(itemAmounts, 1);

        public void DecreaseItems(ItemAmount[] itemAmounts) => ChangeItems(itemAmounts, -1);

        private void ChangeItems(ItemAmount[] itemAmounts, int sign)
        {
            foreach (KeyValuePair<BaseItem, int> itemAmount in GameDataHelpers.CombineItems(itemAmounts, null))
            {
                NonEquipItems.TryGetValue(itemAmount.Key, out int amount);
                NonEquipItems[itemAmount.Key] = amount + sign * itemAmount.Value;
                if (NonEquipItems[itemAmount.Key] <= 0)
                    NonEquipItems.Remove(itemAmount.Key);
            }
        }
    }

    public class PlayerCharacterEntity : BasePlayerCharacterEntity { }

    public class BaseMonsterCharacterEntity : BaseCharacterEntity
    {
        public void SetSpawnArea(MonsterSpawnArea spawnArea, BaseMonsterCharacterEntity spawnPrefab, int spawnLevel, Vector3 spawnPosition)
        {
            // Nothing respawns in this stand-in.
        }

        // The ground is the plane y = 0: it is found when it lies within findDistance of the point.
        public bool FindGroundedPosition(Vector3 fromPosition, float findDistance, out Vector3 result)
        {
            bool found = Math.Abs(fromPosition.y) <= findDistance;
            result = found ? new Vector3(fromPosition.x, 0f, fromPosition.z) : fromPosition;
            return found;
        }
    }

    public class MonsterCharacterEntity : BaseMonsterCharacterEntity { }

    public class SpawnPrefabData
    {
        public BaseMonsterCharacterEntity prefab;
        public int level;
        public int amount;
    }

    public class MonsterSpawnArea : MonoBehaviour
    {
        private static readonly System.Random random = new System.Random();
        public BaseMonsterCharacterEntity prefab;
        public BaseMonsterCharacterEntity monsterCharacterEntity;
        public float randomRadius = 5f;
        public Faction faction;

        /// <summary>
        /// These spawn members do nothing or give null here. The framework's MonsterSpawnArea
        /// registers its prefab and instantiates and network-spawns monsters in the area; here,
        /// only a subclass that overrides them spawns anything.
        /// </summary>
        protected virtual void Awake() { }

        protected virtual void LateUpdate() { }

        public virtual void RegisterPrefabs() { }

        protected virtual BaseMonsterCharacterEntity SpawnInternal(BaseMonsterCharacterEntity prefab, int level) => null;

        public virtual void SpawnAll() { }

        public virtual Coroutine Spawn(BaseMonsterCharacterEntity prefab, int level, float delay) => null;

        public virtual void SpawnByAmount(BaseMonsterCharacterEntity prefab, int level, int amount) { }

        // A point on the area's level within randomRadius around it.
        public bool GetRandomPosition(out Vector3 position)
        {
            double angle = random.NextDouble() * 2 * Math.PI, distance = random.NextDouble() * randomRadius;
            position = transform.position + new Vector3((float)(Math.Cos(angle) * distance), 0f, (float)(Math.Sin(angle) * distance));
            return true;
        }

        // A random turn about the up axis.
        public Quaternion GetRandomRotation()
        {
            float halfAngle = (float)(random.NextDouble() * Math.PI);
            return new Quaternion { y = MathF.Sin(halfAngle), w = MathF.Cos(halfAngle) };
        }
    }

    public class CharacterSummon
    {
        public SummonType type;
        public int dataId;

        public static CharacterSummon Create(SummonType type, int dataId) => new CharacterSummon { type = type, dataId = dataId };

        public BaseMonsterCharacterEntity GetPrefab() => GameInstance.MonsterCharacterEntities.TryGetValue(dataId, out BaseMonsterCharacterEntity prefab) ? prefab : null;

        // Spawns the prefab next to the summoner; it is destroyed duration seconds later.
        public void Summon(BaseCharacterEntity summoner, int summonLevel, float duration)
        {
            LiteNetLibAssets assets = BaseGameNetworkManager.Singleton.Assets;
            LiteNetLibIdentity identity = assets.GetObjectInstance(GetPrefab().Identity.HashAssetId, summoner.transform.position + new Vector3(1f, 0f, 0f), summoner.transform.rotation);
            identity.GetComponent<BaseMonsterCharacterEntity>().Level = summonLevel;
            assets.NetworkSpawn(identity);
            Object.Destroy(identity.gameObject, duration);
        }
    }

    public class DefaultServerUserHandlers
    {
        private readonly Dictionary<string, BasePlayerCharacterEntity> playerCharacters = new Dictionary<string, BasePlayerCharacterEntity>();

        public void AddPlayerCharacter(BasePlayerCharacterEntity playerCharacter) => playerCharacters[playerCharacter.CharacterName] = playerCharacter;

        public IEnumerable<IPlayerCharacterData> GetPlayerCharacters() => playerCharacters.Values;

        public bool TryGetPlayerCharacterByName(string characterName, out BasePlayerCharacterEntity playerCharacter) => playerCharacters.TryGetValue(characterName, out playerCharacter);

        public bool TryGetPlayerCharacterByName(string characterName, out IPlayerCharacterData playerCharacter)
        {
            bool found = TryGetPlayerCharacterByName(characterName, out BasePlayerCharacterEntity playerCharacterEntity);
            playerCharacter = playerCharacterEntity;
            return found;
        }
    }

    public class DefaultServerChatHandlers
    {
        // Relays the message to all connections under the chat message id, 102.
        public virtual void OnChatMessage(ChatMessage message)
        {
            // Every message goes to every connection whatever its channel. The framework sends
            // local chat only to characters within its local chat distance of the sender.
            BaseGameNetworkManager.Singleton.ServerSendPacketToAllConnections(0, DeliveryMethod.ReliableOrdered, 102, message, null);
        }
    }

    public class GameInstance
    {
        public static DefaultServerUserHandlers ServerUserHandlers { get; set; } = new DefaultServerUserHandlers();
        public static DefaultServerChatHandlers ServerChatHandlers { get; set; } = new DefaultServerChatHandlers();
        public static Dictionary<int, Quest> Quests { get; } = new Dictionary<int, Quest>();
        public static Dictionary<int, BaseMonsterCharacterEntity> MonsterCharacterEntities { get; } = new Dictionary<int, BaseMonsterCharacterEntity>();
    }

    public class BaseGameNetworkManager : LiteNetLibGameManager
    {
        public BaseGameNetworkManager()
        {
            Singleton = this;
        }

        public static BaseGameNetworkManager Singleton { get; private set; }
        public long ServerTimestamp => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // Registers the monster prefabs of GameInstance and of every spawn area in the scene, then
        // lets each area spawn.
        public override void StartServer()
        {
            base.StartServer();
            foreach (BaseMonsterCharacterEntity prefab in GameInstance.MonsterCharacterEntities.Values)
                Assets.RegisterPrefab(prefab.Identity);
            foreach (MonsterSpawnArea spawnArea in Object.FindObjectsOfType<MonsterSpawnArea>())
            {
                spawnArea.RegisterPrefabs();
                spawnArea.SpawnAll();
            }
        }
    }

    public class TextWrapper : MonoBehaviour
    {
        /// <summary>
        /// Only a string here; the framework's TextWrapper passes its text on to a Unity UI or
        /// TextMeshPro text component.
        /// </summary>
        public string text = "";
    }

    public class UIChatMessage : MonoBehaviour
    {
        public TextWrapper uiTextMessageOnly;
        private ChatMessage data;

        public ChatMessage Data
        {
            get => data;
            set
            {
                data = value;
                uiTextMessageOnly.text = value.message;
            }
        }
    }

    public class UINpcEntity : MonoBehaviour { }

    public class NpcQuestIndicator : MonoBehaviour { }
}
