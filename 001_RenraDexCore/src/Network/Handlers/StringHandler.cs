/*
 * Turns string packets of the Sound and Effect types into client events; other string types are
 * ignored.
 */
using System;
using RenraDex.Core.Network.Packets;

namespace RenraDex.Core.Network.Handlers
{
    public class StringHandler : IPacketHandler
    {
        public GamePackets PacketType => GamePackets.MsgString;

        public void Handle(byte[] data, PacketHandlerContext context)
        {
            var msgString = MsgString.Parse(data);
            
            switch (msgString.Type)
            {
                case MsgString.StringType.Sound:
                    // POPUP_SOUND - Play sound file
                    var soundPath = msgString.GetSoundPath();
                    // Null or empty paths are dropped, so OnSoundReceived only sees a non-empty
                    // path.
                    if (!string.IsNullOrEmpty(soundPath))
                    {
                        context.Client.RaiseSoundReceived(soundPath);
                    }
                    break;
                
                case MsgString.StringType.Effect:
                    // POPUP_EFFECT - Show visual effect
                    var effectName = msgString.GetEffectName();
                    if (!string.IsNullOrEmpty(effectName))
                    {
                        // The effect is tied to the packet's UID so subscribers know which entity
                        // shows it; empty names raise nothing.
                        context.Client.RaiseEffectReceived(msgString.UID, effectName);
                    }
                    break;
            }
        }
    }
}
