/*
 * Holds per-connection state that packet handlers write into, and events that handlers fire
 * through the Raise methods, so subscribers learn of login results, hero data, chat, sounds and
 * effects without reading packets.
 */
using System;
using RenraDex.Core.Network.Packets;

namespace RenraDex.Core.Network.Handlers
{
    public class GameClient
    {
        // Connection State
        public ConnectionState State { get; set; }
        
        // Player Info
        public uint PlayerUID { get; set; }
        public string PlayerName { get; set; } = "";
        /// <summary>
        /// Set true by MessageHandler when a login dialog is a new-role message.
        /// </summary>
        public bool RequiresCharacterCreation { get; set; }
        
        // Auth Done Flag
        public bool IsLoggedIn { get; set; } = false;

        // Location
        public uint MapId { get; set; }
        public ushort X { get; set; }
        public ushort Y { get; set; }

        // Events
        public event Action<bool, string>? OnLoginResponse;
        public event Action<MsgHeroInfo>? OnHeroInfo;
        public event Action<MsgMessage>? OnMessage;
        public event Action<string>? OnSoundReceived;  // POPUP_SOUND
        /// <summary>
        /// Receives the packet's entity UID and a non-empty effect name.
        /// </summary>
        public event Action<uint, string>? OnEffectReceived;  // POPUP_EFFECT

        /// <summary>
        /// Each Raise method invokes its event only when it has subscribers; with none attached the
        /// call does nothing.
        /// </summary>
        public void RaiseLoginResponse(bool success, string message)
        {
            OnLoginResponse?.Invoke(success, message);
        }

        public void RaiseHeroInfo(MsgHeroInfo heroInfo)
        {
            OnHeroInfo?.Invoke(heroInfo);
        }

        public void RaiseMessage(MsgMessage message)
        {
            OnMessage?.Invoke(message);
        }
        
        public void RaiseSoundReceived(string soundPath)
        {
            OnSoundReceived?.Invoke(soundPath);
        }
        
        public void RaiseEffectReceived(uint entityUid, string effectName)
        {
            OnEffectReceived?.Invoke(entityUid, effectName);
        }
    }
}
