/*
 * Opens TCP connections to a configurable address and to control and data ports, by default the
 * loopback address with ports 8888 and 9999, giving each connect at most 2000 ms. Each connect
 * resets a shared AutoResetEvent, starts BeginConnect and waits on the event, which the callback
 * sets only after EndConnect succeeds. Calls on one instance therefore have to run one at a time.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using s = System.Diagnostics.Process;
using System.IO;

namespace tormeVan
{
    public class TCPEngine
    {
        private string _strControlPort = "8888";
        private string _strDataPort = "9999";
        private string _strAddress = "127.0.0.1";

        private AutoResetEvent _completeEvent = new AutoResetEvent(false);

        public string ControlPort
        {
            get { return _strControlPort; }
            set { _strControlPort = value; }
        }
         public string DataPort
        {
            get { return _strDataPort; }
            set { _strDataPort = value; }
        }

        public string Address
        {
            get { return _strAddress; }
            set { _strAddress = value; }
        }

        /// <summary>
        /// A refused or failed connect throws from EndConnect and is swallowed, so the event is
        /// never set and the waiting caller times out.
        /// </summary>
        private void AsyncCallback(IAsyncResult ar)
        {
            try
            {
                TcpClient client = ar.AsyncState as TcpClient;
                if (client != null && client.Client != null)
                {
                    client.EndConnect(ar);
                    _completeEvent.Set();
                }
            }
            catch (Exception)
            {
            }
        }

        public bool Connect(out Stream controlStream, out Stream dataStream)
        {
            controlStream = null;
            dataStream = null;

            TcpClient controlClient = new TcpClient();
            _completeEvent.Reset();
            // int.Parse throws a FormatException here if the port text is not a number.
            controlClient.BeginConnect(_strAddress, int.Parse(_strControlPort), new AsyncCallback(AsyncCallback), controlClient);

            // The data connection is tried only after the control connection succeeds; the method
            // returns true only when both streams were obtained.
            if (_completeEvent.WaitOne(2000))
            {
                controlStream = controlClient.GetStream();

                TcpClient dataClient = new TcpClient();
                _completeEvent.Reset();
                dataClient.BeginConnect(_strAddress, int.Parse(_strDataPort), new AsyncCallback(AsyncCallback), dataClient);
                if (_completeEvent.WaitOne(2000))
                {
                    dataStream = dataClient.GetStream();
                }
                else
                {
                    dataClient.Close();
                }
            }
            else
            {
                controlClient.Close();
            }


            return (controlStream != null && dataStream != null);
        }

        /// <summary>
        /// Connects only to the data port; on timeout the client is closed but still returned
        /// through the out parameter, along with false.
        /// </summary>
        public bool Connect(out TcpClient tcpClient)
        {
            tcpClient = new TcpClient();
            _completeEvent.Reset();
            tcpClient.BeginConnect(_strAddress, int.Parse(_strDataPort), new AsyncCallback(AsyncCallback), tcpClient);

            if (!_completeEvent.WaitOne(2000))
            {
                tcpClient.Close();
                return false;
            }

            return true;
        }
    }
}
