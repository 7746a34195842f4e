namespace ZENRATEC.Util.VSphere.V51h {
  using Vim25Api;

  // VsVirtualMachine (base in VSUtilWplSph.cs)
  // |--VsVirtualMachine (V51v)
  //    |--VsVirtualMachine (V51h)
  internal class VsVirtualMachine : V51v.VsVirtualMachine {
    /// <summary>
    /// Adds no behaviour. This is the base that the V60h virtual machine extends.
    /// </summary>
    public VsVirtualMachine(VsUtil vsUtil, ManagedObjectReference vimMor)
      : base(vsUtil, vimMor) {}
  }
}
