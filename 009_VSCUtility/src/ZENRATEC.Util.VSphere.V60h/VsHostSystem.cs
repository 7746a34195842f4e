namespace ZENRATEC.Util.VSphere.V60h {

  using System.Collections.Generic;
  using System.Text.RegularExpressions;

  using Vim25Api;

  // VsHostSystem (base in VSUtilWplSph.cs)
  // |--VsHostSystem (V51v)
  //    |--VsHostSystem (V51h)
  //       |--VsHostSystem (V60h)

  internal class VsHostSystem : V51h.VsHostSystem {
    public VsHostSystem(VsUtil vsUtil, ManagedObjectReference vimMor)
      : base(vsUtil, vimMor) {}

    /// <summary>
    /// Reads config.storageDevice once and uses structured fields instead of parsing path names.
    /// </summary>
    public override bool GetRemoteIscsiList() {
      _remoteIscsiList = new List<VsRemoteIscsi>();
      try {
        HostStorageDeviceInfo config =
          (HostStorageDeviceInfo)_vsUtil.GetDynamicProperty(_vimMor, "config.storageDevice");
        HostMultipathInfo multipathInfo = config.multipathInfo;

        foreach (HostMultipathInfoLogicalUnit lun in multipathInfo.lun) {
          // Only the first path is checked. A LUN whose first path is not active is skipped even
          // if another path is active.
          if (!lun.path[0].state.Equals("active")) {
          continue;
          // Only iscsi can reach here.
          // Dead path or other iscsi remote target(s) have no transport
          }
          // The LUN id is matched against HostScsiDisk.uuid below to get the canonical name.
          string id = lun.id;
          HostTargetTransport transport = lun.path[0].transport;
          if (transport is HostInternetScsiTargetTransport) {
            HostInternetScsiTargetTransport tcp = (HostInternetScsiTargetTransport)transport;
            VsRemoteIscsi ri = new VsRemoteIscsi();
            ri.Adapter = lun.path[0].adapter;
            ri.TargetIQN = tcp.iScsiName;

            MatchCollection ms;
            ms = Regex.Matches(tcp.address[0],
                               "^(?<remoteHost>.+):(?<remotePort>.+)$");
            if (ms.Count == 0) {
              continue;
            }
            ri.RemoteHost = ms[0].Groups ["remoteHost"].Value;
            ri.RemotePort = int.Parse(ms[0].Groups ["remotePort"].Value);

            // Get InitiatorIQN
            foreach (HostHostBusAdapter hba in config.hostBusAdapter) {
              if (hba is HostInternetScsiHba) {
                HostInternetScsiHba iscsiHba = (HostInternetScsiHba)hba;
                if (iscsiHba.key == ri.Adapter) {
                  ri.InitiatorIQN = iscsiHba.iScsiName;
                }
              }
            }

            // Get Naa
            foreach (ScsiLun scsiLun in config.scsiLun) {
              if (scsiLun is HostScsiDisk) {
                HostScsiDisk scsiDisk = (HostScsiDisk)scsiLun;
                if (scsiDisk.uuid == id) {
                  ri.Naa = scsiDisk.canonicalName;
                }
              }
            }

            _remoteIscsiList.Add(ri);
          }
        }
        return true;
      }
      catch (System.Exception) {
        // An exception happens, when the remote target is in dead path.
        // We do not add this to the list, due to we are taking care of
        // the active devices only.
        _remoteIscsiList = new List<VsRemoteIscsi>();
        // Any exception discards partial results, leaving an empty list.
        return false;
      }
    }
  }
}
