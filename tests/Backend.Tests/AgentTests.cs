using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using CookComputing.XmlRpc;
using Xunit;

namespace Backend.Tests {
    // The snapshot agent inside the server, called as the NAS calls it (snapAgent.*), for a Windows host (QDll and VSS
    // stand-ins, host file) and a VMware host (vCenter stand-in), with the ES NAS stand-in registered in its database.
    [Collection("server")]
    public class AgentTests : ServerTests {
        /// <summary>
        /// Each key names one of the two agents in the database that WriteDatabase writes.
        /// </summary>
        const string AgentId = "agent-tests-0001", WinKey = "agent-tests-windows-key", VmwKey = "agent-tests-vmware-key";
        const string NasSerial = "Q17ES10001"; // the ES stand-in's first controller
        const string WinIqn = "iqn.1991-05.com.microsoft:agent-tests-host";
        const string Esx1Iqn = "iqn.1998-01.com.vmware:agent-tests-esx1", Esx2Iqn = "iqn.1998-01.com.vmware:agent-tests-esx2";
        const string VmSnapshot = "_SnapshotByZENRATEC_SnapAgent_80682695_"; // SnapAgent.ZENRATEC_SNAPSHOT_NAME
        const string UnmountedLun = "6e843b6000000000000000000000a9e7"; // a LUN the Windows host sees but has not mounted
        /// <summary>
        /// These must match the agent's task states. Wait treats every state except Running as the
        /// end of the task, Error included.
        /// </summary>
        const int Done = 0, Running = 2, Error = 4; // TaskManager.TaskState

        // Made once on the ES NAS: the Windows host's LUN, and the two LUNs of the VMware hosts' datastores, on targets
        // whose initiators are the hosts'.
        static readonly object _lock = new object();
        /// <summary>
        /// These are static because xUnit builds a new instance for every test. A null _winLun
        /// means the NAS, the host file and the inventory have not been set up yet.
        /// </summary>
        static string _winLun, _takeLun, _revertLun;

        /// <summary>
        /// The lock lets Prepare run once for all tests of the collection.
        /// </summary>
        public AgentTests(Server server) : base(server) {
            lock (_lock) {
                if (_winLun == null) Prepare();
            }
            // the agent's manager registers the NAS with both agents: it writes the database and has the agent reload it
            WriteDatabase(AgentId);
            // The database is rewritten and reloaded before every test. Database changes the agent
            // id and removes the Windows agent, and without this reset later tests would see those
            // changes.
            Api.ReloadDatabase();
        }

        /// <summary>
        /// The targets and their initiators come first, because each LUN is mapped to a target as
        /// soon as it is made.
        /// </summary>
        void Prepare() {
            using (var c = _server.Client(_server.Es)) {
                string pool = Run.FirstPool("ES");
                int win = NewTarget(c, "agentwin");
                int vmw = NewTarget(c, "agentvmw");
                Ok(c.AddTargetInitByIndex(win, WinIqn, Timeout));
                Ok(c.AddTargetInitByIndex(vmw, Esx1Iqn, Timeout));
                Ok(c.AddTargetInitByIndex(vmw, Esx2Iqn, Timeout));
                string NewLun(string name, int target) {
                    // The capacity of 5 is in GB. IscsiTests reads a capacity of 2 back as 2 *
                    // Gigabyte bytes.
                    Ok(c.MapLunToTarget((int)Ok(c.CreateBlockBasedLun(1, name, 5, pool, Timeout))["lunIndex"], target, Timeout));
                    return (string)Lun(c, name)["lunNaa"];
                }
                _winLun = NewLun("agent-win", win);
                _takeLun = NewLun("agent-take", vmw);
                _revertLun = NewLun("agent-revert", vmw);
                string vmwIqn = (string)Target(c, "agentvmw")["targetIqn"];

                // the Windows host: its iSCSI volume on the NAS, one it has not mounted, a local disk, its initiator, a VSS writer
                File.WriteAllLines(_server.HostFile, new[] {
                    @"volume|C:\|\\?\Volume{0a6c3e52-0000-0000-0000-100000000000}\|ATA|Local Disk|S3Z9NB0K||",
                    @"volume|E:\|\\?\Volume{5c1d7a10-0000-0000-0000-100000000000}\|ZENRATEC|iSCSI Storage|" + NasSerial + "|" + _winLun + "|127.0.0.1",
                    @"volume||\\?\Volume{5c1d7a11-0000-0000-0000-100000000000}\|ZENRATEC|iSCSI Storage|" + NasSerial + "|" + UnmountedLun + "|127.0.0.1",
                    "initiator|" + WinIqn,
                    @"writer|a65faa63-5ea8-4ebc-9dbd-a0c4db26912a|SqlServerWriter|agentdb|E:\data\agentdb.mdf" });

                // vCenter: two ESXi hosts on the NAS's target, a datastore on each LUN; the datastore to revert holds a VM
                // whose agent snapshot the NAS revert brings back (so the agent finds it at once)
                XElement Host(string id, string iqn) => new XElement("host", new XAttribute("id", id), new XAttribute("name", id + ".agent-tests"),
                    new XElement("hba", new XAttribute("device", "vmhba33"), new XAttribute("model", "iSCSI Software Adapter"), new XAttribute("status", "online"), new XAttribute("iqn", iqn),
                        new XElement("target", new XAttribute("address", "127.0.0.1"), new XAttribute("port", "3260"), new XAttribute("iqn", vmwIqn))));
                // 5L << 30 is 5,368,709,120 bytes, the size of the 5 GB LUN, and 2L << 30 is
                // 2,147,483,648 bytes free. Both hosts share each datastore.
                XElement Datastore(string id, string name, string naa) => new XElement("datastore", new XAttribute("id", id), new XAttribute("name", name), new XAttribute("type", "VMFS"),
                    new XAttribute("naa", "naa." + naa), new XAttribute("target", vmwIqn), new XAttribute("hosts", "host-10 host-11"), new XAttribute("capacity", 5L << 30), new XAttribute("free", 2L << 30));
                // Only vm-32 is given an agent snapshot, on the datastore that is reverted.
                XElement Vm(string id, string datastore, string power, params object[] snapshots) => new XElement("vm", new XAttribute("id", id), new XAttribute("name", id),
                    new XAttribute("datastore", datastore), new XAttribute("host", "host-10"), new XAttribute("powerState", power), new XAttribute("connectionState", "connected"), snapshots);
                new XDocument(new XElement("vcenter", new XAttribute("apiType", "VirtualCenter"), new XAttribute("apiVersion", "6.0"),
                    new XAttribute("instanceUuid", "6e4f0c1a-2b3d-4e5f-8a9b-a9e7a9e7a9e7"), new XAttribute("username", "administrator@vsphere.local"), new XAttribute("password", "vmware"),
                    new XElement("datacenter", new XAttribute("id", "datacenter-2"), new XAttribute("name", "DC1"),
                        Host("host-10", Esx1Iqn), Host("host-11", Esx2Iqn),
                        Datastore("datastore-20", "agent-take", _takeLun), Datastore("datastore-21", "agent-revert", _revertLun),
                        Vm("vm-30", "datastore-20", "poweredOn"), Vm("vm-31", "datastore-20", "poweredOff"),
                        Vm("vm-32", "datastore-21", "poweredOn", new XElement("snapshot", new XAttribute("id", "snapshot-40"), new XAttribute("name", VmSnapshot),
                            new XAttribute("createTime", "2020-03-01T10:00:00Z"), new XAttribute("powerState", "poweredOn"))))))
                    .Save(_server.Inventory);
            }
        }

        // NasInfoList.xml as AgentDatabaseV3 writes it: the ES NAS, registered with the Windows and the VMware agent.
        void WriteDatabase(string agentId) {
            XElement E(string name, params object[] content) => new XElement(name, content);
            // Values are written as CDATA text from ToString, so D(3) gives "3" and D(false) gives
            // "False".
            XCData D(object value) => new XCData(value.ToString());
            // Types 1 and 4 are the osType values that AgentInformation expects for the Windows
            // and the VMware agent.
            XElement Agent(int type, string key) => E("SnapAgent", E("Type", type), E("NasList", E("Nas", E("NasId", D("agent-tests-nas")), E("SerialNumber", D(NasSerial)), E("SaSecurityKey", D(key)))));
            new XDocument(E("QDocRoot",
                E("GlobalInfo", E("Version", D(3)), E("AgentVersion", D("1.0.0")), E("Language", D("En")), E("AgentID", D(agentId)),
                    E("SnapAgentList", Agent(1, WinKey), Agent(4, VmwKey))),
                E("NasList", E("Nas", E("NasId", D("agent-tests-nas")), E("ModelName", D("ES1686dc")), E("Model", D("ES1686")), E("Firmware", D("2.2.0")),
                    E("Username", D("admin")), E("Password", D("admin")), E("ForVss", D(false)), E("ForSmis", D(false)), E("ForSnapAgentWindows", D(true)), E("ForSnapAgentVMware", D(true)),
                    E("ControllerList", E("Controller", E("Name", D("NAS-ES")), E("SerialNumber", D(NasSerial)), E("ControllerID", D("SCA")),
                        E("PortList", E("NasPort", E("InterfaceID", 0), E("IPv4", D("127.0.0.1")), E("IPv6", D("")), E("MAC", D("24:5E:BE:20:00:01")), E("Port", _server.Es.Port),
                            E("ConnectionType", 0), E("PortType", 0), E("IsMaster", true), E("IsFixedIpV4", true), E("IsFixedIpV6", false), E("RegisterNasIP", "127.0.0.1"))))))),
                E("VMwareSettings", E("VcServer", D("127.0.0.1")), E("VcUsername", D("administrator@vsphere.local")), E("VcPassword", D("vmware")),
                    E("SnapVmMemoryEnabled", D(false)), E("SnapVmQuiesceEnabled", D(false))),
                E("VSSWriterSetting", E("Configured", false), E("IsAllVSSWriterSelected", true), E("VSSWriterList")),
                E("Scripts", E("PreScriptPath", D("")), E("PostScriptPath", D(""))))).Save(_server.AgentDatabase);
        }

        // Waits for the agent's task to end; returns its status.
        static XmlRpcStruct Wait(string key, string taskId) {
            // With 120 polls 500 ms apart, a task has at least 60 s before the TimeoutException.
            for (int i = 0; i < 120; i++) {
                var status = Api.GetSaSnapshotTaskStatus(key, taskId);
                if ((int)status["state"] != Running) return status;
                Thread.Sleep(500);
            }
            throw new TimeoutException("agent task " + taskId);
        }

        /// <summary>
        /// The inventory file is reloaded on each call, so it shows what the agent's tasks have
        /// changed since Prepare.
        /// </summary>
        XElement Vm(string id) => XDocument.Load(_server.Inventory).Descendants("vm").Single(v => (string)v.Attribute("id") == id);

        [Fact]
        public void AgentInformation() {
            Assert.Equal(AgentId, Ok(Api.GetSaBasicInfo())["agentId"]);

            var win = Ok(Api.GetSaSystemInfo(WinKey));
            Assert.Equal(1, win["osType"]);
            Assert.Equal("1.0.0", win["agentVersion"]);
            var share = (XmlRpcStruct)Assert.Single((object[])win["shareList"]); // the mounted iSCSI volume of the NAS
            Assert.Equal(_winLun, share["identity"]);
            Assert.Equal(@"E:\", share["volumePath"]);

            var vmw = Ok(Api.GetSaSystemInfo(VmwKey));
            Assert.Equal(4, vmw["osType"]);
            Assert.Equal("VirtualCenter 6.0", vmw["osVersion"]);
            Assert.Equal(new[] { "agent-revert:" + _revertLun, "agent-take:" + _takeLun },
                List(vmw["shareList"]).Select(s => s["volumeName"] + ":" + s["identity"]).OrderBy(s => s));

            // Only the two NAS volumes are listed, in host-file order. The unmounted one has an
            // empty path.
            var volumes = List(Api.GetZENRATECVolumes(), "ZENRATECVolumes"); // the NAS's disks, mounted or not
            Assert.Equal(new[] { _winLun + @":E:\", UnmountedLun + ":" }, volumes.Select(v => v["lunNaa"] + ":" + v["volPath"]));
            // Only volumes with a path are listed: the local disk and E:, but not the unmounted
            // LUN.
            Assert.Equal(new[] { @"C:\", @"E:\" }, List(Api.GetHostVolumePathAndUUID(), "volumePathAndUUID").Select(v => (string)v["volumePath"]));

            // -2 means the LUN is mounted. The unmounted LUN gives success.
            Assert.Equal(-2, Api.GetSaLunStatus(WinKey, _winLun)["resultCode"]); // mounted
            Ok(Api.GetSaLunStatus(WinKey, UnmountedLun));
        }

        [Fact]
        public void Database() {
            var nas = Ok(Api.GetNasFromDatabaseByIp("127.0.0.1"));
            Assert.Equal(_server.Es.Port, nas["port"]);
            Assert.Equal("admin", nas["username"]);
            // An IP that is not in the database gives -1.
            Assert.Equal(-1, Api.GetNasFromDatabaseByIp("127.0.0.2")["resultCode"]);

            // The new agent id is read only after ReloadDatabase. The constructor restores the
            // first id for the next test.
            WriteDatabase("agent-tests-0002");
            Api.ReloadDatabase();
            Assert.Equal("agent-tests-0002", Ok(Api.GetSaBasicInfo())["agentId"]);

            Ok(Api.RemoveAgentInNas(WinKey)); // the NAS removed the Windows agent: the agent forgets the NAS
            Assert.DoesNotContain(WinKey, File.ReadAllText(_server.AgentDatabase));
            var r = Api.GetSaSystemInfo(WinKey);
            // After the removal, the Windows key matches no NAS. The VMware agent's entry stays.
            Assert.Equal(-4, r["resultCode"]);
            Assert.Equal("No match NAS", r["resultMessage"]);
            Ok(Api.GetSaSystemInfo(VmwKey));
        }

        [Fact]
        public void WindowsSnapshot() {
            Ok(Api.AsyncTakeSaSnapshot(WinKey, "agent-tests-win-task", _winLun));
            var status = Wait(WinKey, "agent-tests-win-task");
            Assert.Equal(Done, status["state"]);
            Assert.Equal(0, status["resultCode"]);
            var info = Ok(Api.GetSaSnapshotTaskInfo(_winLun)); // what the VSS hardware provider asks for the LUN
            Assert.Equal("agent-tests-win-task", info["taskId"]);
            Assert.Equal(_winLun, info["masterLunNaa"]);
        }

        [Fact]
        public void VmwareSnapshotAndRevert() {
            using (var c = _server.Client(_server.Es)) {
                // take: the powered-on VM's snapshot, the NAS snapshot of the LUN, the VM's snapshot removed
                Ok(Api.AsyncTakeSaSnapshot(VmwKey, "agent-tests-vmw-take", _takeLun));
                var status = Wait(VmwKey, "agent-tests-vmw-take");
                Assert.Equal(Done, status["state"]);
                Assert.Equal(0, status["resultCode"]);
                // The VM's own snapshot is gone once the task has ended.
                Assert.Empty(Vm("vm-30").Elements("snapshot"));
                Ok(c.RevertNasSnapshot("agent-tests-vmw-take", _takeLun, Timeout)); // the NAS holds the task's snapshot of the LUN

                // revert: the NAS snapshot of the other datastore's LUN (taken for the agent's task), VMs off, targets off,
                // NAS revert, targets on, VMs reverted to the agent's snapshot, which goes
                Ok(c.TakeNasSnapshot("agent-tests-vmw-revert", _revertLun, -1, Timeout));
                Ok(c.PostTakeNasSnapshot(Timeout));
                Ok(Api.AsyncRevertSaSnapshot(VmwKey, "agent-tests-vmw-revert", _revertLun));
                status = Wait(VmwKey, "agent-tests-vmw-revert");
                Assert.Equal(Done, status["state"]);
                Assert.Equal(0, status["resultCode"]);
                var vm = Vm("vm-32");
                Assert.Equal("poweredOn", (string)vm.Attribute("powerState")); // as in its snapshot (the agent powered it off)
                Assert.Empty(vm.Elements("snapshot"));
                // There are two static targets, one for each host's adapter.
                Assert.Equal(2, XDocument.Load(_server.Inventory).Descendants("target").Count()); // the hosts' static targets are back
                // 0 is the enabled status. IscsiTests reads -1 after it disables a target.
                Assert.Equal(0, Target(c, "agentvmw")["targetStatus"]);
            }
        }

        [Fact]
        public void VmwareRevertOfALunWithoutDatastoreEnds() {
            // vCenter has a datastore on the take LUN only: the revert task fails and frees both LUNs
            Ok(Api.AsyncRevertSaSnapshot(VmwKey, "agent-tests-vmw-nods", _takeLun + "," + UnmountedLun));
            var status = Wait(VmwKey, "agent-tests-vmw-nods");
            Assert.Equal(Error, status["state"]);
            // The message is compared word for word with the agent's text.
            Assert.Equal("Fail to find datastore with LUN NAA " + UnmountedLun + " in registed vCenter.", status["resultMessage"]);
            // A take on the same LUN starts right after the failed revert.
            Ok(Api.AsyncTakeSaSnapshot(VmwKey, "agent-tests-vmw-nods-take", _takeLun));
            Wait(VmwKey, "agent-tests-vmw-nods-take");
        }
    }
}
