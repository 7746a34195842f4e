/*
 * Fills a datastore wrapper's fields from its summary property in one read, accepting only NFS and
 * VMFS datastores.
 */
namespace ZENRATEC.Util.VSphere.V51h {
  using Vim25Api;
  // VsDatastore (base in VSUtilWplSph.cs)
  // |--VsDatastore (V51v)
  //    |--VsDatastore (V51h)
  internal class VsDatastore : V51v.VsDatastore {
    public VsDatastore(VsUtil vsUtil, ManagedObjectReference vimMor)
      : base(vsUtil, vimMor) {}

    public override bool GetSummary() {
      DatastoreSummary ds = (DatastoreSummary)_vsUtil.GetDynamicProperty(_vimMor, "summary");
      switch (ds.type) {
      case "NFS":
        _type = VsUtil.DsType.NFS;
        break;
      case "VMFS":
        _type = VsUtil.DsType.VMFS;
        break;
      // Any other type string returns false before uid, name and capacities are assigned, so those
      // fields keep whatever values they held before.
      default:
        return false;
      }

      _uid = _vimMor.Value;
      _name = ds.name;
      _totalCapacity = ds.capacity;
      _freeCapacity  = ds.freeSpace;
      return true;
    }
  }
}
