/*
 * Runs QSRA.exe under mono as a separate process for each command, feeds it a command XML on stdin
 * and parses the response file it writes. Each test checks that response and, where state changes,
 * the share's state as the server reports it. Parameters are built with Arrays, Targets, Exposed
 * and Devices. Sra adds the connection to the ES NAS and the Parameters wrapper, RunSra runs the
 * exe, and Device and Error pick results out of the parsed XML. Tests that change replication
 * state use shares of their own.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CookComputing.XmlRpc;
using Xunit;

namespace Backend.Tests {
    // The SRA (QSRA.exe) as SRM starts it: the command XML on stdin, run from the exe's folder; it calls the
    // server, which calls the ES stand-in (its SnapSync jobs: sra.py, each test on its own share).
    [Collection("server")]
    public class SraTests : ServerTests {
        static readonly string Exe = Run.Exe("004_StorageReplication", "QSRA.exe");
        /// <summary>
        /// Response elements are in this namespace, so lookups by element name must use V + name.
        /// </summary>
        static readonly XNamespace V = "http://www.vmware.com/srm/sra/v2";
        /// <summary>
        /// xUnit builds a new instance for each test, so the QAgent folder that the ES replication
        /// calls write into exists before every SRA run.
        /// </summary>
        public SraTests(Server server) : base(server) { AgentFolder(); }

        /// <summary>
        /// Each call gets its own temp folder for out.xml and logs; the command is built by
        /// concatenation without escaping, so the name and every value must already be valid XML
        /// text.
        /// </summary>
        static string RunSra(string name, string connection) {
            string dir = Run.TempDir();
            string output = Path.Combine(dir, "out.xml");
            string command = "<Command xmlns=\"http://www.vmware.com/srm/sra/v2\"><Name>" + name + "</Name>"
                + "<OutputFile>" + output + "</OutputFile><LogDirectory>" + Path.Combine(dir, "logs") + "</LogDirectory>"
                + connection + "</Command>";
            using (var p = Run.Start("mono", "\"" + Exe + "\"", Path.GetDirectoryName(Exe), command)) {
                // Whatever the SRA printed goes into the assertion message when the exit code is
                // not 0.
                string printed = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, name + " exited with " + p.ExitCode + ": " + printed);
            }
            // The response is read from the file named in OutputFile, not from stdout; if the SRA
            // did not write it, this throws.
            return File.ReadAllText(output);
        }

        // A command on the ES stand-in with its <Name>Parameters element; the response file parsed.
        XElement Sra(string name, string parameters) {
            // Upper-cases the first letter, e.g. "discoverDevices" gives
            // "DiscoverDevicesParameters"; name must not be empty.
            string element = char.ToUpper(name[0]) + name.Substring(1) + "Parameters";
            // The ManagementURL carries the http scheme and the ES port, unlike the malformed URL
            // test, whose address has no scheme.
            return XElement.Parse(RunSra(name, "<Connections><Connection id=\"es\"><Addresses><Address id=\"ManagementURL\">http://127.0.0.1:"
                + _server.Es.Port + "</Address></Addresses><Username>admin</Username><Password>admin</Password></Connection></Connections>"
                + "<" + element + ">" + parameters + "</" + element + ">"));
        }

        static string Arrays(string array = "NAS-ES") { return "<ArrayId>" + array + "</ArrayId><PeerArrayId>NAS-DR</PeerArrayId>"; }

        /// <summary>
        /// e.g. Targets("Rep5") gives one TargetDevice keyed "/share/Rep5", with inner placed
        /// inside it.
        /// </summary>
        static string Targets(string share, string inner = "") {
            return "<TargetDevices><TargetDevice key=\"/share/" + share + "\">" + inner + "</TargetDevice></TargetDevices>";
        }

        // testFailoverStart and failover: one host with one initiator, given the share
        static string Exposed(string array, string share) {
            // The access group esx1 is declared with its one initiator, and the target device then
            // refers to it by id.
            return "<ArrayId>" + array + "</ArrayId><AccessGroups><AccessGroup id=\"esx1\"><Initiator id=\"esx1.local\" type=\"NFS\"/></AccessGroup></AccessGroups>"
                + Targets(share, "<AccessGroups><AccessGroup id=\"esx1\"/></AccessGroups>");
        }

        static string Devices(string share) {
            // The replicated and the source device are the same share path, and the schedule info
            // sits in its own namespace inside the v2 ReplicationSetting.
            return Arrays() + "<Devices><Device id=\"/share/" + share + "\"><ReplicationSettings><ReplicationSetting>"
                + "<SnapsyncScheduleInfo xmlns=\"http://www.zenratec.com/sra/v1\"><ReplicatedDevice>/share/" + share + "</ReplicatedDevice>"
                + "<SourceDevice>/share/" + share + "</SourceDevice><Schedule type=\"daily\" days_of_month=\"\" days_of_week=\"\" hours=\"4\" minutes=\"0\"/>"
                + "</SnapsyncScheduleInfo></ReplicationSetting></ReplicationSettings></Device></Devices>";
        }

        static XElement Device(XElement response, string id) {
            // Matches any descendant whose key or id equals the path, which covers TargetDevice
            // keys as well as SourceDevice and Device ids; Single throws on no match or on
            // several.
            return response.Descendants().Single(e => (string)e.Attribute("key") == id || (string)e.Attribute("id") == id);
        }

        /// <summary>
        /// The code of the top-level Error element, or null when there is none, through the ?.
        /// operator.
        /// </summary>
        static string Error(XElement response) { return (string)response.Element(V + "Error")?.Attribute("code"); }

        // the share's state as the server reports it
        XmlRpcStruct Replicated(string share, string list = "targetDevices") {
            // A new client for each call; the device is null if the share is not in the list.
            using (var c = _server.Client(_server.Es))
                return Device(c.GetReplicatedDevices(Datastores, Params(), false), list, "/share/" + share);
        }

        [Fact]
        public void QueryInfoWritesTheAdapterInfo() {
            // queryInfo takes no connection or parameters, and its response is checked as raw
            // text.
            string response = RunSra("queryInfo", "");
            Assert.Contains("<Name>ZENRATEC Storage Replication Adapter</Name>", response);
            Assert.Contains("<Version>5.5.0</Version>", response);
        }

        [Fact]
        public void MalformedManagementUrlGivesError1002() {
            string response = RunSra("discoverArrays",
                "<Connections><Connection id=\"nas\"><Addresses><Address id=\"ManagementURL\">nas.example:8080</Address></Addresses>"
                + "<Username>admin</Username><Password>pw</Password></Connection></Connections><DiscoverArraysParameters/>");
            // The match is on raw text, so the exact spacing inside the Error element matters.
            Assert.Contains("<Error code =\"1002\"/>", response);
        }

        [Fact]
        public void DiscoverArraysAndDevices() {
            // With empty parameters the wrapper is an empty DiscoverArraysParameters element.
            var arrays = Sra("discoverArrays", "");
            var array = arrays.Element(V + "Arrays").Element(V + "Array");
            Assert.Equal("NAS-ES", (string)array.Attribute("id"));
            Assert.Equal("NAS-DR", (string)array.Descendants(V + "PeerArray").Single().Attribute("id"));
            Assert.Equal("ES1686dc", (string)array.Element(V + "Model").Element(V + "Name"));
            var devices = Sra("discoverDevices", Arrays());
            Assert.Null(Error(devices));
            var source = devices.Descendants(V + "SourceDevice").Single(e => (string)e.Attribute("id") == "/share/RepSource");
            Assert.Equal("read-write", (string)source.Attribute("state"));
            // The NFS name is the address and the share path joined by a colon.
            Assert.Equal("127.0.0.1:/share/RepSource", (string)source.Descendants(V + "NfsName").Single());
            Assert.NotNull(Device(devices, "/share/RepBroken"));
            Assert.Equal("127.0.0.1", (string)devices.Descendants(V + "StoragePort").First().Attribute("id"));
        }

        [Fact]
        public void SyncOnceThenStatusAndSettings() {
            var sync = Sra("syncOnce", Arrays() + Targets("Rep5")).Descendants(V + "DeviceSync").Single();
            Assert.Equal("running", (string)sync.Attribute("status"));
            // Rep5 is queried with the id that syncOnce returned and RepBroken with an id of its
            // own; the answer holds a result for each device, so one device's error does not hide
            // the other's status.
            var status = Sra("querySyncStatus", Arrays() + "<TargetDevices><TargetDevice key=\"/share/Rep5\" syncId=\"" + (string)sync.Attribute("id")
                + "\"/><TargetDevice key=\"/share/RepBroken\" syncId=\"sync-0\"/></TargetDevices>");
            Assert.Equal("complete", (string)Device(status, "/share/Rep5").Element(V + "DeviceSync").Attribute("status"));
            Assert.Equal("1030", (string)Device(status, "/share/RepBroken").Element(V + "Error").Attribute("code"));
            // Schedule is matched by local name, whatever namespace it carries.
            var schedule = Sra("queryReplicationSettings", Arrays() + Targets("Rep5")).Descendants().Single(e => e.Name.LocalName == "Schedule");
            Assert.Equal("weekly", (string)schedule.Attribute("type"));
        }

        [Fact]
        public void TestFailoverStartAndStop() {
            var started = Device(Sra("testFailoverStart", Exposed("NAS-ES", "Rep6")), "/share/Rep6");
            var snapshot = started.Element(V + "Snapshot");
            // The snapshot id and recovery point must match what the server holds for the share
            // while the test failover runs.
            Assert.Equal(Replicated("Rep6")["snapshotPath"], (string)snapshot.Attribute("id"));
            Assert.Equal(Replicated("Rep6")["recoverPointId"], (string)snapshot.Element(V + "RecoveryPoint").Attribute("id"));
            Assert.NotNull(Device(Sra("testFailoverStop", "<ArrayId>NAS-ES</ArrayId>" + Targets("Rep6")), "/share/Rep6").Element(V + "Success"));
            // After the stop, the share is back in its resting state.
            Assert.Equal("0", Replicated("Rep6")["deviceState"]);
        }

        [Fact]
        public void FailoverPromotesTheTarget() {
            var response = Sra("failover", Exposed("NAS-ES", "Rep7"));
            var promoted = Device(response, "/share/Rep7");
            Assert.Equal("read-write", (string)promoted.Attribute("state"));
            // The NFS name of the promoted device equals the identity the server reports for it.
            Assert.Equal(Replicated("Rep7")["tdIdentity"], (string)promoted.Descendants(V + "NfsName").Single());
            Assert.Equal("2", Replicated("Rep7")["deviceState"]);
            Assert.Equal("127.0.0.1", (string)response.Descendants(V + "StoragePort").First().Attribute("id"));
        }

        [Fact]
        public void ReverseThenRestoreReplication() {
            // The failover is done directly through the server first, since the server refuses to
            // reverse a share that was not failed over.
            using (var c = _server.Client(_server.Es))
                Assert.Equal(0, c.Failover(Datastores, Params("Rep8"), false)["resultCode"]);
            Assert.NotNull(Device(Sra("prepareReverseReplication", Devices("Rep8")), "/share/Rep8").Element(V + "Success"));
            Assert.NotNull(Device(Sra("reverseReplication", Devices("Rep8")), "/share/Rep8").Element(V + "Success"));
            Assert.NotNull(Replicated("Rep8", "sourceDevices"));
            Assert.NotNull(Device(Sra("prepareRestoreReplication", Devices("Rep8")), "/share/Rep8").Element(V + "Success"));
            Assert.NotNull(Device(Sra("restoreReplication", Devices("Rep8")), "/share/Rep8").Element(V + "Success"));
            // After the restore, the share is back in its resting state.
            Assert.Equal("0", Replicated("Rep8")["deviceState"]);
        }

        [Fact]
        public void FailoverOnAnArrayThatIsNotThere() {
            // NAS-XX is not an array the NAS reports.
            Assert.Equal("1048", Error(Sra("failover", Exposed("NAS-XX", "RepBroken"))));  // TargetDeviceNotExist
            // The refused failover leaves RepBroken's state unchanged at "0".
            Assert.Equal("0", Replicated("RepBroken")["deviceState"]);
        }
    }
}
