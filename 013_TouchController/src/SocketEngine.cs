/*
 * Runs a newline-framed JSON protocol over a stream. A background thread reads lines and joins
 * them until a "$" marks the end of a message, then sends the message to dispatch. Outgoing text
 * is put into Base64 inside a {"type","contents"} object and written on a BackgroundWorker. A send
 * can wait for a reply whose "type" equals the command name. Any other incoming message is raised
 * through MessageReceived, and read or write failures raise ConnectionLost. Sender and reader
 * share _strAwaiting, _returnString and _completionEvent under _sync, so a reply is matched to the
 * send that is waiting for it.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.IO;
using System.ComponentModel;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Shared;

namespace TouchController
{
    public class SocketEngine
    {
     #region Constructor and Destructorr
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="stream"></param>
        public SocketEngine(Stream stream)
        {
            _socketStream = stream;
            bStop = false;
            // The reader starts as soon as the object is built, so a reply can be received before
            // the first send. IsBackground keeps this thread from holding the process open.
            _workerThread = new System.Threading.Thread(new System.Threading.ThreadStart(ReadThreadFunc));
            _workerThread.IsBackground = true;
            _workerThread.Start();
        }

        ~SocketEngine()
        {
            // Stop only sets the flag. The read loop sees it after its current ReadLine returns.
            Stop();
        }
     #endregion

     #region Public API
        public void Stop()
        {
            bStop = true;
        }

        // commands to other nodes are wrapped as {"type":"CMD_TYPE", "contents":text}
        public string SendCommand(ProductionNodeCommand commandID, string commandData, bool ack = false)
        {
            // Locking this covers the whole send, including the ACK wait, so only one reply is
            // awaited at a time. The lock is re-entrant, so the nested lock in SendJSON does not
            // block.
            lock (this)
            {
                // For example, commandData "hi" becomes {"type":"<commandID>","contents":"aGk="}.
                JObject node = new JObject(new JProperty("type", commandID.ToString()));
                node.Add(new JProperty("contents", Convert.ToBase64String(Encoding.UTF8.GetBytes(commandData))));

                // An empty ACK string means SendMessage returns without waiting, and the result
                // decodes to an empty string.
                string ackSignal = ack ? commandID.ToString() : string.Empty;
                return SendJSON(node, ackSignal);
            }
        }

        public string SendCommand(ProductionNodeCommand commandID, byte[] byteData, bool ack = false)
        {
            lock (this)
            {
                JObject node = new JObject(new JProperty("type", commandID.ToString()));
                node.Add(new JProperty("contents", Convert.ToBase64String(byteData)));

                string ackSignal = ack ? commandID.ToString() : string.Empty;
                return SendJSON(node, ackSignal);
            }
        }

        /// <summary>
        /// Returns the reply contents decoded from Base64 to UTF-8 text. A timeout, no ACK or a
        /// failed write gives "", and Base64 of "" decodes to "".
        /// </summary>
        string SendJSON(JObject jsonCommand, string ackString, int timeout = 2000)
        {
            lock (this)
            {
                try
                {
                    string ret = SendMessage(jsonCommand.ToString(), ackString, timeout);
                    // The reply contents arrive still in Base64 from MessageDispatch and are
                    // decoded only here.
                    return Encoding.UTF8.GetString(Convert.FromBase64String(ret));
                }
                catch (Exception ex)
                {
                    // Returns an empty string after logging.
                    Logger.AddError("Message is not formatted in Base64: {0}", ex.Message);
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Adds each of ID, error and contents only when it is non-empty, each in Base64 UTF-8. No
        /// ACK is awaited, so the result is the empty string.
        /// </summary>
        public string SendMessage(string type, string ID, string msg, string err, int timeout)
        {
            lock (this)
            {
                try
                {
                    JObject node = new JObject(new JProperty("type", type));
                    if (!string.IsNullOrEmpty(ID))
                    {
                        node.Add(new JProperty("ID", Convert.ToBase64String(Encoding.UTF8.GetBytes(ID))));
                    }
                    if (!string.IsNullOrEmpty(err))
                    {
                        node.Add(new JProperty("error", Convert.ToBase64String(Encoding.UTF8.GetBytes(err))));
                    }
                    if (!string.IsNullOrEmpty(msg))
                    {
                        node.Add(new JProperty("contents", Convert.ToBase64String(Encoding.UTF8.GetBytes(msg))));
                    }

                    return SendJSON(node, string.Empty, timeout);
                }
                catch (Exception ex)
                {
                    Logger.AddError("Send message failed: {0}", ex.Message);
                }
                return string.Empty;
            }
        }

        private void OnConnectionLost()
        {
            // Setting bStop also ends the read loop if the loss was found on the write side.
            // Handlers receive null event args.
            bStop = true;
            if (ConnectionLost != null)
                ConnectionLost(this, null);
        }

        public event EventHandler ConnectionLost;

        void OnMessageReceived(string str)
        {
            if (MessageReceived != null)
            {
                // The handler runs on a worker thread, so a slow subscriber does not stall reading
                // or hold _sync. The handler receives the full JSON text, with the "$" removed and
                // the contents still in Base64.
                var worker = new BackgroundWorker();
                worker.DoWork += (o, e) =>
                {
                    MessageReceived(this, new SocketMessageArg() { Message = str });
                };
                worker.RunWorkerAsync();
            }
        }
        public event EventHandler<SocketMessageArg> MessageReceived;

     #endregion

     #region Senders

        string SendMessage(string strJSON, string ackString, int timeout = 2000)
        {
            // The reader uses "$" to end a message, and ReadLine removes the CRLF.
            // JObject.ToString gives indented, multi-line JSON, which the reader joins back
            // together.
            byte[] buf = Encoding.UTF8.GetBytes(strJSON + "$\r\n");
            try
            {
                if (_socketStream != null && _socketStream.CanWrite)
                {
                    // The previous background write must finish before the next one starts, so
                    // frames go out whole and in order.
                    _writeDone.WaitOne();
                    // _writeDone starts signalled, so the first send does not wait.
                    _writeDone.Reset();
                    lock (_sync)
                    {
                        // The ACK state is set under _sync before the write begins. A quick reply
                        // is then compared with the new awaited type and not with stale state,
                        // because MessageDispatch takes the same lock.
                        _completionEvent.Reset();
                        _returnString = string.Empty;
                        _strAwaiting = ackString;

                        var worker = new BackgroundWorker();
                        worker.DoWork += (object o, DoWorkEventArgs e) =>
                        {
                            if (_socketStream.CanWrite)
                            {
                                try
                                {
                                    _socketStream.Write(buf, 0, buf.Length);
                                    _socketStream.Flush();
                                }
                                catch { }
                            }
                            // This is signalled even if the write throws or the stream is not
                            // writable, so later sends are never left waiting.
                            _writeDone.Set();
                        };
                        worker.RunWorkerAsync();
                    }

                    if (!string.IsNullOrEmpty(ackString))
                    {
                        // Waits up to timeout milliseconds (default 2000) for MessageDispatch to
                        // set the event. On timeout the call logs and returns "".
                        if (_completionEvent.WaitOne(timeout))
                            return _returnString;

                        Logger.AddError("Failed to get ACK message {0}", ackString);
                    }
                }
                else
                {
                    // A null or unwritable stream counts as a lost connection.
                    OnConnectionLost();
                }
            }
            catch { }
            return string.Empty;
        }

     #endregion

     #region Socket Streaming

        public void ValidateJSONMessage(JObject json)
        {
            // "error" is optional, but when present it must be a string. "type" is required. A
            // thrown exception is caught in MessageDispatch and logged as invalid JSON.
            if (json["error"] != null && json["error"].Type != JTokenType.String) throw new Exception("wrong type for error field");
            if (json["type"] == null || json["type"].Type != JTokenType.String) throw new Exception("missing or wrong type for type field");
        }

        // messages should be wrapped as {"type":"CMD_TYPE", "contents":text}
        void MessageDispatch(string message)
        {
            lock(_sync)
            {
                //trim the trailing $
                message = message.Replace("$", "");
                try
                {
                    JObject json = JObject.Parse(message);
                    ValidateJSONMessage(json);

                    // Error replies are logged and dropped. They never complete a waiting send, so
                    // that send times out.
                    if (json["error"] != null)
                    {
                        Logger.AddError((string)json["error"]);
                        return;
                    }

                    // received message may be the acknowledge signal
                    string type = (string)json["type"];
                    if (type == _strAwaiting)
                    {
                        if (json["contents"] == null || json["contents"].Type != JTokenType.String)
                        {
                            _returnString = string.Empty;
                        }
                        else
                        {
                            _returnString = (string)json["contents"];
                        }
                        // Clearing the awaited type sends later messages of the same type to
                        // MessageReceived instead of treating them as a reply.
                        _strAwaiting = string.Empty;
                        _completionEvent.Set();
                    }
                    else
                    {
                        OnMessageReceived(message);
                    }
                }
                catch (Exception ex)
                {
                    Logger.AddError("Invalid JSON message: {0}", ex.Message);
                    return;
                }
            }
        }

        void ReadThreadFunc()
        {
            string strJSON = string.Empty;
            using (StreamReader reader = new StreamReader(_socketStream))
            {
                if (reader != null)
                {
                    while (!bStop)
                    {
                        try
                        {
                            string strNewLine = reader.ReadLine();
                            // A null line means the stream ended, so it is treated as a
                            // disconnect.
                            if (strNewLine == null)
                            {
                                OnConnectionLost();
                                break;
                            }
                            // Lines are joined without the newline. This is harmless between JSON
                            // tokens.
                            strJSON += strNewLine;

                            // Any "$" in the collected text ends the message. The whole buffer is
                            // dispatched and then cleared.
                            if (strJSON.Contains("$"))
                            {
                                MessageDispatch(strJSON);
                                strJSON = string.Empty;
                            }
                        }
                        catch (Exception)
                        {
                            // Any read exception, for example a closed socket, ends the loop as a
                            // lost connection.
                            OnConnectionLost();
                            break;
                        }
                    }
                }
                // The stream is closed once the loop ends, whatever the cause.
                _socketStream.Close();
            }
        }
        #endregion

        #region Private members
        /// <summary>
        /// Guards the shared ACK state between the thread calling SendMessage and the reader
        /// thread.
        /// </summary>
        private object _sync = new object();
        private Stream _socketStream;
        private Thread _workerThread;
        /// <summary>
        /// Checked only at the top of each read loop pass.
        /// </summary>
        private bool bStop = false;

        // these members are used to make SendMessage thread-safety
        private string _strAwaiting = string.Empty;
        private string _returnString = string.Empty;
        /// <summary>
        /// Auto-reset, so each Set releases only the one send that is waiting.
        /// </summary>
        private AutoResetEvent _completionEvent = new AutoResetEvent(false);
        /// <summary>
        /// Manual-reset and signalled while no background write is pending.
        /// </summary>
        private ManualResetEvent _writeDone = new ManualResetEvent(true);

        #endregion
    }
}
