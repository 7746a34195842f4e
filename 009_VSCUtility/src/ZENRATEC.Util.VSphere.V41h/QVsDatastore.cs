/*
 * Host-agent datastore wrapper for vSphere 4.1 that inherits host, VM and extent handling from the
 * V41v class and replaces only GetSummary, which takes the UID straight from the managed object
 * reference value rather than parsing the summary URL.
 */
using Vim25Api;


using ZENRATEC.Util.VSphere;

namespace ZENRATEC.Util.VSphere.V41h
{
    internal class VsDatastore : ZENRATEC.Util.VSphere.V41v.VsDatastore
    {
        public VsDatastore(VsUtil vsUtil, ManagedObjectReference vimMor)
            : base(vsUtil, vimMor)
        {
        }
        public override bool GetSummary()
        {
            DatastoreSummary summary = (DatastoreSummary)_vsUtil.GetDynamicProperty(_vimMor, "summary");
            switch (summary.type)
            {
                case "NFS":
                    _type = VsUtil.DsType.NFS;
                    break;
                case "VMFS":
                    _type = VsUtil.DsType.VMFS;
                    break;
                default:
                    // Other types return false before any field is set.
                    return false;
            }
            _uid = _vimMor.Value;
            _name = summary.name;
            _totalCapacity = summary.capacity;
            _freeCapacity = summary.freeSpace;

            return true;
        }
    }
}
