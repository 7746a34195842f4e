namespace ZENRATEC.Util.VSphere.V51v {
  using Vim25Api;

  // VsDatacenter (base in VSUtilWplSph.cs)
  // |--VsDatacenter (V51v)
  internal class VsDatacenter : VSphere.VsDatacenter {
    /// <summary>
    /// Adds no behaviour. This is the root of the derived datacenter chain.
    /// </summary>
    public VsDatacenter(VsUtil vsUtil, ManagedObjectReference vimMor)
      : base(vsUtil, vimMor) {}
  }
}
