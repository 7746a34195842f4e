namespace ZENRATEC.Util.VSphere.V41v {
  using Vim25Api;

  // VsDatacenter (base in VSUtilWplSph.cs)
  // |--VsDatacenter (V51v)
  //    |--VsDatacenter (V41v)
  internal class VsDatacenter : V51v.VsDatacenter {
    /// <summary>
    /// Adds no behaviour. VsUtilV41v.CreateDatacenter returns this type for V41v connections.
    /// </summary>
    public VsDatacenter(VsUtil vsUtil, ManagedObjectReference vimMor)
      : base(vsUtil, vimMor) {}
  }
}
