/*
 * Datastore wrapper for vCenter 5.x that fills the base class's cached fields from the datastore's
 * vSphere properties: the summary gives type, name, capacities and a UID parsed from the URL, the
 * host property gives mounted and unmounted host lists, the vm property gives connected and
 * disconnected VM lists, and the info property gives the VMFS info, the extent disk names or the
 * NFS remote. GetIscsiNas builds on the host lists and extent disk names, which it reads through
 * base-class properties, matching each host's iSCSI targets against those disk names.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Vim25Api;


using ZENRATEC.Util.VSphere;

namespace ZENRATEC.Util.VSphere.V51v
{
    internal class VsDatastore : ZENRATEC.Util.VSphere.VsDatastore
    {
        public VsDatastore(VsUtil vsUtil, ManagedObjectReference vimMor)
            : base(vsUtil, vimMor)
        {
        }
        
        public override bool GetHostMountList()
        {
            _mountedHostList = new List<VSphere.VsHostSystem>();
            _unmountedHostList = new List<VSphere.VsHostSystem>();
            DatastoreHostMount[] hostAry = (DatastoreHostMount[])_vsUtil.GetDynamicProperty(_vimMor, "host");
            foreach (DatastoreHostMount host in hostAry)
            {
                ManagedObjectReference hostMor = host.key;
                VsHostSystem vsHost = (VsHostSystem)_vsUtil.CreateHostSystem(hostMor);
                // Uses the mounted flag; the 4.1 subclass uses accessible instead.
                if (host.mountInfo.mounted)
                {
                    _mountedHostList.Add(vsHost);
                }
                else
                {
                    _unmountedHostList.Add(vsHost);
                }
            }
            return true;
        }

        public override bool GetVirtualMachineList()
        {
            _connectedVmList = new List<VSphere.VsVirtualMachine>();
            _disconnectedVmList = new List<VSphere.VsVirtualMachine>();

            ManagedObjectReference[] vmMorAry = (ManagedObjectReference[])_vsUtil.GetDynamicProperty(_vimMor, "vm");
            foreach (ManagedObjectReference vmMor in vmMorAry)
            {
                VsVirtualMachine vsVm = (VsVirtualMachine)_vsUtil.CreatVirtualMachine(vmMor);
                // Connection state comes from the wrapper's IsConnected, not from the vm property
                // itself.
                if (vsVm.IsConnected)
                {
                    _connectedVmList.Add(vsVm);
                }
                else
                {
                    _disconnectedVmList.Add(vsVm);
                }
            }
            return true;
        }

        public override bool GetVmfsDatastoreInfo()
        {
            DatastoreInfo dsInfo = (DatastoreInfo)_vsUtil.GetDynamicProperty(_vimMor, "info");
            // Non-VMFS stores, such as NFS ones, return false and leave the cached info unchanged.
            if (!(dsInfo is VmfsDatastoreInfo))
            {
                return false;
            }
            _VmfsDatastoreInfo = (VmfsDatastoreInfo)dsInfo;
            return true;
        }

        //vmfs only
        public override bool GetExtents()
        {
            // The list is reset before the type check, so a non-VMFS store ends with an empty list
            // and false.
            _scsiDiskNames = new List<string>();
            DatastoreInfo dsInfo = (DatastoreInfo)_vsUtil.GetDynamicProperty(_vimMor, "info");
            if (!(dsInfo is VmfsDatastoreInfo))
            {
                return false;
            }
            VmfsDatastoreInfo vmfsDsInfo = (VmfsDatastoreInfo)dsInfo;
            // One disk name is added per extent; a volume spanning two partitions adds two names,
            // with no de-duplication if both sit on one disk.
            HostScsiDiskPartition[] extents = vmfsDsInfo.vmfs.extent;
            foreach (HostScsiDiskPartition extent in extents)
            {
                _scsiDiskNames.Add(extent.diskName);
            }
            return true;
        }

        //NFS only
        public override bool GetNfsNas()
        {
            // Reset first, so an NFS lookup on a VMFS store leaves an empty list.
            _remoteNasList = new List<VsRemoteNas>();
            DatastoreInfo dsInfo = (DatastoreInfo)_vsUtil.GetDynamicProperty(_vimMor, "info");
            if (!(dsInfo is NasDatastoreInfo))
            {
                return false;
            }
            NasDatastoreInfo nasDsInfo = (NasDatastoreInfo)dsInfo;
            // Always adds exactly one entry, built from the NAS host and path.
            VsRemoteNfs vsRemoteNfs = new VsRemoteNfs();
            vsRemoteNfs.RemoteHost = nasDsInfo.nas.remoteHost;
            vsRemoteNfs.RemotePath = nasDsInfo.nas.remotePath;
            _remoteNasList.Add(vsRemoteNfs);
            return true;
        }

        //iSCSI only
        public override bool GetIscsiNas()
        {
            // Cleared before any check, so each false return leaves the list empty.
            _remoteNasList = new List<VsRemoteNas>();
            if (!IsIscsi)
            {
                return false;
            }
            // There is no VMFS volume mounted, or no device holdring VMFS volume to map qIscss info
            if (MountedHostList.Count == 0 && UnmountedHostList.Count == 0)
            {
                // No host sees the store, so there is nothing to map disk names to targets.
                return false;
            }
            // Every mounted host is asked for the targets behind every extent disk name; a target
            // reached from several hosts is added once per host.
            foreach (VsHostSystem host in MountedHostList)
            {
                foreach (string scsiDiskName in ScsiDiskNames)
                {
                    List<VsRemoteIscsi> vsRemoteIscsiList = host.GetRemoteIscsiByNaa(scsiDiskName);
                    if (vsRemoteIscsiList != null)
                    {
                        foreach (VsRemoteIscsi vsRemoteIscsi in vsRemoteIscsiList)
                        {
                            _remoteNasList.Add(vsRemoteIscsi);
                        }
                    }
                }
            }
            foreach (VsHostSystem host in UnmountedHostList)
            {
                foreach (string scsiDiskName in ScsiDiskNames)
                {
                    List<VsRemoteIscsi> vsRemoteIscsiList = host.GetRemoteIscsiByNaa(scsiDiskName);
                    // Unmounted hosts are scanned too, skipping null lists and null entries.
                    if (vsRemoteIscsiList == null)
                    {
                        continue;
                    }
                    foreach (VsRemoteIscsi vsRemoteIscsi in vsRemoteIscsiList)
                    {
                        if (vsRemoteIscsi != null)
                        {
                            _remoteNasList.Add(vsRemoteIscsi);
                        }
                    }
                }
            }
            // True only when at least one target was found.
            if (_remoteNasList.Count == 0)
            {
                return false;
            }
            return true;
        }

        public override bool GetSummary()
        {
            DatastoreSummary summary = (DatastoreSummary)_vsUtil.GetDynamicProperty(_vimMor, "summary");
            switch (summary.type)
            {
                case "NFS":
                    _type = VsUtil.DsType.NFS;
                    break;
                case "VMFS":
                    _type = VsUtil.DsType.VMFS;
                    break;
                default:
                    return false;
            }
            _uid = GetUidFromUrl(summary.url);
            _name = summary.name;
            _totalCapacity = summary.capacity;
            _freeCapacity = summary.freeSpace;

            return true;
        }

        //ds:///vmfs/volumes/qvolume_0/
        protected virtual string GetUidFromUrl(string url)
        {
            MatchCollection matches = Regex.Matches(url, "^ds:///vmfs/volumes/(?<uid>.+)/$");
            if (matches.Count == 0)
            {
                return null;
            }
            return matches[0].Groups["uid"].Value;
        }
    }
}
