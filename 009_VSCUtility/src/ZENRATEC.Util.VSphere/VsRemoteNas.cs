/*
 * Plain data holders for the remote storage endpoints of a datastore. The base carries status and
 * remote host, the NFS subtype adds the export path, and the iSCSI subtype adds adapter, port,
 * initiator and target IQNs and the Naa disk name.
 */
using System;

namespace ZENRATEC.Util.VSphere
{
    public class VsRemoteNas
    {
        public enum StatusType { OK, Disable, Dead, Unknow };

        public StatusType Status { get; set; } // NFS only
        public string RemoteHost { get; set; }
    }

    public class VsRemoteNfs:VsRemoteNas
    {
        public string RemotePath { get; set; } //NFS only
        /// <summary>
        /// Returns the text after the last slash, so "/vol/share1" gives "share1". A path with no
        /// slash is returned whole, because LastIndexOf gives -1 and the start becomes 0.
        /// </summary>
        public string RemoteShareName
        {
            get
            {
                return RemotePath.Substring(RemotePath.LastIndexOf("/") + 1);
            }
        }
    }

    public class VsRemoteIscsi:VsRemoteNas
    {
        public string Adapter { get; set; } // iSCSI only
        public int RemotePort { get; set; } // iSCSI only
        public string InitiatorIQN { get; set; } // iSCSI only
        public string TargetIQN { get; set; } // iSCSI only
        public string Naa { get; set; } // iSCSI only
    }
}
