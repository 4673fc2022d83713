/*
 * Joins two connectors over loopback and drives the connecting one as sender and the accepted one
 * as receiver. The tests check ordering, Normal versus Control routing, Send's target-name check,
 * Close on both ends and a long payload. Each test calls JoinConnectors first, because only it
 * sets the recorder fields. Callbacks run on other threads, so results are awaited with WaitFor.
 */
using System.Net.Sockets;
using Xunit;

namespace Biz.Common.ClassesDefinition.Tests
{
    public class ConnectorJobTests : ConnectorTestBase
    {
        #region Variables
        /// <summary>
        /// xUnit builds a new instance for each test, so these fields never carry over between
        /// tests.
        /// </summary>
        private Recorder m_Sender;
        private Recorder m_Reciever;
        #endregion

        #region Methods
        [Fact]
        public void NormalMessagesArriveInOrderWithPeerName()
        {
            JoinConnectors();
            // The text is 9 chars but 14 UTF-8 bytes (é is 2, — and ✓ are 3 each), so the frame's
            // length must count bytes.
            Assert.True(m_Sender.Connector.Send("héllo — ✓"));
            Assert.True(m_Sender.Connector.Send("second"));

            WaitFor(() => m_Reciever.Messages.Count == 2);
            // Entry uses the receiver's own Name, so each message callback is expected to carry
            // that name.
            Assert.Equal(new[] { m_Reciever.Entry("héllo — ✓"), m_Reciever.Entry("second") }, m_Reciever.Messages);
            Assert.Empty(m_Reciever.Controls);
        }

        [Fact]
        public void ControlMessageReachesOnlyControlCallBack()
        {
            JoinConnectors();
            m_Sender.Connector.Send("stop", null, TerminalProcessCommunicationMessage.MessageType.Control);
            m_Sender.Connector.Send("after");

            // Waiting on "after" is enough: frames are expected in send order, so "stop" is
            // already recorded.
            WaitFor(() => m_Reciever.Messages.Count == 1);
            Assert.Equal(new[] { m_Reciever.Entry("stop") }, m_Reciever.Controls);
            Assert.Equal(new[] { m_Reciever.Entry("after") }, m_Reciever.Messages);
        }

        [Fact]
        public void SendNewConnectionToCallBackHandsName()
        {
            JoinConnectors();
            m_Reciever.Connector.SendNewConnectionToCallBack();

            // Checked without WaitFor, so the callback is expected to have run before the call
            // returns.
            Assert.Equal(new[] { m_Reciever.Connector.Name }, m_Reciever.NewConnections);
        }

        [Fact]
        public void SendChecksTargetName()
        {
            JoinConnectors();
            // Another connector's name is refused, while the sender's own name and the empty
            // string are accepted, and the link stays alive.
            Assert.False(m_Sender.Connector.Send("to another", m_Reciever.Connector.Name));
            Assert.True(m_Sender.Connector.Send("to own name", m_Sender.Connector.Name));
            Assert.True(m_Sender.Connector.Send("to empty name", ""));
            WaitFor(() => m_Reciever.Messages.Count == 2);
            Assert.Equal(new[] { m_Reciever.Entry("to own name"), m_Reciever.Entry("to empty name") }, m_Reciever.Messages);
            Assert.True(m_Sender.Connector.IsAlive);
        }

        [Fact]
        public void CloseStopsConnectorAndPeerCloses()
        {
            JoinConnectors();
            m_Sender.Connector.Send("last");
            m_Sender.Connector.Close();

            Assert.False(m_Sender.Connector.IsAlive);
            Assert.Contains(m_Sender.Entry("Connector is closing!!!"), m_Sender.Errors);
            Assert.False(m_Sender.Connector.Send("too late"));
            WaitFor(() => !m_Reciever.Connector.IsAlive);
            Assert.Contains(m_Reciever.Entry("Connector is closing!!!"), m_Reciever.Errors);
            WaitFor(() => m_Reciever.Messages.Count == 1);
            Assert.Equal(new[] { m_Reciever.Entry("last") }, m_Reciever.Messages);
        }

        [Fact]
        public void MessageLongerThanOneReadArrivesWhole()
        {
            JoinConnectors();
            // The payload is 3000×3 + 3000×2 = 15000 UTF-8 bytes, so its length field is "15000"
            // and it may reach the receiver over several reads.
            string longMessage = new string('✓', 3000) + new string('é', 3000);
            m_Sender.Connector.Send(longMessage);
            m_Sender.Connector.Send("after");

            WaitFor(() => m_Reciever.Messages.Count == 2);
            Assert.Equal(new[] { m_Reciever.Entry(longMessage), m_Reciever.Entry("after") }, m_Reciever.Messages);
        }

        private void JoinConnectors()
        {
            // Connect returns the accepted socket first, which becomes the receiver.
            TcpClient[] sockets = Connect();
            m_Reciever = Wrap(sockets[0]);
            m_Sender = Wrap(sockets[1]);
        }
        #endregion
    }
}
