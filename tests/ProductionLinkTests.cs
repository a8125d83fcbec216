/*
 * Runs the production link over a loopback TCP pair: the constructor starts a listener, connects a
 * client, accepts the server socket and wraps each end's stream in a SocketEngine. The client
 * end's handler parses each JSON message, answers GET_USB_ID with "1:7" and queues every other
 * command for NextAtClient. Tests drive the server engine either directly or through a
 * ProductionNode from NewNode, then check the replies, the events and the CSV log. Dispose stops
 * both engines before it closes the sockets and deletes the temporary log folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Shared;
using TouchController;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The production link over 127.0.0.1: the server end is a SocketEngine on an accepted socket
    /// (optionally driven by a ProductionNode), the client end a SocketEngine on a TcpClient.
    /// </summary>
    public class ProductionLinkTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own log folder, so log and CSV files never mix between
        /// tests; Dispose removes it.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "pl-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Port 0 lets the system choose a free port; the constructor reads it back from
        /// LocalEndpoint.
        /// </summary>
        readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        readonly TcpClient _client = new TcpClient();
        readonly Socket _serverSock;
        readonly SocketEngine _server;
        readonly SocketEngine _cli;
        // Commands the client end received (other than GET_USB_ID, which it answers), contents decoded.
        readonly BlockingCollection<Tuple<ProductionNodeCommand, byte[]>> _received =
            new BlockingCollection<Tuple<ProductionNodeCommand, byte[]>>();

        public ProductionLinkTests()
        {
            Logger.SetLogfolder(_dir);
            // The listener must be started before Connect, or the connection is refused.
            _listener.Start();
            _client.Connect(IPAddress.Loopback, ((IPEndPoint)_listener.LocalEndpoint).Port);
            // Connect has already completed against the listener's backlog, so AcceptSocket
            // returns here without needing a second thread.
            _serverSock = _listener.AcceptSocket();
            _server = new SocketEngine(new NetworkStream(_serverSock));
            _cli = new SocketEngine(_client.GetStream());

            // Reads a message as the production client's ServerConnection.ProcessMesage does (a WPF
            // window, so not usable here) and gives its reply to GET_USB_ID.
            _cli.MessageReceived += (o, e) =>
            {
                // A message is a JSON object whose "type" names a ProductionNodeCommand member and
                // whose optional "contents" is base64; Enum.Parse throws on a name that is not in
                // the enum.
                JObject j = JObject.Parse(e.Message);
                var type = (ProductionNodeCommand)Enum.Parse(typeof(ProductionNodeCommand), (string)j["type"]);
                byte[] contents = j["contents"] != null ? Convert.FromBase64String((string)j["contents"]) : null;
                // The answer goes out without waiting for a reply, from inside the receive
                // handler; the server's GET_USB_ID call and NewNode both expect exactly "1:7".
                if (type == ProductionNodeCommand.GET_USB_ID)
                    _cli.SendCommand(ProductionNodeCommand.GET_USB_ID, "1:7", false);
                else
                    _received.Add(Tuple.Create(type, contents));
            };
        }

        public void Dispose()
        {
            // Both engines are stopped before the sockets they read from are closed; the recursive
            // delete also removes the CSV written by the node test.
            _cli.Stop();
            _server.Stop();
            _client.Close();
            _serverSock.Close();
            _listener.Stop();
            Directory.Delete(_dir, true);
        }

        Tuple<ProductionNodeCommand, byte[]> NextAtClient()
        {
            Tuple<ProductionNodeCommand, byte[]> m;
            // The five-second timeout turns a lost message into a failed assertion instead of a
            // hung test.
            Assert.True(_received.TryTake(out m, 5000), "nothing reached the client end");
            return m;
        }

        ProductionNode NewNode()
        {
            var node = new ProductionNode(new List<string> { "Connection" }, 1, "1:7", _dir, false, false);
            // Once Communicator is set, the node handles whatever the server engine receives.
            node.Communicator = _server;
            return node;
        }

        [Fact]
        public void ServerGetsUsbIdAckAndSendsAlravikFileWhole()
        {
            // With true, SendCommand waits and returns the peer's reply.
            Assert.Equal("1:7", _server.SendCommand(ProductionNodeCommand.GET_USB_ID, "", true));

            // Far larger than one socket read; only the closing "$" line ends the frame.
            var file = new byte[200 * 1024];
            // The fixed seed makes the 200 KB payload the same on every run.
            new Random(10).NextBytes(file);
            _server.SendCommand(ProductionNodeCommand.SET_ALRAVIK_FILE, file, false);

            var m = NextAtClient();
            Assert.Equal(ProductionNodeCommand.SET_ALRAVIK_FILE, m.Item1);
            Assert.Equal(file, m.Item2);
        }

        [Fact]
        public void NodeConnectsBridgeAndDecodesTestComplete()
        {
            ProductionNode node = NewNode();
            TestResultInfo got = null;
            var completed = new ManualResetEventSlim();
            node.TestCompleted += (o, e) => { got = e.Info; completed.Set(); };

            // A ready bridge counts as connected and is told to power the chip off.
            _cli.SendCommand(ProductionNodeCommand.CLIENT_STATE, STATE.Ready.ToString(), false);
            var power = NextAtClient();
            Assert.Equal(ProductionNodeCommand.POWER_ONOFF_CHIP, power.Item1);
            Assert.Equal("off", Encoding.UTF8.GetString(power.Item2));
            Assert.True(node.IsBridgeConnected);

            var info = new TestResultInfo
            {
                Result = "Passed",
                Serial = "SN42",
                FabName = "F1",
                TotalProduced = 7,
                TestSummary = "Passed",
                DetailedLog = "Step,Result\r\nConnection,Passed",
                TestDetailsList = new List<string> { "Connection: Passed" },
                PixelMatrix = new List<List<TestPixel>>
                {
                    new List<TestPixel> { new TestPixel { Value = 5, Row = 0, Col = 0 }, new TestPixel { Value = -3, Row = 0, Col = 1, Hightlight = 2 } },
                },
            };
            byte[] bytes;
            using (var ms = new MemoryStream())
            {
                new BinaryFormatter().Serialize(ms, info);
                bytes = ms.ToArray();
            }

            // The TEST_COMPLETE acknowledgement and the TestCompleted event are checked
            // separately, so the event is awaited before its contents are read.
            Assert.Equal("SUCCESS", _cli.SendCommand(ProductionNodeCommand.TEST_COMPLETE, bytes, true));
            Assert.True(completed.Wait(5000), "TestCompleted did not fire");
            Assert.Equal(new object[] { "Passed", "SN42", "F1", 7, "Passed", info.DetailedLog },
                         new object[] { got.Result, got.Serial, got.FabName, got.TotalProduced, got.TestSummary, got.DetailedLog });
            Assert.Equal(info.TestDetailsList, got.TestDetailsList);
            // Each pixel is flattened to Value/Row/Col/Hightlight; the first pixel leaves
            // Hightlight at 0, giving "5/0/0/0", and the second gives "-3/0/1/2".
            Assert.Equal(new[] { "5/0/0/0", "-3/0/1/2" },
                         got.PixelMatrix.SelectMany(r => r).Select(p => string.Format("{0}/{1}/{2}/{3}", p.Value, p.Row, p.Col, p.Hightlight)));
            // The node exposes the decoded matrix itself as PixelAvgMatrix, not a copy.
            Assert.Same(got.PixelMatrix, node.PixelAvgMatrix);

            // The log file is named after machine, bridge, serial, fab and count, and holds the detailed log.
            string csv = Path.Combine(_dir, "Machine[]-Bridge[1]-[SN42](FabName F1)-0007.csv");
            // TotalProduced 7 shows up in the name as "0007", and the file ends with one newline
            // after the detailed log.
            Assert.Equal(info.DetailedLog + Environment.NewLine, File.ReadAllText(csv));
        }

        [Fact]
        public void NodeDropsUnknownTypeAndLinkStaysUp()
        {
            // The node is not kept; creating it is enough to attach it to the server engine.
            NewNode();
            var rejected = new ManualResetEventSlim();
            EventHandler<ErrorArgs> onError = (o, e) =>
            {
                if (e.Error.StartsWith("Corrupted message from client"))
                    rejected.Set();
            };
            // The handler is attached before the bad message is sent so the error cannot be
            // missed, and is removed in finally because the event lives on Logger rather than on
            // this test.
            Logger.NewErrorEvent += onError;
            try
            {
                _cli.SendMessage("NO_SUCH_COMMAND", null, "x", null, 0);
                Assert.True(rejected.Wait(5000), "unknown type was not rejected");

                // The next message on the same link is still handled and acknowledged.
                Assert.Equal("SUCCESS", _cli.SendCommand(ProductionNodeCommand.TEST_CLEAR, "", true));
            }
            finally
            {
                Logger.NewErrorEvent -= onError;
            }
        }
    }
}
