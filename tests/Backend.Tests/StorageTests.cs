/*
 * Tests pool, volume, shared folder, NFS and file clone calls against the ES and TS NAS; each
 * Theory runs once per model and picks that NAS through Nas(model). Results pass through Ok before
 * their fields are read, and the small helpers turn list results into pool ids, share names or the
 * volsInfo table. Pool and clone calls go through Api with the id from getClientId, the rest
 * through client methods. Each test creates objects whose names carry the model, checks them, then
 * removes them before the client is disposed.
 */
using System.Collections;
using System.Linq;
using CookComputing.XmlRpc;
using Xunit;
using ZENRATEC.RemoteAPI.XmlRpcClient;

namespace Backend.Tests {
    // Pools, volumes, shared folders with NFS and file clones, through the server on an ES and a TS NAS.
    [Collection("server")]
    public class StorageTests : ServerTests {
        /// <summary>
        /// The resultCode that GetPoolInfo returns for a pool id the NAS doesn't have.
        /// </summary>
        const int ErrorPoolNotFound = -2147483388; // NasCGI.ERROR_POOL_NOT_FOUND
        public StorageTests(Server server) : base(server) { }

        static string[] PoolIds(QRemoteApiClient c) => List(c.GetPoolList(false, Timeout), "poolList").Select(p => (string)p["poolID"]).ToArray();

        static string[] Shares(QRemoteApiClient c) => List(c.GetSharesInfo(false, Timeout), "shareList").Select(s => (string)s["shareName"]).ToArray();

        /// <summary>
        /// volsInfo is a Hashtable keyed by volume number as a string, which the key checks in
        /// Volumes rely on.
        /// </summary>
        static Hashtable Vols(QRemoteApiClient c, params object[] volNo) => (Hashtable)Ok(c.GetVolsInfo(volNo, false, Timeout))["volsInfo"];

        /// <summary>
        /// Takes the pool before the label but passes the label first to CreateVolume; thin is 0 or
        /// 1, the size is a string of gigabytes, and the new volNo comes back as an int.
        /// </summary>
        static int NewVolume(QRemoteApiClient c, string pool, string label, int thin, string gb) => (int)Ok(c.CreateVolume(label, pool, thin, gb, Timeout))["volNo"];

        [Theory, InlineData("ES"), InlineData("TS")]
        public void Pools(string model) {
            // disks no pool uses on the stand-in's model
            string[] disks = model == "ES" ? new[] { "0000:0007", "0000:0008" } : new[] { "0000:0003", "0000:0004" };
            using (var c = _server.Client(Nas(model))) {
                int id = c.getClientId();
                string a = (string)Ok(Api.CreatePool(id, "stpool" + model + "a", disks[0], Timeout))["poolId"];
                string b = (string)Ok(Api.CreatePool(id, "stpool" + model + "b", disks[1], Timeout))["poolId"];
                // Assert.Subset checks that the three ids are all among the listed pools, so other
                // pools on the NAS don't fail the test.
                Assert.Subset(PoolIds(c).ToHashSet(), new[] { Run.FirstPool(model), a, b }.ToHashSet());

                var pool = Ok(c.GetPoolInfo(a, false, Timeout));
                Assert.True(long.Parse((string)pool["poolCapacity"]) > 0);
                // The capacity limit of a new, empty pool equals its free size.
                Assert.Equal(pool["poolFreesize"], Ok(c.GetCapacityLimit(false, false, a, "", Timeout))["capacityLimit"]);
                Assert.Empty((object[])Ok(c.GetPoolVolumeList(a, false, Timeout))["poolVolumeList"]);
                // With the cache flag on, the first pool's list still comes back non-empty, so the
                // answer just fetched for pool a is not returned for another pool.
                Assert.NotEmpty((object[])Ok(c.GetPoolVolumeList(Run.FirstPool(model), true, Timeout))["poolVolumeList"]); // not pool a's list
                Assert.False((bool)Ok(c.GetCacheVolInfo(false, Timeout))["ssdcache_enable"]);

                // Pool b is removed and checked gone while a still exists, and a is removed last.
                Ok(Api.RemovePool(id, b, Timeout));
                Assert.DoesNotContain(b, PoolIds(c));
                Ok(Api.RemovePool(id, a, Timeout));
            }
        }

        [Theory, InlineData("ES"), InlineData("TS")]
        public void Volumes(string model) {
            string ds = "ds_st" + model, other = "st" + model + "vol";
            using (var c = _server.Client(Nas(model))) {
                // v1 is thick (0) at 10 GB and carries the ds_ prefix; v2 is thin (1) at 20 GB.
                int v1 = NewVolume(c, Run.FirstPool(model), ds, 0, "10"), v2 = NewVolume(c, Run.FirstPool(model), other, 1, "20");
                Assert.True((bool)Ok(c.WaitVolReadyAfterCreating(v1, Timeout))["result"]);
                // The keys are sorted before comparing because Hashtable order is not fixed.
                Assert.Equal(new[] { v1.ToString(), v2.ToString() }, Vols(c, v1, v2).Keys.Cast<string>().OrderBy(k => k));
                Assert.Equal(v1, Ok(c.GetVolsInfoByShares("/share/" + ds, false, Timeout))["volID"]);
                // Of the two volumes, only the ds_ one is reported destroyable.
                Assert.True((bool)Ok(c.IsVolumeDestroyable("/share/" + ds, false, Timeout))["bDatastoreDestroyable"]);
                Assert.False((bool)Ok(c.IsVolumeDestroyable("/share/" + other, false, Timeout))["bDatastoreDestroyable"]);
                Assert.Contains(List(c.GetPoolVolumeList(Run.FirstPool(model), false, Timeout), "poolVolumeList"), v => (int)v["volNo"] == v2);

                // a volume is resized through its shared folder
                Ok(c.CreateNfsShare(ds, v1, Timeout));
                Assert.True((bool)Ok(c.ResizeVolume(v1, ds, "GB", "15", Timeout))["result"]);
                // The capacity reads back as the string of 15 × Gigabyte, so the resize made
                // through the shared folder reached the volume itself.
                Assert.Equal((15 * Gigabyte).ToString(), ((XmlRpcStruct)Vols(c, v1)[v1.ToString()])["volCapacity"]);

                Assert.True((bool)Ok(c.RemoveVolume("/share/" + other, Timeout))["result"]);
                Assert.False(Vols(c, 0).ContainsKey(v2.ToString()));
                Assert.True((bool)Ok(c.RemoveVolume("/share/" + ds, Timeout))["result"]);
            }
        }

        [Theory, InlineData("ES"), InlineData("TS")]
        public void SharesAndNfs(string model) {
            string onPool = "st" + model + "nfs1", onVolume = "st" + model + "nfs2";
            using (var c = _server.Client(Nas(model))) {
                Ok(c.EnableNfs(true, false, Timeout));
                Ok(c.CreateNfsShareOnPool(onPool, "5", Run.FirstPool(model), 1, 0, 0, 0, Timeout));
                Assert.NotEqual(0, c.CreateNfsShareOnPool(onPool, "5", Run.FirstPool(model), 1, 0, 0, 0, Timeout)["resultCode"]); // the name is taken
                int vol = NewVolume(c, Run.FirstPool(model), "st" + model + "nfsvol", 1, "5");
                Ok(c.CreateNfsShare(onVolume, vol, Timeout));
                Assert.Subset(Shares(c).ToHashSet(), new[] { onPool, onVolume }.ToHashSet());

                var none = new string[0];
                // Grants two client addresses on the pool share by name; the four empty arrays
                // pass no further entries.
                Ok(c.SetNfsAcl(onPool, "TRUE", new[] { "10.0.8.1", "10.0.8.2" }, none, none, none, none, Timeout));
                if (model == "ES") // the ES line adds a host for each new client IP
                    Assert.Contains(List(c.GetHostList(false, Timeout), "hostList"), h => (string)h["name"] == "10.0.8.2");
                // DeleteNfsAcl takes the full /share path, unlike SetNfsAcl, and removes only one
                // of the two addresses.
                Ok(c.DeleteNfsAcl("/share/" + onPool, new[] { "10.0.8.1" }, Timeout));

                // The volume's share goes through RemoveFolder; the pool share and the volume are
                // then removed by path through RemoveVolume.
                Assert.True((bool)Ok(c.RemoveFolder(onVolume, Timeout))["result"]);
                Assert.DoesNotContain(onVolume, Shares(c));
                Ok(c.RemoveVolume("/share/" + onPool, Timeout));
                Ok(c.RemoveVolume("/share/st" + model + "nfsvol", Timeout));
            }
        }

        [Fact]
        public void FileClones() {
            const string model = "ES"; // one code for both models (NasCgiTsSmbV400)
            string share = "/share/st" + model + "clone";
            using (var c = _server.Client(Nas(model))) {
                int id = c.getClientId();
                Ok(c.CreateNfsShareOnPool("st" + model + "clone", "5", Run.FirstPool(model), 1, 0, 0, 0, Timeout));
                // the result code of a clone started is the NAS's process id
                int p1 = (int)Api.CreateFileClone(id, share + "/vm.vmdk", share + "/vm-1.vmdk", Timeout)["resultCode"];
                int p2 = (int)Api.CreateFileClone(id, share + "/vm.vmdk", share + "/vm-2.vmdk", Timeout)["resultCode"];
                // Each clone's process id is positive, and the second is larger than the first.
                Assert.True(p1 > 0 && p2 > p1);
                // The status is asked with the clone's target path and the process id its start
                // returned.
                Ok(Api.GetFileCloneStatus(id, share + "/vm-1.vmdk", p1, Timeout));
                Ok(Api.GetFileCloneStatus(id, share + "/vm-2.vmdk", p2, Timeout));

                // No folder of that name was created, so this clone answers with a message instead
                // of a process id.
                var missing = Api.CreateFileClone(id, "/share/st" + model + "nofolder/vm.vmdk", share + "/vm-3.vmdk", Timeout);
                Assert.Equal("source path is not exists", missing["resultMessage"]);
                Ok(c.RemoveVolume(share, Timeout));
            }
        }

        [Fact]
        public void PoolThatDoesNotExist() {
            using (var c = _server.Client(_server.Es)) {
                // No pool on this NAS has the id "99".
                Assert.Equal(ErrorPoolNotFound, c.GetPoolInfo("99", false, Timeout)["resultCode"]);
            }
        }
    }
}
