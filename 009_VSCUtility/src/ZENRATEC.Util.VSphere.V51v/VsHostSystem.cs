/*
 * Reads host configuration through the utility's property calls into the fields of the base host
 * wrapper, and each Get method replaces its field and returns true unless an exception escapes.
 * GetRemoteIscsiList turns multipath entries into iSCSI records, and for paths not in service it
 * takes the address from the matching adapter's static targets. CreateIscsiDatastore sends its
 * requests to DsSystemMor.
 */
namespace ZENRATEC.Util.VSphere.V51v {
  using Vim25Api;

  // VsHostSystem (base in VSUtilWplSph.cs)
  // |--VsHostSystem (V51v)
  //    |--VsHostSystem (V51h)
  internal class VsHostSystem : VSphere.VsHostSystem {
    public VsHostSystem(VsUtil vsUtil, ManagedObjectReference vimMor)
      : base(vsUtil, vimMor) {}

    public override bool GetDatastoreSystem() {
      _dsSystemMor = _vsUtil.GetMorProperty(_vimMor, "configManager.datastoreSystem");
      return true;
    }

    public override bool GetStorageSystem() {
      _storageSystemMor = _vsUtil.GetMorProperty(_vimMor, "configManager.storageSystem");
      return true;
    }

    /// <summary>
    /// Rebuilds the list from scratch and adds one record per iSCSI path, so a LUN reachable over
    /// two paths yields two records; other transports are ignored.
    /// </summary>
    public override bool GetRemoteIscsiList() {
      _remoteIscsiList = new System.Collections.Generic.List<VsRemoteIscsi>();
      HostMultipathInfo multipathInfo = (HostMultipathInfo)_vsUtil.GetDynamicProperty(
                                          _vimMor, "config.storageDevice.multipathInfo");
      foreach (HostMultipathInfoLogicalUnit lun in multipathInfo.lun) {
        foreach (HostMultipathInfoPath path in lun.path) {
          HostTargetTransport transport = path.transport;
          if (transport is HostInternetScsiTargetTransport) {
            System.Text.RegularExpressions.MatchCollection ms;
            // Greedy groups split a name such as "iqn.init-0a1b,iqn.tgt,t,1-naa.600a" into
            // initiator "iqn.init-0a1b", target "iqn.tgt" and naa "naa.600a". A name lacking three
            // commas followed by a hyphen does not match and is skipped.
            ms = System.Text.RegularExpressions.Regex.Matches(path.name,
                  "^(?<initiatorIQN>.+),(?<targetIQN>.+),.+,.+-(?<naa>.+)$");
            if (ms.Count == 0) {
              continue;
            }
            VsRemoteIscsi ri = new VsRemoteIscsi();
            string tmpIQN = ms[0].Groups["initiatorIQN"].Value;
            // Cuts at the last hyphen, so "iqn.init-0a1b" becomes "iqn.init". With no hyphen,
            // LastIndexOf returns -1 and Substring throws.
            ri.InitiatorIQN = tmpIQN.Substring(0, tmpIQN.LastIndexOf("-"));
            ri.TargetIQN = ms[0].Groups["targetIQN"].Value;
            ri.Naa = ms[0].Groups["naa"].Value;
            // For dead or unknown paths, host and port come from the static target with the same
            // target IQN. The last match wins, no match leaves them unset, and Adapter is never
            // set on this branch.
            if (path.state == "dead" || path.state == "unknown") {
              HostInternetScsiHba tmpHba = GetIscsiHba(ri.InitiatorIQN);
              HostInternetScsiHbaStaticTarget [] statciTargets = tmpHba.configuredStaticTarget;
              foreach (HostInternetScsiHbaStaticTarget st in statciTargets) {
                if (st.iScsiName == ri.TargetIQN) {
                  ri.RemoteHost = st.address;
                  ri.RemotePort = st.port;
                }
              }
            }
            else {
              HostInternetScsiTargetTransport tmpTs = (HostInternetScsiTargetTransport)transport;
              ri.Adapter = path.adapter;
              ms = System.Text.RegularExpressions.Regex.Matches(tmpTs.address[0],
                      "^(?<remoteHost>.+):(?<remotePort>.+)$");
              if (ms.Count == 0) {
                continue;
              }
              ri.RemoteHost = ms[0].Groups["remoteHost"].Value;
              ri.RemotePort = int.Parse(ms[0].Groups["remotePort"].Value);
            }
            _remoteIscsiList.Add(ri);
          }
        }
      }
      return true;
    }

    /// <summary>
    /// Keeps only the iSCSI adapters from the host's adapter array and replaces any earlier list.
    /// </summary>
    public override bool GetHostInternetScsiHbaList() {
      _iscsiHbaList = new System.Collections.Generic.List<HostInternetScsiHba>();
      HostHostBusAdapter [] hbas = (HostHostBusAdapter[])_vsUtil.GetDynamicProperty(
                                    _vimMor, "config.storageDevice.hostBusAdapter");
      foreach (HostHostBusAdapter hba in hbas) {
        if (hba is HostInternetScsiHba) {
          _iscsiHbaList.Add((hba as HostInternetScsiHba));
        }
      }
      return true;
    }

    public override bool GetRuntime() {
      _runtime = (HostRuntimeInfo)_vsUtil.GetDynamicProperty(_vimMor, "runtime");
      return true;
    }

    public override bool GetIpList() {
      // Console NICs come before ordinary ones, and a null array is skipped. One address is added
      // per NIC with no check for repeats.
      _ipList = new System.Collections.Generic.List<string>();

      ManagedObjectReference netMor = _vsUtil.GetMorProperty(_vimMor, "configManager.networkSystem");
      HostNetworkInfo networkInfo = (HostNetworkInfo)_vsUtil.GetDynamicProperty(netMor, "networkInfo");

      System.Collections.Generic.List<HostVirtualNic> nics =
        new System.Collections.Generic.List<HostVirtualNic>();
      if (networkInfo.consoleVnic != null) {
        nics.AddRange(networkInfo.consoleVnic);
      }
      if (networkInfo.vnic != null) {
        nics.AddRange(networkInfo.vnic);
      }

      foreach (HostVirtualNic vnic in nics) {
        _ipList.Add(vnic.spec.ip.ipAddress);
      }
      return true;
    }

    public override bool GetVersion() {
      _version = (string)_vsUtil.GetDynamicProperty(
                                    _vimMor, "summary.config.product.version");
      return true;
    }

    /// <summary>
    /// Creates a VMFS datastore named dsName on the device found for targetIqn, using the first
    /// create option offered. Any exception, including one from an empty option array, yields null.
    /// </summary>
    public override ManagedObjectReference CreateIscsiDatastore(string dsName, string targetIqn) {
      try {
        int blockSize = 5;
        VmfsDatastoreOption[] options = _vsUtil.VimSvc.QueryVmfsDatastoreCreateOptions(
                                          DsSystemMor, GetDevicePathForCreateVmfs(targetIqn),
                                          blockSize, true);
        VmfsDatastoreCreateSpec spec = (VmfsDatastoreCreateSpec)options[0].spec;
        spec.vmfs.volumeName = dsName;

        return _vsUtil.VimSvc.CreateVmfsDatastore(DsSystemMor, spec);
      }
      catch (System.Exception ex) {
        ex.ToString();
        return null;
      }
    }
  }
}
