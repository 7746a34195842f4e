namespace ZENRATEC.Util.VSphere.V41v {
  using Vim25Api;

  // VsCluster (base in VSUtilWplSph.cs)
  // |--VsCluster (V51v)
  //    |--VsCluster (V41v)
  internal class VsCluster : V51v.VsCluster {
    /// <summary>
    /// Adds no behaviour. VsUtilV41v.CreateCluster returns this type for V41v connections.
    /// </summary>
    public VsCluster(VsUtil vsUtil, ManagedObjectReference vimMor)
      : base(vsUtil, vimMor) {}
  }
}
