/*
 * Overrides the inherited iSCSI datastore creation: the options query gets 3 and false instead of
 * 5 and true, and any exception reaches the caller instead of becoming a null result.
 */
namespace ZENRATEC.Util.VSphere.V41v {
  using Vim25Api;
  // VsHostSystem (base in VSUtilWplSph.cs)
  // |--VsHostSystem (V51v)
  //    |--VsHostSystem (V41v)
  internal class VsHostSystem : V51v.VsHostSystem {
    public VsHostSystem(VsUtil vsUtil, ManagedObjectReference vimMor)
      : base(vsUtil, vimMor) {}

    public override ManagedObjectReference CreateIscsiDatastore(string dsName, string targetIqn) {
      int blockSize = 3;
      VmfsDatastoreOption[] options = _vsUtil.VimSvc.QueryVmfsDatastoreCreateOptions(
                                        DsSystemMor, GetDevicePathForCreateVmfs(targetIqn),
                                        blockSize, false);
      // Only the first option returned is used, and an empty options array throws here.
      VmfsDatastoreCreateSpec spec = (VmfsDatastoreCreateSpec)options[0].spec;
      spec.vmfs.volumeName = dsName;

      return _vsUtil.VimSvc.CreateVmfsDatastore(DsSystemMor, spec);
    }
  }
}
