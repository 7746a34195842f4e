/*
 * Checks the information calls against the data the ES and TS NAS processes serve: basic and
 * system info, network ports and service binding, the host list, limits and alerts, and the
 * enclosure and disks. Theories carry the per-model expected values as InlineData, and ternaries
 * on model pick the remaining ones. Two facts run only on ES, because, as their comments say, the
 * same code handles both models.
 */
using System.Linq;
using CookComputing.XmlRpc;
using Xunit;

namespace Backend.Tests {
    // NAS information, disks and enclosure, through the server on an ES and a TS NAS; the expected values are the stand-in's.
    [Collection("server")]
    public class NasInfoTests : ServerTests {
        /// <summary>
        /// Result code expected when a drive is asked for one slot past the last disk.
        /// </summary>
        const int ErrorDiskNotExist = -2147481344;    // NasCGI.ERROR_DISK_NOT_EXIST
        public NasInfoTests(Server server) : base(server) { }

        [Theory, InlineData("ES", "ES1686dc", "2.2.0", "NAS-ES"), InlineData("TS", "TS-453B", "4.3.6", "NAS-TS")]
        public void BasicInfoModelTypeAndSystemInfo(string model, string name, string firmware, string host) {
            using (var c = _server.Client(Nas(model))) {
                var basic = Ok(c.GetBasicInfo(false, Timeout));
                Assert.Equal(name, basic["modelName"]);
                Assert.Equal(firmware, basic["fwVersion"]);
                Assert.Equal(host, basic["hostName"]);
                // GetModelType maps the model name back to the model family passed in.
                Assert.Equal(model, Ok(c.GetModelType(name, Timeout))["modelType"]);
                var system = Ok(c.GetSystemInfo(false, Timeout));
                Assert.Equal(host, system["hostName"]);
                Assert.Equal(model == "ES" ? "Q17ES10001" : "Q18AI12345", system["serialNumber"]);
                Assert.Equal(model, system["fwType"]);
                // ES reports two controllers and TS reports one.
                Assert.Equal(model == "ES" ? 2 : 1, ((object[])system["controllers"]).Length);
                Assert.Equal(1, Ok(c.GetFeatureSet())["storagePool"]);
            }
        }

        [Theory, InlineData("ES", 4), InlineData("TS", 2)]
        public void NetworkPortsAndServiceBinding(string model, int interfaces) {
            using (var c = _server.Client(Nas(model))) {
                var ports = List(c.GetNetworkInfo(false, Timeout), "nasIPv4Ports");
                Assert.Equal(interfaces, ports.Length);
                // The first IPv4 port must report 127.0.0.1.
                Assert.Equal("127.0.0.1", ports[0]["ip"]);
                // The iSCSI flag in the net info must agree with the portal's service flag,
                // whatever state earlier tests left it in.
                Assert.Equal(Ok(c.GetIscsiProtalInfo(false, Timeout))["bServiceEnable"], Ok(c.GetNetInfo(false, Timeout))["iscsiProtocolEnabled"]);
                var nasPorts = Ok(c.GetNasPorts(false, Timeout));
                // systemPort must be the port this test connected on, while servicePort is fixed
                // at 443.
                Assert.Equal(Nas(model).Port, nasPorts["systemPort"]);
                Assert.Equal(443, nasPorts["servicePort"]);
                var binding = Ok(c.GetServiceBinding(false, Timeout));
                // The binding lists one interface per IPv4 port, the same count checked above.
                Assert.Equal(interfaces, ((object[])binding["interfaceList"]).Length);
                var services = List(binding["serviceList"]);
                Assert.Equal(model == "ES" ? "Mircosoft Networking" : "smb", services[0]["name"]);
                Assert.Equal(model == "ES" ? 11 : 7, services.Length);
            }
        }

        [Fact]
        public void HostList() {
            const string model = "ES"; // one code for both models (NasCgiTsSmbV400)
            using (var c = _server.Client(Nas(model))) {
                // without an alias the initiator's IQN names the host
                string iqn = "iqn.1998-01.com.vmware:info-host-" + model.ToLower();
                // The target exists only to hold the initiator, and deleting it removes what this
                // test added.
                int target = NewTarget(c, "info-hosts-" + model.ToLower());
                Ok(c.AddTargetInitByIndex(target, iqn, Timeout));
                Assert.Contains(List(c.GetHostList(false, Timeout), "hostList"), h => (string)h["name"] == iqn);
                Ok(c.DeleteTarget(target, Timeout));
            }
        }

        [Theory, InlineData("ES", 256), InlineData("TS", 64)]
        public void StatusLimitsSecurityAndAlert(string model, int maxPools) {
            using (var c = _server.Client(Nas(model))) {
                // nasStatus is a string, and the test only requires that it is not "3".
                Assert.NotEqual("3", Ok(c.GetNasStatus(Timeout))["nasStatus"]);
                Assert.Equal(maxPools, Ok(c.GetModelLimit(false, Timeout))["maxPoolNum"]);
                Assert.Equal(true, Ok(c.IsForcedEnableSecurity(Timeout))["bForcedEnableSecurity"]);
                // 3072L << 20 is 3072 × 1,048,576 = 3,221,225,472 bytes. The value is compared as
                // a string.
                Assert.Equal((3072L << 20).ToString(), Ok(c.GetFreeCapacityAlertInfo(false, Timeout))["freeCapacityAlertSize"]);
            }
        }

        // one code for both models (NasCgiBasic): the ES model, whose enclosure has empty bays
        [Fact]
        public void EnclosureDisksHealthAndDrive() {
            const string model = "ES", raidDisks = "1 2 3 4 5", driveModel = "HUH728080AL";
            const int disks = 8;
            using (var c = _server.Client(Nas(model))) {
                int id = c.getClientId();
                var enclosure = (XmlRpcStruct)Ok(Api.GetEnclosure(id, false, Timeout))["enclosure"];
                // Raid "1" must hold disks 1 to 5, and the first pool must list raid "1" among its
                // members.
                var raid = List(enclosure["raidList"]).Single(r => (string)r["raidId"] == "1");
                Assert.Equal(raidDisks, raid["pdList"]);
                Assert.Contains(List(enclosure["poolList"]), p => (string)p["poolID"] == Run.FirstPool(model) && List(p["poolRaidInfo"]).Any(m => (string)m["memberID"] == "1"));
                // the NAS lists the empty bays too (ES: 16 bays): they are left out
                var device = (XmlRpcStruct)Ok(Api.GetDeviceInfo(id, false, Timeout))["enclosure"];
                // The disk list must hold exactly hdNo 1 to 8, in order.
                Assert.Equal(Enumerable.Range(1, disks), List(device["diskList"]).Select(d => (int)d["hdNo"]));
                // Drive ids are two four-digit parts joined by a colon, and the health Id comes
                // back as 00000001 for 0000:0001.
                var health = Ok(Api.GetDiskHealth(id, "0000:0001", false, Timeout));
                Assert.Equal("00000001", health["Id"]);
                Assert.Equal("1", health["Summary"]); // HD_HEALTH.GOOD
                Assert.Equal(driveModel, Ok(Api.GetDriveInfo(id, "0000:0001", false, Timeout))["model"]);
                // disks + 1 gives "0000:0009". This concatenation only forms a four-digit part
                // while disks + 1 is a single digit.
                Assert.Equal(ErrorDiskNotExist, Api.GetDriveInfo(id, "0000:000" + (disks + 1), false, Timeout)["resultCode"]);
            }
        }

        [Fact]
        public void AesDecryptIsNotSupported() {
            using (var c = _server.Client(_server.Es)) {
                // AES decrypt returns the model-not-supported code on ES.
                Assert.Equal(ErrorModelNotSupport, c.GetAesDecrypt("secret", false, Timeout)["resultCode"]);
            }
        }
    }
}
