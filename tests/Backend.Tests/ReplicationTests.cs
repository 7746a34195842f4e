/*
 * Exercises the server's replication calls against the Es NAS: each test opens a client in a using
 * block, calls with Datastores and a Params struct naming one job, and checks resultCode and the
 * returned fields. Only asserts success and pulls the single device out of a result list. Tests
 * that change a job's state depend on call order, since a start before a stop, or a failover
 * before a reverse, is what lets the later call succeed. Each test uses its own job, so one test's
 * state changes don't reach another.
 */
using System.Linq;
using CookComputing.XmlRpc;
using Xunit;

namespace Backend.Tests {
    // The server's replication methods on the ES stand-in (its SnapSync jobs: sra.py, each test on its own share).
    [Collection("server")]
    public class ReplicationTests : ServerTests {
        /// <summary>
        /// xUnit builds a new instance for every test, so AgentFolder runs before each one; the
        /// Collection attribute shares the Server fixture and keeps these tests from running in
        /// parallel with others in that collection.
        /// </summary>
        public ReplicationTests(Server server) : base(server) { AgentFolder(); }

        /// <summary>
        /// Fails the test unless resultCode is 0, then returns the one struct in the named list;
        /// Single throws on an empty or longer list, so a call that answers for more than one
        /// device also fails here.
        /// </summary>
        static XmlRpcStruct Only(XmlRpcStruct result, string list = "targetDevices") {
            Assert.Equal(0, result["resultCode"]);
            return (XmlRpcStruct)((object[])result[list]).Single();
        }

        [Fact]
        public void PeerArraysDevicesAndDataPorts() {
            using (var c = _server.Client(_server.Es)) {
                var peers = c.GetPeerArrays(Datastores, false);
                Assert.Equal("NAS-ES", peers["array"]);
                Assert.Equal(new object[] { "NAS-DR" }, peers["peerArrays"]);
                Assert.Equal("ES1686dc", peers["modelName"]);
                // Params() with no job name asks for every replicated device; the trailing false,
                // as in the other calls, keeps the cache off.
                var devices = c.GetReplicatedDevices(Datastores, Params(), false);
                Assert.Equal("/share/RepSource", Device(devices, "sourceDevices", "/share/RepSource")["sdTargetPath"]);
                Assert.Equal("read-only", Device(devices, "targetDevices", "/share/RepBroken")["tdState"]);
                // the data ports on the slot of the datastore address: eth0 (127.0.0.1) and eth1
                var ports = List(c.GetCorrespondingDataPorts(Datastores, false)["correspondingDataPorts"]);
                // Assert.Equal compares the sequences in order, so eth0 must come before eth1.
                Assert.Equal(new[] { "eth0", "eth1" }, ports.Select(p => (string)p["ethDev"]));
            }
        }

        [Fact]
        public void SyncOnceStatusAndSettings() {
            using (var c = _server.Client(_server.Es)) {
                var sync = Only(c.SyncOnce(Datastores, Params("Rep4"), false));
                Assert.Equal("running", sync["syncStatus"]);
                // A fresh Params gets the syncId from SyncOnce in its first target device, so the
                // status asked for is that of the run just started.
                var p = Params("Rep4");
                ((XmlRpcStruct)((object[])p["targetDevices"])[0])["syncId"] = sync["syncId"];
                Assert.Equal("complete", Only(c.GetSyncStatus(Datastores, p, false))["syncStatus"]);
                var settings = (XmlRpcStruct)Only(c.GetReplicationSettings(Datastores, Params("Rep4"), false))["rpSets"];
                Assert.Equal("/share/Rep4", settings["rpDevice"]);
                Assert.Equal("weekly", settings["scheduleType"]);
                // a job whose source cannot be reached: NasCGI.ERROR_SNAPSYNC_SOURCE_DISCONNECT
                Assert.Equal(-2147482623, c.SyncOnce(Datastores, Params("RepBroken"), false)["resultCode"]);
            }
        }

        [Fact]
        public void TestFailoverStartAndStop() {
            using (var c = _server.Client(_server.Es)) {
                var started = Only(c.StartTestFailover(Datastores, Params("Rep1"), false));
                Assert.StartsWith("/share/Rep1/@snapshot/", (string)started["snapshotPath"]);
                var device = Device(c.GetReplicatedDevices(Datastores, Params(), false), "targetDevices", "/share/Rep1");
                // deviceState comes back as a string, "1" while a test failover runs, and the
                // device reports the same snapshot that the start returned.
                Assert.Equal("1", device["deviceState"]);
                Assert.Equal(started["snapshotPath"], device["snapshotPath"]);
                Assert.Equal(-2147482368, c.StartTestFailover(Datastores, Params("Rep1"), false)["resultCode"]);  // ERROR_FAILOVER_ALREADY_EXECUTE
                // Stopping answers snapshotState "1"; a second stop is then refused because no
                // test failover is left running.
                Assert.Equal("1", Only(c.StopTestFailover(Datastores, Params("Rep1"), false))["snapshotState"]);
                Assert.Equal(-2147482366, c.StopTestFailover(Datastores, Params("Rep1"), false)["resultCode"]);   // ERROR_FAILOVER_TARGETPATH_NOT_EXECUTE
            }
        }

        [Fact]
        public void FailoverPromotesTheTarget() {
            using (var c = _server.Client(_server.Es)) {
                var promoted = Only(c.Failover(Datastores, Params("Rep2"), false));
                Assert.Equal("read-write", promoted["tdState"]);
                var device = Device(c.GetReplicatedDevices(Datastores, Params(), false), "targetDevices", "/share/Rep2");
                // After a real failover the target's deviceState is "2" and its tdIdentity matches
                // the one Failover returned.
                Assert.Equal("2", device["deviceState"]);
                Assert.Equal(promoted["tdIdentity"], device["tdIdentity"]);
            }
        }

        [Fact]
        public void ReverseAndRestore() {
            using (var c = _server.Client(_server.Es)) {
                // not failed over: the job still runs into the share (NasCGI.ERROR_FAILOVER_SNAPSYNC_JOB_ENABLE)
                Assert.Equal(-2147482365, c.ReverseReplication(Datastores, Params("Rep3"), false)["resultCode"]);
                Only(c.Failover(Datastores, Params("Rep3"), false));
                // Reverse and restore answer in a "devices" list, not targetDevices; the reverse
                // succeeds here only because the failover above came first.
                Assert.Equal("1", Only(c.PrepareReverseReplication(Datastores, Params("Rep3"), false), "devices")["reverseState"]);
                Assert.Equal("1", Only(c.ReverseReplication(Datastores, Params("Rep3"), false), "devices")["reverseState"]);
                Assert.NotNull(Device(c.GetReplicatedDevices(Datastores, Params(), false), "sourceDevices", "/share/Rep3"));
                Assert.Equal("1", Only(c.PrepareRestoreReplication(Datastores, Params("Rep3"), false), "devices")["reverseState"]);
                // with the cache on, the reverse done above is not answered for the restore
                Assert.Equal("1", Only(c.RestoreReplication(Datastores, Params("Rep3"), true), "devices")["reverseState"]);
                // After the restore the share is a target again, with deviceState "0".
                Assert.Equal("0", Device(c.GetReplicatedDevices(Datastores, Params(), false), "targetDevices", "/share/Rep3")["deviceState"]);
            }
        }
    }
}
