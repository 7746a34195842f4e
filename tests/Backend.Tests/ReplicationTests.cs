using System;
using System.IO;
using System.Linq;
using CookComputing.XmlRpc;
using Xunit;

namespace Backend.Tests {
    // The server's replication methods on the ES stand-in (its SnapSync jobs: sra.py, each test on its own share).
    [Collection("server")]
    public class ReplicationTests {
        readonly Server _server;
        public ReplicationTests(Server server) { _server = server; AgentFolder(); }

        // The ES replication calls keep each NAS reply under CommonApplicationData\QAgent, a folder the installer makes.
        public static void AgentFolder() {
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/QAgent");
        }

        static readonly object[] Ds = { new XmlRpcStruct { ["dsType"] = "NFS", ["dsIP"] = "127.0.0.1" } };

        // The parameters every replication method takes its part of, for the given shares.
        static XmlRpcStruct Params(params string[] shares) {
            var rpSets = new XmlRpcStruct { ["rpDevice"] = "r", ["srDevice"] = "s" };
            return new XmlRpcStruct {
                ["array"] = "NAS-ES", ["peerArray"] = "NAS-DR", ["accessGroups"] = new object[0],
                ["targetDevices"] = shares.Select(s => (object)new XmlRpcStruct { ["tdPath"] = "/share/" + s, ["accessGroups"] = new object[0] }).ToArray(),
                ["devices"] = shares.Select(s => (object)new XmlRpcStruct { ["dPath"] = "/share/" + s, ["rpSets"] = rpSets }).ToArray()
            };
        }

        static XmlRpcStruct Only(XmlRpcStruct result, string list = "targetDevices") {
            Assert.Equal(0, result["resultCode"]);
            return (XmlRpcStruct)((object[])result[list]).Single();
        }

        static XmlRpcStruct Device(XmlRpcStruct devices, string list, string path) {
            return ((object[])devices[list]).Cast<XmlRpcStruct>().SingleOrDefault(d => (string)d[list == "sourceDevices" ? "sdPath" : "tdPath"] == path);
        }

        [Fact]
        public void PeerArraysDevicesAndDataPorts() {
            using (var c = _server.Client(_server.Es)) {
                var peers = c.GetPeerArrays(Ds, false);
                Assert.Equal("NAS-ES", peers["array"]);
                Assert.Equal(new object[] { "NAS-DR" }, peers["peerArrays"]);
                Assert.Equal("ES1686dc", peers["modelName"]);
                var devices = c.GetReplicatedDevices(Ds, Params(), false);
                Assert.Equal("/share/RepSource", Device(devices, "sourceDevices", "/share/RepSource")["sdTargetPath"]);
                Assert.Equal("read-only", Device(devices, "targetDevices", "/share/RepBroken")["tdState"]);
                // the data ports on the slot of the datastore address: eth0 (127.0.0.1) and eth1
                var ports = ((object[])c.GetCorrespondingDataPorts(Ds, false)["correspondingDataPorts"]).Cast<XmlRpcStruct>();
                Assert.Equal(new[] { "eth0", "eth1" }, ports.Select(p => (string)p["ethDev"]));
            }
        }

        [Fact]
        public void SyncOnceStatusAndSettings() {
            using (var c = _server.Client(_server.Es)) {
                var sync = Only(c.SyncOnce(Ds, Params("Rep4"), false));
                Assert.Equal("running", sync["syncStatus"]);
                var p = Params("Rep4");
                ((XmlRpcStruct)((object[])p["targetDevices"])[0])["syncId"] = sync["syncId"];
                Assert.Equal("complete", Only(c.GetSyncStatus(Ds, p, false))["syncStatus"]);
                var settings = (XmlRpcStruct)Only(c.GetReplicationSettings(Ds, Params("Rep4"), false))["rpSets"];
                Assert.Equal("/share/Rep4", settings["rpDevice"]);
                Assert.Equal("weekly", settings["scheduleType"]);
                // a job whose source cannot be reached: NasCGI.ERROR_SNAPSYNC_SOURCE_DISCONNECT
                Assert.Equal(-2147482623, c.SyncOnce(Ds, Params("RepBroken"), false)["resultCode"]);
            }
        }

        [Fact]
        public void TestFailoverStartAndStop() {
            using (var c = _server.Client(_server.Es)) {
                var started = Only(c.StartTestFailover(Ds, Params("Rep1"), false));
                Assert.StartsWith("/share/Rep1/@snapshot/", (string)started["snapshotPath"]);
                var device = Device(c.GetReplicatedDevices(Ds, Params(), false), "targetDevices", "/share/Rep1");
                Assert.Equal("1", device["deviceState"]);
                Assert.Equal(started["snapshotPath"], device["snapshotPath"]);
                Assert.Equal(-2147482368, c.StartTestFailover(Ds, Params("Rep1"), false)["resultCode"]);  // ERROR_FAILOVER_ALREADY_EXECUTE
                Assert.Equal("1", Only(c.StopTestFailover(Ds, Params("Rep1"), false))["snapshotState"]);
                Assert.Equal(-2147482366, c.StopTestFailover(Ds, Params("Rep1"), false)["resultCode"]);   // ERROR_FAILOVER_TARGETPATH_NOT_EXECUTE
            }
        }

        [Fact]
        public void FailoverPromotesTheTarget() {
            using (var c = _server.Client(_server.Es)) {
                var promoted = Only(c.Failover(Ds, Params("Rep2"), false));
                Assert.Equal("read-write", promoted["tdState"]);
                var device = Device(c.GetReplicatedDevices(Ds, Params(), false), "targetDevices", "/share/Rep2");
                Assert.Equal("2", device["deviceState"]);
                Assert.Equal(promoted["tdIdentity"], device["tdIdentity"]);
            }
        }

        [Fact]
        public void ReverseAndRestore() {
            using (var c = _server.Client(_server.Es)) {
                // not failed over: the job still runs into the share (NasCGI.ERROR_FAILOVER_SNAPSYNC_JOB_ENABLE)
                Assert.Equal(-2147482365, c.ReverseReplication(Ds, Params("Rep3"), false)["resultCode"]);
                Only(c.Failover(Ds, Params("Rep3"), false));
                Assert.Equal("1", Only(c.PrepareReverseReplication(Ds, Params("Rep3"), false), "devices")["reverseState"]);
                Assert.Equal("1", Only(c.ReverseReplication(Ds, Params("Rep3"), false), "devices")["reverseState"]);
                Assert.NotNull(Device(c.GetReplicatedDevices(Ds, Params(), false), "sourceDevices", "/share/Rep3"));
                Assert.Equal("1", Only(c.PrepareRestoreReplication(Ds, Params("Rep3"), false), "devices")["reverseState"]);
                Assert.Equal("1", Only(c.RestoreReplication(Ds, Params("Rep3"), false), "devices")["reverseState"]);
                Assert.Equal("0", Device(c.GetReplicatedDevices(Ds, Params(), false), "targetDevices", "/share/Rep3")["deviceState"]);
            }
        }
    }
}
