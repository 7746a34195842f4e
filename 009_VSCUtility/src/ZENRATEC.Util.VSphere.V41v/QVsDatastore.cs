/*
 * Datastore wrapper for vCenter 4.1 that reuses the V51v class but changes two steps: hosts are
 * sorted into mounted and unmounted lists by the mount's accessible flag instead of its mounted
 * flag, and GetSummary derives the UID from the summary URL with a separate pattern for NFS and
 * VMFS stores. Both URL parsers return null when the pattern does not match, and GetSummary still
 * returns true in that case, leaving the UID null.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Vim25Api;


using ZENRATEC.Util.VSphere;
using ZENRATEC.Util.VSphere.V51v;

namespace ZENRATEC.Util.VSphere.V41v
{
    internal class VsDatastore : ZENRATEC.Util.VSphere.V51v.VsDatastore
    {
        public VsDatastore(VsUtil vsUtil, ManagedObjectReference vimMor)
            : base(vsUtil, vimMor)
        {
        }
        
        public override bool GetHostMountList()
        {
            // Both lists are rebuilt on each call, so repeated calls do not accumulate hosts.
            _mountedHostList = new List<VSphere.VsHostSystem>();
            _unmountedHostList = new List<VSphere.VsHostSystem>();
            DatastoreHostMount[] hostAry = (DatastoreHostMount[])_vsUtil.GetDynamicProperty(_vimMor, "host");
            foreach (DatastoreHostMount host in hostAry)
            {
                ManagedObjectReference hostMor = host.key;
                VsHostSystem vsHost = (VsHostSystem)_vsUtil.CreateHostSystem(hostMor);
                if (host.mountInfo.accessible)
                {
                    _mountedHostList.Add(vsHost);
                }
                else
                {
                    _unmountedHostList.Add(vsHost);
                }
            }
            return true;
        }

        public override bool GetSummary()
        {
            DatastoreSummary summary = (DatastoreSummary)_vsUtil.GetDynamicProperty(_vimMor, "summary");
            switch (summary.type)
            {
                case "NFS":
                    _type = VsUtil.DsType.NFS;
                    _uid = GetNfsUidFromUrl(summary.url);
                    break;
                case "VMFS":
                    _type = VsUtil.DsType.VMFS;
                    _uid = GetIscsiUidFromUrl(summary.url);
                    break;
                default:
                    return false;
            }
            _name = summary.name;
            _totalCapacity = summary.capacity;
            _freeCapacity = summary.freeSpace;

            return true;
        }

        protected string GetNfsUidFromUrl(string url)
        {
            MatchCollection matches = Regex.Matches(url, "^netfs://(?<remoteHost>[^/]+)/(?<remoteShare>.+)/$");
            if (matches.Count == 0)
            {
                return null;
            }
            return matches[0].Groups["remoteHost"].Value + ":" + matches[0].Groups["remoteShare"].Value;
        }

        protected string GetIscsiUidFromUrl(string url)
        {
            MatchCollection matches = Regex.Matches(url, "^sanfs://vmfs_uuid:(?<uid>.+)/$");
            if (matches.Count == 0)
            {
                return null;
            }
            return matches[0].Groups["uid"].Value;
        }
    }
}
