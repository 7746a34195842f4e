/*
 * Factory overrides that make this utility hand out V60h wrappers. Every list method inherited
 * from V51h and V51v builds its objects through these, so, for example, hosts from
 * GetHostSystemList use the V60h iSCSI listing. Each call returns a new wrapper.
 */
namespace ZENRATEC.Util.VSphere.V60h {
  // VsUtil (base in VSUtilWplSph.cs)
  // |--VsUtilV51v
  //    |--VsUtilV51h
  //       |--VsUtilV60h
  internal class VsUtilV60h : V51h.VsUtilV51h {
    public VsUtilV60h(AppUtil.ExtendedAppUtil cb, string uid) : base(cb, uid) {}

    public override VSphere.VsVirtualMachine CreatVirtualMachine(Vim25Api.ManagedObjectReference vimMor) {
      return new VsVirtualMachine(this, vimMor);
    }

    public override VSphere.VsDatastore CreateDatastore(Vim25Api.ManagedObjectReference vimMor) {
      return new VsDatastore(this, vimMor);
    }

    public override VSphere.VsHostSystem CreateHostSystem(Vim25Api.ManagedObjectReference vimMor) {
      return new VsHostSystem(this, vimMor);
    }

    public override VSphere.VsCluster CreateCluster(Vim25Api.ManagedObjectReference vimMor) {
      return new VsCluster(this, vimMor);
    }

    public override VSphere.VsDatacenter CreateDatacenter(Vim25Api.ManagedObjectReference vimMor) {
      return new VsDatacenter(this, vimMor);
    }
  }
}
