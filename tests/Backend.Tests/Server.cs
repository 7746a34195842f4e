using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using ZENRATEC.RemoteAPI.XmlRpcClient;

namespace Backend.Tests {
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<Server> { }

    // The server exe (port 11169, the client's URL) and a NAS stand-in of each model, for the tests of the "server" collection.
    public sealed class Server : IDisposable {
        public readonly Run.Nas Es = new Run.Nas("ES"), Ts = new Run.Nas("TS");
        public readonly string WorkDir = Run.TempDir();
        readonly Process _server;

        public Server() {
            // stdin stays open: the server ends when it reads EOF, so it also stops with the test run
            _server = Run.Start("mono", "\"" + Run.Exe("008_ServiceCShapCLI", "ServiceCShapCLI.exe") + "\"", WorkDir);
            for (int i = 0; i < 200; i++) {
                try { using (new TcpClient("127.0.0.1", 11169)) return; } catch (SocketException) { Thread.Sleep(100); }
            }
            throw new Exception("the server did not start");
        }

        // A client of the server, on the given NAS, logged in.
        public QRemoteApiClient Client(Run.Nas nas) {
            var client = new QRemoteApiClient();
            client.Init("127.0.0.1", nas.Port, QRemoteApiClient.CONNECTION_TYPE.HTTP);
            client.Login("admin", "admin");
            return client;
        }

        public void Dispose() {
            try { _server.Kill(); } catch (Exception) { }
            Es.Dispose();
            Ts.Dispose();
        }
    }
}
