namespace ZENRATEC.Util.VSphere.V51h {
  using Vim25Api;

  // VsCluster (base in VSUtilWplSph.cs)
  // |--VsCluster (V51v)
  //    |--VsCluster (V51h)
  internal class VsCluster : V51v.VsCluster {
    /// <summary>
    /// Adds no behaviour. This is the base that the V60h cluster extends.
    /// </summary>
    public VsCluster(VsUtil vsUtil, ManagedObjectReference vimMor)
      : base(vsUtil, vimMor) {}
  }
}
