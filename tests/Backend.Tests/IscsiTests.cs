using System;
using System.Linq;
using CookComputing.XmlRpc;
using Xunit;
using ZENRATEC.RemoteAPI.XmlRpcClient;
using ZENRATEC.RemoteAPI.XmlRpcServer;

namespace Backend.Tests {
    // iSCSI targets, ACLs, LUNs, LUN snapshots and clones, and sync job checks, through the server on an ES and a TS NAS.
    [Collection("server")]
    public class IscsiTests {
        const int T = 30000;
        const long Gb = 1L << 30;
        // the server answers NasCGI's codes (the client class numbers its categories otherwise)
        const int ErrorIscsiAddTargetExisted = -2147482864; // NasCGI.ERROR_ISCSI_ADD_TARGET_EXISTED
        const int ErrorIscsiDeleteAcl = -2147482868;        // NasCGI.ERROR_ISCSI_DELETE_ACL
        const int ErrorLunNotFound = -2147482858;           // NasCGI.ERROR_ISCSI_LUN_NOT_FOUND
        const int ErrorModelNotSupport = -2147481856;       // NasCGI.ERROR_MODEL_NOT_SUPPORT
        readonly Server _server;
        public IscsiTests(Server server) { _server = server; }

        // The server's methods the client class does not wrap, over the client's channel (a client must exist).
        static IQRemoteAPI Api => (IQRemoteAPI)Activator.GetObject(typeof(IQRemoteAPI), "http://localhost:11169/qremoteapi.rem");

        Run.Nas Nas(string model) => model == "ES" ? _server.Es : _server.Ts;

        static XmlRpcStruct Ok(XmlRpcStruct r) {
            Assert.True(0 == (int)r["resultCode"], (string)r["resultMessage"]);
            return r;
        }

        static XmlRpcStruct[] List(XmlRpcStruct r, string key) => ((object[])Ok(r)[key]).Cast<XmlRpcStruct>().ToArray();

        static XmlRpcStruct Target(QRemoteApiClient c, string name) => List(c.GetTargetList(false, T), "targetList").SingleOrDefault(t => (string)t["targetName"] == name);

        static XmlRpcStruct Lun(QRemoteApiClient c, string name) => List(c.GetLunList(false, T), "lunList").SingleOrDefault(l => (string)l["lunName"] == name);

        static int NewTarget(QRemoteApiClient c, string name) => (int)Ok(c.CreateTargert(name, "SCA", 0, T))["targetIndex"];

        [Theory, InlineData("ES"), InlineData("TS")]
        public void Targets(string model) {
            using (var c = _server.Client(Nas(model))) {
                string a = "iscsi-tga-" + model.ToLower(), b = "iscsi-tgb-" + model.ToLower();
                int ia = NewTarget(c, a), ib = NewTarget(c, b);
                Assert.Equal(ErrorIscsiAddTargetExisted, c.CreateTargert(a, "SCA", 0, T)["resultCode"]);
                Assert.Equal(ib, Target(c, b)["targetIndex"]);
                Assert.Contains(List(c.GetTargetListWithLunIDList(false, T), "targetList"), t => (int)t["targetIndex"] == ia);

                var info = Ok(c.GetTargetInfo(ia, false, T));
                Assert.Equal(a, info["targetName"]);
                string iqn = (string)info["targetIqn"];
                Assert.Equal(iqn, Target(c, a)["targetIqn"]);
                Assert.Equal(info["scbTargetIqn"], Ok(c.GetTargetIqnByOtherTargetIqn(iqn, 1))["targetIqn"]);

                Ok(c.EditIscsiTargetStatus(a, a, ia, false, T));
                Assert.Equal(-1, Target(c, a)["targetStatus"]);

                Ok(c.EnableIscsi(T));
                var portal = Ok(c.GetIscsiProtalInfo(false, T));
                Assert.Equal(true, portal["bServiceEnable"]);
                Assert.Equal(3260, portal["servicePort"]);
                var all = Ok(c.GetIscsiAllInfo(false, T));
                Assert.Equal(true, ((XmlRpcStruct)all["iscsiPortal"])["bServiceEnable"]);
                Assert.Contains((object[])all["targetListInfo"], t => (string)((XmlRpcStruct)t)["targetName"] == b);

                Ok(c.DeleteTarget(ia, T));
                Ok(c.DeleteTarget(ib, T));
                Assert.Null(Target(c, a));
                Assert.Null(Target(c, b));
            }
        }

        [Theory, InlineData("ES"), InlineData("TS")]
        public void InitiatorsAndAcls(string model) {
            using (var c = _server.Client(Nas(model))) {
                int id = c.getClientId();
                string name = "iscsi-acl-" + model.ToLower(), host = "iqn.1991-05.com.microsoft:iscsi-" + model.ToLower();
                int index = NewTarget(c, name);
                string iqn = (string)Target(c, name)["targetIqn"];

                Ok(c.AddTargetInitByIndex(index, host + "-1", T));
                Ok(Api.AddTargetInitByIndex(id, index, host + "-2", "alias2", 0, "", "", 0, "", "", T));
                Ok(c.AddTargetInitByIqn(iqn, host + "-3", T));
                Ok(Api.AddTargetInitByIqn(id, iqn, host + "-4", "alias4", 1, "user", "secret123456", 0, "", "", T));
                Assert.Equal(new[] { "-1", "-2", "-3", "-4" }.Select(s => host + s), ((object[])Ok(c.GetTargetInfo(index, false, T))["targetAclList"]).Cast<string>());

                Ok(Api.EditTargetInitByIqn(id, iqn, host + "-1", 1, "user", "secret123456", 0, "", "", T));
                Ok(c.DeleteIscsiAcl(iqn, host + "-1", T));
                Assert.Equal(ErrorIscsiDeleteAcl, c.DeleteIscsiAcl(iqn, host + "-1", T)["resultCode"]);
                Assert.Equal(3, ((object[])Ok(c.GetTargetInfo(index, false, T))["targetAclList"]).Length);

                Ok(c.DeleteTarget(index, T));
            }
        }

        [Theory, InlineData("ES"), InlineData("TS")]
        public void Luns(string model) {
            using (var c = _server.Client(Nas(model))) {
                int id = c.getClientId();
                string m = model.ToLower(), path = "/share/iscsi/";
                int ta = NewTarget(c, "iscsi-luna-" + m), tb = NewTarget(c, "iscsi-lunb-" + m);

                int block = (int)Ok(c.CreateBlockBasedLun(1, "iscsi-block-" + m, 5, Run.FirstPool(model), T))["lunIndex"];
                int sector = (int)Ok(Api.CreateBlockBasedLun(id, 1, "iscsi-sector-" + m, 5, Run.FirstPool(model), "4096", T))["lunIndex"];
                int file = (int)Ok(c.CreateFileBasedLun(1, "iscsi-file-" + m, 5, path + "file-" + m, T))["lunIndex"];
                var param = new XmlRpcStruct { ["lunAllocatedType"] = 0, ["lunName"] = "iscsi-any-" + m, ["lunCapacity"] = 2, ["poolID"] = Run.FirstPool(model) };
                int any = (int)Ok(c.CreateLun(0, param, T))["lunIndex"];
                int onA = (int)Ok(c.CreateBlockBasedLunOnTarget(1, "iscsi-ona-" + m, 5, Run.FirstPool(model), ta, 0, 0, 0, T))["lunIndex"];
                int onB = (int)Ok(c.CreateFileBasedLunOnTarget(1, "iscsi-onb-" + m, 5, path + "onb-" + m, tb, T))["lunIndex"];

                Assert.Equal(1, Ok(c.MapLunToTarget(block, ta, T))["lunNumber"]);
                var lun = Ok(c.GetLunInfo(block, false, T));
                Assert.Equal(true, lun["isMapped"]);
                Assert.Equal(new object[] { ta }, lun["lunTargetList"]);
                Assert.Equal(model == "ES" ? "512" : "4096", Lun(c, "iscsi-sector-" + m)["blockSize"]); // NasCgiEsV111 always asks 512
                Assert.Equal(1, Lun(c, "iscsi-file-" + m)["lunType"]);
                Assert.Equal((2 * Gb).ToString(), Lun(c, "iscsi-any-" + m)["lunCapacity"]);
                Assert.Equal(new object[] { tb }, Lun(c, "iscsi-onb-" + m)["lunTargetList"]);
                Assert.Equal(new[] { block.ToString(), onA.ToString() },
                    List(c.GetTargetListWithLunIDList(false, T), "targetList").Single(t => (int)t["targetIndex"] == ta)["lunIDList"]);

                Ok(c.EditIscsiLunStatus(block, ta, false, T));
                Assert.Equal(new object[] { false }, Ok(c.GetLunInfo(block, false, T))["lunEnableList"]);
                Ok(c.EditIscsiLunCapacity("iscsi-block-" + m, 10, block, "iscsi-block-" + m, 2, 1, "GB", T));
                Assert.Equal((10 * Gb).ToString(), Ok(c.GetLunInfo(block, false, T))["lunCapacity"]);
                Ok(c.UnmapLunFromTarget(block, ta, T));
                Assert.Equal(false, Ok(c.GetLunInfo(block, false, T))["isMapped"]);

                foreach (int index in new[] { block, sector, file, any, onA, onB })
                    Ok(c.DeleteIscsiLun(index, T));
                Assert.DoesNotContain(List(c.GetLunList(false, T), "lunList"), l => ((string)l["lunName"]).EndsWith("-" + m) && ((string)l["lunName"]).StartsWith("iscsi-"));
                Ok(c.DeleteTarget(ta, T));
                Ok(c.DeleteTarget(tb, T));
            }
        }

        [Theory, InlineData("ES"), InlineData("TS")]
        public void LunSnapshotAndClone(string model) {
            using (var c = _server.Client(Nas(model))) {
                string m = model.ToLower();
                int target = NewTarget(c, "iscsi-snap-" + m);
                int lun = (int)Ok(c.CreateBlockBasedLunOnTarget(1, "iscsi-snapsrc-" + m, 5, Run.FirstPool(model), target, 0, 0, 0, T))["lunIndex"];

                var snapshot = Ok(c.CreateLunSnapshot(lun, "iscsi-snapshot-" + m, T));
                Assert.Equal("iscsi-snapshot-" + m, snapshot["snapshotName"]);
                Ok(c.CloneLunFromSnapshot((string)snapshot["snapshotID"], "iscsi-clone-" + m, target, T));
                var clone = Lun(c, "iscsi-clone-" + m);
                Assert.Equal(new object[] { target }, clone["lunTargetList"]);
                Assert.Equal((5 * Gb).ToString(), clone["lunCapacity"]);

                Ok(c.DeleteIscsiLun((int)clone["lunIndex"], T));
                Ok(c.DeleteIscsiLun(lun, T));
                Ok(c.DeleteTarget(target, T));
            }
        }

        [Fact]
        public void SyncJobChecksOnEs() {
            using (var c = _server.Client(_server.Es)) {
                int id = c.getClientId();
                Assert.Equal(true, Ok(c.CheckLunHasSyncJob((string)Lun(c, "SyncLun")["lunNaa"], false, T))["bSync"]);
                Assert.Equal(false, Ok(c.CheckLunHasSyncJob("6e843b6000000000000000000000dead", false, T))["bSync"]);
                Assert.Equal(true, Ok(Api.CheckVolHasSyncJob(id, "/share/SyncVol", false, T))["bSync"]);
                Assert.Equal(false, Ok(Api.CheckVolHasSyncJob(id, "/share/iscsi-vol", false, T))["bSync"]);
            }
        }

        [Fact]
        public void SyncJobChecksAreNotSupportedOnTs() {
            using (var c = _server.Client(_server.Ts)) {
                Assert.Equal(ErrorModelNotSupport, c.CheckLunHasSyncJob("6e843b6000000000000000000000dead", false, T)["resultCode"]);
                Assert.Equal(ErrorModelNotSupport, Api.CheckVolHasSyncJob(c.getClientId(), "/share/SyncVol", false, T)["resultCode"]);
            }
        }

        [Fact]
        public void LunInfoOfALunThatDoesNotExist() {
            using (var c = _server.Client(_server.Es)) {
                Assert.Equal(ErrorLunNotFound, c.GetLunInfo(9999, false, T)["resultCode"]);
            }
        }
    }
}
