namespace ZENRATEC.Util.VSphere.V60h {
  using Vim25Api;

  // VsDatastore (base in VSUtilWplSph.cs)
  // |--VsDatastore (V51v)
  //    |--VsDatastore (V51h)
  //       |--VsDatastore (V60h)
  internal class VsDatastore : V51h.VsDatastore {
    /// <summary>
    /// Inherits the V51h GetSummary, so non-NFS, non-VMFS datastores still return false.
    /// </summary>
    public VsDatastore(VsUtil vsUtil, ManagedObjectReference vimMor)
      : base(vsUtil, vimMor) {}
  }
}
