namespace ZENRATEC.Util.VSphere.V51v {
  using Vim25Api;

  // VsCluster (base in VSUtilWplSph.cs)
  // |--VsCluster (V51v)
  internal class VsCluster : VSphere.VsCluster {
    /// <summary>
    /// Adds no behaviour. This is the root of the V41v, V41h, V51h and V60h cluster chain.
    /// </summary>
    public VsCluster(VsUtil vsUtil, ManagedObjectReference vimMor)
      : base(vsUtil, vimMor) {}
  }
}
