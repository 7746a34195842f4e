namespace ZENRATEC.Util.VSphere.V41h {
  using Vim25Api;

  // VsHostSystem (base in VSUtilWplSph.cs)
  // |--VsHostSystem (V51v)
  //    |--VsHostSystem (V41v)
  //       |--VsHostSystem (V41h)
  internal class VsHostSystem : V41v.VsHostSystem {
    /// <summary>
    /// Adds no behaviour. VsUtilV41h.GetDatastoreList casts factory results to this type, so the
    /// type must stay.
    /// </summary>
    public VsHostSystem(VsUtil vsUtil, ManagedObjectReference vimMor)
      : base(vsUtil, vimMor) {}
  }
}
