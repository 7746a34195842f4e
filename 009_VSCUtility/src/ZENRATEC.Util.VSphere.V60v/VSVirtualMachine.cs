/*
 * Virtual machine wrapper for this API level; it keeps all of the V51v behaviour unchanged.
 */
namespace ZENRATEC.Util.VSphere.V60v {
    internal class VsVirtualMachine : V51v.VsVirtualMachine {
        public VsVirtualMachine(VsUtil vsUtil, Vim25Api.ManagedObjectReference vimMor) : base(vsUtil, vimMor) { }
    }
}
