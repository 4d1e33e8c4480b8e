// The host's part of the example, which Unity and the game framework's server and client play in
// the game: the scene built in code, the player's moves and chat, the loot, and the client's chat
// display. The example program and the tests build their scene with it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using LiteNetLibManager;
using ModelService;
using MultiplayerARPG;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Each Build clears GameInstance's quest and monster tables and the portal chat list, and
    /// replaces the server handlers. It also creates a manager whose constructor takes over
    /// BaseGameNetworkManager.Singleton, so only the newest Scene matches the shared static state.
    /// The chat service is the only thing that carries over between scenes.
    /// </summary>
    public class Scene
    {
        /// <summary>
        /// Seconds passed to InstantiateChatBubble as the duration of each of the NPC's bubbles.
        /// </summary>
        public const float BubbleTime = 10f;
        /// <summary>
        /// Walk teleports to these points and the constructor places entities on them. "npc" lies 2
        /// from the Sage at the origin, inside its radius 5 trigger, and 28 from the intro portal
        /// at "portal", outside its radius 3. "away" is 50 from the origin and 80 from the portal,
        /// inside neither.
        /// </summary>
        public static readonly Dictionary<string, Vector3> Places = new Dictionary<string, Vector3>
        {
            ["npc"] = new Vector3(0f, 0f, 2f),
            ["portal"] = new Vector3(0f, 0f, 30f),
            ["arena"] = new Vector3(100f, 0f, 0f),
            ["away"] = new Vector3(0f, 0f, -50f),
        };
        /// <summary>
        /// The trigger colliders Walk tests, in the order it sends their messages. Only the NPC's
        /// chat range and the intro portal are in it.
        /// </summary>
        private readonly List<CapsuleCollider> triggers = new List<CapsuleCollider>();
        /// <summary>
        /// The triggers the player is inside now, which keeps each crossing to one OnTriggerEnter
        /// and one OnTriggerExit.
        /// </summary>
        private readonly HashSet<CapsuleCollider> triggersEntered = new HashSet<CapsuleCollider>();

        public BaseGameNetworkManager Manager;
        /// <summary>
        /// Static and created only while still null, so every Scene in the process shares one
        /// listener and port, and each new NPC gets the same Url.
        /// </summary>
        public static ChatCompletionService Service;
        public PlayerCharacterEntity Player;
        public GptNpcEntity Npc;
        public Quest Quest;
        public MonsterCharacterEntity Follower;
        public IntroIslandPortalEntity IntroPortal;
        public ProgressiveMonsterSpawnArea Arena;
        /// <summary>
        /// Never cleared. WaitForNpc counts the NPC's lines in it before and after waiting.
        /// </summary>
        public List<ChatMessage> Received = new List<ChatMessage>(); // the chat packets the client got

        public static Scene Build() => new Scene();

        private Scene()
        {
            Engine.Reset();
            Service ??= new ChatCompletionService();
            // These statics outlive a Scene, so they are emptied before this one fills them again.
            GameInstance.Quests.Clear();
            GameInstance.MonsterCharacterEntities.Clear();
            GameInstance.ServerUserHandlers = new DefaultServerUserHandlers();
            GameInstance.ServerChatHandlers = new FilteredServerChatHandlers();
            FilteredServerChatHandlers.PortalChattingPlayerCharactersByName.Clear();
            // Created after the handlers are set. Its constructor makes it the Singleton that
            // DefaultServerChatHandlers and CharacterSummon.Summon send through.
            Manager = new BaseGameNetworkManager();

            Quest = new Quest
            {
                DataId = 1,
                DefaultTitle = "Pelts for the Winter",
                DefaultDescription = "Bring two wolf pelts.",
                taskItems = new[] { new ItemAmount { item = new BaseItem { Title = "Wolf Pelt" }, amount = 2 } },
                rewardItems = new[] { new ItemAmount { item = new BaseItem { Title = "Fur Cloak" }, amount = 1 } },
            };
            // CharacterQuest.GetQuest finds a quest only through this table, by DataId.
            GameInstance.Quests[Quest.DataId] = Quest;

            Player = Entity<PlayerCharacterEntity>("Hero", Places["away"], 0.5f);
            Player.gameObject.tag = "PlayerTag";
            Player.CharacterName = "Hero";
            Player.Gold = 2500;
            // The handlers key players by CharacterName as it is at this call, so the name must be
            // set first.
            GameInstance.ServerUserHandlers.AddPlayerCharacter(Player);

            Npc = Entity<GptNpcEntity>("Sage", Vector3.zero, 5f);
            // The NPC's radius 5 collider doubles as its chat range and is the first trigger Walk
            // tests.
            Npc.chatDistanceCollider = Npc.GetComponent<CapsuleCollider>();
            Npc.ChatBubbleTransform = new GameObject("Chat Bubble Anchor").transform;
            Npc.ChatBubbleTransform.parent = Npc.transform;
            Npc.quests = new List<Quest> { Quest };
            Npc.PromptFileLocation = Path.Combine(AppContext.BaseDirectory, "GptNpcPrompt.txt");
            Npc.chatCompletionUrl = Service.Url;
            Follower = Entity<MonsterCharacterEntity>("Follower", Vector3.zero, 0.5f);
            // Must be in the table before StartServer, which registers every prefab in it.
            // CharacterSummon.GetPrefab then finds the Follower by the NPC's summonDataId.
            GameInstance.MonsterCharacterEntities[Npc.summonDataId] = Follower;
            GameObject portal = new GameObject("Sage Portal");
            portal.SetActive(false);
            portal.transform.position = new Vector3(-5f, 0f, 0f);
            portal.AddComponent<TimedWarpPortalEntity>();
            Npc.portal = portal;

            IntroPortal = Entity<IntroIslandPortalEntity>("Intro Island Portal", Places["portal"], 3f);
            triggers.Add(Npc.chatDistanceCollider);
            triggers.Add(IntroPortal.GetComponent<CapsuleCollider>());

            GameObject arena = new GameObject("Arena");
            arena.transform.position = Places["arena"];
            Arena = arena.AddComponent<ProgressiveMonsterSpawnArea>();
            Arena.randomRadius = 10f;
            MonsterCharacterEntity wolf = Entity<MonsterCharacterEntity>("Wolf", Vector3.zero, 0.5f);
            MonsterCharacterEntity bear = Entity<MonsterCharacterEntity>("Bear", Vector3.zero, 1f);
            Arena.difficultyLevels.Add(Wave(1, new SpawnPrefabData { prefab = wolf, level = 1, amount = 2 }));
            Arena.difficultyLevels.Add(Wave(2, new SpawnPrefabData { prefab = wolf, level = 2, amount = 1 }, new SpawnPrefabData { prefab = bear, level = 3, amount = 1 }));
            // Radius 0 gives the arena portal no collider, so Walk never triggers it. It stands 15
            // units past the arena's centre, at (100, 0, 15).
            Arena.portal = Entity<WarpPortalEntity>("Arena Portal", Places["arena"] + new Vector3(0f, 0f, 15f), 0f);

            // Comes after every object is built. StartServer registers the GameInstance prefabs
            // and finds each MonsterSpawnArea in the scene, here the arena, to register and spawn.
            Manager.StartServer();
            // Network spawning gives each of these two an object id and sets the Manager that
            // their Manager property and NetworkDestroy read.
            Manager.Assets.NetworkSpawn(Npc.Identity);
            Manager.Assets.NetworkSpawn(Arena.portal.Identity);

            // The client's chat display shows the NPC's lines in its chat bubble.
            UIChatMessage bubblePrefab = ChatBubblePrefab();
            Manager.RegisterClientMessage(102, packet =>
            {
                ChatMessage chatMessage = (ChatMessage)packet;
                // Every packet is kept, whoever sent it. Only the NPC's lines also get a bubble.
                Received.Add(chatMessage);
                if (chatMessage.senderName == Npc.name)
                    Npc.InstantiateChatBubble(bubblePrefab, chatMessage, BubbleTime);
            });
        }

        // A network entity with a collider of the given radius, none when it is 0.
        private static T Entity<T>(string name, Vector3 position, float colliderRadius) where T : BaseGameEntity, new()
        {
            GameObject gameObject = new GameObject(name);
            gameObject.transform.position = position;
            // HashAssetId is the name's hash, so entities built with the same name share one
            // prefab key.
            gameObject.AddComponent<LiteNetLibIdentity>().AssetId = name;
            if (colliderRadius > 0f)
                gameObject.AddComponent<CapsuleCollider>().radius = colliderRadius;
            T entity = gameObject.AddComponent<T>();
            entity.EntityTitle = name;
            return entity;
        }

        private static ProgressiveMonsterSpawnArea.MonsterLevelData Wave(int level, params SpawnPrefabData[] monsters) =>
            new ProgressiveMonsterSpawnArea.MonsterLevelData { level = level, monsters = monsters.ToList() };

        private static UIChatMessage ChatBubblePrefab()
        {
            GameUIChatMessage bubble = new GameObject("Chat Bubble").AddComponent<GameUIChatMessage>();
            TextWrapper[] slots = new TextWrapper[3];
            for (int i = 0; i < slots.Length; i++)
            {
                // Each text gets its own parent slot because HideAllBubbles and the program both
                // work on the text's parent object. That way, showing or hiding one slot never
                // touches its siblings.
                GameObject slot = new GameObject("Slot " + (i + 1));
                slot.transform.parent = bubble.transform;
                GameObject text = new GameObject("Text " + (i + 1));
                text.transform.parent = slot.transform;
                slots[i] = text.AddComponent<TextWrapper>();
            }
            bubble.uiTextMessageOnly = slots[0];
            bubble.uiTextMessageOnly2 = slots[1];
            bubble.uiTextMessageOnly3 = slots[2];
            return bubble;
        }

        // Moves the player, sending OnTriggerEnter and OnTriggerExit to the triggers it enters and leaves.
        public void Walk(string place)
        {
            // The player jumps straight to the place, so triggers are tested only there. Walking
            // from "npc" to "portal" puts the player 30 from the Sage, past its radius 5, which
            // sends it OnTriggerExit, and 0 from the intro portal, which sends it OnTriggerEnter.
            Player.transform.position = Places[place];
            Collider playerCollider = Player.GetComponent<Collider>();
            foreach (CapsuleCollider trigger in triggers)
            {
                // Inside means within the collider's radius of its object's position, the boundary
                // included.
                if (Vector3.Distance(trigger.transform.position, Player.transform.position) <= trigger.radius)
                {
                    // Add fails when the player was already inside, so walking twice to one place
                    // sends nothing the second time.
                    if (triggersEntered.Add(trigger))
                        trigger.gameObject.SendMessage("OnTriggerEnter", playerCollider);
                }
                else if (triggersEntered.Remove(trigger))
                {
                    trigger.gameObject.SendMessage("OnTriggerExit", playerCollider);
                }
            }
        }

        public void Say(string text)
        {
            // Goes through whatever GameInstance.ServerChatHandlers holds. With the filtered
            // handlers set by the constructor, the message reaches the clients first and then each
            // NPC listening to the player.
            GameInstance.ServerChatHandlers.OnChatMessage(new ChatMessage
            {
                channel = ChatChannel.Local,
                message = text,
                senderName = Player.CharacterName,
                timestamp = Manager.ServerTimestamp,
            });
        }

        // Lets frames pass in real time until the NPC says something or the seconds are over.
        public bool WaitForNpc(float seconds = 5f)
        {
            // Counting before and after the wait keeps lines the NPC said earlier from counting.
            int NpcLines() => Received.Count(x => x.senderName == Npc.name);
            int said = NpcLines();
            // Each pass sleeps 20 ms and runs one 0.02 s frame, so the default 5 seconds allow at
            // most about 250 frames. The loop stops at the first pass that finds a new NPC line.
            for (float waited = 0f; waited < seconds && NpcLines() == said; waited += 0.02f)
            {
                Thread.Sleep(20);
                Engine.Frame(0.02f);
            }
            return NpcLines() > said;
        }

        /// <summary>
        /// Leaves out every monster with the Follower's title, so summoned followers and arena
        /// monsters are told apart by title alone.
        /// </summary>
        public List<MonsterCharacterEntity> Monsters() =>
            UnityEngine.Object.FindObjectsOfType<MonsterCharacterEntity>().Where(x => x.EntityTitle != Follower.EntityTitle).ToList();

        // Kills the spawned monsters; each leaves one of the quest's task item in the player's bag.
        public int Kill()
        {
            // The list is taken before any monster is destroyed, so the count returned is how many
            // were found.
            List<MonsterCharacterEntity> monsters = Monsters();
            foreach (MonsterCharacterEntity monster in monsters)
            {
                // NetworkDestroy goes through the monster's Manager, so the monster must have been
                // network spawned.
                monster.NetworkDestroy();
                // The loot is the quest's own BaseItem object, and the bag keys items by that
                // object. Two kills therefore give the two pelts CompleteQuest checks for.
                Player.IncreaseItems(new[] { new ItemAmount { item = Quest.taskItems[0].item, amount = 1 } });
            }
            return monsters.Count;
        }
    }
}
