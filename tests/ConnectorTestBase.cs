/*
 * Recorder stores every connector callback as "name|text" in thread-safe queues. The base class
 * makes loopback socket pairs and wraps sockets in recorded connectors. WaitFor polls for
 * conditions met on other threads. Dispose, which xUnit calls after each test, closes every
 * connector it made and then every socket.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Biz.Common.ClassesDefinition.Tests
{
    /// <summary>
    /// What one connector hands to its callbacks, each entry as "name|text".
    /// </summary>
    public class Recorder
    {
        /// <summary>
        /// Set by Wrap right after construction, and Entry needs it before use.
        /// </summary>
        public TerminalProcessCommunicationConnector Connector;
        /// <summary>
        /// Callbacks enqueue from connector threads while the test thread reads. Enumeration takes
        /// a snapshot in enqueue order, which Assert.Equal compares.
        /// </summary>
        public ConcurrentQueue<string> Messages = new ConcurrentQueue<string>();
        public ConcurrentQueue<string> Controls = new ConcurrentQueue<string>();
        public ConcurrentQueue<string> NewConnections = new ConcurrentQueue<string>();
        public ConcurrentQueue<string> Errors = new ConcurrentQueue<string>();

        public string Entry(string text)
        {
            // Matches the format of Wrap's lambdas; for example, Name "a" and text "hi" give
            // "a|hi".
            return Connector.Name + "|" + text;
        }
    }

    public abstract class ConnectorTestBase : IDisposable
    {
        #region Variables
        // The reader and parser are long-lived thread-pool tasks, so on two cores a callback may
        // come a second or more late.
        private const int DEADLINE_IN_MILISECONDS = 15000;

        /// <summary>
        /// Kept only so Dispose can close them.
        /// </summary>
        private List<TcpClient> m_Sockets = new List<TcpClient>();
        private List<TerminalProcessCommunicationConnector> m_Connectors = new List<TerminalProcessCommunicationConnector>();
        #endregion

        #region Methods
        /// <summary>
        /// Two TcpClients joined over loopback: the accepted one first, then the connecting one.
        /// </summary>
        protected TcpClient[] Connect()
        {
            TcpListener listener = new TcpListener(IPAddress.Parse(TerminalProcessCommunicationConnector.HOST_ADDRESS), 0);
            listener.Start();
            TcpClient connecting = new TcpClient(TerminalProcessCommunicationConnector.HOST_ADDRESS, ((IPEndPoint)listener.LocalEndpoint).Port);
            // The connecting socket is already queued by the listener, so this call returns
            // without another thread.
            TcpClient accepted = listener.AcceptTcpClient();
            listener.Stop();
            m_Sockets.Add(accepted);
            m_Sockets.Add(connecting);
            return new TcpClient[] { accepted, connecting };
        }

        protected Recorder Wrap(TcpClient client, bool keepAlive = false)
        {
            Recorder recorder = new Recorder();
            // Each lambda captures this recorder, so every connector fills only its own queues.
            // keepAlive is passed straight through to the connector.
            recorder.Connector = new TerminalProcessCommunicationConnector(client,
                (name, message) => recorder.Messages.Enqueue(name + "|" + message),
                name => recorder.NewConnections.Enqueue(name),
                (name, message) => recorder.Controls.Enqueue(name + "|" + message),
                (name, message) => recorder.Errors.Enqueue(name + "|" + message),
                keepAlive);
            m_Connectors.Add(recorder.Connector);
            return recorder;
        }

        protected static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Polls every 20 ms and returns as soon as the condition holds, for at most 15
            // seconds.
            while (!condition() && watch.ElapsedMilliseconds < DEADLINE_IN_MILISECONDS)
            {
                Thread.Sleep(20);
            }
            // Checks once more after the loop, so a condition that turned true at the deadline
            // still passes.
            Assert.True(condition(), "condition not met within the deadline");
        }

        public void Dispose()
        {
            // Connectors are closed before the sockets, which come from the same Connect calls.
            foreach (TerminalProcessCommunicationConnector connector in m_Connectors)
            {
                connector.Close();
            }
            foreach (TcpClient socket in m_Sockets)
            {
                socket.Close();
            }
        }
        #endregion
    }
}
