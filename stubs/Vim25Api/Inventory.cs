// Stand-in for vCenter behind the Vim25Api and AppUtil stand-ins (VMware vSphere SDK): a small in-memory
// inventory, loaded once per process from the XML file named by the environment variable VIM25_INVENTORY
// (sample: stubs/Vim25Api/inventory.xml). Every change is saved back to that file, so use a copy.
//
// <vcenter apiType="VirtualCenter|HostAgent" apiVersion="6.0" instanceUuid=".." username=".." password="..">
//   <datacenter id="datacenter-2" name="..">
//     <host id="host-10" name="..">
//       <hba device="vmhba33" model="iSCSI Software Adapter" status="online" iqn="(initiator IQN)">
//         <target address="(NAS IP)" port="3260" iqn="(target IQN)"/>         static targets
//     <datastore id=".." name=".." type="VMFS" naa="naa.(LUN NAA)" target="(target IQN)" hosts="host-10 .." capacity=".." free=".."/>
//     <datastore id=".." name=".." type="NFS" remoteHost="(NAS IP)" remotePath="/share" hosts=".." capacity=".." free=".."/>
//     <vm id="vm-30" name=".." datastore="(datastore id)" host="(host id)" powerState="poweredOn" connectionState="connected">
//       <snapshot id=".." name=".." createTime="(UTC, xs:dateTime)" powerState="poweredOn"/>   snapshots nest
//
// Rules: a host sees the LUN of a VMFS datastore through every HBA holding a static target with the
// datastore's target IQN (one active path each); a VMFS datastore is mounted on a listed host only while
// that host sees its LUN, an NFS datastore on every listed host. Tasks end at once: success with their
// result, or error with the message. A snapshot keeps the VM's power state, and reverting to it restores
// that state (powered off instead of on when suppressPowerOn). Powering off a VM that is off is an error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace Vim25Api
{
    internal class Inventory
    {
        private static readonly Dictionary<string, Inventory> _open = new Dictionary<string, Inventory>();
        private static readonly Dictionary<string, string> _types = new Dictionary<string, string> {
            { "datacenter", "Datacenter" }, { "host", "HostSystem" }, { "datastore", "Datastore" },
            { "vm", "VirtualMachine" }, { "snapshot", "VirtualMachineSnapshot" } };

        private readonly string _path;
        private readonly XmlDocument _doc = new XmlDocument();
        /// <summary>
        /// Sessions stay valid until Logout, with no idle timeout, unlike vCenter, which ends idle
        /// sessions.
        /// </summary>
        private readonly HashSet<string> _sessions = new HashSet<string>();
        private readonly Dictionary<string, TaskInfo> _tasks = new Dictionary<string, TaskInfo>();

        private Inventory(string path)
        {
            _path = path;
            _doc.Load(path);
        }

        internal static Inventory Open()
        {
            string path = Environment.GetEnvironmentVariable("VIM25_INVENTORY");
            if (String.IsNullOrEmpty(path))
            {
                throw new InvalidOperationException("VIM25_INVENTORY names no vCenter inventory file");
            }
            path = Path.GetFullPath(path);
            lock (_open)
            {
                Inventory inventory;
                if (!_open.TryGetValue(path, out inventory))
                {
                    inventory = new Inventory(path);
                    _open[path] = inventory;
                }
                return inventory;
            }
        }

        private XmlElement Root { get { return _doc.DocumentElement; } }

        // sessions
        internal string Login(string username, string password)
        {
            lock (this)
            {
                if (username != Root.GetAttribute("username") || password != Root.GetAttribute("password"))
                {
                    // Failures are raised here as .NET exceptions whose message starts with the
                    // fault name, such as InvalidLogin, NotAuthenticated or ManagedObjectNotFound,
                    // not as the SOAP faults vCenter returns.
                    throw new UnauthorizedAccessException("InvalidLogin: Cannot complete login due to an incorrect user name or password.");
                }
                string session = Guid.NewGuid().ToString();
                _sessions.Add(session);
                return session;
            }
        }

        internal string Resume(string session)
        {
            lock (this)
            {
                CheckSession(session);
                return session;
            }
        }

        internal void Logout(string session)
        {
            lock (this)
            {
                _sessions.Remove(session);
            }
        }

        private void CheckSession(string session)
        {
            if (!_sessions.Contains(session))
            {
                throw new UnauthorizedAccessException("NotAuthenticated");
            }
        }

        internal ServiceContent Content()
        {
            // Only the task, session and extension managers and three about fields are filled in.
            // The other members stay null, while vCenter's ServiceContent also names the root
            // folder, the property collector and other managers.
            ServiceContent sc = new ServiceContent();
            sc.taskManager = new ManagedObjectReference { type = "TaskManager", Value = "TaskManager" };
            sc.sessionManager = new ManagedObjectReference { type = "SessionManager", Value = "SessionManager" };
            sc.extensionManager = new ManagedObjectReference { type = "ExtensionManager", Value = "ExtensionManager" };
            sc.about = new AboutInfo {
                apiType = Root.GetAttribute("apiType"),
                apiVersion = Root.GetAttribute("apiVersion"),
                instanceUuid = Root.GetAttribute("instanceUuid") };
            return sc;
        }

        // inventory objects
        private static ManagedObjectReference Mor(XmlElement e)
        {
            return new ManagedObjectReference { type = _types[e.LocalName], Value = e.GetAttribute("id") };
        }

        private static ManagedObjectReference[] Mors(IEnumerable<XmlElement> elements)
        {
            return elements.Select(Mor).ToArray();
        }

        private IEnumerable<XmlElement> All(string elementName)
        {
            return _doc.GetElementsByTagName(elementName).Cast<XmlElement>();
        }

        private XmlElement Find(ManagedObjectReference mor)
        {
            XmlElement e = null;
            if (mor != null)
            {
                string name = _types.FirstOrDefault(t => t.Value == mor.type).Key;
                e = name == null ? null : All(name).FirstOrDefault(x => x.GetAttribute("id") == mor.Value);
            }
            if (e == null)
            {
                throw new ArgumentException("ManagedObjectNotFound: " + (mor == null ? "null" : mor.type + " " + mor.Value));
            }
            return e;
        }

        private XmlElement HostOfStorageSystem(ManagedObjectReference storageSystem)
        {
            return Find(new ManagedObjectReference { type = "HostSystem", Value = storageSystem.Value.Substring("storageSystem-".Length) });
        }

        private IEnumerable<XmlElement> HostsOf(XmlElement datastore)
        {
            string[] ids = datastore.GetAttribute("hosts").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return All("host").Where(h => ids.Contains(h.GetAttribute("id")));
        }

        private List<HostMultipathInfoPath> Paths(XmlElement host, XmlElement datastore)
        {
            List<HostMultipathInfoPath> paths = new List<HostMultipathInfoPath>();
            if (datastore.GetAttribute("type") != "VMFS")
            {
                return paths;
            }
            foreach (XmlElement hba in host.GetElementsByTagName("hba"))
            {
                foreach (XmlElement t in hba.GetElementsByTagName("target"))
                {
                    if (t.GetAttribute("iqn") == datastore.GetAttribute("target"))
                    {
                        paths.Add(new HostMultipathInfoPath {
                            name = hba.GetAttribute("iqn") + "-00023d000001," + t.GetAttribute("iqn") + ",t,1-" + datastore.GetAttribute("naa"),
                            state = "active",
                            adapter = "key-vim.host.InternetScsiHba-" + hba.GetAttribute("device"),
                            transport = new HostInternetScsiTargetTransport {
                                iScsiName = t.GetAttribute("iqn"),
                                address = new[] { t.GetAttribute("address") + ":" + t.GetAttribute("port") } } });
                    }
                }
            }
            return paths;
        }

        private bool Mounted(XmlElement host, XmlElement datastore)
        {
            return datastore.GetAttribute("type") == "NFS" || Paths(host, datastore).Count > 0;
        }

        private HostStorageDeviceInfo StorageDevice(XmlElement host)
        {
            HostStorageDeviceInfo info = new HostStorageDeviceInfo();
            List<HostHostBusAdapter> hbas = new List<HostHostBusAdapter>();
            foreach (XmlElement hba in host.GetElementsByTagName("hba"))
            {
                hbas.Add(new HostInternetScsiHba {
                    key = "key-vim.host.InternetScsiHba-" + hba.GetAttribute("device"),
                    device = hba.GetAttribute("device"),
                    model = hba.GetAttribute("model"),
                    status = hba.GetAttribute("status"),
                    iScsiName = hba.GetAttribute("iqn"),
                    configuredStaticTarget = hba.GetElementsByTagName("target").Cast<XmlElement>().Select(t =>
                        new HostInternetScsiHbaStaticTarget {
                            address = t.GetAttribute("address"),
                            port = Int32.Parse(t.GetAttribute("port")),
                            iScsiName = t.GetAttribute("iqn") }).ToArray() });
                info.softwareInternetScsiEnabled |= hba.GetAttribute("model") == "iSCSI Software Adapter";
            }
            List<HostMultipathInfoLogicalUnit> luns = new List<HostMultipathInfoLogicalUnit>();
            List<ScsiLun> disks = new List<ScsiLun>();
            foreach (XmlElement ds in All("datastore"))
            {
                List<HostMultipathInfoPath> paths = Paths(host, ds);
                if (paths.Count == 0)
                {
                    continue;
                }
                string naa = ds.GetAttribute("naa");
                luns.Add(new HostMultipathInfoLogicalUnit { id = naa.Substring(4), path = paths.ToArray() });
                disks.Add(new HostScsiDisk { uuid = naa.Substring(4), canonicalName = naa, devicePath = "/vmfs/devices/disks/" + naa });
            }
            info.hostBusAdapter = hbas.ToArray();
            info.multipathInfo = new HostMultipathInfo { lun = luns.ToArray() };
            info.scsiLun = disks.ToArray();
            return info;
        }

        private static VirtualMachineSnapshotTree[] SnapshotTrees(XmlElement parent)
        {
            return parent.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "snapshot").Select(s =>
                new VirtualMachineSnapshotTree {
                    snapshot = Mor(s),
                    name = s.GetAttribute("name"),
                    createTime = XmlConvert.ToDateTime(s.GetAttribute("createTime"), XmlDateTimeSerializationMode.Utc),
                    childSnapshotList = SnapshotTrees(s) }).ToArray();
        }

        // properties
        internal object Get(string session, ManagedObjectReference mor, string propName)
        {
            lock (this)
            {
                CheckSession(session);
                if (mor != null && mor.type == "SessionManager" && propName == "currentSession.key")
                {
                    return session;
                }
                if (mor != null && mor.type == "Task" && _tasks.ContainsKey(mor.Value))
                {
                    TaskInfo task = _tasks[mor.Value];
                    switch (propName)
                    {
                        case "info": return task;
                        case "info.state": return task.state;
                        case "info.error": return task.error;
                    }
                }
                XmlElement e = Find(mor);
                if (propName == "name")
                {
                    return e.GetAttribute("name");
                }
                switch (e.LocalName + " " + propName)
                {
                    case "datacenter datastore":
                        return Mors(e.GetElementsByTagName("datastore").Cast<XmlElement>());
                    case "host datastore":
                        return Mors(All("datastore").Where(ds => HostsOf(ds).Contains(e)));
                    case "host configManager.storageSystem":
                        return new ManagedObjectReference { type = "HostStorageSystem", Value = "storageSystem-" + e.GetAttribute("id") };
                    case "host config.storageDevice":
                        return StorageDevice(e);
                    case "host config.storageDevice.multipathInfo":
                        return StorageDevice(e).multipathInfo;
                    case "host config.storageDevice.hostBusAdapter":
                        return StorageDevice(e).hostBusAdapter;
                    case "datastore summary":
                        return new DatastoreSummary {
                            type = e.GetAttribute("type"),
                            url = "ds:///vmfs/volumes/" + e.GetAttribute("id") + "/",
                            name = e.GetAttribute("name"),
                            capacity = Int64.Parse(e.GetAttribute("capacity")),
                            freeSpace = Int64.Parse(e.GetAttribute("free")) };
                    case "datastore info":
                        if (e.GetAttribute("type") == "VMFS")
                        {
                            return new VmfsDatastoreInfo { vmfs = new HostVmfsVolume {
                                extent = new[] { new HostScsiDiskPartition { diskName = e.GetAttribute("naa") } } } };
                        }
                        return new NasDatastoreInfo { nas = new HostNasVolume {
                            remoteHost = e.GetAttribute("remoteHost"), remotePath = e.GetAttribute("remotePath") } };
                    case "datastore host":
                        return HostsOf(e).Select(h => new DatastoreHostMount {
                            key = Mor(h),
                            mountInfo = new HostMountInfo { mounted = Mounted(h, e), accessible = Mounted(h, e) } }).ToArray();
                    case "datastore vm":
                        return Mors(All("vm").Where(vm => vm.GetAttribute("datastore") == e.GetAttribute("id")));
                    case "vm runtime":
                        return new VirtualMachineRuntimeInfo {
                            connectionState = (VirtualMachineConnectionState)Enum.Parse(typeof(VirtualMachineConnectionState), e.GetAttribute("connectionState")),
                            powerState = (VirtualMachinePowerState)Enum.Parse(typeof(VirtualMachinePowerState), e.GetAttribute("powerState")),
                            host = new ManagedObjectReference { type = "HostSystem", Value = e.GetAttribute("host") } };
                    case "vm snapshot":
                        VirtualMachineSnapshotTree[] trees = SnapshotTrees(e);
                        return trees.Length == 0 ? null : new VirtualMachineSnapshotInfo { rootSnapshotList = trees };
                }
                // Only name and the property paths in this switch can be read; any other path
                // throws InvalidProperty, while vCenter serves the whole property tree.
                throw new ArgumentException("InvalidProperty: " + propName);
            }
        }

        internal ManagedObjectReference[] Descendants(string session, ManagedObjectReference root, string type)
        {
            lock (this)
            {
                CheckSession(session);
                XmlElement from = root == null ? Root : Find(root);
                string name = _types.FirstOrDefault(t => t.Value == type).Key;
                return name == null ? new ManagedObjectReference[0] : Mors(from.GetElementsByTagName(name).Cast<XmlElement>());
            }
        }

        // tasks and changes
        private ManagedObjectReference RunTask(string session, Func<object> work)
        {
            lock (this)
            {
                CheckSession(session);
                TaskInfo task = new TaskInfo { task = new ManagedObjectReference { type = "Task", Value = "task-" + (_tasks.Count + 1) } };
                try
                {
                    task.result = work();
                    task.state = TaskInfoState.success;
                    _doc.Save(_path);
                }
                catch (Exception e)
                {
                    task.state = TaskInfoState.error;
                    task.error = new LocalizedMethodFault { fault = new MethodFault(), localizedMessage = e.Message };
                }
                _tasks[task.task.Value] = task;
                return task.task;
            }
        }

        internal ManagedObjectReference PowerOff(string session, ManagedObjectReference vmMor)
        {
            return RunTask(session, () => {
                XmlElement vm = Find(vmMor);
                if (vm.GetAttribute("powerState") == "poweredOff")
                {
                    throw new InvalidOperationException("InvalidPowerState: The attempted operation cannot be performed in the current state (Powered off).");
                }
                vm.SetAttribute("powerState", "poweredOff");
                return null;
            });
        }

        internal ManagedObjectReference CreateSnapshot(string session, ManagedObjectReference vmMor, string name)
        {
            return RunTask(session, () => {
                XmlElement vm = Find(vmMor);
                // The new snapshot is always appended directly under the VM, while vSphere makes
                // it a child of the current snapshot; no current snapshot is tracked here.
                XmlElement snapshot = _doc.CreateElement("snapshot");
                snapshot.SetAttribute("id", "snapshot-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                snapshot.SetAttribute("name", name);
                snapshot.SetAttribute("createTime", XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Utc));
                snapshot.SetAttribute("powerState", vm.GetAttribute("powerState"));
                vm.AppendChild(snapshot);
                return Mor(snapshot);
            });
        }

        internal ManagedObjectReference RemoveSnapshot(string session, ManagedObjectReference snapshotMor, bool removeChildren)
        {
            return RunTask(session, () => {
                XmlElement snapshot = Find(snapshotMor);
                if (!removeChildren)
                {
                    foreach (XmlElement child in snapshot.ChildNodes.OfType<XmlElement>().ToList())
                    {
                        snapshot.ParentNode.InsertBefore(child, snapshot);
                    }
                }
                snapshot.ParentNode.RemoveChild(snapshot);
                return null;
            });
        }

        internal ManagedObjectReference RevertToSnapshot(string session, ManagedObjectReference snapshotMor, bool suppressPowerOn)
        {
            return RunTask(session, () => {
                XmlElement snapshot = Find(snapshotMor);
                XmlElement vm = (XmlElement)snapshot.ParentNode;
                while (vm.LocalName != "vm")
                {
                    vm = (XmlElement)vm.ParentNode;
                }
                string power = snapshot.GetAttribute("powerState");
                vm.SetAttribute("powerState", suppressPowerOn && power == "poweredOn" ? "poweredOff" : power);
                return null;
            });
        }

        private XmlElement Hba(ManagedObjectReference storageSystem, string device)
        {
            XmlElement hba = HostOfStorageSystem(storageSystem).GetElementsByTagName("hba").Cast<XmlElement>()
                .FirstOrDefault(h => h.GetAttribute("device") == device);
            if (hba == null)
            {
                throw new ArgumentException("NotFound: host bus adapter " + device);
            }
            return hba;
        }

        /// <summary>
        /// Only checks that the HBA exists; no devices are discovered, while a real rescan looks
        /// for new LUNs. Here paths and mounts are worked out from the static targets on every
        /// read.
        /// </summary>
        internal void RescanHba(string session, ManagedObjectReference storageSystem, string device)
        {
            lock (this)
            {
                CheckSession(session);
                Hba(storageSystem, device);
            }
        }

        internal void ChangeStaticTargets(string session, ManagedObjectReference storageSystem, string device, HostInternetScsiHbaStaticTarget[] targets, bool add)
        {
            lock (this)
            {
                CheckSession(session);
                XmlElement hba = Hba(storageSystem, device);
                foreach (HostInternetScsiHbaStaticTarget target in targets)
                {
                    XmlElement existing = hba.GetElementsByTagName("target").Cast<XmlElement>().FirstOrDefault(t =>
                        t.GetAttribute("address") == target.address && t.GetAttribute("iqn") == target.iScsiName);
                    if (!add && existing != null)
                    {
                        hba.RemoveChild(existing);
                    }
                    if (add && existing == null)
                    {
                        XmlElement t = _doc.CreateElement("target");
                        t.SetAttribute("address", target.address);
                        t.SetAttribute("port", target.port.ToString());
                        t.SetAttribute("iqn", target.iScsiName);
                        hba.AppendChild(t);
                    }
                }
                _doc.Save(_path);
            }
        }
    }
}
