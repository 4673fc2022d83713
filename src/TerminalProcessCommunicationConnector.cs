/*
 * Wraps one connected TcpClient as a channel of framed text messages. The constructor starts two
 * background tasks. One reads raw chunks from the socket into a lock-guarded queue. The other
 * drains that queue into a working buffer, which Parse splits into STX/type/length/ETX frames and
 * hands to the message or control callback. Send builds a frame through TcpMessage and writes it
 * on the socket, and both directions stamp the last-activity time that the optional keep-alive
 * checks. Close clears IsAlive, reports through the error callback and closes the stream and the
 * client; send failures, end of stream and read exceptions all lead there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Text;

namespace Biz.Common.ClassesDefinition
{
    public class TerminalProcessCommunicationConnector
    {
        #region Variables
        public const string HOST_ADDRESS = "127.0.0.1";

        /// <summary>
        /// Serves two units at once: as the Socket.Poll wait it is microseconds (30 ms per poll),
        /// and in KeepAlive it is the idle time in milliseconds (30 s) before a keep-alive frame is
        /// sent.
        /// </summary>
        private const int KEEP_ALIVE_TIMEOUT_IN_MILISECONDS = 30000;
        private const int RECIEVE_INTERVAL_IN_MILISECONDS = 500;
        /// <summary>
        /// Each queue operation tries the lock up to LOCK_RETRIES times, waiting up to LOCK_TIMEOUT
        /// ms each time, so it gives up after roughly 10 s.
        /// </summary>
        private const int LOCK_TIMEOUT = 100;
        private const int LOCK_RETRIES = 100;

        /// <summary>
        /// Replaced with a fresh GetStream() result on every read in Recieve; Send checks its
        /// CanWrite but writes through the socket instead.
        /// </summary>
        private NetworkStream m_TcpStream;
        private TcpClient m_Connector;

        private NewConnectedCallBack m_NewConnectionCallBack;
        private MessageRecievedCallBack m_CallBack;
        private ControlCallBack m_ControlCallBack;
        private ErrorCallBack m_ErrorCallBack;

        /// <summary>
        /// Written by both the receive task and whichever thread calls Send, without a lock; only
        /// KeepAlive reads it.
        /// </summary>
        private DateTime m_LastSentOrRecieveTime;
        private bool m_KeepAlive;
        /// <summary>
        /// Bytes carried over between Parse calls, such as a frame whose payload has not fully
        /// arrived; only the processing task touches it.
        /// </summary>
        private List<byte> m_WorkingBuffer;
        /// <summary>
        /// Hand-off from the receive task to the processing task; every access goes through
        /// m_QueueLock.
        /// </summary>
        private Queue<List<byte>> m_RecievedBuffers;
        private ReaderWriterLockSlim m_QueueLock;
        public delegate void NewConnectedCallBack(string name);
        public delegate void MessageRecievedCallBack(string name, string message);
        public delegate void ControlCallBack(string name, string message);
        public delegate void ErrorCallBack(string name, string message);
        public bool IsAlive
        {
            get;
            private set;
        }

        public string Name
        {
            get;
            private set;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Forces blocking mode and a 100000-byte send buffer, then starts both background tasks
        /// before returning, so callbacks can fire on other threads as soon as construction ends.
        /// The new-connection callback is not raised here; the owner calls
        /// SendNewConnectionToCallBack when ready.
        /// </summary>
        public TerminalProcessCommunicationConnector(TcpClient connector, MessageRecievedCallBack messageCallBack,
            NewConnectedCallBack newConnectionCallBack, ControlCallBack controlCallBack, ErrorCallBack errorCallBack,
            bool keepAlive = false)
        {           
            IsAlive = true;
            // A fresh GUID per connector; it is passed to every callback and is what a named Send
            // must match.
            Name = Guid.NewGuid().ToString();
            m_Connector = connector;
            m_Connector.Client.Blocking = true;
            m_Connector.SendBufferSize = 100000;
            m_TcpStream = m_Connector.GetStream();
            m_RecievedBuffers = new Queue<List<byte>>();
            m_WorkingBuffer = new List<byte>();
            m_QueueLock = new ReaderWriterLockSlim();

            m_CallBack = messageCallBack;
            m_NewConnectionCallBack = newConnectionCallBack;
            m_ControlCallBack = controlCallBack;
            m_ErrorCallBack = errorCallBack;
            m_KeepAlive = keepAlive;

            m_LastSentOrRecieveTime = DateTime.Now;
            Task.Factory.StartNew(Recieve);
            Task.Factory.StartNew(ProccessRecivedBuffers);
        }

        public void SendNewConnectionToCallBack()
        {
            if(m_NewConnectionCallBack != null)
            {
                m_NewConnectionCallBack(Name);
            }
        }

        /// <summary>
        /// Returns true once the connector was alive and the name matched, even if the write then
        /// failed and closed the connector; it returns false only when already closed or when the
        /// name targets another connector. Example: Send("hi", "x") on a connector whose Name is a
        /// GUID returns false without touching the socket.
        /// </summary>
        public bool Send(string message, string name = null, TerminalProcessCommunicationMessage.MessageType type = TerminalProcessCommunicationMessage.MessageType.Normal)
        {
            bool returnValue = false;
            if(IsAlive)
            {
                // When a name is given, the message is sent only if it matches this connector's
                // Name. A mismatch sends nothing and leaves this connector open.
                bool processMessage = true;
                if (!string.IsNullOrEmpty(name))
                {
                    processMessage = (Name == name);
                }

                if(processMessage)
                {
                    returnValue = true;
                    try
                    {
                        TerminalProcessCommunicationMessage.TcpMessage messageBuild = new TerminalProcessCommunicationMessage.TcpMessage(message, type);

                        byte[] bytes = messageBuild.ToByteArray();

                        // A stream that can no longer write is treated as a lost connection: the
                        // connector is closed first, then the error is reported.
                        if (m_TcpStream.CanWrite)
                        {
                            m_Connector.Client.Send(bytes, bytes.Length, SocketFlags.None);
                            m_LastSentOrRecieveTime = DateTime.Now;
                        }
                        else
                        {
                            Close();
                            if(m_ErrorCallBack != null)
                            {
                                m_ErrorCallBack(Name, "Stream closed!");
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        // Close runs before the callback, so the handler already sees IsAlive as
                        // false.
                        Close();
                        if (m_ErrorCallBack != null)
                        {
                            m_ErrorCallBack(Name, exc.Message);
                        }
                    }
                }
            }
            
            return returnValue;
        }

        /// <summary>
        /// Runs on its own task until a break. Each read copies at most 4096 bytes into a new list
        /// and queues it; a chunk may hold part of a frame or several frames, and Parse rejoins
        /// them. Any exception closes the connector and is rethrown on the task.
        /// </summary>
        private void Recieve()
        {
            int bytesRead = 0;
            try
            {
                byte[] bytes = new byte[4096];
                while(true)
                {
                    m_Connector.ReceiveTimeout = 10;
                    // Poll waits up to 30 ms; a readable socket with data available means bytes to
                    // read.
                    if (m_Connector.Connected && m_Connector.Client.Poll(KEEP_ALIVE_TIMEOUT_IN_MILISECONDS, SelectMode.SelectRead))
                    {
                        int avilable = m_Connector.Available;
                        if (avilable > 0)
                        {
                            m_TcpStream = m_Connector.GetStream();
                            bytesRead = m_TcpStream.Read(bytes, 0, bytes.Length);
                            if (bytesRead > 0)
                            {
                                m_LastSentOrRecieveTime = DateTime.Now;
                                List<byte> currentBuffer = new List<byte>();
                                for (int i = 0; i < bytesRead; i++)
                                {
                                    currentBuffer.Add(bytes[i]);
                                }
                                PutRecivedBuffer(currentBuffer);
                            }
                            else
                            {
                                if (bytesRead < 0)
                                {
                                    Close();
                                    break;
                                }
                                else
                                {
                                    //here normal termination from client
                                    if (!KeepAlive())
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Readable but with nothing available is how a peer's orderly shutdown
                            // shows up, so the connector is closed and reading stops.
                            Close();
                            break;
                        }
                    }
                    else
                    {
                        // Reached when the poll times out or the client reports not connected; no
                        // read is made and the pass ends with the keep-alive check.
                        if (bytesRead < 0)
                        {
                            Close();
                            break;
                        }
                        else
                        {
                            if (!KeepAlive())
                            {
                                break;
                            }
                        }
                    }

                    //if client termminated
                    if(bytesRead < 0)
                    {
                        break;
                    }
                }
            }
            catch
            {
                Close();
                throw;
            }

        }

        /// <summary>
        /// With keep-alive on, sends a KeepAlive-type frame once more than 30000 ms have passed
        /// since the last send or receive; a successful send resets the stamp, so the next one
        /// follows after another idle 30 s. A failed send closes the connector through Send. The
        /// returned value stays true, so Recieve keeps looping.
        /// </summary>
        protected bool KeepAlive()
        {
            bool returnValue = true;
            if (m_KeepAlive)
            {
                TimeSpan nowToTime = DateTime.Now - m_LastSentOrRecieveTime;
                if (nowToTime.TotalMilliseconds > KEEP_ALIVE_TIMEOUT_IN_MILISECONDS)
                {
                    Send("Keep Alive!", null, TerminalProcessCommunicationMessage.MessageType.KeepAlive); //keep service alive
                }
                if (!returnValue)
                {
                    Close();
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Runs until Close clears IsAlive and the queue is empty, so chunks read before a close
        /// are still parsed. It sleeps 500 ms only when the queue is empty, so queued chunks are
        /// drained back to back.
        /// </summary>
        private void ProccessRecivedBuffers()
        {
            while(IsAlive || GetQueueLength() > 0)
            {
                if(GetQueueLength() > 0)
                {
                    List<byte> buffer = GetRecivedBuffer();
                    // Appending to the carried-over bytes rejoins a frame that was split across
                    // two reads.
                    m_WorkingBuffer.AddRange(buffer);
                    Parse();
                }
                if(GetQueueLength() == 0)
                {
                    Thread.Sleep(RECIEVE_INTERVAL_IN_MILISECONDS);
                }
            }
         }

        /// <summary>
        /// Reads frames as: STX, one type byte, the payload length as text decoded with
        /// MessageEncoding, ETX, then that many payload bytes. Normal payloads go to the message
        /// callback and Control payloads to the control callback; other types are consumed by their
        /// length but not dispatched. Example: [STX, type, "5", ETX, five payload bytes] gives
        /// stx=0, end=3, length 5; 9 &gt; 3+5, so stop=9, the payload is bytes 4..8, and the next
        /// STX search reaches the end and clears the buffer.
        /// </summary>
        private void Parse()
        {
            byte[] buffer = null;
            if (m_WorkingBuffer.Count > 0)
            {
                buffer = m_WorkingBuffer.ToArray();
            }
            bool isBuffer = buffer.Length > 0;

            int pos = 0;
            int stop = 0;

            while(isBuffer)
            {
                while( pos < buffer.Length && buffer[pos] != TerminalProcessCommunicationMessage.Defs.STX) pos++;

                // With no further STX, nothing left can start a frame; frames before pos are
                // already dispatched, so the whole working buffer is dropped.
                if (pos == buffer.Length) //STX not found
                {
                    m_WorkingBuffer.Clear();
                    break;
                }

                int stx = pos;

                while (pos < buffer.Length && buffer[pos] != TerminalProcessCommunicationMessage.Defs.ETX) pos++;

                // The header is still incomplete; stop keeps the end of the last finished frame (0
                // if none), so the bytes from there on are kept for the next pass.
                if (pos == buffer.Length) //ETX not found
                {
                    break;
                }

                int end = pos;
                byte messageTypeAsByte = buffer[stx + 1];
                int messageLength = 0;
                int messeageStart = stx + 2;
                // Unparsable length text leaves messageLength at 0; such a header is skipped and
                // scanning resumes at its ETX.
                int.TryParse(TerminalProcessCommunicationMessage.MessageEncoding.GetString(buffer, messeageStart, end - messeageStart), out messageLength);
                stop = end;

                if (messageLength > 0)
                {
                    // The whole payload must already be buffered, which needs at least end +
                    // messageLength + 1 bytes. Otherwise parsing stops and the partial frame
                    // stays, from its STX on, for the next pass.
                    if ((buffer.Length > end + messageLength))
                    {
                        stop = end + messageLength + 1;
                    }
                    else
                    {
                        stop = stx;
                        break;
                    }

                    // The payload is skipped by length, so STX or ETX bytes inside it are never
                    // taken for frame markers.
                    if ((messageTypeAsByte == (byte)TerminalProcessCommunicationMessage.MessageType.Normal) || (messageTypeAsByte == (byte)TerminalProcessCommunicationMessage.MessageType.Control))
                    {
                        stop = end + messageLength + 1;
                        string actualMessage = TerminalProcessCommunicationMessage.MessageEncoding.GetString(buffer, end + 1, messageLength);
                        if ((messageTypeAsByte == (byte)TerminalProcessCommunicationMessage.MessageType.Normal) && (m_CallBack != null))
                        {
                            m_CallBack(Name, actualMessage);
                        }
                        if ((messageTypeAsByte == (byte)TerminalProcessCommunicationMessage.MessageType.Control) && (m_ControlCallBack != null))
                        {
                            m_ControlCallBack(Name, actualMessage);
                        }
                    }

                }
                pos = stop;
            }

            // Trims what was consumed. Example: a 13-byte buffer whose first 9 bytes were a full
            // frame and the rest an incomplete one has RemoveRange(0, 9), leaving 4 bytes; if stop
            // equals the length, everything is cleared.
            if (m_WorkingBuffer.Count > 0)
            {
                if (buffer.Length == stop)
                {
                    m_WorkingBuffer.Clear();
                }
                else
                {
                    m_WorkingBuffer.RemoveRange(0, stop);
                }
            }

        }

        public void Close()
        {
            // IsAlive is cleared first so Send becomes a no-op and the buffer-processing loop
            // ends once the chunks already read are parsed. The error callback fires on every
            // close, including normal ones.
            IsAlive = false;
            if(m_ErrorCallBack != null)
            {
                m_ErrorCallBack(Name, "Connector is closing!!!");
            }
            // Close can be reached several times (from Send, Recieve and KeepAlive), and each call
            // repeats the callback and the close attempts; a failed close is reported rather than
            // thrown.
            try
            {
                m_TcpStream.Close();
                m_Connector.Close();
            }
            catch (Exception e)
            {
                if (m_ErrorCallBack != null)
                {
                    m_ErrorCallBack(Name, "Failed to close connector. Exception" + e.Message);
                }
            }
        }

        /// <summary>
        /// Takes the write lock because Dequeue changes the queue. It returns null when the lock is
        /// never obtained or the queue is empty; an empty queue makes Dequeue throw, which is
        /// reported. The break inside try still runs finally, so the lock is released.
        /// </summary>
        private List<byte> GetRecivedBuffer()
        {
            List<byte> returnValue = null;
            int count = 0;
            do
            {
                if (m_QueueLock.TryEnterWriteLock(LOCK_TIMEOUT))
                {
                    try
                    {
                        returnValue = m_RecievedBuffers.Dequeue();
                        break;
                    }
                    catch(Exception exc)
                    {
                        if (m_ErrorCallBack != null)
                        {
                            m_ErrorCallBack(Name, "Failed to close connector. Exception" + exc.Message);
                        }
                        break;
                    }
                    finally
                    {
                        if (m_QueueLock.IsWriteLockHeld)
                        {
                            m_QueueLock.ExitWriteLock();
                        }
                    }
                }
            } while (++count < LOCK_RETRIES);
            return returnValue;
        }

        /// <summary>
        /// If the lock is not obtained within the retries, the chunk is silently not queued.
        /// </summary>
        private void PutRecivedBuffer(List<byte> buffer)
        {
            int count = 0;
            do
            {
                if (m_QueueLock.TryEnterWriteLock(LOCK_TIMEOUT))
                {
                    try
                    {
                        m_RecievedBuffers.Enqueue(buffer);
                        break;
                    }
                    catch (Exception exc)
                    {
                        if (m_ErrorCallBack != null)
                        {
                            m_ErrorCallBack(Name, "Failed to close connector. Exception" + exc.Message);
                        }
                        break;
                    }
                    finally
                    {
                        if (m_QueueLock.IsWriteLockHeld)
                        {
                            m_QueueLock.ExitWriteLock();
                        }
                    }
                }
            } while (++count < LOCK_RETRIES);
        }

        /// <summary>
        /// A read lock is enough since only Count is read. It returns 0 when the lock is not
        /// obtained, which ProccessRecivedBuffers treats as an empty queue.
        /// </summary>
        private int GetQueueLength()
        {
            int returnValue = 0;
            int count = 0;
            do
            {
                if (m_QueueLock.TryEnterReadLock(LOCK_TIMEOUT))
                {
                    try
                    {
                        returnValue = m_RecievedBuffers.Count;
                        break;
                    }
                    catch (Exception exc)
                    {
                        if (m_ErrorCallBack != null)
                        {
                            m_ErrorCallBack(Name, "Failed to close connector. Exception" + exc.Message);
                        }
                        break;
                    }
                    finally
                    {
                        if (m_QueueLock.IsReadLockHeld)
                        {
                            m_QueueLock.ExitReadLock();
                        }
                    }
                }
            } while (++count < LOCK_RETRIES);
            return returnValue;
        }

        #endregion
    }
}
