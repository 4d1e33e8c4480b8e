/*
 * Adds each player who enters this entity's trigger to the static
 * PortalChattingPlayerCharactersByName table of FilteredServerChatHandlers, and removes them on
 * exit. Only objects tagged PlayerTag that carry a BasePlayerCharacterEntity count. The table is
 * changed only while the server chat handlers are of that type.
 */
using System.Collections.Generic;
using LiteNetLib;
using LiteNetLibManager;
using UnityEngine;
using DevExtension;

namespace MultiplayerARPG
{
    public class IntroIslandPortalEntity : BaseGameEntity
    {
        private void OnTriggerEnter(Collider collision)
        {
            if (collision.gameObject.tag == "PlayerTag" && collision.gameObject.GetComponent<BasePlayerCharacterEntity>() != null)
            {
                BasePlayerCharacterEntity playerCharacterEntity = collision.gameObject.GetComponent<BasePlayerCharacterEntity>();
                ChatWithPlayer(playerCharacterEntity);
            }
        }

        private void OnTriggerExit(Collider collision)
        {
            if (collision.gameObject.tag == "PlayerTag" && collision.gameObject.GetComponent<BasePlayerCharacterEntity>()!=null)
            {
                BasePlayerCharacterEntity playerCharacterEntity = collision.gameObject.GetComponent<BasePlayerCharacterEntity>();
                ChatWithPlayer(playerCharacterEntity, false);
            }

        }

        /// <summary>
        /// Finds the player by character name among the online characters. If the name is not
        /// found, nothing changes and every current player name is logged.
        /// </summary>
        private void ChatWithPlayer(BasePlayerCharacterEntity playerCharacterEntity, bool startListening = true)
        {
            if(GameInstance.ServerUserHandlers.TryGetPlayerCharacterByName(playerCharacterEntity.CharacterName, out IPlayerCharacterData playerCharacterData))
            {
                if (GameInstance.ServerChatHandlers is FilteredServerChatHandlers)
                {
                    if (startListening)
                    {
                        Debug.Log("Portal is listening to " + playerCharacterData.CharacterName);
                        // The table is static, so every portal of this type shares it. Leaving any
                        // one of them removes the name, and TryAdd ignores a name already present.
                        FilteredServerChatHandlers.PortalChattingPlayerCharactersByName.TryAdd(playerCharacterData.CharacterName, playerCharacterData);
                    }
                    else
                    {
                        Debug.Log("Portal stopped listening to " + playerCharacterData.CharacterName);
                        FilteredServerChatHandlers.PortalChattingPlayerCharactersByName.Remove(playerCharacterData.CharacterName);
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
    }
}
