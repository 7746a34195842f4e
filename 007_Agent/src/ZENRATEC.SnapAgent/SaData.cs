/*
 * Holds the data shapes the agent returns to clients: basic agent identity, system info with its
 * list of shares, and snapshot task info. It also holds managed copies of the volume records that
 * SaRPC reads from the native library. The constructor calls ClearCache, so a new instance starts
 * with every property at its default value.
 */
using System.Collections.Generic;
using ZENRATEC.Util.VSphere;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ZENRATEC.SnapAgent
{
     public class SaData
    {
        public StructBasicInfo BasicInfo { get; set; }
        public StructSystemInfo SystemInfo { get; set; }
        public StructSnapshotTaskInfo SnapshotTaskInfo { get; set; }

        public SaData()
        {
            ClearCache();
        }

        /// <summary>
        /// Walks every public property by reflection and passes null to SetValue; for these
        /// struct-typed properties that leaves each at its default, with all string and list fields
        /// null and numbers zero. A public property without a setter would make SetValue throw.
        /// </summary>
        public void ClearCache()
        {
            foreach (PropertyInfo p in this.GetType().GetProperties())
                p.SetValue(this, null, null);
        }

        public struct StructBasicInfo
        {
            public string agentId;
            public string agentVersion;
            public string windowsVersion;
        }

        public struct StructSystemInfo
        {
            public string agentVersion;
            /// <summary>
            /// GetSystemInfo always sets 0 here, which is Online in SaRPC.AgentStatus.
            /// </summary>
            public int agentStatus;
            /// <summary>
            /// Holds the agent's SnapAgentType cast to int, as GetSystemInfo fills it.
            /// </summary>
            public int osType;
            public string osVersion;
            /// <summary>
            /// One entry per share; for iSCSI volumes GetSystemInfo uses the LUN NAA as identity
            /// and gives no LUN two entries.
            /// </summary>
            public List<StructShareInfo> shareList;
        }

        public struct StructShareInfo
        {
            public int type;
            public string identity;
            public string volumeName;
            public string volumePath;
            public bool isMounted;
        }

        public struct StructSnapshotTaskInfo
        {
            public string taskId;
            public string masterLunNaa;
        }

        /// <summary>
        /// Mirrors SaRPC.VolumeInfo field for field; SaRPC.GetZENRATECVolumes copies each
        /// marshalled record into one of these.
        /// </summary>
        public struct VolumeInfo
        {
            public int deviceNumber;

            [MarshalAs(UnmanagedType.LPStr)]
            public string legacyName;

            [MarshalAs(UnmanagedType.LPStr)]
            public string venderId;

            [MarshalAs(UnmanagedType.LPStr)]
            public string productId;

            [MarshalAs(UnmanagedType.LPStr)]
            public string serialNumber;

            [MarshalAs(UnmanagedType.LPStr)]
            public string lunNaa;

            [MarshalAs(UnmanagedType.LPStr)]
            public string volPath;

            [MarshalAs(UnmanagedType.LPStr)]
            public string nasIp;
        }

        /// <summary>
        /// Mirrors SaRPC.VolumePathUUID; SaRPC.GetHostVolumePathAndUUIDMethod copies each native
        /// record into one of these.
        /// </summary>
        public struct VolumePathUUID
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public string volumePath;

            [MarshalAs(UnmanagedType.LPStr)]
            public string volumeUniqueVolumeName;
        }
    }
}
