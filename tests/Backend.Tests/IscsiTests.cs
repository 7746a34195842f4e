/*
 * Exercises the iSCSI calls of the server's XML-RPC client against both NAS models. Each test
 * builds its own targets and LUNs, with the lowercased model in their names, and deletes them
 * before it ends. Calls are made either on the client c or, for overloads that take more
 * arguments, through Api with c's client id. Calls expected to succeed are wrapped in Ok and read
 * through the List, Target, Lun and NewTarget helpers of the base class. Failures are checked by
 * comparing the raw resultCode with the constants below.
 */
using System.Linq;
using CookComputing.XmlRpc;
using Xunit;

namespace Backend.Tests {
    // iSCSI targets, ACLs, LUNs, LUN snapshots and clones, and sync job checks, through the server on an ES and a TS NAS.
    [Collection("server")]
    public class IscsiTests : ServerTests {
        /// <summary>
        /// Result codes that the failing calls are expected to put in resultCode.
        /// </summary>
        const int ErrorIscsiAddTargetExisted = -2147482864; // NasCGI.ERROR_ISCSI_ADD_TARGET_EXISTED
        const int ErrorIscsiDeleteAcl = -2147482868;        // NasCGI.ERROR_ISCSI_DELETE_ACL
        const int ErrorLunNotFound = -2147482858;           // NasCGI.ERROR_ISCSI_LUN_NOT_FOUND
        const int ErrorCreateSnapshot = -2147482874;        // NasCGI.ERROR_ISCSI_CREATE_SNAPSHOT
        const int ErrorSnapshotLunCreating = -2147482866;   // NasCGI.ERROR_ISCSI_SNAPSHOT_LUN_CREATING
        /// <summary>
        /// Tests in the same xUnit collection never run in parallel, so this class takes turns on
        /// the shared server with the other classes in the "server" collection.
        /// </summary>
        public IscsiTests(Server server) : base(server) { }

        [Theory, InlineData("ES"), InlineData("TS")]
        public void Targets(string model) {
            using (var c = _server.Client(Nas(model))) {
                // Putting the model in the name keeps the ES and TS runs from colliding on a
                // target name.
                string a = "iscsi-tga-" + model.ToLower(), b = "iscsi-tgb-" + model.ToLower();
                int ia = NewTarget(c, a), ib = NewTarget(c, b);
                // Creating a target under the name of a live one returns the existed code instead
                // of a new index.
                Assert.Equal(ErrorIscsiAddTargetExisted, c.CreateTargert(a, "SCA", 0, Timeout)["resultCode"]);
                Assert.Equal(ib, Target(c, b)["targetIndex"]);
                Assert.Contains(List(c.GetTargetListWithLunIDList(false, Timeout), "targetList"), t => (int)t["targetIndex"] == ia);

                var info = Ok(c.GetTargetInfo(ia, false, Timeout));
                Assert.Equal(a, info["targetName"]);
                string iqn = (string)info["targetIqn"];
                Assert.Equal(iqn, Target(c, a)["targetIqn"]);
                // The scb IQN in the target info must equal the IQN the server derives from the
                // target's own IQN when given argument 1.
                Assert.Equal(info["scbTargetIqn"], Ok(c.GetTargetIqnByOtherTargetIqn(iqn, 1))["targetIqn"]);

                // Disabling the target (false) shows up as targetStatus -1 in the listing.
                Ok(c.EditIscsiTargetStatus(a, a, ia, false, Timeout));
                Assert.Equal(-1, Target(c, a)["targetStatus"]);

                // Enabling the service must show in the portal info, on port 3260, and also in the
                // iscsiPortal part of the all-info struct.
                Ok(c.EnableIscsi(Timeout));
                var portal = Ok(c.GetIscsiProtalInfo(false, Timeout));
                Assert.Equal(true, portal["bServiceEnable"]);
                Assert.Equal(3260, portal["servicePort"]);
                var all = Ok(c.GetIscsiAllInfo(false, Timeout));
                Assert.Equal(true, ((XmlRpcStruct)all["iscsiPortal"])["bServiceEnable"]);
                Assert.Contains(List(all["targetListInfo"]), t => (string)t["targetName"] == b);

                // Deletion is confirmed by Target returning null for both names.
                Ok(c.DeleteTarget(ia, Timeout));
                Ok(c.DeleteTarget(ib, Timeout));
                Assert.Null(Target(c, a));
                Assert.Null(Target(c, b));
            }
        }

        [Theory, InlineData("ES"), InlineData("TS")]
        public void InitiatorsAndAcls(string model) {
            using (var c = _server.Client(Nas(model))) {
                int id = c.getClientId();
                // The four initiators share one IQN prefix, and the suffixes -1 to -4 tell the
                // four add paths apart in the ACL list.
                string name = "iscsi-acl-" + model.ToLower(), host = "iqn.1991-05.com.microsoft:iscsi-" + model.ToLower();
                int index = NewTarget(c, name);
                string iqn; // through another client: c's target list stays as createTarget left it
                using (var other = _server.Client(Nas(model))) iqn = (string)Target(other, name)["targetIqn"];

                // Initiators are added by index and by IQN. Each way is used once through the
                // short client overload and once through Api; the Api calls also pass an alias,
                // and the one for -4 passes a user and secret as well.
                Ok(c.AddTargetInitByIndex(index, host + "-1", Timeout));
                Ok(Api.AddTargetInitByIndex(id, index, host + "-2", "alias2", 0, "", "", 0, "", "", Timeout));
                Ok(c.AddTargetInitByIqn(iqn, host + "-3", Timeout));
                Ok(Api.AddTargetInitByIqn(id, iqn, host + "-4", "alias4", 1, "user", "secret123456", 0, "", "", Timeout));
                // Editing -1 by IQN must leave the ACL list exactly as -1 to -4, in that order, as
                // the next assertion checks.
                Ok(Api.EditTargetInitByIqn(id, iqn, host + "-1", 1, "user", "secret123456", 0, "", "", Timeout));
                Assert.Equal(new[] { "-1", "-2", "-3", "-4" }.Select(s => host + s), ((object[])Ok(c.GetTargetInfo(index, false, Timeout))["targetAclList"]).Cast<string>());

                Ok(c.DeleteIscsiAcl(iqn, host + "-1", Timeout));
                // Deleting the same initiator a second time fails with the delete-ACL code, and
                // the list drops from four entries to three.
                Assert.Equal(ErrorIscsiDeleteAcl, c.DeleteIscsiAcl(iqn, host + "-1", Timeout)["resultCode"]);
                Assert.Equal(3, ((object[])Ok(c.GetTargetInfo(index, false, Timeout))["targetAclList"]).Length);

                Ok(c.DeleteTarget(index, Timeout));
            }
        }

        [Theory, InlineData("ES"), InlineData("TS")]
        public void Luns(string model) {
            using (var c = _server.Client(Nas(model))) {
                int id = c.getClientId();
                // path is the folder under which the file-based LUNs are created.
                string m = model.ToLower(), path = "/share/iscsi/";
                int ta = NewTarget(c, "iscsi-luna-" + m), tb = NewTarget(c, "iscsi-lunb-" + m);

                // Six LUNs cover the creation calls: block, block with sector size "4096", file,
                // the generic CreateLun with a parameter struct (type 0, capacity 2), and one
                // block LUN and one file LUN created directly on targets ta and tb.
                int block = (int)Ok(c.CreateBlockBasedLun(1, "iscsi-block-" + m, 5, Run.FirstPool(model), Timeout))["lunIndex"];
                int sector = (int)Ok(Api.CreateBlockBasedLun(id, 1, "iscsi-sector-" + m, 5, Run.FirstPool(model), "4096", Timeout))["lunIndex"];
                int file = (int)Ok(c.CreateFileBasedLun(1, "iscsi-file-" + m, 5, path + "file-" + m, Timeout))["lunIndex"];
                var param = new XmlRpcStruct { ["lunAllocatedType"] = 0, ["lunName"] = "iscsi-any-" + m, ["lunCapacity"] = 2, ["poolID"] = Run.FirstPool(model) };
                int any = (int)Ok(c.CreateLun(0, param, Timeout))["lunIndex"];
                int onA = (int)Ok(c.CreateBlockBasedLunOnTarget(1, "iscsi-ona-" + m, 5, Run.FirstPool(model), ta, 0, 0, 0, Timeout))["lunIndex"];
                int onB = (int)Ok(c.CreateFileBasedLunOnTarget(1, "iscsi-onb-" + m, 5, path + "onb-" + m, tb, Timeout))["lunIndex"];

                // block is mapped onto ta, where onA already sits. The call must return lunNumber
                // 1, and ta's lunIDList then holds block followed by onA, both as strings.
                Assert.Equal(1, Ok(c.MapLunToTarget(block, ta, Timeout))["lunNumber"]);
                var lun = Ok(c.GetLunInfo(block, false, Timeout));
                Assert.Equal(true, lun["isMapped"]);
                Assert.Equal(new object[] { ta }, lun["lunTargetList"]);
                Assert.Equal(model == "ES" ? "512" : "4096", Lun(c, "iscsi-sector-" + m)["blockSize"]); // NasCgiEsV111 always asks 512
                Assert.Equal(1, Lun(c, "iscsi-file-" + m)["lunType"]);
                // Capacities come back as byte counts in strings, so the 2 passed above is checked
                // as (2 * Gigabyte).ToString().
                Assert.Equal((2 * Gigabyte).ToString(), Lun(c, "iscsi-any-" + m)["lunCapacity"]);
                Assert.Equal(new object[] { tb }, Lun(c, "iscsi-onb-" + m)["lunTargetList"]);
                Assert.Equal(new[] { block.ToString(), onA.ToString() },
                    List(c.GetTargetListWithLunIDList(false, Timeout), "targetList").Single(t => (int)t["targetIndex"] == ta)["lunIDList"]);

                // block is mapped to ta only, so disabling it there gives a one-element
                // lunEnableList holding false.
                Ok(c.EditIscsiLunStatus(block, ta, false, Timeout));
                Assert.Equal(new object[] { false }, Ok(c.GetLunInfo(block, false, Timeout))["lunEnableList"]);
                // The resize passes the new size 10 with unit "GB", and the LUN then reports 10 *
                // Gigabyte bytes.
                Ok(c.EditIscsiLunCapacity("iscsi-block-" + m, 10, block, "iscsi-block-" + m, 2, 1, "GB", Timeout));
                Assert.Equal((10 * Gigabyte).ToString(), Ok(c.GetLunInfo(block, false, Timeout))["lunCapacity"]);
                Ok(c.UnmapLunFromTarget(block, ta, Timeout));
                Assert.Equal(false, Ok(c.GetLunInfo(block, false, Timeout))["isMapped"]);

                // All six LUNs are deleted before the targets. The check that follows allows no
                // LUN named iscsi-…-m to remain.
                foreach (int index in new[] { block, sector, file, any, onA, onB })
                    Ok(c.DeleteIscsiLun(index, Timeout));
                Assert.DoesNotContain(List(c.GetLunList(false, Timeout), "lunList"), l => ((string)l["lunName"]).EndsWith("-" + m) && ((string)l["lunName"]).StartsWith("iscsi-"));
                Ok(c.DeleteTarget(ta, Timeout));
                Ok(c.DeleteTarget(tb, Timeout));
            }
        }

        [Theory, InlineData("ES"), InlineData("TS")]
        public void LunSnapshotAndClone(string model) {
            using (var c = _server.Client(Nas(model))) {
                string m = model.ToLower();
                int target = NewTarget(c, "iscsi-snap-" + m);
                int lun = (int)Ok(c.CreateBlockBasedLunOnTarget(1, "iscsi-snapsrc-" + m, 5, Run.FirstPool(model), target, 0, 0, 0, Timeout))["lunIndex"];

                // The snapshot is taken of a LUN on target. Its snapshotID feeds the clone, which
                // is placed on the same target.
                var snapshot = Ok(c.CreateLunSnapshot(lun, "iscsi-snapshot-" + m, Timeout));
                Assert.Equal("iscsi-snapshot-" + m, snapshot["snapshotName"]);
                // Asking for a snapshot of index 9999, where no LUN exists, returns the
                // snapshot-LUN-creating code.
                Assert.Equal(ErrorSnapshotLunCreating, c.CreateLunSnapshot(9999, "iscsi-snapshot-" + m, Timeout)["resultCode"]);
                Ok(c.CloneLunFromSnapshot((string)snapshot["snapshotID"], "iscsi-clone-" + m, target, Timeout));
                var clone = Lun(c, "iscsi-clone-" + m);
                Assert.Equal(new object[] { target }, clone["lunTargetList"]);
                // The clone reports the source's capacity of 5 GB in bytes.
                Assert.Equal((5 * Gigabyte).ToString(), clone["lunCapacity"]);

                // The VSS task is given the source LUN's NAA, and the same call is repeated once
                // the clone and the source have both been deleted.
                string naa = (string)Lun(c, "iscsi-snapsrc-" + m)["lunNaa"];
                Ok(c.VssCreateSnapshotTask("iscsi-vss-" + m, naa, Timeout));
                Ok(c.DeleteIscsiLun((int)clone["lunIndex"], Timeout));
                Ok(c.DeleteIscsiLun(lun, Timeout));
                Assert.Equal(ErrorCreateSnapshot, c.VssCreateSnapshotTask("iscsi-vss-" + m, naa, Timeout)["resultCode"]); // the LUN has gone
                Ok(c.DeleteTarget(target, Timeout));
            }
        }

        [Fact]
        public void SyncJobChecksOnEs() {
            using (var c = _server.Client(_server.Es)) {
                int id = c.getClientId();
                // SyncLun, SyncVol and RepSource on the ES NAS are expected to report sync jobs.
                // iscsi-vol and an NAA that belongs to no listed LUN must report bSync false.
                Assert.Equal(true, Ok(c.CheckLunHasSyncJob((string)Lun(c, "SyncLun")["lunNaa"], false, Timeout))["bSync"]);
                Assert.Equal(false, Ok(c.CheckLunHasSyncJob("6e843b6000000000000000000000dead", false, Timeout))["bSync"]);
                Assert.Equal(true, Ok(Api.CheckVolHasSyncJob(id, "/share/SyncVol", false, Timeout))["bSync"]);
                Assert.Equal(true, Ok(Api.CheckVolHasSyncJob(id, "/share/RepSource", false, Timeout))["bSync"]); // a SnapSync job
                Assert.Equal(false, Ok(Api.CheckVolHasSyncJob(id, "/share/iscsi-vol", false, Timeout))["bSync"]);
            }
        }

        [Fact]
        public void SyncJobChecksAreNotSupportedOnTs() {
            using (var c = _server.Client(_server.Ts)) {
                // On TS, both checks return the model-not-supported code instead of a bSync value.
                Assert.Equal(ErrorModelNotSupport, c.CheckLunHasSyncJob("6e843b6000000000000000000000dead", false, Timeout)["resultCode"]);
                Assert.Equal(ErrorModelNotSupport, Api.CheckVolHasSyncJob(c.getClientId(), "/share/SyncVol", false, Timeout)["resultCode"]);
            }
        }

        [Fact]
        public void LunInfoOfALunThatDoesNotExist() {
            using (var c = _server.Client(_server.Es)) {
                // GetLunInfo on an index with no LUN returns the not-found code.
                Assert.Equal(ErrorLunNotFound, c.GetLunInfo(9999, false, Timeout)["resultCode"]);
            }
        }
    }
}
