using System;
using System.Collections;
using System.Linq;
using CookComputing.XmlRpc;
using Xunit;
using ZENRATEC.RemoteAPI.XmlRpcClient;
using ZENRATEC.RemoteAPI.XmlRpcServer;

namespace Backend.Tests {
    // Pools, volumes, shared folders with NFS and file clones, through the server on an ES and a TS NAS.
    [Collection("server")]
    public class StorageTests {
        const int T = 30000;
        const long Gb = 1L << 30;
        // the server answers NasCGI's codes (the client class numbers its categories otherwise)
        const int ErrorPoolNotFound = -2147483388; // NasCGI.ERROR_POOL_NOT_FOUND
        readonly Server _server;
        public StorageTests(Server server) { _server = server; }

        // The server's methods the client class does not wrap, over the client's channel (a client must exist).
        static IQRemoteAPI Api => (IQRemoteAPI)Activator.GetObject(typeof(IQRemoteAPI), "http://localhost:11169/qremoteapi.rem");

        Run.Nas Nas(string model) => model == "ES" ? _server.Es : _server.Ts;

        static XmlRpcStruct Ok(XmlRpcStruct r) {
            Assert.True(0 == (int)r["resultCode"], (string)r["resultMessage"]);
            return r;
        }

        static string[] PoolIds(QRemoteApiClient c) => ((object[])Ok(c.GetPoolList(false, T))["poolList"]).Cast<XmlRpcStruct>().Select(p => (string)p["poolID"]).ToArray();

        static string[] Shares(QRemoteApiClient c) => ((object[])Ok(c.GetSharesInfo(false, T))["shareList"]).Cast<XmlRpcStruct>().Select(s => (string)s["shareName"]).ToArray();

        static Hashtable Vols(QRemoteApiClient c, params object[] volNo) => (Hashtable)Ok(c.GetVolsInfo(volNo, false, T))["volsInfo"];

        static int NewVolume(QRemoteApiClient c, string pool, string label, int thin, string gb) => (int)Ok(c.CreateVolume(label, pool, thin, gb, T))["volNo"];

        [Theory, InlineData("ES"), InlineData("TS")]
        public void Pools(string model) {
            // disks no pool uses on the stand-in's model
            string[] disks = model == "ES" ? new[] { "0000:0007", "0000:0008" } : new[] { "0000:0003", "0000:0004" };
            using (var c = _server.Client(Nas(model))) {
                int id = c.getClientId();
                string a = (string)Ok(Api.CreatePool(id, "stpool" + model + "a", disks[0], T))["poolId"];
                string b = (string)Ok(Api.CreatePool(id, "stpool" + model + "b", disks[1], T))["poolId"];
                Assert.Subset(PoolIds(c).ToHashSet(), new[] { Run.FirstPool(model), a, b }.ToHashSet());

                var pool = Ok(c.GetPoolInfo(a, false, T));
                Assert.True(long.Parse((string)pool["poolCapacity"]) > 0);
                Assert.Equal(pool["poolFreesize"], Ok(c.GetCapacityLimit(false, false, a, "", T))["capacityLimit"]);
                Assert.Empty((object[])Ok(c.GetPoolVolumeList(a, false, T))["poolVolumeList"]);
                Assert.False((bool)Ok(c.GetCacheVolInfo(false, T))["ssdcache_enable"]);

                Ok(Api.RemovePool(id, b, T));
                Assert.DoesNotContain(b, PoolIds(c));
                Ok(Api.RemovePool(id, a, T));
            }
        }

        [Theory, InlineData("ES"), InlineData("TS")]
        public void Volumes(string model) {
            string ds = "ds_st" + model, other = "st" + model + "vol";
            using (var c = _server.Client(Nas(model))) {
                int v1 = NewVolume(c, Run.FirstPool(model), ds, 0, "10"), v2 = NewVolume(c, Run.FirstPool(model), other, 1, "20");
                Assert.True((bool)Ok(c.WaitVolReadyAfterCreating(v1, T))["result"]);
                Assert.Equal(new[] { v1.ToString(), v2.ToString() }, Vols(c, v1, v2).Keys.Cast<string>().OrderBy(k => k));
                Assert.Equal(v1, Ok(c.GetVolsInfoByShares("/share/" + ds, false, T))["volID"]);
                Assert.True((bool)Ok(c.IsVolumeDestroyable("/share/" + ds, false, T))["bDatastoreDestroyable"]);
                Assert.False((bool)Ok(c.IsVolumeDestroyable("/share/" + other, false, T))["bDatastoreDestroyable"]);
                Assert.Contains(Ok(c.GetPoolVolumeList(Run.FirstPool(model), false, T))["poolVolumeList"] as object[], v => (int)((XmlRpcStruct)v)["volNo"] == v2);

                // a volume is resized through its shared folder
                Ok(c.CreateNfsShare(ds, v1, T));
                Assert.True((bool)Ok(c.ResizeVolume(v1, ds, "GB", "15", T))["result"]);
                Assert.Equal((15 * Gb).ToString(), ((XmlRpcStruct)Vols(c, v1)[v1.ToString()])["volCapacity"]);

                Assert.True((bool)Ok(c.RemoveVolume("/share/" + other, T))["result"]);
                Assert.False(Vols(c, 0).ContainsKey(v2.ToString()));
                Assert.True((bool)Ok(c.RemoveVolume("/share/" + ds, T))["result"]);
            }
        }

        [Theory, InlineData("ES"), InlineData("TS")]
        public void SharesAndNfs(string model) {
            string onPool = "st" + model + "nfs1", onVolume = "st" + model + "nfs2";
            using (var c = _server.Client(Nas(model))) {
                Ok(c.EnableNfs(true, false, T));
                Ok(c.CreateNfsShareOnPool(onPool, "5", Run.FirstPool(model), 1, 0, 0, 0, T));
                int vol = NewVolume(c, Run.FirstPool(model), "st" + model + "nfsvol", 1, "5");
                Ok(c.CreateNfsShare(onVolume, vol, T));
                Assert.Subset(Shares(c).ToHashSet(), new[] { onPool, onVolume }.ToHashSet());

                var none = new string[0];
                Ok(c.SetNfsAcl(onPool, "TRUE", new[] { "10.0.8.1", "10.0.8.2" }, none, none, none, none, T));
                Ok(c.DeleteNfsAcl("/share/" + onPool, new[] { "10.0.8.1" }, T));

                Assert.True((bool)Ok(c.RemoveFolder(onVolume, T))["result"]);
                Assert.DoesNotContain(onVolume, Shares(c));
                Ok(c.RemoveVolume("/share/" + onPool, T));
                Ok(c.RemoveVolume("/share/st" + model + "nfsvol", T));
            }
        }

        [Theory, InlineData("ES"), InlineData("TS")]
        public void FileClones(string model) {
            string share = "/share/st" + model + "clone";
            using (var c = _server.Client(Nas(model))) {
                int id = c.getClientId();
                Ok(c.CreateNfsShareOnPool("st" + model + "clone", "5", Run.FirstPool(model), 1, 0, 0, 0, T));
                // the result code of a clone started is the NAS's process id
                int p1 = (int)Api.CreateFileClone(id, share + "/vm.vmdk", share + "/vm-1.vmdk", T)["resultCode"];
                int p2 = (int)Api.CreateFileClone(id, share + "/vm.vmdk", share + "/vm-2.vmdk", T)["resultCode"];
                Assert.True(p1 > 0 && p2 > p1);
                Ok(Api.GetFileCloneStatus(id, share + "/vm-1.vmdk", p1, T));
                Ok(Api.GetFileCloneStatus(id, share + "/vm-2.vmdk", p2, T));

                var missing = Api.CreateFileClone(id, "/share/st" + model + "nofolder/vm.vmdk", share + "/vm-3.vmdk", T);
                Assert.Equal("source path is not exists", missing["resultMessage"]);
                Ok(c.RemoveVolume(share, T));
            }
        }

        [Theory, InlineData("ES"), InlineData("TS")]
        public void PoolThatDoesNotExist(string model) {
            using (var c = _server.Client(Nas(model))) {
                Assert.Equal(ErrorPoolNotFound, c.GetPoolInfo("99", false, T)["resultCode"]);
            }
        }
    }
}
