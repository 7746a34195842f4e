namespace ZENRATEC.Util.VSphere.V60v {
  // VsDatastore (base in VSUtilWplSph.cs)
  // |--VsDatastore (V51v)
  //    |--VsDatastore (V60v)
  internal class VsDatastore : V51v.VsDatastore {
    /// <summary>
    /// Adds no behaviour. The V51v datastore is used as it stands.
    /// </summary>
    public VsDatastore(VsUtil vsUtil, Vim25Api.ManagedObjectReference vimMor)
      : base(vsUtil, vimMor) {}
  }
}
