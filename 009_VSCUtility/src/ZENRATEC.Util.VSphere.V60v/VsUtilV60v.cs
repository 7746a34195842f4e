/*
 * Factory for this API level: it hands out this level's wrapper objects. Most of the work is
 * inherited from the V51v utility. Each Create method passes this utility to the new wrapper, so
 * the wrapper calls back through it for property fetches.
 */
using AppUtil;

namespace ZENRATEC.Util.VSphere.V60v {
    internal class VsUtilV60v : V51v.VsUtilV51v {
        public VsUtilV60v(ExtendedAppUtil cb, string uid) : base(cb, uid) { }

        /// <summary>
        /// Returns this level's virtual machine wrapper. The inherited behaviour is used everywhere
        /// else.
        /// </summary>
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
