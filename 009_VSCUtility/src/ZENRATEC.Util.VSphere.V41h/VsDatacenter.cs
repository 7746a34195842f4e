namespace ZENRATEC.Util.VSphere.V41h {
  using Vim25Api;

  // VsDatacenter (base in VSUtilWplSph.cs)
  // |--VsDatacenter (V51v)
  //    |--VsDatacenter (V41v)
  //       |--VsDatacenter (V41h)
  internal class VsDatacenter : V41v.VsDatacenter {
    /// <summary>
    /// Adds no behaviour. VsUtilV41h.CreateDatacenter returns this type for V41h connections.
    /// </summary>
    public VsDatacenter(VsUtil vsUtil, ManagedObjectReference vimMor)
      : base(vsUtil, vimMor) {}
  }
}
