/*
 * Exercises QoS on the ES model, the VSS hardware provider's calls and the snapshot agent calls on
 * both models, all through the server. Calls that the client class wraps go through it; the others
 * go through the Api proxy with the client's id, so a logged-in client must exist first. Each
 * sequence creates its objects under snapshot-tests or snaptest names and removes them again.
 * Several steps also check that repeating a create or delete is refused.
 */
using CookComputing.XmlRpc;
using Xunit;
using ZENRATEC.RemoteAPI.XmlRpcClient;

namespace Backend.Tests {
    // QoS, the VSS hardware provider's calls and the snapshot agents' NAS snapshots, through the server.
    [Collection("server")]
    public class SnapshotTests : ServerTests {
        const string Naa = "6e843b6000000000000000000000f001"; // the LUN the NAS stand-in's snapshot module seeds
        const string Iqn = "iqn.1991-05.com.microsoft:snapshot-tests";
        const int ErrorCacheFlush = -2147482110;   // NasCGI.ERROR_CACHE_FLUSH
        const int ErrorQosGroupCreate = -2147481599; // NasCGI.ERROR_QOS_GROUP_CREATE
        // NasCGI's codes from ERROR_POOL on are 0x100 below the client's constants of the same names
        const int ErrorIscsiMapSnapshot = -2147482872; // NasCGI.ERROR_ISCSI_MAP_SNAPSHOT
        public SnapshotTests(Server server) : base(server) { }

        /// <summary>
        /// Asserts success and returns the policy list, which the QoS test expects to hold one
        /// entry and, after deletion, none.
        /// </summary>
        static object[] Policies(QRemoteApiClient c) => (object[])Ok(c.GetQoSInfo(false, Timeout))["qosPolicyList"];

        [Fact]
        public void QosPolicyAndGroupOnEs() {
            using (var c = _server.Client(_server.Es)) {
                // The id passed to every Api call, which ties that call to this logged-in client.
                int id = c.getClientId();
                Ok(Api.EnableQoS(id, Timeout));
                Assert.Equal(1, Ok(c.GetQoSInfo(false, Timeout))["isQosEnable"]);

                Ok(Api.CreateQoSPolicy(id, "snaptest_policy", 2, "iops", 1000, 100, 1500, 10, Timeout));
                Ok(Api.ModifyQoSPolicy(id, "snaptest_policy", 3, "iops", 2000, 200, 2500, 20, Timeout));
                Assert.Equal(-2147481600, Api.CreateQoSPolicy(id, "snaptest_policy", 2, "iops", 1000, 100, 1500, 10, Timeout)["resultCode"]);
                // Assert.Single returns the sole entry and fails if any other policy exists on the
                // ES NAS, so no other test may leave one there.
                var policy = (XmlRpcStruct)Assert.Single(Policies(c));
                Assert.Equal("snaptest_policy", policy["policyName"]);
                // The values are those of the modify call, 3 and 2000, not those of the create, 2
                // and 1000.
                Assert.Equal(3, policy["weight"]);
                Assert.Equal(2000, policy["ioMax"]);

                Ok(Api.CreateQoSGroup(id, "snaptest_group", "1", "lun", "snaptest_lun", "snaptest_policy", Timeout));
                Assert.Equal(ErrorQosGroupCreate, Api.CreateQoSGroup(id, "snaptest_group", "1", "lun", "snaptest_lun", "snaptest_policy", Timeout)["resultCode"]);
                Ok(Api.DeleteQoSGroup(id, "snaptest_group", Timeout));
                // Deleting a group that is already gone answers the same code as the duplicate
                // create.
                Assert.Equal(ErrorQosGroupCreate, Api.DeleteQoSGroup(id, "snaptest_group", Timeout)["resultCode"]);

                // The policy is deleted only after its group, and then the list must be empty.
                Ok(Api.DeleteQoSPolicy(id, "snaptest_policy", Timeout));
                Assert.Empty(Policies(c));
            }
        }

        [Fact]
        public void QosIsNotSupportedOnTs() {
            using (var c = _server.Client(_server.Ts)) {
                // The TS model refuses QoS with ErrorModelNotSupport.
                Assert.Equal(ErrorModelNotSupport, Api.EnableQoS(c.getClientId(), Timeout)["resultCode"]);
            }
        }

        [Fact]
        public void VssProviderCallsOnEs() { VssProviderCalls(_server.Es, false); }

        [Fact]
        public void VssProviderCallsOnTs() { VssProviderCalls(_server.Ts, true); }

        /// <summary>
        /// Runs prepare, end, a snapshot task, map, recover, event log and delete in that order on
        /// the seeded LUN; ts adds the cache check that only the TS model answers.
        /// </summary>
        void VssProviderCalls(Run.Nas nas, bool ts) {
            const string vss = "snapshot-tests-vss";
            using (var c = _server.Client(nas)) {
                int id = c.getClientId();
                Assert.Equal(0, Ok(c.VssGetLunType(vss, Naa, false, Timeout))["lunType"]);

                Assert.Equal(0, Ok(c.VssPrepareSnapshot(vss, Naa, false, Timeout))["status"]);
                Assert.Equal(0, Ok(Api.VssGetPrepareStatus(id, Naa, Timeout))["status"]);
                Ok(Api.VssEndSnapshot(id, vss, Naa, Timeout));
                if (ts) // the TS firmware suspends and resumes the LUN's cache; once resumed it has no suspend status
                    Assert.Equal(ErrorCacheFlush, Api.VssGetPrepareStatus(id, Naa, Timeout)["resultCode"]);

                // The task id from creating the snapshot task is used to read its status, which
                // must be 1 with a non-empty snapshot NAA that the later calls act on.
                string taskId = (string)Ok(c.VssCreateSnapshotTask(vss, Naa, Timeout))["taskID"];
                var task = Ok(c.VssGetSnapshotTaskStatus(taskId, 0, Timeout));
                Assert.Equal(1, task["status"]);
                string snapshotNaa = (string)task["snapshotNaa"];
                Assert.NotEqual("", snapshotNaa);

                Ok(c.VssMapSnapshot(vss, snapshotNaa, Iqn, Timeout));
                Ok(c.VssRecoverSnapshot(vss, snapshotNaa, Iqn, Naa, Timeout)); // the NAS recovers only a snapshot mapped to the initiator
                Ok(c.VssSentEventLogMessage("VSS", "info", "snapshot-tests: snapshot recovered", Timeout));
                Ok(c.VssDeleteSnapshot(vss, snapshotNaa, Timeout));
                // Once the snapshot is deleted, mapping it again fails with ErrorIscsiMapSnapshot.
                Assert.Equal(ErrorIscsiMapSnapshot, c.VssMapSnapshot(vss, snapshotNaa, Iqn, Timeout)["resultCode"]);
            }
        }

        [Fact]
        public void SnapAgentOnEs() { SnapAgent(_server.Es, "snapshot-tests-agent-es"); }

        [Fact]
        public void SnapAgentOnTs() { SnapAgent(_server.Ts, "snapshot-tests-agent-ts"); }

        /// <summary>
        /// Each model gets its own agent id, and the task name derives from it, e.g.
        /// "snapshot-tests-agent-es" gives "snapshot-tests-agent-es-task"; the agent is registered
        /// before the snapshot calls and unregistered last.
        /// </summary>
        void SnapAgent(Run.Nas nas, string agentId) {
            string agentTask = agentId + "-task";
            using (var c = _server.Client(nas)) {
                Ok(c.RegisterSnapAgent(agentId, "snapshot-tests-key", QRemoteApiClient.DEFAULT_AGENTPORT, Timeout));
                Ok(c.UpdateSnapAgentInfo(agentId, "1.0.0", Timeout));

                string taskId = (string)Ok(c.TakeNasSnapshot(agentTask, Naa, -1, Timeout))["taskID"];
                var task = Ok(c.VssGetSnapshotTaskStatus(taskId, 1, Timeout));
                Assert.Equal(1, task["status"]);
                Assert.NotEqual("", task["snapshotNaa"]);
                Ok(c.PostTakeNasSnapshot(Timeout));
                Ok(c.RevertNasSnapshot(agentTask, Naa, Timeout));

                Ok(c.UnregisterSnapAgent(agentId, Timeout));
                Assert.Equal(-1, c.UpdateSnapAgentInfo(agentId, "1.0.1", Timeout)["resultCode"]); // the agent is gone
            }
        }

        [Fact]
        public void StatusOfAnUnknownSnapshotTask() {
            using (var c = _server.Client(_server.Es)) {
                // A task id that no task has.
                var r = c.VssGetSnapshotTaskStatus("snapshot-tests-no-such-task", 0, Timeout);
                Assert.Equal(QRemoteApiClient.ERROR_MISC_UNKNOWN, r["resultCode"]);
                // Even on failure the answer carries status -1 and an empty snapshotNaa.
                Assert.Equal(-1, r["status"]);
                Assert.Equal("", r["snapshotNaa"]);
            }
        }
    }
}
