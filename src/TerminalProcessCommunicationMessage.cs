using System.Collections.Generic;
using System.Text;

namespace Biz.Common.ClassesDefinition
{
    public static class TerminalProcessCommunicationMessage
    {
        #region Variables
        /// <summary>
        /// Encodes both the length digits and the payload. The length written in a frame is the
        /// payload's byte count in this encoding, which is what Parse reads back.
        /// </summary>
        public static readonly Encoding MessageEncoding = Encoding.UTF8;

        /// <summary>
        /// Each value is sent as the frame's single type byte, so none may equal STX or ETX.
        /// </summary>
        public enum MessageType : byte
        {
            Normal = (byte)'N',
            Control = (byte)'C',
            KeepAlive = (byte)'K'
        }

        public static class Defs
        {
            public const byte STX = 0x02;
            public const byte ETX = 0x03;
        }
        #endregion

        public class TcpMessage
        {
            #region Variables
            private string m_Message;
            private MessageType m_Type;
            #endregion

            #region Methods
            public TcpMessage(string message, MessageType type)
            {
                m_Message = message;
                m_Type = type;
            }

            /// <summary>
            /// STX, the type byte, the payload's byte length as digits, ETX, then the payload.
            /// </summary>
            public byte[] ToByteArray()
            {
                byte[] payload = MessageEncoding.GetBytes(m_Message);
                List<byte> returnValue = new List<byte>();
                returnValue.Add(Defs.STX);
                returnValue.Add((byte)m_Type);
                returnValue.AddRange(MessageEncoding.GetBytes(payload.Length.ToString()));
                returnValue.Add(Defs.ETX);
                returnValue.AddRange(payload);
                return returnValue.ToArray();
            }
            #endregion
        }
    }
}
