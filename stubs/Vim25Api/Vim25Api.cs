// Stand-in for the VMware vSphere SDK (Vim25Api), not the SDK itself: only the types and members that
// 009_VSCUtility calls. No SOAP and no vCenter behind it: VimService works on the in-memory vCenter of
// Inventory.cs (inventory file named by the environment variable VIM25_INVENTORY).
using System;

namespace Vim25Api
{
    public class ManagedObjectReference { public string type; public string Value; }

    public class ServiceContent
    {
        public ManagedObjectReference taskManager, sessionManager, extensionManager;
        public AboutInfo about;
    }

    public class AboutInfo { public string apiType, apiVersion, instanceUuid; }

    public enum TaskInfoState { queued, running, success, error }

    public class TaskInfo
    {
        public ManagedObjectReference task;
        public TaskInfoState state;
        public object result;
        public LocalizedMethodFault error;
    }

    public class LocalizedMethodFault { public MethodFault fault; public string localizedMessage; }
    public class MethodFault { public LocalizableMessage[] faultMessage; }
    public class LocalizableMessage { public string key, message; }
    public class Extension { }
    public class DynamicProperty { public object val; }
    public class ObjectContent { public DynamicProperty[] propSet; }

    // virtual machines and snapshots
    public enum VirtualMachinePowerState { poweredOn, poweredOff, suspended }
    public enum VirtualMachineConnectionState { connected, disconnected }

    public class VirtualMachineRuntimeInfo
    {
        public VirtualMachineConnectionState connectionState;
        public VirtualMachinePowerState powerState;
        public ManagedObjectReference host;
    }

    public class VirtualMachineSnapshotInfo { public VirtualMachineSnapshotTree[] rootSnapshotList; }

    public class VirtualMachineSnapshotTree
    {
        public ManagedObjectReference snapshot;
        public string name;
        public DateTime createTime;
        public VirtualMachineSnapshotTree[] childSnapshotList;
    }

    // hosts, iSCSI adapters and storage paths
    public enum HostSystemConnectionState { connected }
    public enum HostSystemPowerState { poweredOn }
    public class HostRuntimeInfo { public HostSystemConnectionState connectionState; public HostSystemPowerState powerState; }

    public class HostHostBusAdapter { public string key, device, model, status; }

    public class HostInternetScsiHba : HostHostBusAdapter
    {
        public string iScsiName;
        public HostInternetScsiHbaStaticTarget[] configuredStaticTarget;
    }

    public class HostInternetScsiHbaStaticTarget { public string address; public int port; public string iScsiName; }
    public class HostTargetTransport { }
    public class HostInternetScsiTargetTransport : HostTargetTransport { public string iScsiName; public string[] address; }
    public class HostMultipathInfo { public HostMultipathInfoLogicalUnit[] lun; }
    public class HostMultipathInfoLogicalUnit { public string id; public HostMultipathInfoPath[] path; }
    public class HostMultipathInfoPath { public string name, state, adapter; public HostTargetTransport transport; }
    public class ScsiLun { public string uuid, canonicalName; }
    public class HostScsiDisk : ScsiLun { public string devicePath; }

    public class HostStorageDeviceInfo
    {
        public bool softwareInternetScsiEnabled;
        public HostMultipathInfo multipathInfo;
        public HostHostBusAdapter[] hostBusAdapter;
        public ScsiLun[] scsiLun;
    }

    // network and datastore creation (plug-in code only)
    public class HostNasVolumeSpec { public string remoteHost, remotePath, localPath, accessMode; }
    public class HostNetworkInfo { public HostVirtualNic[] consoleVnic, vnic; }
    public class HostVirtualNic { public HostVirtualNicSpec spec; }
    public class HostVirtualNicSpec { public HostIpConfig ip; }
    public class HostIpConfig { public string ipAddress; }
    public class VmfsDatastoreOption { public VmfsDatastoreCreateSpec spec; }
    public class VmfsDatastoreCreateSpec { public HostVmfsSpec vmfs; }
    public class HostVmfsSpec { public string volumeName; }

    // datastores
    public class DatastoreHostMount { public ManagedObjectReference key; public HostMountInfo mountInfo; }
    public class HostMountInfo { public bool mounted, accessible; }
    public class DatastoreInfo { }
    public class VmfsDatastoreInfo : DatastoreInfo { public HostVmfsVolume vmfs; }
    public class HostVmfsVolume { public int majorVersion; public HostScsiDiskPartition[] extent; }
    public class HostScsiDiskPartition { public string diskName; }
    public class NasDatastoreInfo : DatastoreInfo { public HostNasVolume nas; }
    public class HostNasVolume { public string remoteHost, remotePath; }
    public class DatastoreSummary { public string type, url, name; public long capacity, freeSpace; }

    // The methods the snapshot agent reaches work on the inventory; the plug-in-only ones are not served.
    public class VimService
    {
        private readonly Inventory _inventory;
        private readonly string _session;

        internal VimService(Inventory inventory, string session)
        {
            _inventory = inventory;
            _session = session;
        }

        internal object Get(ManagedObjectReference mor, string propName) { return _inventory.Get(_session, mor, propName); }
        internal ManagedObjectReference[] Descendants(ManagedObjectReference root, string type) { return _inventory.Descendants(_session, root, type); }
        internal void Logout() { _inventory.Logout(_session); }

        public ManagedObjectReference PowerOffVM_Task(ManagedObjectReference _this) { return _inventory.PowerOff(_session, _this); }

        /// <summary>
        /// The description, memory and quiesce arguments are dropped in this stub. The real call
        /// passes them to vCenter, which stores the description and can capture memory state or
        /// quiesce the guest.
        /// </summary>
        public ManagedObjectReference CreateSnapshot_Task(ManagedObjectReference _this, string name, string description, bool memory, bool quiesce)
        {
            return _inventory.CreateSnapshot(_session, _this, name);
        }

        /// <summary>
        /// This stub ignores consolidate and consolidateSpecified. The real call sends consolidate
        /// to the server when consolidateSpecified is true.
        /// </summary>
        public ManagedObjectReference RemoveSnapshot_Task(ManagedObjectReference _this, bool removeChildren, bool consolidate, bool consolidateSpecified)
        {
            return _inventory.RemoveSnapshot(_session, _this, removeChildren);
        }

        /// <summary>
        /// This stub ignores host and suppressPowerOnSpecified and always forwards suppressPowerOn.
        /// In the real SDK, suppressPowerOn is sent only when its Specified flag is true, and host
        /// can pick where the reverted VM runs.
        /// </summary>
        public ManagedObjectReference RevertToSnapshot_Task(ManagedObjectReference _this, ManagedObjectReference host, bool suppressPowerOn, bool suppressPowerOnSpecified)
        {
            return _inventory.RevertToSnapshot(_session, _this, suppressPowerOn);
        }

        public void RescanHba(ManagedObjectReference _this, string hbaDevice) { _inventory.RescanHba(_session, _this, hbaDevice); }

        public void AddInternetScsiStaticTargets(ManagedObjectReference _this, string iScsiHbaDevice, HostInternetScsiHbaStaticTarget[] targets)
        {
            _inventory.ChangeStaticTargets(_session, _this, iScsiHbaDevice, targets, true);
        }

        public void RemoveInternetScsiStaticTargets(ManagedObjectReference _this, string iScsiHbaDevice, HostInternetScsiHbaStaticTarget[] targets)
        {
            _inventory.ChangeStaticTargets(_session, _this, iScsiHbaDevice, targets, false);
        }

        /// <summary>
        /// This stub only reads the name property through the inventory. The real call asks the
        /// server to refresh the datastore's storage information.
        /// </summary>
        public void RefreshDatastoreStorageInfo(ManagedObjectReference _this) { _inventory.Get(_session, _this, "name"); }

        /// <summary>
        /// Every method below throws NotSupportedException in this stub, whereas the real SDK sends
        /// the request to vCenter.
        /// </summary>
        private static Exception NotServed() { return new NotSupportedException("not served by the vCenter stand-in"); }

        public TaskInfo CreateTask(ManagedObjectReference _this, ManagedObjectReference obj, string taskTypeId, string initiatedBy, bool cancelable, string parentTaskKey) { throw NotServed(); }
        public void SetTaskState(ManagedObjectReference _this, TaskInfoState state, object result, LocalizedMethodFault fault) { throw NotServed(); }
        public void SetTaskDescription(ManagedObjectReference _this, LocalizableMessage description) { throw NotServed(); }
        public void UpdateProgress(ManagedObjectReference _this, int percentDone) { throw NotServed(); }
        public void RegisterExtension(ManagedObjectReference _this, Extension extension) { throw NotServed(); }
        public void UnregisterExtension(ManagedObjectReference _this, string extensionKey) { throw NotServed(); }
        public Extension FindExtension(ManagedObjectReference _this, string extensionKey) { throw NotServed(); }
        public ManagedObjectReference CreateNasDatastore(ManagedObjectReference _this, HostNasVolumeSpec spec) { throw NotServed(); }
        public HostScsiDisk[] QueryAvailableDisksForVmfs(ManagedObjectReference _this, ManagedObjectReference datastore) { throw NotServed(); }
        public VmfsDatastoreOption[] QueryVmfsDatastoreCreateOptions(ManagedObjectReference _this, string devicePath, int vmfsMajorVersion, bool vmfsMajorVersionSpecified) { throw NotServed(); }
        public ManagedObjectReference CreateVmfsDatastore(ManagedObjectReference _this, VmfsDatastoreCreateSpec spec) { throw NotServed(); }
        public void RemoveDatastore(ManagedObjectReference _this, ManagedObjectReference datastore) { throw NotServed(); }
        public void RescanVmfs(ManagedObjectReference _this) { throw NotServed(); }
        public void MountVmfsVolume(ManagedObjectReference _this, string vmfsUuid) { throw NotServed(); }
        public void UnmountVmfsVolume(ManagedObjectReference _this, string vmfsUuid) { throw NotServed(); }
        public void ShutdownGuest(ManagedObjectReference _this) { throw NotServed(); }
        public void UnregisterVM(ManagedObjectReference _this) { throw NotServed(); }
        public void RefreshStorageInfo(ManagedObjectReference _this) { throw NotServed(); }
    }
}
