namespace ZENRATEC.Util.VSphere.V41v {
  using Vim25Api;

  // VsVirtualMachine (base in VSUtilWplSph.cs)
  // |--VsVirtualMachine (V51v)
  //    |--VsVirtualMachine (V41v)
  internal class VsVirtualMachine : V51v.VsVirtualMachine {
    /// <summary>
    /// Adds no behaviour. GetRuntime comes unchanged from the V51v class.
    /// </summary>
    public VsVirtualMachine(VsUtil vsUtil, ManagedObjectReference vimMor)
      : base(vsUtil, vimMor) {}
  }
}
