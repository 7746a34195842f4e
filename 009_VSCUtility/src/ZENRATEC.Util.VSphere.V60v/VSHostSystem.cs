/*
 * Builds the host's list of remote iSCSI targets from its storage-device configuration. The method
 * walks each LUN's multipath paths and keeps only active paths that use iSCSI transport. For each
 * one it joins in the initiator name from the matching iSCSI adapter and the disk's canonical
 * name. Any failure leaves an empty list and reports false.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ZENRATEC.Util.VSphere.V60v {
    internal class VsHostSystem : V51v.VsHostSystem {
        public VsHostSystem(VsUtil vsUtil, Vim25Api.ManagedObjectReference vimMor) : base(vsUtil, vimMor) { }

        public override bool GetRemoteIscsiList() {
            // Reset first, so that results from an earlier call never mix with this one.
            _remoteIscsiList = new List<VsRemoteIscsi>();
            try
            {
                // All data comes from this one property fetch. The adapters and SCSI LUNs used
                // below are looked up in the same snapshot.
                var storageDeviceInfo = (Vim25Api.HostStorageDeviceInfo)_vsUtil.GetDynamicProperty(_vimMor, "config.storageDevice");
                var multipathInfo = storageDeviceInfo.multipathInfo;
                // A missing multipath section or path array throws here, which the catch turns
                // into an empty list and false.
                foreach (var l in multipathInfo.lun)
                {
                    foreach (var p in l.path)
                    {
                        // Each active path to a LUN adds its own entry, so a LUN reached through
                        // two active iSCSI paths appears twice.
                        if (p.state.Equals("active"))
                        {
                            var naa = l.id;
                            var transport = p.transport;
                            if (transport is Vim25Api.HostInternetScsiTargetTransport)
                            {
                                var iscsiTransport = (Vim25Api.HostInternetScsiTargetTransport)transport;
                                var vsRemoteIscsi = new VsRemoteIscsi();
                                vsRemoteIscsi.Adapter = p.adapter;
                                vsRemoteIscsi.TargetIQN = iscsiTransport.iScsiName;
                                var remoteAddressMatches = Regex.Matches(iscsiTransport.address[0], @"^(?<remoteHost>.+):(?<remotePort>.+)$");
                                if (remoteAddressMatches.Count != 0)
                                {
                                    vsRemoteIscsi.RemoteHost = remoteAddressMatches[0].Groups["remoteHost"].Value;
                                    // A port that is not numeric makes int.Parse throw, and that
                                    // clears the whole list rather than skipping one entry.
                                    vsRemoteIscsi.RemotePort = int.Parse(remoteAddressMatches[0].Groups["remotePort"].Value);
                                    foreach (var h in storageDeviceInfo.hostBusAdapter)
                                    {
                                        if (h is Vim25Api.HostInternetScsiHba)
                                        {
                                            var hba = (Vim25Api.HostInternetScsiHba)h;
                                            // The path's adapter key selects the HBA. If none
                                            // matches, InitiatorIQN stays unset.
                                            if (hba.key == vsRemoteIscsi.Adapter)
                                            {
                                                vsRemoteIscsi.InitiatorIQN = hba.iScsiName;
                                            }
                                        }
                                    }
                                    foreach (var l2 in storageDeviceInfo.scsiLun)
                                    {
                                        if (l2 is Vim25Api.HostScsiDisk)
                                        {
                                            var disk = (Vim25Api.HostScsiDisk)l2;
                                            // The LUN id from the multipath data is compared with
                                            // the disk uuid to find the device's canonical name.
                                            if (disk.uuid == naa)
                                            {
                                                vsRemoteIscsi.Naa = disk.canonicalName;
                                            }
                                        }
                                    }
                                    _remoteIscsiList.Add(vsRemoteIscsi);
                                }
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception)
            {
                // Rebuilt here because the list may already hold partial results when an exception
                // is thrown.
                _remoteIscsiList = new List<VsRemoteIscsi>();
                return false;
            }
        }
    }
}
