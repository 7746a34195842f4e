namespace ZENRATEC.Util.VSphere.V60h {
  using Vim25Api;

  // VsDatacenter (base in VSUtilWplSph.cs)
  // |--VsDatacenter (V51v)
  //    |--VsDatacenter (V51h)
  //       |--VsDatacenter (V60h)

  internal class VsDatacenter : V51h.VsDatacenter {
    /// <summary>
    /// Adds no behaviour. VsUtilV60h.CreateDatacenter returns this type for V60h connections.
    /// </summary>
    public VsDatacenter(VsUtil vsUtil, ManagedObjectReference vimMor)
      : base(vsUtil, vimMor) {}
  }
}
