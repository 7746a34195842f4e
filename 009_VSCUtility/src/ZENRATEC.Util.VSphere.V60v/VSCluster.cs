/*
 * Cluster wrapper for this API level; it keeps all of the V51v cluster behaviour unchanged.
 */
namespace ZENRATEC.Util.VSphere.V60v {
    internal class VsCluster : V51v.VsCluster {
        public VsCluster(VsUtil vsUtil, Vim25Api.ManagedObjectReference vimMor) : base(vsUtil, vimMor) { }
    }
}
