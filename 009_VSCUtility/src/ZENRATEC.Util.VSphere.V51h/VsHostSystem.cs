namespace ZENRATEC.Util.VSphere.V51h {
  using Vim25Api;
  // VsHostSystem (base in VSUtilWplSph.cs)
  // |--VsHostSystem (V51v)
  //    |--VsHostSystem (V51h)
  internal class VsHostSystem : V51v.VsHostSystem {
    /// <summary>
    /// Adds no behaviour. Everything is inherited from the V51v host system.
    /// </summary>
    public VsHostSystem(VsUtil vsUtil, ManagedObjectReference vimMor)
      : base(vsUtil, vimMor) {}
  }
}
