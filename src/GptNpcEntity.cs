/*
 * Runs a server-side NPC that talks with nearby players through a chat-completion service and can
 * act for them in the game. Trigger enter and exit events add the player to
 * AiChattingPlayerCharactersByName or remove them, but only while the server chat handlers are
 * FilteredServerChatHandlers. ProcessMessage appends each incoming line to the conversation list
 * and calls Chat. Chat posts the whole list, then either runs the functions the answer names or
 * broadcasts the answer as local chat. The quest, follow and portal methods return short JSON-like
 * strings, and those strings go back into the conversation as tool results. FollowPlayer charges
 * the player, then SpawnFollowAgent lifts this NPC out of sight, summons a follower and schedules
 * resetAgent to bring the NPC back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using UnityEngine;
using LiteNetLib;
using LiteNetLibManager;
using DevExtension;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MultiplayerARPG
{
    /// <summary>
    /// Each instance has its own conversation, follow flag and chat bubble, but all instances share
    /// the one static HttpClient.
    /// </summary>
    public class GptNpcEntity : NpcEntity
    {
        [Category(5, "NPC Settings")]

        [Tooltip("Collider that triggers NPC to target player to have conversation with")]
        public CapsuleCollider chatDistanceCollider;
        private UINpcEntity _uiNpcEntity;
        private NpcQuestIndicator _questIndicator;
        /// <summary>
        /// Object that ActivatePortal switches on; when it is unassigned, ActivatePortal does
        /// nothing.
        /// </summary>
        public GameObject portal;
        /// <summary>
        /// Bubble currently shown by InstantiateChatBubble. Each new message replaces it and
        /// carries its old texts over.
        /// </summary>
        public UIChatMessage UIChatBubble { get; protected set; }
        /// <summary>
        /// Seconds passed to Summon for the follower; resetAgent runs 5 seconds after this, so 60
        /// brings the NPC back at 65 seconds.
        /// </summary>
        public float followAgentLife = 60f;
        /// <summary>
        /// Gold charged by FollowPlayer; any value above zero is used instead of itemFollowPrice.
        /// </summary>
        public int goldFollowPrice = 1000;
        /// <summary>
        /// Items charged only when goldFollowPrice is zero or less, and only if the first entry has
        /// an item set.
        /// </summary>
        public ItemAmount[] itemFollowPrice = new ItemAmount[0];
        /// <summary>
        /// Cleared when SpawnFollowAgent moves this NPC away and set again by resetAgent; both
        /// FollowPlayer and SpawnFollowAgent refuse while it is false.
        /// </summary>
        private bool canSpawnFollowAgent = true;
        /// <summary>
        /// Data id that ApplySkillSummon passes to CharacterSummon.Create.
        /// </summary>
        public int summonDataId = 1494904976;
        /// <summary>
        /// Path that GetPrompt reads the first time ProcessMessage runs; its text becomes the
        /// system message.
        /// </summary>
        public string PromptFileLocation;
        [Tooltip("Address of the chat-completion service that answers for this NPC")]
        public string chatCompletionUrl = "https://api.openai.com/v1/chat/completions";
        /// <summary>
        /// Sent as a bearer token in the Authorization header of every request.
        /// </summary>
        public string chatCompletionKey = "";
        /// <summary>
        /// Sent as the model field of every request body.
        /// </summary>
        public string chatCompletionModel = "gpt-4o-mini";
        /// <summary>
        /// Static, so one client is shared by every instance.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();
        /// <summary>
        /// This NPC's conversation with the chat-completion service: the prompt, then every line.
        /// </summary>
        private readonly List<JObject> conversation = new List<JObject>();
        /// <summary>
        /// Players this NPC listens to, keyed by character name, filled and emptied through
        /// StartListeningToPlayer and StopListeningToPlayer.
        /// </summary>
        public Dictionary<string, IPlayerCharacterData> AiChattingPlayerCharactersByName = new Dictionary<string, IPlayerCharacterData>();
        /// <summary>
        /// StartQuest and AbandonQuest apply every entry here to the player, in list order.
        /// </summary>
        public List<Quest> quests;
        
        [Tooltip("Chat bubble will instantiates to this transform")]
        [SerializeField]
        private Transform chatBubbleTransform;

        /// <summary>
        /// Parent that InstantiateChatBubble places each new bubble under, at local position zero.
        /// </summary>
        public Transform ChatBubbleTransform
        {
            get { return chatBubbleTransform; }
            set { chatBubbleTransform = value; }
        }
        
        /// <summary>
        /// Reacts only to objects tagged PlayerTag that carry a BasePlayerCharacterEntity, and
        /// starts listening to that player.
        /// </summary>
        private void OnTriggerEnter(Collider collision)
        {
            if (collision.gameObject.tag == "PlayerTag" && collision.gameObject.GetComponent<BasePlayerCharacterEntity>() != null)
            {
                BasePlayerCharacterEntity playerCharacterEntity = collision.gameObject.GetComponent<BasePlayerCharacterEntity>();
                Debug.Log("- "+ playerCharacterEntity.GetType().Name);
                Debug.Log(collision.gameObject.GetComponent<BasePlayerCharacterEntity>());
                ChatWithPlayer(playerCharacterEntity);
            }
        }

        /// <summary>
        /// Same checks as OnTriggerEnter, but the player is dropped from the listening set.
        /// </summary>
        private void OnTriggerExit(Collider collision)
        {
            if (collision.gameObject.tag == "PlayerTag" && collision.gameObject.GetComponent<BasePlayerCharacterEntity>()!=null)
            {
                BasePlayerCharacterEntity playerCharacterEntity = collision.gameObject.GetComponent<BasePlayerCharacterEntity>();
                ChatWithPlayer(playerCharacterEntity, false);
            }

        }

        /// <summary>
        /// Reads the whole file on every call. If the path is null or missing, File.ReadAllText
        /// throws before ProcessMessage adds anything, so the conversation stays empty.
        /// </summary>
        public string GetPrompt(string filePath)
        {
            return File.ReadAllText(filePath);
        }
         
        /// <summary>
        /// Adds the player's line as "name: text", after the prompt the first time, and asks the
        /// service for the answer.
        /// </summary>
        public void ProcessMessage(ChatMessage message)
        {
            // The system prompt goes in only while the list is empty, and nothing removes entries,
            // so the prompt stays first.
            if (conversation.Count == 0)
            {
                conversation.Add(JObject.FromObject(new { role = "system", content = GetPrompt(PromptFileLocation) }));
            }
            // For example, a sender named Hero saying hello becomes the user content "Hero:
            // hello", which puts in the text the player name the functions take.
            conversation.Add(JObject.FromObject(new { role = "user", content = message.senderName + ": " + message.message }));
            // Chat is async void, so ProcessMessage returns before the reply arrives.
            Chat();
        }

        /// <summary>
        /// Accepts every quest in quests for the online character with this name, but the reply
        /// names only the last quest in the list. Keys in the reply are unquoted, and the service
        /// reads the reply as a tool result.
        /// </summary>
        public string StartQuest(string playerName)
        {
            // Get the current BaseCharacterEntity
            BasePlayerCharacterEntity character;
            if (!GameInstance.ServerUserHandlers.TryGetPlayerCharacterByName(playerName, out character))
            {
                return "{error: \"player not found\"}";
            }
            string questName = "";
            string questDescription = "";
            string rewardName = "";

            foreach (Quest quest in quests)
            {
                // Assign the Quest
                character.AcceptQuest(quest.DataId);
                questName = quest.DefaultTitle;
                questDescription = quest.DefaultDescription;
                rewardName = quest.rewardItems[0].item.Title;
            }
            // An empty quests list leaves questName empty, which gives the no-quest error.
            if(questName == "" || questName == null)
            {
                return "{error: \"no quest available\"}";
            }
            return "{quest: \"" + questName + "\", description: \"" + questDescription + "\", reward: \"" + rewardName + "\"}";

        }
        
        /// <summary>
        /// Uses the same lookup as StartQuest but abandons every quest in quests; the reply names
        /// the last one and has no reward field.
        /// </summary>
        public string AbandonQuest(string playerName)
        {
            // Get the current BaseCharacterEntity
            BasePlayerCharacterEntity character;
            if (!GameInstance.ServerUserHandlers.TryGetPlayerCharacterByName(playerName, out character))
            {
                return "{error: \"player not found\"}";
            }
            string questName = "";
            string questDescription = "";
           
            foreach (Quest quest in quests)
            {
                character.AbandonQuest(quest.DataId);
                questName = quest.DefaultTitle;
                questDescription = quest.DefaultDescription;
                string rewardName = quest.rewardItems[0].item.Title;
            }
            if(questName == "" || questName == null)
            {
                return "{error: \"no quest available\"}";
            }
            return "{quest: \"" + questName + "\", description: \"" + questDescription + "\"}";

        }


        /// <summary>
        /// Walks the character's own quest list, not quests, and returns during the first pass, so
        /// the first entry alone decides the reply. A character with no quests gets the no-quest
        /// error.
        /// </summary>
        public string CompleteQuest(string playerName)
        {
            // Get the current BaseCharacterEntity
            BasePlayerCharacterEntity character;
            if (!GameInstance.ServerUserHandlers.TryGetPlayerCharacterByName(playerName, out character))
            {
                return "{error: \"player not found\"}";
            }
            string questName = "";
            string rewardName = "";
            string questDescription = "";
            foreach (CharacterQuest quest in character.Quests)
            {
                bool isCompleted = character.CompleteQuest(quest.GetQuest().DataId);
                questName = quest.GetQuest().DefaultTitle;
                questDescription = quest.GetQuest().DefaultDescription;
                rewardName = quest.GetQuest().rewardItems[0].item.Title;
                // A false result from CompleteQuest is reported as unfinished tasks, with the
                // title and description still filled in.
                if (!isCompleted)
                {
                    return "{error: \"tasks not completed\", quest: \"" + questName + "\", description: \"" + questDescription + "\"}";
                }
                return "{quest: \"" + questName + "\", description: \"" + questDescription + "\", reward: \"" + rewardName + "\"}";

            }
            return "{error: \"no quest available\"}";

        }

        /// <summary>
        /// Tries the gold price first, then the item price. Each price is taken only after the
        /// matching check passes, so a refused player loses nothing.
        /// </summary>
        public string FollowPlayer(string playerName)
        {
            BasePlayerCharacterEntity playerCharacter;
            if (!GameInstance.ServerUserHandlers.TryGetPlayerCharacterByName(playerName, out playerCharacter))
            {
                return "{error: \"player not found\"}";
            }
            // Only one follower at a time, so nothing is charged while the last one is out.
            if (!canSpawnFollowAgent)
            {
                return "{error: \"already following\"}";
            }

            if(goldFollowPrice > 0)
            {
                // Example: with a price of 1000, a player holding 1200 gold is left with 200 and
                // gets a follower; a player holding 999 is refused and keeps all their gold.
                if(playerCharacter.Gold >= goldFollowPrice)
                {
                    playerCharacter.Gold -= goldFollowPrice;
                    SpawnFollowAgent(playerCharacter);
                    return "{success: \"true\"}";
                }
                else
                {
                    return "{error: \"Not enough gold\"}";
                }
            }
            else if(itemFollowPrice.Length > 0 && itemFollowPrice[0].item != null)
            {
                UITextKeys message;
                Dictionary<BaseItem, int> usageItems;
                // DecreaseItems runs only after this check passes; the message and usageItems
                // outputs are not read.
                if (playerCharacter.HasEnoughNonEquipItemAmounts(GameDataHelpers.CombineItems(itemFollowPrice, null), out message, out usageItems))
                {
                    playerCharacter.DecreaseItems(itemFollowPrice);
                    SpawnFollowAgent(playerCharacter);
                    return "{success: \"true\"}";
                }
                else
                {
                    return "{error: \"Not enough items.\"}";
                }

            }
            else
            {
                return "{success: \"true\"}";
            }

        }

        /// <summary>
        /// Sends the text as a local-channel message from this NPC to every connection, wrapping
        /// any text longer than 30 characters first.
        /// </summary>
        public void BroadcastChatMessage(string message)
        {
            // Example: a 25-character reply goes out unchanged, and a 40-character reply is
            // rewrapped.
            if (message.Length > 30)
            {
                message = InsertLineBreaks(message);
            }

            ChatMessage chatMessage = new ChatMessage()
            {
                channel = ChatChannel.Local,
                message = message,
                senderName = this.name,
                timestamp = BaseGameNetworkManager.Singleton.ServerTimestamp,
            };
            // Reliable ordered delivery keeps consecutive NPC lines in the order they were sent.
            Manager.ServerSendPacketToAllConnections(
                0,
                DeliveryMethod.ReliableOrdered,
                102,
                chatMessage,
                null);
            return;
        }

        /// <summary>
        /// Wraps greedily at 30 characters, counting each word plus one space. Example: words of
        /// 12, 10 and 8 letters give 13 + 11 = 24, which fits; adding 9 gives 33, so the third word
        /// starts a new line with a count of 9. A first word longer than 30 characters makes the
        /// result start with a line break, and the result always ends with a space.
        /// </summary>
        private string InsertLineBreaks(string message)
        {
            string[] words = message.Split(' ');
            string result = "";
            int charCount = 0;

            foreach (string word in words)
            {
                if (charCount + word.Length + 1 <= 30)
                {
                    result += word + " ";
                    charCount += word.Length + 1;
                }
                else
                {
                    result += "\n" + word + " ";
                    charCount = word.Length + 1;
                }
            }

            return result;
        }

        /// <summary>
        /// Sends the conversation to the chat-completion service. When the answer calls this NPC's
        /// functions, each result is added to the conversation and the service is asked again; a
        /// plain answer is broadcast.
        /// </summary>
        public async void Chat()
        {
            // The table is rebuilt on every call, and its keys become the offered tool names, so a
            // tool name in the answer is looked up in the same table that was offered.
            Dictionary<string, Func<string, string>> functions = ChatFunctions();
            JArray tools = new JArray();
            foreach (string name in functions.Keys)
            {
                JObject parameters = new JObject { ["type"] = "object", ["properties"] = new JObject() };
                // ActivatePortal is offered with no parameters, and every other function declares
                // a required string playerName. Example entry: type function, name StartQuest, an
                // object parameter with property playerName of type string.
                if (name != nameof(ActivatePortal))
                {
                    parameters["properties"]["playerName"] = new JObject { ["type"] = "string" };
                    parameters["required"] = new JArray("playerName");
                }
                tools.Add(JObject.FromObject(new { type = "function", function = new { name, parameters } }));
            }
            // The whole conversation is sent each time, so the request grows with every line and
            // every tool result.
            string request = JsonConvert.SerializeObject(new { model = chatCompletionModel, messages = conversation, tools });
            HttpRequestMessage httpRequest = new HttpRequestMessage(HttpMethod.Post, chatCompletionUrl)
            {
                Content = new StringContent(request, Encoding.UTF8, "application/json"),
            };
            httpRequest.Headers.Add("Authorization", "Bearer " + chatCompletionKey);
            HttpResponseMessage response = await httpClient.SendAsync(httpRequest);
            // Takes the message of the first choice. A body without choices makes this line throw,
            // and because Chat is async void, ProcessMessage never sees the exception.
            JObject answer = (JObject)JObject.Parse(await response.Content.ReadAsStringAsync())["choices"][0]["message"];
            // The assistant message is stored with its tool calls, because the tool results added
            // next must follow the message that asked for them.
            conversation.Add(answer);
            if (answer["tool_calls"] is JArray calls && calls.Count > 0)
            {
                foreach (JToken call in calls)
                {
                    // Arguments arrive as a JSON string and are parsed again here. For
                    // ActivatePortal, playerName comes back null, and its lambda ignores it.
                    string playerName = (string)JObject.Parse((string)call["function"]["arguments"])["playerName"];
                    string reply = functions[(string)call["function"]["name"]](playerName);
                    // tool_call_id ties each result to the call that produced it.
                    conversation.Add(JObject.FromObject(new { role = "tool", tool_call_id = (string)call["id"], content = reply }));
                }
                // Sends the extended conversation again, and this repeats until an answer has no
                // tool calls. The recursive call is not awaited, so this call finishes at once.
                Chat();
                return;
            }
            // The answer itself was already added to the conversation above; only its content is
            // broadcast.
            BroadcastChatMessage((string)answer["content"]);
        }

        /// <summary>
        /// The functions offered to the service, by name. All but ActivatePortal take the player's
        /// name.
        /// </summary>
        private Dictionary<string, Func<string, string>> ChatFunctions()
        {
            // ActivatePortal is wrapped to fit the string-to-string signature, and it always
            // reports success.
            return new Dictionary<string, Func<string, string>>
            {
                { nameof(StartQuest), StartQuest },
                { nameof(AbandonQuest), AbandonQuest },
                { nameof(CompleteQuest), CompleteQuest },
                { nameof(FollowPlayer), FollowPlayer },
                { nameof(ActivatePortal), playerName => { ActivatePortal(); return "{success: \"true\"}"; } },
            };
        }

        public void StartListeningToPlayer(IPlayerCharacterData playerCharacter)
        {
            Debug.Log(this.name + " Agent is listening to " + playerCharacter.CharacterName);
            // TryAdd leaves any existing entry for the same name unchanged.
            AiChattingPlayerCharactersByName.TryAdd(playerCharacter.CharacterName, playerCharacter);
        }

        public void StopListeningToPlayer(IPlayerCharacterData playerCharacter)
        {
            Debug.Log(this.name + " Agent stopped listening to " + playerCharacter.CharacterName + ".");
            // Removing a name that is not present changes nothing.
            AiChattingPlayerCharactersByName.Remove(playerCharacter.CharacterName);
        }
        
        /// <summary>
        /// For each spawned network object named like this GameObject, lifts it 1000 units and
        /// teleports it there, so it is out of sight while the follower exists. It then summons the
        /// follower for characterEntity and schedules resetAgent.
        /// </summary>
        public void SpawnFollowAgent(BaseCharacterEntity characterEntity)
        {
            if(canSpawnFollowAgent == false)
            {
                return;
            }
            Debug.Log ("Looking for NPC to disable cuz we're following, this agent's name is: " + this.name);
            foreach (var identity in BaseGameNetworkManager.Singleton.Assets.GetSpawnedObjects()) {

                if(identity.name == this.name)
                {
                    Debug.Log("name: " + identity.name);
                    Debug.Log("AssetID: " + identity.AssetId);
                    Debug.Log(string.Format("HashAssetID: {0}", identity.HashAssetId));
                    Debug.Log(string.Format("Gameobject: {0}", identity.gameObject));
                    Debug.Log(string.Format("InstanceID: {0}", identity.GetInstanceID()));
                    Debug.Log(string.Format("Type: {0}", identity.GetType()));
                    Debug.Log("FollowAgent was spawned:");

                    canSpawnFollowAgent = false;
                    // Translate moves in local space by default; Teleport is then called with the
                    // resulting position and rotation.
                    identity.transform.Translate(Vector3.up * 1000);
                    identity.gameObject.GetComponent<BaseGameEntity>().Teleport(identity.transform.position, identity.transform.rotation);

                    ApplySkillSummon(characterEntity, 1);
                    // Example: with followAgentLife at 60, resetAgent is scheduled at 65 seconds,
                    // 5 seconds after the value passed to Summon.
                    Invoke(nameof(resetAgent), followAgentLife + 5f);
                }


            }
        }

        /// <summary>
        /// Creates summon data of type Skill for summonDataId, summons it at level 1 for skillUser,
        /// and adds it to that character's Summons list.
        /// </summary>
        protected void ApplySkillSummon(BaseCharacterEntity skillUser, int skillLevel)
        {
            Debug.Log("Follow");
            Debug.Log(skillUser.Title ?? "");
            Debug.Log($"{skillUser.Entity}");

            CharacterSummon summonData = CharacterSummon.Create(SummonType.Skill, summonDataId);
            summonData.GetPrefab();

            summonData.Summon(skillUser, 1, followAgentLife);

            skillUser.Summons.Add(summonData);

            Debug.Log($"{summonData.dataId}");

        }

        /// <summary>
        /// Reverses SpawnFollowAgent by moving the first matching object 1000 units down,
        /// teleporting it and setting the follow flag again. If nothing matches, the flag stays
        /// false and FollowPlayer keeps refusing.
        /// </summary>
        private void resetAgent()
        {
            bool notFound = true;
            foreach (var identity in BaseGameNetworkManager.Singleton.Assets.GetSpawnedObjects())
            {

                if (identity.name == this.name)
                {
                    Debug.Log("name: " + identity.name);
                    Debug.Log("AssetID: " + identity.AssetId);
                    Debug.Log(string.Format("HashAssetID: {0}", identity.HashAssetId));
                    Debug.Log(string.Format("Gameobject: {0}", identity.gameObject));
                    Debug.Log(string.Format("InstanceID: {0}", identity.GetInstanceID()));
                    Debug.Log(string.Format("Type: {0}", identity.GetType()));

                    identity.transform.Translate(Vector3.down * 1000);
                    identity.gameObject.GetComponent<BaseGameEntity>().Teleport(identity.transform.position, identity.transform.rotation);
                    canSpawnFollowAgent = true;
                    notFound = false;
                    break;
                }
            }

            if (notFound)
            {
                Debug.LogError("Could not reset " + this.name + "agent.");
            }

        }

        /// <summary>
        /// Finds the player by character name among the online characters. An unknown name changes
        /// nothing and logs every current player's name.
        /// </summary>
        private void ChatWithPlayer(BasePlayerCharacterEntity playerCharacterEntity, bool startListening = true)
        {
            if(GameInstance.ServerUserHandlers.TryGetPlayerCharacterByName(playerCharacterEntity.CharacterName, out IPlayerCharacterData playerCharacterData))
            {
                if (GameInstance.ServerChatHandlers is FilteredServerChatHandlers)
                {
                    if (startListening)
                    {
                        StartListeningToPlayer(playerCharacterData);
                    }
                    else
                    {
                        StopListeningToPlayer(playerCharacterData);
                    }
                }
            }
            else
            {
                foreach(IPlayerCharacterData data in GameInstance.ServerUserHandlers.GetPlayerCharacters())
                {
                    Debug.Log("Current players:" + data.CharacterName);
                }

            }
        }

        /// <summary>
        /// Unity's object truth test skips both an unassigned portal and a destroyed one.
        /// </summary>
        public void ActivatePortal()
        {
            if(portal)
            {
                portal.SetActive(true);
            }
        }

        /// <summary>
        /// Replaces the current bubble with a new one and shifts the older texts down. The old
        /// bubble's first text becomes the new second line, and its second text becomes the new
        /// third line. Empty slots are hidden by deactivating their parent objects.
        /// </summary>
        public virtual void InstantiateChatBubble(UIChatMessage prefab, ChatMessage chatMessage, float destroyDelay)
        {
            string chatMessageBubble1 = "";
            string chatMessageBubble2 = "";

            // A null prefab returns before the old bubble is touched.
            if(prefab == null)
            {
                return;
            }
            if (UIChatBubble != null)
            { 
                if(UIChatBubble.GetComponent<GameUIChatMessage>() != null)
                {
                    chatMessageBubble2 = UIChatBubble.GetComponent<GameUIChatMessage>().uiTextMessageOnly2.text;
                    chatMessageBubble1 = UIChatBubble.GetComponent<GameUIChatMessage>().uiTextMessageOnly.text;
                    if (UIChatBubble.GetComponent<GameUIChatMessage>().uiTextMessageOnly3.text == "")
                    {
                        UIChatBubble.GetComponent<GameUIChatMessage>().uiTextMessageOnly2.transform.parent.gameObject.SetActive(false);
                    }
                }

                // The old bubble is destroyed only after its texts have been copied.
                Destroy(UIChatBubble.gameObject);
            }

            UIChatBubble = Instantiate(prefab, ChatBubbleTransform);
            UIChatBubble.transform.localPosition = Vector3.zero;
            UIChatBubble.Data = chatMessage;
            
            if(UIChatBubble.GetComponent<GameUIChatMessage>() != null)
            {
                UIChatBubble.GetComponent<GameUIChatMessage>().HideBubbles(destroyDelay);
                // Example: an old bubble holding A (first text) and B (second text) puts A in the
                // second slot and B in the third slot.
                UIChatBubble.GetComponent<GameUIChatMessage>().uiTextMessageOnly2.text = chatMessageBubble1;
                UIChatBubble.GetComponent<GameUIChatMessage>().uiTextMessageOnly3.text = chatMessageBubble2;
                if (UIChatBubble.GetComponent<GameUIChatMessage>().uiTextMessageOnly3.text == "")
                {
                    UIChatBubble.GetComponent<GameUIChatMessage>().uiTextMessageOnly3.transform.parent.gameObject.SetActive(false);
                }

                if (UIChatBubble.GetComponent<GameUIChatMessage>().uiTextMessageOnly2.text == "")
                {
                    UIChatBubble.GetComponent<GameUIChatMessage>().uiTextMessageOnly2.transform.parent.gameObject.SetActive(false);
                }
            }

            // Destroy with a delay only schedules removal. Unity's null check on UIChatBubble then
            // treats the destroyed bubble as missing on the next call.
            Destroy(UIChatBubble.gameObject, destroyDelay);
        }
    }
}
