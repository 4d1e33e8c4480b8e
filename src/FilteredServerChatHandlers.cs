using System.Collections.Generic;
using UnityEngine;

namespace MultiplayerARPG
{
    /// <summary>
    /// Server chat handlers that relay chat as the default handlers do, then hand each message to
    /// every GptNpcEntity that is listening to its sender.
    /// </summary>
    public class FilteredServerChatHandlers : DefaultServerChatHandlers
    {
        /// <summary>
        /// Players near an intro island portal, keyed by character name.
        /// </summary>
        public static Dictionary<string, IPlayerCharacterData> PortalChattingPlayerCharactersByName = new Dictionary<string, IPlayerCharacterData>();

        public override void OnChatMessage(ChatMessage message)
        {
            base.OnChatMessage(message);
            foreach (GptNpcEntity npc in Object.FindObjectsOfType<GptNpcEntity>())
            {
                if (npc.AiChattingPlayerCharactersByName.ContainsKey(message.senderName))
                {
                    npc.ProcessMessage(message);
                }
            }
        }
    }
}
