/*
 * Joins an accepted and a connecting TcpClient over loopback and wraps each in a connector whose
 * callbacks print to the console, tagged with the side's label. Every standard-input line is sent
 * from the connecting side. After input ends, a Control frame follows, and Main waits up to five
 * seconds for a control callback to set the shared event. The exit code is 0 if the event was set
 * and 1 on timeout.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Biz.Common.ClassesDefinition;

namespace Biz.Common.Example
{
    public class Program
    {
        #region Variables
        private const int RECIEVE_TIMEOUT_IN_MILISECONDS = 5000;
        /// <summary>
        /// Shared by both sides' control callbacks and Main's wait. It starts unset, so WaitOne
        /// blocks until a Control frame is handed on.
        /// </summary>
        private static ManualResetEvent m_EndRecieved = new ManualResetEvent(false);
        #endregion

        #region Methods
        /// <summary>
        /// Joins two connectors over loopback and sends each line of standard input from the
        /// connecting side to the accepting side.
        /// </summary>
        public static int Main()
        {
            // Port 0 lets the system pick a free port, which the next line reads back from
            // LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Parse(TerminalProcessCommunicationConnector.HOST_ADDRESS), 0);
            listener.Start();
            TcpClient connecting = new TcpClient(TerminalProcessCommunicationConnector.HOST_ADDRESS, ((IPEndPoint)listener.LocalEndpoint).Port);
            // The connection is made before AcceptTcpClient runs, but the listener queues it, so
            // one thread can do both.
            TcpClient accepted = listener.AcceptTcpClient();
            listener.Stop();

            TerminalProcessCommunicationConnector acceptingSide = Wrap("accepting", accepted);
            TerminalProcessCommunicationConnector connectingSide = Wrap("connecting", connecting);
            acceptingSide.SendNewConnectionToCallBack();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                connectingSide.Send(line);
            }
            // Frames are parsed in the order sent, so once this control message has arrived every
            // line before it has been handed on too.
            connectingSide.Send("end of input", null, TerminalProcessCommunicationMessage.MessageType.Control);
            // WaitOne returns false if the timeout passes first, giving exit code 1.
            bool recieved = m_EndRecieved.WaitOne(RECIEVE_TIMEOUT_IN_MILISECONDS);

            connectingSide.Close();
            acceptingSide.Close();
            return recieved ? 0 : 1;
        }

        /// <summary>
        /// The side label tells apart the two connectors' console lines, because both run the same
        /// callbacks.
        /// </summary>
        private static TerminalProcessCommunicationConnector Wrap(string side, TcpClient client)
        {
            return new TerminalProcessCommunicationConnector(client,
                (name, message) => Console.WriteLine("[{0} {1}] message: {2}", side, name, message),
                name => Console.WriteLine("[{0} {1}] new connection", side, name),
                (name, message) =>
                {
                    Console.WriteLine("[{0} {1}] control: {2}", side, name, message);
                    m_EndRecieved.Set();
                },
                (name, message) => Console.WriteLine("[{0} {1}] error: {2}", side, name, message));
        }
        #endregion
    }
}
