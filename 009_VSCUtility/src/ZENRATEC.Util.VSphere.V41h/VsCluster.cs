namespace ZENRATEC.Util.VSphere.V41h {
  using Vim25Api;

  // VsCluster (base in VSUtilWplSph.cs)
  // |--VsCluster (V51v)
  //    |--VsCluster (V41v)
  //       |--VsCluster (V41h)
  internal class VsCluster : V41v.VsCluster {
    /// <summary>
    /// Adds no behaviour. VsUtilV41h.CreateCluster returns this type, so callers get the V41h
    /// cluster.
    /// </summary>
    public VsCluster(VsUtil vsUtil, ManagedObjectReference vimMor)
      : base(vsUtil, vimMor) {}
  }
}
