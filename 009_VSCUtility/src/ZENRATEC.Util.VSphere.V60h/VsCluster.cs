namespace ZENRATEC.Util.VSphere.V60h {
  using Vim25Api;

  // VsCluster (base in VSUtilWplSph.cs)
  // |--VsCluster (V51v)
  //    |--VsCluster (V51h)
  //       |--VsCluster (V60h)

  internal class VsCluster : V51h.VsCluster {
    /// <summary>
    /// Adds no behaviour. VsUtilV60h.CreateCluster returns this type for V60h connections.
    /// </summary>
    public VsCluster(VsUtil vsUtil, ManagedObjectReference vimMor)
      : base(vsUtil, vimMor) {}
  }
}
