using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using CookComputing.XmlRpc;
using Xunit;
using ZENRATEC.RemoteAPI.XmlRpcClient;
using ZENRATEC.RemoteAPI.XmlRpcServer;

namespace Backend.Tests {
    /// <summary>
    /// All classes of the "server" collection share one Server, and xUnit does not run them in
    /// parallel.
    /// </summary>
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
            // This must be written before the server starts, because the server reads a key only
            // when it first opens it.
            RegistryKey(@"software\zenratec\snapshot agent", "ProgramData", WorkDir, "Version", "1.0.0");
            var env = new[] { "MONO_REGISTRY_PATH", Path.Combine(WorkDir, "registry"), "VIM25_INVENTORY", Inventory, "AGENT_HOST_FILE", HostFile };
            // the server inherits them; they are taken back once it has started
            for (int i = 0; i < env.Length; i += 2) Environment.SetEnvironmentVariable(env[i], env[i + 1]);
            // stdin stays open: the server ends when it reads EOF, so it also stops with the test run
            _server = Run.Start("mono", "\"" + Run.Exe("008_ServiceCShapCLI", "ServiceCShapCLI.exe") + "\"", WorkDir);
            // The variables are cleared after the start, so later children of this process do not
            // inherit them.
            for (int i = 0; i < env.Length; i += 2) Environment.SetEnvironmentVariable(env[i], null);
            // Up to 200 tries at 100 ms, about 20 s, for port 11169.
            for (int i = 0; i < 200; i++) {
                try { using (new TcpClient("127.0.0.1", 11169)) return; } catch (SocketException) { Thread.Sleep(100); }
            }
            Dispose();
            throw new Exception("the server did not start");
        }

        // Writes string values (name, value, ...) under HKLM\path in the server's Mono registry store; the server reads a key
        // from the store when it first opens it.
        public void RegistryKey(string path, params string[] values) {
            // The path is lowercased and split on '\', e.g. SOFTWARE\Microsoft →
            // registry/LocalMachine/software/microsoft.
            string key = Path.Combine(new[] { WorkDir, "registry", "LocalMachine" }.Concat(path.ToLower().Split('\\')).ToArray());
            Directory.CreateDirectory(key);
            string xml = "";
            // Values come as name, value pairs, so the count must be even. They are written into
            // the XML as given.
            for (int i = 0; i < values.Length; i += 2) xml += "<value name=\"" + values[i] + "\" type=\"string\">" + values[i + 1] + "</value>\n";
            // The whole file is rewritten, so a second call for the same path keeps only its own
            // values.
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

    // What the tests of the "server" collection share: the server, the NAS of a model, the server's methods, result checks.
    public abstract class ServerTests {
        /// <summary>
        /// Milliseconds: 30 s per call.
        /// </summary>
        public const int Timeout = 30000;
        public const long Gigabyte = 1L << 30;
        // the server answers NasCGI's codes (the client class numbers its categories otherwise)
        public const int ErrorModelNotSupport = -2147481856; // NasCGI.ERROR_MODEL_NOT_SUPPORT
        protected readonly Server _server;
        protected ServerTests(Server server) { _server = server; }

        protected Run.Nas Nas(string model) => model == "ES" ? _server.Es : _server.Ts;

        // The server's methods the client class does not wrap, over the client's channel (a client must exist).
        protected static IQRemoteAPI Api => (IQRemoteAPI)Activator.GetObject(typeof(IQRemoteAPI), QRemoteApiClient.QREMOTEAPI_URL);

        protected static XmlRpcStruct Ok(XmlRpcStruct r) {
            // On failure, the server's resultMessage is shown as the assert message.
            Assert.True(0 == (int)r["resultCode"], (string)r["resultMessage"]);
            return r;
        }

        protected static XmlRpcStruct[] List(object list) => ((object[])list).Cast<XmlRpcStruct>().ToArray();

        protected static XmlRpcStruct[] List(XmlRpcStruct r, string key) => List(Ok(r)[key]);

        /// <summary>
        /// Returns null when no entry has the name, and throws when two do.
        /// </summary>
        protected static XmlRpcStruct Target(QRemoteApiClient c, string name) => List(c.GetTargetList(false, Timeout), "targetList").SingleOrDefault(t => (string)t["targetName"] == name);

        protected static XmlRpcStruct Lun(QRemoteApiClient c, string name) => List(c.GetLunList(false, Timeout), "lunList").SingleOrDefault(l => (string)l["lunName"] == name);

        protected static int NewTarget(QRemoteApiClient c, string name) => (int)Ok(c.CreateTargert(name, "SCA", 0, Timeout))["targetIndex"];

        // Replication (ReplicationTests, SraTests): the ES replication calls keep each NAS reply under
        // CommonApplicationData\QAgent, a folder the installer makes.
        protected static void AgentFolder() {
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/QAgent");
        }

        protected static readonly object[] Datastores = { new XmlRpcStruct { ["dsType"] = "NFS", ["dsIP"] = "127.0.0.1" } };

        // The parameters every replication method takes its part of, for the given shares.
        protected static XmlRpcStruct Params(params string[] shares) {
            var rpSets = new XmlRpcStruct { ["rpDevice"] = "r", ["srDevice"] = "s" };
            // Each share gives one targetDevices entry and one devices entry, e.g. "Rep4" gives
            // "/share/Rep4" in both. Params() gives empty lists, and every device shares the same
            // rpSets.
            return new XmlRpcStruct {
                ["array"] = "NAS-ES", ["peerArray"] = "NAS-DR", ["accessGroups"] = new object[0],
                ["targetDevices"] = shares.Select(s => (object)new XmlRpcStruct { ["tdPath"] = "/share/" + s, ["accessGroups"] = new object[0] }).ToArray(),
                ["devices"] = shares.Select(s => (object)new XmlRpcStruct { ["dPath"] = "/share/" + s, ["rpSets"] = rpSets }).ToArray()
            };
        }

        // The device of the path in a getReplicatedDevices answer's list (sourceDevices or targetDevices), or null.
        protected static XmlRpcStruct Device(XmlRpcStruct devices, string list, string path) {
            // Source devices are matched on sdPath, target devices on tdPath.
            return List(devices[list]).SingleOrDefault(d => (string)d[list == "sourceDevices" ? "sdPath" : "tdPath"] == path);
        }
    }
}
