/*
 * Maintains a TCP link to a server on a background thread that reconnects when the link drops, and
 * turns incoming JSON messages into ServerCommandHandler events. Start launches the thread, which
 * polls two events every 50 ms: the stop event ends it, the lost-connection event raised by the
 * socket engine forces a reconnect, and a timeout while disconnected retries the connect.
 * ConnectServer swaps in a new TcpClient and SocketEngine, and SendJSONMessage writes through
 * whichever engine is current, returning an empty string when there is none. Connection state
 * changes are announced through ServerConnectionChanged.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Shared;

namespace TouchController
{
	public class ServerCommandArg : EventArgs
	{
		public CommJSONType CommandID { get; set; }
		public string CommandContents { get; set; }
	}

	public class ProductionLogArg : EventArgs
	{
		public string FileName { get; set; }
		public string Log { get; set; }
	}

	public class Communicator
	{
		private tormeVan.TCPEngine _tcpConnection;
		private TcpClient _tcpClient;
		private SocketEngine _socketEngine;
		private Thread _connectionThread;
		/// <summary>
		/// Index order matters: ConnectionThreadFunc reads a WaitAny result of 0 as stop and 1 as
		/// lost connection.
		/// </summary>
		private WaitHandle[] _waitHandles;
		private AutoResetEvent _stopEvent;
		private AutoResetEvent _lostConnectionEvent;

		public EventHandler<ServerCommandArg> ServerCommandHandler;
		public EventHandler ServerConnectionChanged;

		public Communicator(string ip, ushort port)
		{
			// A loopback address is swapped for the first IPv4 address listed for the local host
			// name.
			if (ip == "127.0.0.1")
			{
				var hostAddress = Dns.GetHostAddresses(Dns.GetHostName());
				ip = hostAddress.FirstOrDefault(i => i.AddressFamily == AddressFamily.InterNetwork).ToString();
			}

			_tcpConnection = new tormeVan.TCPEngine();
			_tcpConnection.Address = ip;
			_tcpConnection.DataPort = port.ToString();

			_waitHandles = new WaitHandle[2];
			_stopEvent = new AutoResetEvent(false);
			_lostConnectionEvent = new AutoResetEvent(false);
			_waitHandles[0] = _stopEvent;
			_waitHandles[1] = _lostConnectionEvent;

			// isConnected is already false at this point, so this raises no
			// ServerConnectionChanged event.
			IsConnected = false;
		}

		private bool isConnected;
		public bool IsConnected
		{
			get { return isConnected; }
			set
			{
				// Raises ServerConnectionChanged, with null arguments, only on a real change; the
				// handler runs on whichever thread sets the value, usually the connection thread.
				if (isConnected != value)
				{
					isConnected = value;

					if (ServerConnectionChanged != null)
						ServerConnectionChanged(this, null);
				}
			}
		}

		#region public functions
		public void Start()
		{
			// Signals any running thread to stop first and waits for it to finish; Reset below
			// clears the signal if that thread had already ended.
			Stop();
			if (_connectionThread != null && _connectionThread != Thread.CurrentThread)
				_connectionThread.Join();

			// A background thread does not keep the process alive at exit.
			_connectionThread = new Thread(ConnectionThreadFunc);
			_connectionThread.IsBackground = true;
			_stopEvent.Reset();
			_connectionThread.Start();
		}

		public void Stop()
		{
			_stopEvent.Set();
		}

		public string SendJSONMessage(CommJSONType type, string ID, string message, string error, int timeout = 2000)
		{
			// Locking serialises sends from several callers onto the one engine.
			lock (this)
			{
				if (_socketEngine != null)
					return _socketEngine.SendMessage(type.ToString(), ID, message, error, timeout);
				else
					return string.Empty;
			}
		}
		#endregion

		private void ConnectionLost(object sender, EventArgs e)
		{
			_lostConnectionEvent.Set();
		}

		private void ConnectServer()
		{
			try
			{
				if (_socketEngine != null)
				{
					// Handlers are removed before stopping so the old engine's events no longer
					// reach this object and cannot trigger another reconnect.
					_socketEngine.ConnectionLost -= new EventHandler(ConnectionLost);
					_socketEngine.MessageReceived -= new EventHandler<SocketMessageArg>(ServerMessageReceived);
					_socketEngine.Stop();
					_socketEngine = null;
				}
				if (_tcpClient != null)
				{
					if (_tcpClient.Client != null)
						_tcpClient.Client.Close();
					_tcpClient.Close();
					_tcpClient = null;
				}

				// On failure IsConnected stays false, so the thread's next 50 ms timeout tries the
				// connect again.
				if (_tcpConnection.Connect(out _tcpClient))
				{
					_socketEngine = new SocketEngine(_tcpClient.GetStream());
					_socketEngine.ConnectionLost += new EventHandler(ConnectionLost);
					_socketEngine.MessageReceived += new EventHandler<SocketMessageArg>(ServerMessageReceived);

					IsConnected = true;
				}
				else
					IsConnected = false;
			}
			catch(ThreadAbortException)
			{
			}
			catch (Exception e)
			{
				// Other errors are logged and leave IsConnected as it was, so a failed first
				// connect is retried on the next timeout.
				Logger.AddError("Connect to server failed: {0}", e.Message);
			}
		}

		private void ServerMessageReceived(object sender, SocketMessageArg e)
		{
			try
			{
				JObject messageObj = JObject.Parse(e.Message);
				_socketEngine.ValidateJSONMessage(messageObj);
				// Enum.Parse throws for a type name not in CommJSONType, which lands in the catch
				// below and drops the message without raising any event.
				CommJSONType controlType = (CommJSONType)Enum.Parse(typeof(CommJSONType),
					(string)messageObj["type"]);
				ServerCommandArg args = new ServerCommandArg { CommandID = controlType };
				// Only StartProduction carries contents: the panelID field, Base64-decoded and
				// read as UTF-8 text.
				if (controlType == CommJSONType.StartProduction)
					args.CommandContents = Encoding.UTF8.GetString(Convert.FromBase64String((string)messageObj["panelID"]));

				if (ServerCommandHandler != null)
					ServerCommandHandler(this, args);
			}
			catch (Exception ex)
			{
				Logger.AddError("Corrupted message from server: {0}", ex.Message);
			}
		}

		private void ConnectionThreadFunc()
		{
			try
			{
				while (true)
				{
					// WaitAny returns 0 or 1 for a signalled event and WaitHandle.WaitTimeout
					// after 50 ms, which falls through to the last branch.
					int idx = WaitHandle.WaitAny(_waitHandles, 50);
					if (idx == 0)
					{
						IsConnected = false;
						break;
					}
					else if (idx == 1)
					{
						// Connection is interupt, retry to connect.
						IsConnected = false;
						ConnectServer();
					}
					else if (!IsConnected)
						ConnectServer();
				}
			}
			catch (Exception e)
			{
				Logger.AddError("Connect to server failed: {0}", e.Message);
			}
			finally
			{
				// Runs on every exit, stop or error, closing the client and engine so a later
				// Start begins with neither.
				IsConnected = false;
				if (_tcpClient != null)
				{
					if (_tcpClient.Client != null)
						_tcpClient.Client.Close();
					_tcpClient.Close();
					_tcpClient = null;
				}
				if (_socketEngine != null)
				{
					_socketEngine.Stop();
					_socketEngine = null;
				}
			}
		}
	}
}
