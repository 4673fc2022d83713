/*
 * Puts a raw socket opposite one connector and writes or reads frame bytes built with
 * TcpMessage.ToByteArray. The first test sends leading noise and a batch of frames, then more
 * frames three bytes at a time. It checks what reaches the Normal and Control callbacks. The
 * second test reads what an idle keep-alive connector writes and checks the timing and that only
 * one frame comes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Biz.Common.ClassesDefinition.Tests
{
    /// <summary>
    /// A raw TcpClient as the peer, to write or read the frames' bytes.
    /// </summary>
    public class RawPeerTests : ConnectorTestBase
    {
        #region Methods
        [Fact]
        public void ParserDropsNoiseAndReassemblesSplitFrames()
        {
            TcpClient[] sockets = Connect();
            Recorder reciever = Wrap(sockets[0]);
            NetworkStream raw = sockets[1].GetStream();

            // Bytes before the first STX are expected to be dropped. The KeepAlive frame and the
            // empty Normal and Control frames are expected to reach no callback.
            List<byte> rules = new List<byte>(Encoding.ASCII.GetBytes("noise"));
            rules.AddRange(Frame("first", TerminalProcessCommunicationMessage.MessageType.Normal));
            rules.AddRange(Frame("Keep Alive!", TerminalProcessCommunicationMessage.MessageType.KeepAlive));
            rules.AddRange(Frame("", TerminalProcessCommunicationMessage.MessageType.Normal));
            rules.AddRange(Frame("", TerminalProcessCommunicationMessage.MessageType.Control));
            rules.AddRange(Frame("ctl", TerminalProcessCommunicationMessage.MessageType.Control));
            rules.AddRange(Frame("second", TerminalProcessCommunicationMessage.MessageType.Normal));
            raw.Write(rules.ToArray());
            WaitFor(() => reciever.Messages.Count == 2);
            Assert.Equal(new[] { reciever.Entry("first"), reciever.Entry("second") }, reciever.Messages);
            Assert.Equal(new[] { reciever.Entry("ctl") }, reciever.Controls);

            byte[] pieces = Frame("dernière — ✓", TerminalProcessCommunicationMessage.MessageType.Normal)
                .Concat(Frame("split ctl", TerminalProcessCommunicationMessage.MessageType.Control))
                .Concat(Frame("last", TerminalProcessCommunicationMessage.MessageType.Normal)).ToArray();
            // Three-byte writes 15 ms apart split frames inside the length digits and inside
            // multibyte characters such as ✓.
            for (int i = 0; i < pieces.Length; i += 3)
            {
                raw.Write(pieces, i, Math.Min(3, pieces.Length - i));
                Thread.Sleep(15);
            }
            WaitFor(() => reciever.Messages.Count == 4);
            // The queues keep entries from the first batch, so the earlier ones stay first.
            Assert.Equal(new[] { reciever.Entry("first"), reciever.Entry("second"), reciever.Entry("dernière — ✓"), reciever.Entry("last") }, reciever.Messages);
            Assert.Equal(new[] { reciever.Entry("ctl"), reciever.Entry("split ctl") }, reciever.Controls);
        }

        [Fact]
        public void IdleConnectorSendsOneKeepAlive()
        {
            TcpClient[] sockets = Connect();
            Stopwatch watch = Stopwatch.StartNew();
            // The connecting side gets keep-alive, and the accepted socket stays raw to read its
            // bytes.
            Wrap(sockets[1], true);
            TcpClient raw = sockets[0];
            // Bounds each Read at 60 seconds.
            raw.ReceiveTimeout = 60000;

            // "Keep Alive!" is 11 ASCII bytes, so the length digits are "11", giving a 16-byte
            // frame.
            byte[] expected = new byte[] { 0x02, (byte)'K', (byte)'1', (byte)'1', 0x03 }.Concat(Encoding.ASCII.GetBytes("Keep Alive!")).ToArray();
            byte[] recieved = new byte[expected.Length];
            int count = 0;
            while (count < recieved.Length)
            {
                // Read may return fewer bytes than asked for, so the loop keeps going until the
                // whole frame is in.
                count += raw.GetStream().Read(recieved, count, recieved.Length - count);
            }
            // The frame is expected between 29 and 45 seconds after Wrap; the margin allows for
            // delayed scheduling.
            Assert.InRange(watch.Elapsed.TotalSeconds, 29, 45);
            Assert.Equal(expected, recieved);
            Thread.Sleep(1000);
            // One second later nothing more is buffered, so no second keep-alive is expected that
            // soon.
            Assert.Equal(0, raw.Available);
        }

        private static byte[] Frame(string text, TerminalProcessCommunicationMessage.MessageType type)
        {
            return new TerminalProcessCommunicationMessage.TcpMessage(text, type).ToByteArray();
        }
        #endregion
    }
}
