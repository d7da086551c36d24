namespace RenraDex.Core.Network.Packets
{
    /// <summary>
    /// Trade request/response packet (1056).
    /// Bidirectional trade-protocol packet whose inner action enum
    /// discriminates request vs. result kind; DwParam carries the target UID,
    /// item UID or amount depending on the action.
    /// </summary>
    public class MsgTrade
    {
        public const ushort PacketId = 1056;
        
        public enum TradeID : ushort
        {
            RequestNewTrade = 1,
            RequestCloseTrade = 2,
            ShowTradeWindow = 3,
            CloseTradeWindow = 5,
            RequestAddItemToTrade = 6,
            RequestAddMoneyToTrade = 7,
            DisplayMoney = 8,
            RequestCompleteTrade = 10,
            RemoveItem = 11,
            DisplayConquerPoints = 12,
            RequestAddConquerPointsToTrade = 13,
            Request = RequestNewTrade, OpenWindow = ShowTradeWindow, Close = CloseTradeWindow, SilverReceived = DisplayMoney, ConquerPointsReceived = DisplayConquerPoints, ConfirmPartner = RequestCompleteTrade
        }
        
        public uint DwParam { get; set; }
        public TradeID Action { get; set; }
        
        public static MsgTrade Parse(byte[] data)
        {
            // Offset 4 skips the two-byte length and two-byte type; the caller must ensure the
            // buffer holds at least 10 bytes, or BitConverter throws.
            int pos = 4; // Skip length + type (already validated by caller)
            var msg = new MsgTrade();
            
            // DwParam comes before the action on the wire, so the meaning of the first four bytes
            // is known only after reading the action.
            msg.DwParam = BitConverter.ToUInt32(data, pos);
            pos += sizeof(uint);
            
            // The action is cast unchecked; values not in TradeID pass through as raw numbers.
            msg.Action = (TradeID)BitConverter.ToUInt16(data, pos);
            
            return msg;
        }

        /// <summary>
        /// Body order is DwParam then action, matching Parse; swapping them would break both
        /// directions.
        /// </summary>
        public static byte[] CreateRequest(uint dwParam, TradeID action)
        {
            var writer = new PacketWriter(PacketId);
            writer.Write(dwParam);
            writer.Write((ushort)action);
            return writer.Finalize();
        }

        /// <summary>Convenience: request a new trade with the given player UID.</summary>
        public static byte[] CreateTradeRequest(uint targetUID)
            => CreateRequest(targetUID, TradeID.RequestNewTrade);

        /// <summary>Convenience: ask the server to close the active trade.</summary>
        public static byte[] CreateCloseTrade()
            => CreateRequest(0, TradeID.RequestCloseTrade);

        /// <summary>Convenience: offer an item to the active trade by item UID.</summary>
        public static byte[] CreateAddItem(uint itemUID)
            => CreateRequest(itemUID, TradeID.RequestAddItemToTrade);

        /// <summary>Convenience: set the trade's gold-money slot.</summary>
        public static byte[] CreateAddMoney(uint amount)
            => CreateRequest(amount, TradeID.RequestAddMoneyToTrade);

        /// <summary>Convenience: set the trade's conquer-points slot.</summary>
        public static byte[] CreateAddConquerPoints(uint amount)
            => CreateRequest(amount, TradeID.RequestAddConquerPointsToTrade);

        /// <summary>Convenience: confirm/lock the current trade for completion.</summary>
        public static byte[] CreateCompleteTrade()
            => CreateRequest(0, TradeID.RequestCompleteTrade);
    }
}
