using System;
using System.Linq;
using CookComputing.XmlRpc;
using Xunit;
using ZENRATEC.RemoteAPI.XmlRpcClient;
using ZENRATEC.RemoteAPI.XmlRpcServer;

namespace Backend.Tests {
    // NAS information, disks and enclosure, through the server on an ES and a TS NAS; the expected values are the stand-in's.
    [Collection("server")]
    public class NasInfoTests {
        const int T = 30000;
        const int ErrorModelNotSupport = -2147481856; // NasCGI.ERROR_MODEL_NOT_SUPPORT
        const int ErrorDiskNotExist = -2147481344;    // NasCGI.ERROR_DISK_NOT_EXIST
        readonly Server _server;
        public NasInfoTests(Server server) { _server = server; }

        // The server's methods the client class does not wrap, over the client's channel (a client must exist).
        static IQRemoteAPI Api => (IQRemoteAPI)Activator.GetObject(typeof(IQRemoteAPI), "http://localhost:11169/qremoteapi.rem");

        Run.Nas Nas(string model) => model == "ES" ? _server.Es : _server.Ts;

        static XmlRpcStruct Ok(XmlRpcStruct r) {
            Assert.True(0 == (int)r["resultCode"], (string)r["resultMessage"]);
            return r;
        }

        static XmlRpcStruct[] List(object list) => ((object[])list).Cast<XmlRpcStruct>().ToArray();

        [Theory, InlineData("ES", "ES1686dc", "2.2.0", "NAS-ES"), InlineData("TS", "TS-453B", "4.3.6", "NAS-TS")]
        public void BasicInfoModelTypeAndSystemInfo(string model, string name, string firmware, string host) {
            using (var c = _server.Client(Nas(model))) {
                var basic = Ok(c.GetBasicInfo(false, T));
                Assert.Equal(name, basic["modelName"]);
                Assert.Equal(firmware, basic["fwVersion"]);
                Assert.Equal(host, basic["hostName"]);
                Assert.Equal(model, Ok(c.GetModelType(name, T))["modelType"]);
                var system = Ok(c.GetSystemInfo(false, T));
                Assert.Equal(host, system["hostName"]);
                Assert.Equal(model == "ES" ? "Q17ES10001" : "Q18AI12345", system["serialNumber"]);
                Assert.Equal(model, system["fwType"]);
                Assert.Equal(1, Ok(c.GetFeatureSet())["storagePool"]);
            }
        }

        [Theory, InlineData("ES", 4), InlineData("TS", 2)]
        public void NetworkPortsAndServiceBinding(string model, int interfaces) {
            using (var c = _server.Client(Nas(model))) {
                var ports = List(Ok(c.GetNetworkInfo(false, T))["nasIPv4Ports"]);
                Assert.Equal(interfaces, ports.Length);
                Assert.Equal("127.0.0.1", ports[0]["ip"]);
                Assert.Equal(Ok(c.GetIscsiProtalInfo(false, T))["bServiceEnable"], Ok(c.GetNetInfo(false, T))["iscsiProtocolEnabled"]);
                var nasPorts = Ok(c.GetNasPorts(false, T));
                Assert.Equal(Nas(model).Port, nasPorts["systemPort"]);
                Assert.Equal(443, nasPorts["servicePort"]);
                var binding = Ok(c.GetServiceBinding(false, T));
                Assert.Equal(interfaces, ((object[])binding["interfaceList"]).Length);
                var services = List(binding["serviceList"]);
                Assert.Equal(model == "ES" ? "Mircosoft Networking" : "smb", services[0]["name"]);
                Assert.Equal(model == "ES" ? 11 : 7, services.Length);
            }
        }

        [Theory, InlineData("ES"), InlineData("TS")]
        public void HostList(string model) {
            using (var c = _server.Client(Nas(model))) {
                // without an alias the initiator's IQN names the host
                string iqn = "iqn.1998-01.com.vmware:info-host-" + model.ToLower();
                int target = (int)Ok(c.CreateTargert("info-hosts-" + model.ToLower(), "SCA", 0, T))["targetIndex"];
                Ok(c.AddTargetInitByIndex(target, iqn, T));
                Assert.Contains(List(Ok(c.GetHostList(false, T))["hostList"]), h => (string)h["name"] == iqn);
                Ok(c.DeleteTarget(target, T));
            }
        }

        [Theory, InlineData("ES", 256), InlineData("TS", 64)]
        public void StatusLimitsSecurityAndAlert(string model, int maxPools) {
            using (var c = _server.Client(Nas(model))) {
                Assert.NotEqual("3", Ok(c.GetNasStatus(T))["nasStatus"]);
                Assert.Equal(maxPools, Ok(c.GetModelLimit(false, T))["maxPoolNum"]);
                Assert.Equal(true, Ok(c.IsForcedEnableSecurity(T))["bForcedEnableSecurity"]);
                Assert.Equal((3072L << 20).ToString(), Ok(c.GetFreeCapacityAlertInfo(false, T))["freeCapacityAlertSize"]);
            }
        }

        [Theory, InlineData("ES", "1 2 3 4 5", 8, "HUH728080AL"), InlineData("TS", "1 2", 4, "WD40EFRX")]
        public void EnclosureDisksHealthAndDrive(string model, string raidDisks, int disks, string driveModel) {
            using (var c = _server.Client(Nas(model))) {
                int id = c.getClientId();
                var enclosure = (XmlRpcStruct)Ok(Api.GetEnclosure(id, false, T))["enclosure"];
                var raid = List(enclosure["raidList"]).Single(r => (string)r["raidId"] == "1");
                Assert.Equal(raidDisks, raid["pdList"]);
                Assert.Contains(List(enclosure["poolList"]), p => (string)p["poolID"] == Run.FirstPool(model) && List(p["poolRaidInfo"]).Any(m => (string)m["memberID"] == "1"));
                // the NAS lists the empty bays too (ES: 16 bays): they are left out
                var device = (XmlRpcStruct)Ok(Api.GetDeviceInfo(id, false, T))["enclosure"];
                Assert.Equal(Enumerable.Range(1, disks), List(device["diskList"]).Select(d => (int)d["hdNo"]));
                var health = Ok(Api.GetDiskHealth(id, "0000:0001", false, T));
                Assert.Equal("00000001", health["Id"]);
                Assert.Equal("1", health["Summary"]); // HD_HEALTH.GOOD
                Assert.Equal(driveModel, Ok(Api.GetDriveInfo(id, "0000:0001", false, T))["model"]);
                Assert.Equal(ErrorDiskNotExist, Api.GetDriveInfo(id, "0000:000" + (disks + 1), false, T)["resultCode"]);
            }
        }

        [Theory, InlineData("ES"), InlineData("TS")]
        public void AesDecryptIsNotSupported(string model) {
            using (var c = _server.Client(Nas(model))) {
                Assert.Equal(ErrorModelNotSupport, c.GetAesDecrypt("secret", false, T)["resultCode"]);
            }
        }
    }
}
