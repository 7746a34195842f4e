namespace ZENRATEC.Util.VSphere.V60h {
  using Vim25Api;

  // VsVirtualMachine (base in VSUtilWplSph.cs)
  // |--VsVirtualMachine (V51v)
  //    |--VsVirtualMachine (V51h)
  //       |--VsVirtualMachine (V60h)
  internal class VsVirtualMachine : V51h.VsVirtualMachine {
    /// <summary>
    /// Adds no behaviour. GetRuntime comes unchanged from the V51v class.
    /// </summary>
    public VsVirtualMachine(VsUtil vsUtil, ManagedObjectReference vimMor)
      : base(vsUtil, vimMor) {}
  }
}
