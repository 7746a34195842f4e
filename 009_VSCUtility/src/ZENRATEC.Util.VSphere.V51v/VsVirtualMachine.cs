/*
 * Overrides the runtime read so that it also wraps the host currently running the VM. The wrapper
 * comes from the utility's CreateHostSystem, so its class matches the utility's version.
 */
namespace ZENRATEC.Util.VSphere.V51v {
  using Vim25Api;

  // VsVirtualMachine (base in VSUtilWplSph.cs)
  // |--VsVirtualMachine (V51v)
  internal class VsVirtualMachine : VSphere.VsVirtualMachine {
    public VsVirtualMachine(VsUtil vsUtil, ManagedObjectReference vimMor)
      : base(vsUtil, vimMor) {}

    public override bool GetRuntime() {
      _runtime = (VirtualMachineRuntimeInfo)_vsUtil.GetDynamicProperty(_vimMor, "runtime");
      ManagedObjectReference hostMor = _runtime.host;
      _hostSystem = _vsUtil.CreateHostSystem(hostMor);
      return true;
    }
  }
}
