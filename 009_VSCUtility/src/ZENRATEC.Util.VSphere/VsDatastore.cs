/*
 * Lazily loaded view of a datastore. Each public property checks its backing field against a
 * marker value (null, -1 or DsType.Unknow) and, on first access, calls one of the abstract Get*
 * loaders that a subclass implements to fill that field. Several properties share one loader:
 * GetSummary fills type, UID and both capacities, and GetHostMountList fills both host lists. Host
 * and VM membership tests are built on those cached lists, and iSCSI target lookups combine the
 * datastore's SCSI disk names with VsHostSystem.GetRemoteIscsiByNaa. The loaders' bool results are
 * ignored, so a loader that leaves its field at the marker value is called again on the next
 * access.
 */
using System;
using System.Collections.Generic;

namespace ZENRATEC.Util.VSphere
{
    public abstract class VsDatastore: VsObject
    {
        /// <summary>
        /// These are the not-yet-loaded markers: Unknow here, null for references and lists, and -1
        /// for the two capacities. Each getter below compares its field with its own marker before
        /// calling a loader.
        /// </summary>
        protected VsUtil.DsType _type = VsUtil.DsType.Unknow;
        protected string _uid = null;
        protected decimal _totalCapacity = -1;
        protected decimal _freeCapacity = -1;
        protected Vim25Api.VmfsDatastoreInfo _VmfsDatastoreInfo = null;
        protected List<string> _scsiDiskNames = null;
        protected List<VsHostSystem> _mountedHostList = null;
        protected List<VsHostSystem> _unmountedHostList = null;
        protected List<VsRemoteNas> _remoteNasList = null;
        protected List<VsVirtualMachine> _connectedVmList = null;
        protected List<VsVirtualMachine> _disconnectedVmList = null;

        /// <summary>
        /// A subclass implements these loaders, and each is expected to fill the matching protected
        /// fields above.
        /// </summary>
        public abstract bool GetHostMountList();
        public abstract bool GetVirtualMachineList();
        public abstract bool GetSummary();
        public abstract bool GetVmfsDatastoreInfo();
        public abstract bool GetExtents();
        public abstract bool GetNfsNas();
        public abstract bool GetIscsiNas();

        protected VsDatastore(VsUtil vsUtil, Vim25Api.ManagedObjectReference vimMor)
            : base(vsUtil, vimMor)
        {
        }

        /// <summary>
        /// Compares by UID, so the call can trigger GetSummary when the UID is not loaded yet.
        /// </summary>
        public bool Equals(string uid)
        {
            return this.UID == uid;
        }

        public VsUtil.DsType Type
        {
            get
            {
                if (_type.Equals(VsUtil.DsType.Unknow))
                {
                    this.GetSummary();
                }
                return _type;
            
            }
        }

        public string UID
        {
            get { 
                if( _uid == null) {
                    this.GetSummary();
                }
                return _uid;
            
            }
        }

        public decimal TotalCapacity
        {
            get
            {
                if (_totalCapacity == -1)
                {
                    this.GetSummary();
                }
                return _totalCapacity;
            }
        }

        public decimal FreeCapacity
        {
            get
            {
                if (_freeCapacity == -1)
                {
                    this.GetSummary();
                }
                return _freeCapacity;
            }
        }

        /// <summary>
        /// Loads the VMFS info on first access and reads the major version from its vmfs part.
        /// </summary>
        public int VmfsMajorVersion
        {
            get
            {
                if (_VmfsDatastoreInfo == null)
                {
                    this.GetVmfsDatastoreInfo();
                }
                return _VmfsDatastoreInfo.vmfs.majorVersion;
            }
        }

        public List<string> ScsiDiskNames
        {
            get
            {
                if( _scsiDiskNames == null)
                {
                    this.GetExtents();
                }
                return _scsiDiskNames;
            }
        }

        /// <summary>
        /// Only the first disk name decides, because the loop returns on its first pass. A first
        /// name starting with "naa." gives true, and an empty disk list gives false.
        /// </summary>
        public bool IsIscsi
        {
            get
            {
                foreach (string diskName in this.ScsiDiskNames)
                {
                    return diskName.StartsWith("naa.");
                }
                return false;
            }
        }

        /// <summary>
        /// MountedHostList and UnmountedHostList are both filled by a single GetHostMountList call,
        /// whichever of the two is read first.
        /// </summary>
        public List<VsHostSystem> MountedHostList
        {
            get
            {
                if(_mountedHostList == null)
                {
                    this.GetHostMountList();
                }
                return _mountedHostList;
            }
        }

        public List<VsHostSystem> UnmountedHostList
        {
            get
            {
                if (_unmountedHostList == null)
                {
                    this.GetHostMountList();
                }
                return _unmountedHostList;
            }
        }

        /// <summary>
        /// Reads MountedHostList, so it may load both host lists. It is true when at least one host
        /// mounts the datastore.
        /// </summary>
        public bool IsMounted
        {
            get
            {
                return this.MountedHostList.Count > 0;
            }
        }

        /// <summary>
        /// A host is checked directly. A cluster or datacenter is true as soon as one host in its
        /// HostSystemList is in the unmounted list. Any other object type gives false.
        /// </summary>
        public bool IsUnmountedOnVsObject(VsObject vsObj)
        {
            if (vsObj is VsHostSystem)
            {
                return this.IsUnmountedOnHost(vsObj as VsHostSystem);
            }
            if (vsObj is VsCluster)
            {
                VsCluster cluster = vsObj as VsCluster;
                foreach (VsHostSystem hs in cluster.HostSystemList)
                {
                    if (this.IsUnmountedOnHost(hs))
                    {
                        return true;
                    }
                }
                return false;
            }
            if (vsObj is VsDatacenter)
            {
                VsDatacenter datacenter = vsObj as VsDatacenter;
                foreach (VsHostSystem hs in datacenter.HostSystemList)
                {
                    if (this.IsUnmountedOnHost(hs))
                    {
                        return true;
                    }
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Matches hosts through VsObject.Equals, which compares only the reference Value strings,
        /// so two separate wrapper instances for the same host match.
        /// </summary>
        public bool IsUnmountedOnHost(VsHostSystem hs)
        {
            return this.UnmountedHostList.FindIndex(delegate(VsHostSystem h) {
                return h.Equals(hs);
            }) >= 0;
        }

        public bool IsMountedOnHost(VsHostSystem hs)
        {
            return this.MountedHostList.FindIndex(delegate(VsHostSystem h)
            {
                return h.Equals(hs);
            }) >= 0;
        }

        /// <summary>
        /// Uses the Equals overload that takes a raw reference, which also compares only its Value.
        /// </summary>
        public bool IsMountedOnHostByVimMor(Vim25Api.ManagedObjectReference vimMor)
        {
            return this.MountedHostList.FindIndex(delegate(VsHostSystem hs)
            {
                return hs.Equals(vimMor);
            }) >= 0;
        }

        /// <summary>
        /// Matches by display name through EqualsEntryName, which may fetch each host's name on
        /// first use.
        /// </summary>
        public bool IsMountedOnHostByPluginMorName(string entryName)
        {
            return this.MountedHostList.FindIndex(delegate(VsHostSystem hs)
            {
                return hs.EqualsEntryName(entryName);
            }) >= 0;
        }

        /// <summary>
        /// Picks the loader by datastore type: NFS uses GetNfsNas and VMFS uses GetIscsiNas. Any
        /// other type gets a new empty list that is not cached, so later reads take this branch
        /// again.
        /// </summary>
        public List<VsRemoteNas> RemoteNasList
        {
            get
            {
                if (_remoteNasList == null)
                {
                    if (this.Type.Equals(VsUtil.DsType.NFS))
                    {
                        this.GetNfsNas();
                    }
                    else if (this.Type.Equals(VsUtil.DsType.VMFS))
                    {
                        this.GetIscsiNas();
                    }
                    else
                    {
                        return new List<VsRemoteNas>(); // Unknow type..
                    }
                }
                return _remoteNasList;
            }
        }

        /// <summary>
        /// Returns the distinct RemoteHost values in first-seen order. For example, entries for
        /// hosts A, B, A give [A, B]. A new list is built on every read.
        /// </summary>
        public List<string> RemoteNasHost
        {
            get
            {
                List<string> rnhList = new List<string>();
                foreach (VsRemoteNas rn in this.RemoteNasList)
                {
                    if (!rnhList.Contains(rn.RemoteHost))
                    {
                        rnhList.Add(rn.RemoteHost);
                    }
                }
                return rnhList;
            }
        }

        /// <summary>
        /// Returns null for NFS datastores. Otherwise it collects, without duplicates, the target
        /// IQNs that appear both in this datastore's RemoteNasList (each entry cast to
        /// VsRemoteIscsi) and in the host's iSCSI paths for the first SCSI disk name. Example:
        /// datastore targets T1 and T2 and host paths with T2 and T3 give [T2].
        /// </summary>
        public List<string> getRemoteIscsiTargetIqnByHost(VsHostSystem hs)
        {
            if (this.Type.Equals(VsUtil.DsType.NFS))
            {
                return null;
            }

            List<string> tIqnList = new List<string>();
            foreach (VsRemoteNas rn in this.RemoteNasList)
            {
                VsRemoteIscsi remoteIscsi = rn as VsRemoteIscsi;
                // The host lookup uses only ScsiDiskNames[0], so at least one disk name is needed.
                // The same lookup runs again for every RemoteNas entry.
                foreach (VsRemoteIscsi ri in hs.GetRemoteIscsiByNaa(this.ScsiDiskNames[0]))
                {
                    if (remoteIscsi.TargetIQN.Equals(ri.TargetIQN) && !tIqnList.Contains(remoteIscsi.TargetIQN))
                    {
                        tIqnList.Add(remoteIscsi.TargetIQN);
                    }
                }
            }

            return tIqnList;
        }

        /// <summary>
        /// Both VM lists are filled by the shared GetVirtualMachineList loader, in the same way as
        /// the two host lists.
        /// </summary>
        public List<VsVirtualMachine> ConnectedVirtualMachineList
        {
            get
            {
                if(_connectedVmList == null)
                {
                    this.GetVirtualMachineList();
                }
                return _connectedVmList;
            }
        }
        public List<VsVirtualMachine> DisconnectedVirtualMachineList
        {
            get
            {
                if (_disconnectedVmList == null)
                {
                    this.GetVirtualMachineList();
                }
                return _disconnectedVmList;
            }
        }

        /// <summary>
        /// Asks the vSphere service to refresh storage info for this datastore. The fields cached
        /// on this object are not reset.
        /// </summary>
        public void RefreshDatastoreStorageInfo()
        {
            _vsUtil.VimSvc.RefreshDatastoreStorageInfo(_vimMor);
        }

        /// <summary>
        /// Formats the name followed by the converted type in parentheses. Reading Type may trigger
        /// GetSummary.
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0} ({1})", this.Name, VsUtil.ConvertToDatastoreTypeString(this.Type));
        }
    }
}
