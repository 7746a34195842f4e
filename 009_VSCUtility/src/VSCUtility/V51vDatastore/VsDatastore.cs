namespace ZENRATEC.Util.VSphere.V51v {
  // VsDatastore (base in VSUtilWplSph.cs)
  // |--VsDatastore (V51v)
  internal class VsDatastore : VSphere.VsDatastore {
    /// <summary>
    /// Only forwards to the base constructor. This level adds no behaviour of its own.
    /// </summary>
    public VsDatastore(VsUtil vsUtil, Vim25Api.ManagedObjectReference vimMor)
      : base(vsUtil, vimMor) {}
  }
}
