/*
 * Tests replication between dbs hosted by one AdminServer: masters and slaves talk over their sync
 * endpoints, while clients use native endpoints. On a native endpoint, each message is one object
 * graph written by BinaryFormatter. NativeClient plays a raw client there. MasterAndSlave builds
 * the two-node cluster that most tests start from, with the slave started after the master already
 * holds an item. Joining, replication and role changes happen asynchronously, so the tests poll
 * with Admin.WaitFor instead of asserting at once.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Runtime.Serialization.Formatters.Binary;
using ExampleModel;
using OrigoDB;
using OrigoDB.Enterprise.Configuration;
using OrigoDB.Enterprise.Networking;
using OrigoDB.Enterprise.Networking.Server;
using OrigoDB.Enterprise.Web;
using Xunit;

namespace OrigoDB.Tests
{
    public class ClusterTests
    {
        /// <summary>A client of a db's native endpoint.</summary>
        private sealed class NativeClient : IDisposable
        {
            private readonly TcpClient _client;
            /// <summary>
            /// One formatter serves both directions. Each Serialize or Deserialize call moves
            /// exactly one object graph on the stream, so messages need no extra framing.
            /// </summary>
            private readonly BinaryFormatter _formatter = new BinaryFormatter();

            public NativeClient(int port)
            {
                _client = new TcpClient("127.0.0.1", port);
            }

            public void Send(NetworkMessage message)
            {
                _formatter.Serialize(_client.GetStream(), message);
            }

            public NetworkMessage Ask(NetworkMessage message)
            {
                Send(message);
                object reply;
                // Heartbeat messages can arrive between a request and its answer, so they are
                // skipped. A reply of any other type that is not a NetworkMessage makes the cast
                // throw.
                do reply = _formatter.Deserialize(_client.GetStream()); while (reply is Heartbeat);
                return (NetworkMessage) reply;
            }

            public void Dispose()
            {
                _client.Close();
            }
        }

        private static IClusterServer Db(string name)
        {
            return AdminServer.Instance.Dbs[name];
        }

        private static int Items(string name)
        {
            // The lambda runs as a query against the db in process, so it gives the item count
            // without going through a socket.
            return Db(name).Execute<TodoModel, int>(m => m.Items.Count);
        }

        /// <summary>A running master "master" holding one item and a slave "slave" started after it, in sync.</summary>
        private static void MasterAndSlave(Admin admin, out int masterNative, out int slaveNative)
        {
            var sync = TestServer.FreePort();
            masterNative = TestServer.FreePort();
            slaveNative = TestServer.FreePort();
            // The master's sync port is what the slave is given as its remote sync address.
            admin.RunningDb("master", masterNative, sync, "Master");
            Db("master").Execute(new AddItem {Item = "first"});
            admin.CreateDb("slave", slaveNative, TestServer.FreePort(), "Slave", "127.0.0.1:" + sync);
            Db("slave").Start();
            // The wait covers both sides, the slave being active and the master listing it as a
            // node, because either one can finish first.
            Admin.WaitFor(() => Db("slave").State == ServerState.Active && Db("master").MasterServer.NetworkNodes.Any(n => n.Name == "slave"));
        }

        [Fact]
        public void Native_endpoint_runs_commands_and_queries_and_answers_cluster_messages()
        {
            using (var admin = new Admin())
            {
                int native = TestServer.FreePort(), sync = TestServer.FreePort();
                admin.RunningDb("todo", native, sync, "Master");
                var slaves = new[] {TestServer.FreePort(), TestServer.FreePort()};
                foreach (var port in slaves)
                {
                    admin.CreateDb("slave" + port, port, TestServer.FreePort(), "Slave", "127.0.0.1:" + sync);
                    Db("slave" + port).Start();
                }
                Admin.WaitFor(() => Db("todo").MasterServer.ClusterInformation.Slaves.Count == 2);
                using (var client = new NativeClient(native))
                {
                    client.Send(new ClientInfo {Payload = "tester"});
                    // The command's result comes back as the reply's Payload.
                    Assert.Equal(1, client.Ask(new NetworkMessage {Payload = new AddItem {Item = "milk"}}).Payload);
                    Assert.Equal(new[] {"milk"}, client.Ask(new NetworkMessage {Payload = new FindItems {Text = "mi"}}).Payload);
                    Assert.Equal("tester", Db("todo").NativeServer.GetClientsCount().Single().Key.Name);
                    var info = ((ClusterInfoResponse) client.Ask(new ClusterInfoRequest())).ClusterInfo;
                    // Slaves are reported by their native endpoints, not their sync ports, and the
                    // sets are compared in sorted order.
                    Assert.Equal(slaves.Select(p => "127.0.0.1:" + p).OrderBy(e => e), info.Slaves.Select(e => e.Key + ":" + e.Value).OrderBy(e => e));
                    Assert.IsType<NoopMessage>(client.Ask(new NoopMessage()));
                    ((ClusterServer) Db("todo")).State = ServerState.Transitioning;
                    Assert.IsType<TransitioningMessage>(client.Ask(new NetworkMessage {Payload = new AddItem {Item = "x"}}).Payload);
                }
            }
        }

        [Fact]
        public void Slave_receives_the_masters_journal_and_redirects_commands()
        {
            using (var admin = new Admin())
            {
                int masterNative, slaveNative;
                MasterAndSlave(admin, out masterNative, out slaveNative);
                // The item added before the slave started arrives with the journal.
                Assert.Equal(1, Items("slave"));
                Assert.Equal(slaveNative, Db("master").MasterServer.ClusterInformation.Slaves.Single().Value);
                using (var client = new NativeClient(slaveNative))
                {
                    // The slave answers a command with a RedirectMessage that points at the
                    // master's native port.
                    var redirect = (RedirectMessage) client.Ask(new NetworkMessage {Payload = new AddItem {Item = "x"}}).Payload;
                    Assert.Equal(masterNative, redirect.Port);
                }
                var api = new Browser(admin.ApiPort);
                // The test reads the 307 itself, so the redirect is not followed, and the Location
                // header names the master's API path.
                api.Post("/api/1/slave/AddItem", "{\"Item\": \"x\"}", "application/json", false);
                Assert.Equal(307, api.Status);
                Assert.Equal("http://127.0.0.1:" + admin.ApiPort + "/api/1/master/AddItem", api.Location);
            }
        }

        [Fact]
        public void Commands_on_the_master_reach_the_slave_under_each_sync_mode()
        {
            using (var admin = new Admin())
            {
                int masterNative, slaveNative;
                MasterAndSlave(admin, out masterNative, out slaveNative);
                var expected = 1;
                // Starting from one item, the modes None, First, All and Custom raise the slave's
                // count to 2, 3, 4 and 5 in turn.
                foreach (var mode in new[] {"None", "First", "All", "Custom"})
                {
                    admin.Browser.Get("/db/syncmode/master/" + mode);
                    if (mode == "Custom") admin.Browser.Get("/db/changeslavesync/master/slave");
                    Db("master").Execute(new AddItem {Item = mode});
                    expected++;
                    Admin.WaitFor(() => Items("slave") == expected);
                }
                Assert.False(Db("master").MasterServer.NetworkNodes.Single().Sync);
                // The test expects the stored SlaveSync to read All even after Custom was chosen.
                Assert.Equal(SlaveSync.All, AdminServer.Instance.ServiceStore.GetConfiguration("master").SlaveSync);
            }
        }

        [Fact]
        public void Slave_turned_standby_closes_its_native_endpoint_and_stays_in_sync()
        {
            using (var admin = new Admin())
            {
                int masterNative, slaveNative;
                MasterAndSlave(admin, out masterNative, out slaveNative);
                admin.Browser.Get("/db/role/slave/standby");
                Admin.WaitFor(() => Db("slave").State == ServerState.Active && Db("slave").NativeServer.State == ServerState.Inactive);
                // With its native server stopped, the slave's native port refuses connections, so
                // TcpClient throws.
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", slaveNative));
                Db("master").Execute(new AddItem {Item = "second"});
                // In standby the slave still applies the master's journal.
                Admin.WaitFor(() => Items("slave") == 2);
            }
        }

        [Fact]
        public void Node_throws_the_error_a_reply_reports_and_refuses_a_reply_of_other_framework_types()
        {
            // The fake peer listens on an OS-chosen port and gives one canned reply for each
            // request.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var replies = new[] {new NetworkMessage {Error = new InvalidOperationException("failed there")}, new NetworkMessage {Payload = new StringBuilder("x")}};
            ThreadPool.QueueUserWorkItem(_ =>
            {
                using (var peer = listener.AcceptTcpClient())
                    foreach (var reply in replies)
                    {
                        // Each request is read before its reply is written, so the replies pair up
                        // with the two SendAndReceive calls in order.
                        new BinaryFormatter().Deserialize(peer.GetStream());
                        new BinaryFormatter().Serialize(peer.GetStream(), reply);
                    }
            });
            var node = new NetworkNode {Connection = new TcpClient("127.0.0.1", ((IPEndPoint) listener.LocalEndpoint).Port)};
            // An error carried in a reply is rethrown by the node with its message intact.
            Assert.Equal("failed there", Assert.Throws<InvalidOperationException>(() => node.SendAndReceive(new NoopMessage())).Message);
            // A reply whose payload is a framework type such as StringBuilder yields null instead
            // of the object.
            Assert.Null(node.SendAndReceive(new NoopMessage()));
            listener.Stop();
        }

        [Fact]
        public void Switchover_makes_the_slave_master_and_the_old_master_its_slave()
        {
            using (var admin = new Admin())
            {
                int masterNative, slaveNative;
                MasterAndSlave(admin, out masterNative, out slaveNative);
                // A switchover to an unknown node leaves the master running and unchanged.
                admin.Browser.Get("/db/switchover/master/nobody");
                Assert.Equal(ServerState.Active, Db("master").State);
                admin.Browser.Get("/db/switchover/slave");
                // The wait covers the whole swap: the new roles, the old master active again, and
                // the new master listing it as a node.
                Admin.WaitFor(() => Db("slave").Config.Role == ServerRole.Master && Db("master").Config.Role == ServerRole.Slave
                                    && Db("master").State == ServerState.Active && Db("slave").MasterServer.NetworkNodes.Any(n => n.Name == "master"));
                // Commands now go to the former slave and reach the former master.
                Db("slave").Execute(new AddItem {Item = "second"});
                Admin.WaitFor(() => Items("master") == 2);
            }
        }
    }
}
