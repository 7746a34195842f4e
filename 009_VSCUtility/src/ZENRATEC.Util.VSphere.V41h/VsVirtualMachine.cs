namespace ZENRATEC.Util.VSphere.V41h  {
  using Vim25Api;

  // VsVirtualMachine (base in VSUtilWplSph.cs)
  // |--VsVirtualMachine (V51v)
  //    |--VsVirtualMachine (V41v)
  //       |--VsVirtualMachine (V41h)
  internal class VsVirtualMachine : V41v.VsVirtualMachine {
    /// <summary>
    /// Adds no behaviour. GetRuntime comes unchanged from the V51v class.
    /// </summary>
    public VsVirtualMachine(VsUtil vsUtil, ManagedObjectReference vimMor)
      : base(vsUtil, vimMor) {}
  }
}
