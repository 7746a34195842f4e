/*
 * Datacenter wrapper for this API level; it keeps all of the V51v datacenter behaviour unchanged.
 */
namespace ZENRATEC.Util.VSphere.V60v {
    internal class VsDatacenter : V51v.VsDatacenter {
        public VsDatacenter(VsUtil vsUtil, Vim25Api.ManagedObjectReference vimMor) : base(vsUtil, vimMor) { }
    }
}
