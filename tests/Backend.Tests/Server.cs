using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
        // The snapshot agent's files in WorkDir (AgentTests write them): its database (the folder is the registry value
        // ProgramData, in a Mono registry store of WorkDir), the vCenter stand-in's inventory, the host's disks and VSS writers.
        public string AgentDatabase => Path.Combine(WorkDir, "NasInfoList.xml");
        public string Inventory => Path.Combine(WorkDir, "vcenter.xml");
        public string HostFile => Path.Combine(WorkDir, "host.txt");
        readonly Process _server;

        public Server() {
            RegistryKey(@"software\zenratec\snapshot agent", "ProgramData", WorkDir, "Version", "1.0.0");
            var env = new[] { "MONO_REGISTRY_PATH", Path.Combine(WorkDir, "registry"), "VIM25_INVENTORY", Inventory, "AGENT_HOST_FILE", HostFile };
            // the server inherits them; they are taken back once it has started
            for (int i = 0; i < env.Length; i += 2) Environment.SetEnvironmentVariable(env[i], env[i + 1]);
            // stdin stays open: the server ends when it reads EOF, so it also stops with the test run
            _server = Run.Start("mono", "\"" + Run.Exe("008_ServiceCShapCLI", "ServiceCShapCLI.exe") + "\"", WorkDir);
            for (int i = 0; i < env.Length; i += 2) Environment.SetEnvironmentVariable(env[i], null);
            for (int i = 0; i < 200; i++) {
                try { using (new TcpClient("127.0.0.1", 11169)) return; } catch (SocketException) { Thread.Sleep(100); }
            }
            throw new Exception("the server did not start");
        }

        // Writes string values (name, value, ...) under HKLM\path in the server's Mono registry store; the server reads a key
        // from the store when it first opens it.
        public void RegistryKey(string path, params string[] values) {
            string key = Path.Combine(new[] { WorkDir, "registry", "LocalMachine" }.Concat(path.ToLower().Split('\\')).ToArray());
            Directory.CreateDirectory(key);
            string xml = "";
            for (int i = 0; i < values.Length; i += 2) xml += "<value name=\"" + values[i] + "\" type=\"string\">" + values[i + 1] + "</value>\n";
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values>\n" + xml + "</values>\n");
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
