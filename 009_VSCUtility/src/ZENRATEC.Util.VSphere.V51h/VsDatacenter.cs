namespace ZENRATEC.Util.VSphere.V51h {
  using Vim25Api;

  // VsDatacenter (base in VSUtilWplSph.cs)
  // |--VsDatacenter (V51v)
  //    |--VsDatacenter (V51h)
  internal class VsDatacenter : V51v.VsDatacenter {
    /// <summary>
    /// Adds no behaviour. This is the base that the V60h datacenter extends.
    /// </summary>
    public VsDatacenter(VsUtil vsUtil, ManagedObjectReference vimMor)
      : base(vsUtil, vimMor) {}
  }
}
