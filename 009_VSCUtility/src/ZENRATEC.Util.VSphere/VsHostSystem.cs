/*
 * Lazily loaded view of a vSphere host system used for storage work. Properties check a protected
 * field and, when it is null, call an abstract Get* loader that a subclass implements, then reuse
 * the cached value. The cached iSCSI HBA list and remote iSCSI path list drive HBA selection,
 * rescans and static-target changes; an HBA is found by matching its iSCSI name against a path's
 * initiator IQN. Create, remove and VMFS-rescan calls go through the datastore system reference.
 * Mount, unmount, HBA-rescan and static-target calls go through the storage system reference. Each
 * reference is fetched once on demand.
 */
using System;
using System.Collections.Generic;

namespace ZENRATEC.Util.VSphere
{
    public abstract class VsHostSystem : VsObject
    {
        /// <summary>
        /// Each field stays null until its loader runs. The getters test only for null, so cached
        /// values are not refreshed on this instance. The one exception is
        /// GetDevicePathForCreateVmfs, which reloads the remote iSCSI list.
        /// </summary>
        protected List<VsRemoteIscsi> _remoteIscsiList = null;
        protected Vim25Api.HostRuntimeInfo _runtime = null;
        protected List<string> _ipList = null;
        protected List<Vim25Api.HostInternetScsiHba> _iscsiHbaList = null;
        protected Vim25Api.ManagedObjectReference _dsSystemMor = null;
        protected Vim25Api.ManagedObjectReference _storageSystemMor = null;
        protected string _version = null;
        protected Vim25Api.HostStorageDeviceInfo _hStorageDeviceInfo = null;

        /// <summary>
        /// These are the subclass loaders and the iSCSI datastore creator. The getters ignore the
        /// loaders' bool results.
        /// </summary>
        public abstract Vim25Api.ManagedObjectReference CreateIscsiDatastore(string dsName, string targetIqn);
        public abstract bool GetVersion();
        public abstract bool GetIpList();
        public abstract bool GetDatastoreSystem();
        public abstract bool GetStorageSystem();
        public abstract bool GetRemoteIscsiList();
        public abstract bool GetHostInternetScsiHbaList();
        public abstract bool GetRuntime();


        protected VsHostSystem(VsUtil vsUtil, Vim25Api.ManagedObjectReference vimMor)
            : base(vsUtil, vimMor)
        {
        }

        public string Version
        {
            get {
                if( _version == null ) {
                    this.GetVersion();
                }
                return _version;
            }
        }

        public List<string> IpList
        {
            get
            {
                if (_ipList == null)
                {
                    this.GetIpList();
                }
                return _ipList;
            }
        }

        /// <summary>
        /// Reference used for datastore creation, removal, VMFS disk queries and VMFS rescans.
        /// GetDatastoreSystem loads it once.
        /// </summary>
        protected Vim25Api.ManagedObjectReference DsSystemMor
        {
            get {
                if( _dsSystemMor == null ) {
                    this.GetDatastoreSystem();
                }

                return _dsSystemMor;
            }
        }

        /// <summary>
        /// Reference used for mount and unmount, HBA rescans and static-target changes.
        /// GetStorageSystem loads it once.
        /// </summary>
        protected Vim25Api.ManagedObjectReference StorageSystemMor
        {
            get
            {
                if (_storageSystemMor == null)
                {
                    this.GetStorageSystem();
                }

                return _storageSystemMor;
            }
        }

        /// <summary>
        /// Loads the remote iSCSI list on first use, then returns a new list of entries whose Naa
        /// equals the given name exactly. No match gives an empty list.
        /// </summary>
        public List<VsRemoteIscsi> GetRemoteIscsiByNaa(string naa)
        {
            if( _remoteIscsiList == null ) {
               this.GetRemoteIscsiList();
            }

            List<VsRemoteIscsi> riList = new List<VsRemoteIscsi>();
            foreach (VsRemoteIscsi r in _remoteIscsiList)
            {
                if (r.Naa == naa)
                {
                    riList.Add(r);
                }
            }
            return riList;
        }

        /// <summary>
        /// Prefers an online software iSCSI adapter and falls back to the first online hardware
        /// one. Returns null if neither exists.
        /// </summary>
        public Vim25Api.HostInternetScsiHba FirstIscsiHba
        {
            get {
                Vim25Api.HostInternetScsiHba swHba = this.FirstSwIscsiHba;
                if (swHba != null)
                {
                    return swHba;
                }
                return this.FirstHwIscsiHba;
            }
        }

        /// <summary>
        /// Returns null at once when software iSCSI is disabled in config.storageDevice, without
        /// reading the HBA list. Otherwise it returns the first HBA whose model is exactly "iSCSI
        /// Software Adapter" and whose status is "online".
        /// </summary>
        public Vim25Api.HostInternetScsiHba FirstSwIscsiHba
        {
            get
            {
                Vim25Api.HostStorageDeviceInfo storageDevInfo = this.GetHostStorageDeviceInfo();

                if (!storageDevInfo.softwareInternetScsiEnabled)
                {
                    return null;
                }

                foreach (Vim25Api.HostInternetScsiHba hba in this.IscsiHbaList)
                {
                    if (hba.model == "iSCSI Software Adapter"
                        && hba.status == "online")
                    {
                        return hba;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Any online HBA whose model string differs from the software adapter's counts here, and
        /// list order decides which one is first.
        /// </summary>
        public Vim25Api.HostInternetScsiHba FirstHwIscsiHba
        {
            get
            {
                foreach (Vim25Api.HostInternetScsiHba hba in this.IscsiHbaList)
                {
                    if (hba.model != "iSCSI Software Adapter"
                        && hba.status == "online")
                    {
                        return hba;
                    }
                }
                return null;
            }
        }

        public List<Vim25Api.HostInternetScsiHba> IscsiHbaList
        {
            get
            {
                if (_iscsiHbaList == null)
                {
                    this.GetHostInternetScsiHbaList();
                }
                return _iscsiHbaList;
            }
        }

        /// <summary>
        /// Uses a prefix match: it picks the first HBA whose iScsiName the initiator IQN starts
        /// with. For example, an HBA named "iqn.a" matches both "iqn.a:h1" and "iqn.a".
        /// </summary>
        public Vim25Api.HostInternetScsiHba GetIscsiHba(string initiatorIQN)
        {
            return this.IscsiHbaList.Find(
                delegate(Vim25Api.HostInternetScsiHba iHba)
                {
                    return initiatorIQN.StartsWith(iHba.iScsiName);
                }
            );
        }

        /// <summary>
        /// Fetches the config.storageDevice property once and caches it. FirstSwIscsiHba reads its
        /// softwareInternetScsiEnabled flag.
        /// </summary>
        public Vim25Api.HostStorageDeviceInfo GetHostStorageDeviceInfo()
        {
            if (_hStorageDeviceInfo == null)
            {
                _hStorageDeviceInfo = (Vim25Api.HostStorageDeviceInfo)this._vsUtil.GetDynamicProperty(this._vimMor, "config.storageDevice");
            }
            return _hStorageDeviceInfo;
        }

        /// <summary>
        /// Scans the cached HBA list in order and is true as soon as one HBA has status "unbound".
        /// </summary>
        public bool hasUnboundHBA
        {
            get
            {
                foreach (Vim25Api.HostInternetScsiHba hba in this.IscsiHbaList)
                {
                    if (hba.status == "unbound") // iSCSI IP Bonding
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// isConnected and IsPowerOn share one cached runtime, so after the first load both report
        /// the state as of that load.
        /// </summary>
        public bool isConnected
        {
            get
            {
                if (_runtime == null)
                {
                    this.GetRuntime();
                }
                return _runtime.connectionState == Vim25Api.HostSystemConnectionState.connected;
            }
        }

        public bool IsPowerOn
        {
            get
            {
                if (_runtime == null)
                {
                    this.GetRuntime();
                }
                return _runtime.powerState == Vim25Api.HostSystemPowerState.poweredOn;
            }
        }

        /// <summary>
        /// Builds a NAS volume spec whose local name is the datastore name, mounted read-write, and
        /// creates it through the datastore system. Any exception, including one raised while
        /// loading DsSystemMor, yields null instead of propagating.
        /// </summary>
        public Vim25Api.ManagedObjectReference CreateNfsDatastore(string dsName, string remoteHost, string remotePath)
        {
            try
            {
                Vim25Api.HostNasVolumeSpec nasSpec = new Vim25Api.HostNasVolumeSpec();
                nasSpec.remoteHost = remoteHost;
                nasSpec.remotePath = remotePath;
                nasSpec.localPath = dsName;
                nasSpec.accessMode = "readWrite";

                return this._vsUtil.VimSvc.CreateNasDatastore(DsSystemMor, nasSpec);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Always reloads the remote iSCSI list and takes the Naa of the first entry whose target
        /// IQN matches. It then asks the datastore system which disks are free for VMFS and returns
        /// the device path of the disk whose canonical name equals that Naa, or null if none does.
        /// </summary>
        public string GetDevicePathForCreateVmfs(string targetIqn)
        {
            this.GetRemoteIscsiList();
            string naa = this._remoteIscsiList.Find(delegate(VsRemoteIscsi x)
            {
                return x.TargetIQN == targetIqn;
            }).Naa;

            Vim25Api.HostScsiDisk[] availableScsiDisks = 
                this._vsUtil.VimSvc.QueryAvailableDisksForVmfs(this.DsSystemMor, null);

            foreach (Vim25Api.HostScsiDisk hDisk in availableScsiDisks)
            {
                if (hDisk.canonicalName == naa)
                {
                    return hDisk.devicePath;
                }
            }
            return null;
              
        }

        /// <summary>
        /// Removal goes through the datastore system and identifies the datastore by its reference.
        /// </summary>
        public void RemoveDatastore(VsDatastore ds)
        {
            this._vsUtil.VimSvc.RemoveDatastore(this.DsSystemMor, ds.VimMor);

        }

        public void RescanVmfs()
        {
            this._vsUtil.VimSvc.RescanVmfs(this.DsSystemMor);
        }

        /// <summary>
        /// Mount and unmount identify the volume by the datastore UID, which may trigger the
        /// datastore's GetSummary.
        /// </summary>
        public void MountVmfsVolume(VsDatastore ds)
        {
            this._vsUtil.VimSvc.MountVmfsVolume(this.StorageSystemMor, ds.UID);
        }

        public void UnmountVmfsVolume(VsDatastore ds)
        {
            this._vsUtil.VimSvc.UnmountVmfsVolume(this.StorageSystemMor, ds.UID);
        }

        /// <summary>
        /// For each SCSI disk of the datastore, rescans the HBA serving each matching iSCSI path on
        /// this host. An HBA used by several paths is rescanned once per path.
        /// </summary>
        public void RescanIscsiHba(VsDatastore ds)
        {
            foreach (string scsiDiskName in ds.ScsiDiskNames)
            {
                foreach (VsRemoteIscsi ri in this.GetRemoteIscsiByNaa(scsiDiskName))
                {
                    Vim25Api.HostInternetScsiHba hba = this.GetIscsiHba(ri.InitiatorIQN);
                    this.RescanHba(hba.device);
                }
            }
        }

        /// <summary>
        /// Rescans whichever HBA FirstIscsiHba selects, trying the software adapter first.
        /// </summary>
        public void RescanFirstIscsiHba()
        {
            Vim25Api.HostInternetScsiHba hba = this.FirstIscsiHba;
            this.RescanHba(hba.device);
        }

        public void RescanHba(string hbaDevice)
        {
            this._vsUtil.VimSvc.RescanHba(this.StorageSystemMor, hbaDevice);
        }

        /// <summary>
        /// Adds one static target per iSCSI path this host has for the datastore's disks, reusing
        /// each path's address, port and IQNs. It makes one service call per path.
        /// </summary>
        public void AddInternetScsiStaticTargets(VsDatastore ds)
        {
            foreach (string scsiDiskName in ds.ScsiDiskNames)
            {
                foreach (VsRemoteIscsi ri in this.GetRemoteIscsiByNaa(scsiDiskName))
                {
                    this.AddInternetScsiStaticTargets(ri.RemoteHost, ri.RemotePort, ri.TargetIQN, ri.InitiatorIQN);
                }
            }
            
        }

        /// <summary>
        /// Sends a one-element target array to the HBA whose name prefixes the initiator IQN.
        /// </summary>
        public void AddInternetScsiStaticTargets(string remoteHost, int port, string targetIqn, string initiatorIqn)
        {
            Vim25Api.HostInternetScsiHba hba = this.GetIscsiHba(initiatorIqn);

            Vim25Api.HostInternetScsiHbaStaticTarget target = new Vim25Api.HostInternetScsiHbaStaticTarget();
            target.address = remoteHost;
            target.port = port;
            target.iScsiName = targetIqn;

            Vim25Api.HostInternetScsiHbaStaticTarget[] targets = new Vim25Api.HostInternetScsiHbaStaticTarget[] { target };

            this._vsUtil.VimSvc.AddInternetScsiStaticTargets(this.StorageSystemMor, hba.device, targets);
        }

        /// <summary>
        /// Does nothing if any argument is null. The target is described by address and IQN only,
        /// with no port set.
        /// </summary>
        public void RemoveInternetScsiStaticTargets(Vim25Api.HostInternetScsiHba hba, string targetIp, string targetIqn)
        {

            if (hba != null && targetIp != null && targetIqn != null)
            {
                Vim25Api.HostInternetScsiHbaStaticTarget hbaStaticTarget = new Vim25Api.HostInternetScsiHbaStaticTarget();
                hbaStaticTarget.address = targetIp;
                hbaStaticTarget.iScsiName = targetIqn;

                Vim25Api.HostInternetScsiHbaStaticTarget[] targets = new Vim25Api.HostInternetScsiHbaStaticTarget[] { hbaStaticTarget };

                this._vsUtil.VimSvc.RemoveInternetScsiStaticTargets(this.StorageSystemMor, hba.device, targets);
            }
        }

        /// <summary>
        /// Locks on the shared VsUtil so that callers locking the same instance run one at a time.
        /// It builds new datastore and host wrappers from the same references; their fields start
        /// null, so disk names and iSCSI paths are loaded again rather than read from these
        /// instances' caches.
        /// </summary>
        public void RemoveInternetScsiStaticTargets(VsDatastore ds)
        {
            lock (this._vsUtil)
            {
                VsDatastore refreshedDatastore = this._vsUtil.CreateDatastore(ds.VimMor);
                VsHostSystem refreshedHost = this._vsUtil.CreateHostSystem(this._vimMor);

                // For each disk, gathers only the targets already present in the HBA's configured
                // static targets, so removal is never requested for targets that are not there.
                foreach (string scsiDiskName in refreshedDatastore.ScsiDiskNames)
                {
                    List<Vim25Api.HostInternetScsiHbaStaticTarget> removedTargetList = 
                        new List<Vim25Api.HostInternetScsiHbaStaticTarget>();
                    Vim25Api.HostInternetScsiHba removedHba = null;
                    foreach (VsRemoteIscsi ri in refreshedHost.GetRemoteIscsiByNaa(scsiDiskName))
                    {
                        removedHba = refreshedHost.GetIscsiHba(ri.InitiatorIQN);
                        Vim25Api.HostInternetScsiHbaStaticTarget target = new Vim25Api.HostInternetScsiHbaStaticTarget();

                        target.address = ri.RemoteHost;
                        target.iScsiName = ri.TargetIQN;

                        if (this.IsExistedInHbaConfiguredStaticTarget(removedHba, target))
                        {
                            removedTargetList.Add(target);
                        }
                    }

                    // All gathered targets go in one call to the device of removedHba, which holds
                    // the HBA found for the last path examined. The call uses this host's own
                    // StorageSystemMor, not the refreshed wrapper's.
                    if (removedTargetList.Count > 0)
                    {
                        this._vsUtil.VimSvc.RemoveInternetScsiStaticTargets(
                            this.StorageSystemMor, removedHba.device, removedTargetList.ToArray());
                    }
                }
            }

        }

        /// <summary>
        /// Matches on iScsiName and address only and ignores the port, in line with the port-less
        /// targets built above.
        /// </summary>
        public bool IsExistedInHbaConfiguredStaticTarget(Vim25Api.HostInternetScsiHba iscsHba, Vim25Api.HostInternetScsiHbaStaticTarget checkedTarget)
        {
            foreach (Vim25Api.HostInternetScsiHbaStaticTarget target in iscsHba.configuredStaticTarget)
            {
                if (target.iScsiName == checkedTarget.iScsiName && target.address == checkedTarget.address)
                {
                    return true;
                }
            }
            return false;
        }

        public override string ToString()
        {
            return this.Name;
        }
    }
}
