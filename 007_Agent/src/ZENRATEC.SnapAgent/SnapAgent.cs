/*
 * Coordinates snapshot and revert work between this host, a NAS reached through NasCGI sessions,
 * and vCenter reached through VsUtil sessions, and records registrations in the AgentDatabase
 * singleton. The registration methods pick a NAS address, log in through a cached NasCGI session,
 * and register, update or remove the agent names AgentID + ".0" or AgentID + ".1" on the NAS.
 * VMware work runs as three ordered calls per task. A pre step snapshots or powers off the
 * powered-on VMs and, for a revert, detaches iSCSI targets. A NAS step takes or reverts the LUN
 * snapshot. A post step cleans up or reattaches and writes the final TaskManager status. Windows
 * snapshots resolve LUN NAAs to volume paths through a native library and pass them to
 * VssRequester, keeping per-volume task info in memory. NasCGI and VsUtil sessions are shared in
 * dictionaries on the single instance, and most failure paths drop the NAS session so the next
 * call logs in again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Timers;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;

using log4net;
using ZENRATEC.Agent.Database;
using ZENRATEC.RemoteAPI.Nas;
using ZENRATEC.SnapAgent.Util;
using ZENRATEC.Util.VSphere;
using static ZENRATEC.SnapAgent.SaData;
using Vim25Api;

namespace ZENRATEC.SnapAgent
{
    public class SnapAgent
    {
        /// <summary>
        /// Mirrors one record of the native volume array; every string field is marshalled as an
        /// ANSI char pointer, so field order and types must match the native layout or
        /// PtrToStructure misreads the later fields.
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
        };

        /// <summary>
        /// Returns all volume paths for one LUN NAA as a single ANSI string. TakeWinSnapshot treats
        /// an empty result as "not mounted" and splits a non-empty one on commas.
        /// </summary>
        [DllImport("QDll.dll", CharSet = CharSet.Ansi, CallingConvention=CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.LPStr)]
        static extern string GetVolumePathByLunNaa(string lunNaa);
        /// <summary>
        /// Sets volInfos to a pointer to a contiguous native array of VolumeInfo records and
        /// returns how many records it holds.
        /// </summary>
        [DllImport("QDll.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        static extern int GetVolumesByVenderId(string venderId, out IntPtr volInfos);
        /// <summary>
        /// Copies the native array into managed structs by stepping the pointer by the marshalled
        /// size of one VolumeInfo per element: with a count of 3 it reads at offsets 0, size and
        /// 2×size. A count of 0 yields an empty array.
        /// </summary>
        private static VolumeInfo[] GetVolumesByVenderId(string venderId)
        {
            IntPtr nativeArray;

            int volumeCount = GetVolumesByVenderId("ZENRATEC", out nativeArray);

            var volumeInfos = new VolumeInfo[volumeCount];
            for (var i = 0; i < volumeCount; i++)
            {
                // PtrToStructure builds new managed strings from each LPStr field, so the returned
                // array does not point into native memory.
                volumeInfos[i] = (VolumeInfo)Marshal.PtrToStructure(nativeArray, typeof(VolumeInfo));
                nativeArray = nativeArray + Marshal.SizeOf(typeof(VolumeInfo));
            }
            return volumeInfos;
        }

        private static readonly ILog _log = LogManager.GetLogger(typeof(SnapAgent));

        /// <summary>
        /// Tag that VM snapshots are created, looked up and removed by: preTake creates it,
        /// postVmwareSnapshot removes it, and postRevert reverts to the latest snapshot carrying
        /// it, so all three must see the same value.
        /// </summary>
        public const string ZENRATEC_SNAPSHOT_NAME = "_SnapshotByZENRATEC_SnapAgent_80682695_";
        public const string ZENRATEC_SNAPSHOT_DESC = "Snapshot by ZENRATEC SnapAgent";

        /// <summary>
        /// Guards _vsUtilMap inside ConnectToVsUtil, so only one caller at a time sweeps, creates
        /// or replaces vCenter sessions.
        /// </summary>
        private object vsUtilLock = new object();
        /// <summary>
        /// vCenter sessions keyed by the server string exactly as stored in settings, not by the
        /// bracketed URI built from it.
        /// </summary>
        protected Dictionary<string, VsUtil> _vsUtilMap = new Dictionary<string, VsUtil>();
        /// <summary>
        /// The single instance handed out by GetInstance, created on its first call.
        /// </summary>
        protected static SnapAgent _this;
        /// <summary>
        /// Logged-in NAS sessions keyed only by the address passed to GetNasCGI. Port, connection
        /// type and credentials are not part of the key, so a later call for the same address
        /// reuses the first session whatever its other arguments.
        /// </summary>
        protected Dictionary<string, NasCGI> _nacCgiMap = new Dictionary<string, NasCGI>();

        /// <summary>
        /// These numbers are cast straight into the database's SnapAgentType when registering, so
        /// they must line up with that enum's values. The NAS-side name suffix is ".0" for Windows
        /// and ".1" for VMware.
        /// </summary>
        public enum SnapAgentType { Windows = 1, VMware = 4 }

        /// <summary>
        /// Maps a per-volume LUN NAA, as handed to the callback by VssRequester, to the task that
        /// snapshot belongs to. TakeWinSnapshot fills it, GetTaskInfo reads it and
        /// RemoveTaskInfoByTaskId prunes it.
        /// </summary>
        protected Dictionary<string, SnapshotAgentTask> _taskInfoMap = new Dictionary<string, SnapshotAgentTask>();
        /// <summary>
        /// MasterLunNaa holds the task's whole comma-separated LUN list, not the single volume's
        /// NAA that serves as the map key.
        /// </summary>
        public struct SnapshotAgentTask
        {
            public string taskID;
            public string MasterLunNaa;
        }

        /// <summary>
        /// Protected so callers obtain the instance through GetInstance rather than constructing
        /// their own.
        /// </summary>
        protected SnapAgent()
        {
        }

        /// <summary>
        /// Creates the instance on the first call and returns that same object on every later call.
        /// </summary>
        public static SnapAgent GetInstance()
        {
            if (_this == null)
            {
                _this = new SnapAgent();
            }
            return _this;
        }

        public void Initialize()
        {
        }

        /// <summary>
        /// Registers this agent on the NAS and records it locally. It returns 0 on success and -2
        /// when the NAS rejects the registration with a negative result code. It returns -1 when
        /// anything throws, including a failed connect or login inside GetNasCGI. The random
        /// security key is sent to the NAS first and written to the database only after the NAS
        /// accepts it, so a rejected attempt leaves no local record.
        /// </summary>
        public int RegisterNas(NasData nasData, SnapAgentType snapAgentType)
        {
            _log.Info("======Register SnapAgent begins ======");
            try
            {
                // A RegisterNasIP, when set, wins over both IPv4 and IPv6; otherwise IPv4 is used
                // when present and IPv6 is the fallback. The same selection is repeated in each
                // method that talks to the master port.
                string nasIp = "";//use ipv4 first
                if (nasData.MasterNasPort.RegisterNasIP != null)
                {
                    nasIp = nasData.MasterNasPort.RegisterNasIP;
                }
                else
                {
                    nasIp = nasData.MasterNasPort.IPv4 != null ? nasData.MasterNasPort.IPv4 : nasData.MasterNasPort.IPv6;
                }

                NasPort masterNasPort = nasData.MasterNasPort;
                // Throws when the connection or login fails; the catch below turns that into -1.
                NasCGI cgi = GetNasCGI(nasIp, masterNasPort.Port, (int)masterNasPort.ConnectionType, nasData.Username, nasData.Password);

                string securityKey = GenerateSecurityKey();
                string nasSnapAgentName = "";
                // An AgentID of 42 yields "42.0" for Windows and "42.1" for VMware. UnregisterNas
                // and UpdateAgentInfo rebuild the same names from the stored agent type, so the
                // two mappings must stay in step.
                switch (snapAgentType)
                {
                    case SnapAgentType.Windows: nasSnapAgentName = AgentDatabase.GetInstance().AgentID + ".0"; break;
                    case SnapAgentType.VMware: nasSnapAgentName = AgentDatabase.GetInstance().AgentID + ".1"; break;
                }

                cgi.RegisterSnapAgent(nasSnapAgentName, securityKey, NasCGI.DEFAULT_AGENTPORT, NasCGI.DEFAULT_TIMEOUT);
                if (cgi.GetResultCode() < 0)
                {
                    _log.Error("RegisterSnapAgent fails! resultCode: " + cgi.GetResultCode().ToString() + " ErrorMessage: " + cgi.GetResultMessage());
                    return -2;
                }

                SimpleNas nas = new SimpleNas(nasData.NasId, nasData.SerialNumber, securityKey);
                nas.NasId = nasData.NasId;
                nas.SecurityKey = securityKey;
                nas.SerialNumber = nasData.SerialNumber;
                // The public enum is cast numerically to the database enum, relying on the
                // matching values noted at SnapAgentType.
                AgentDatabase.GetInstance().AddSimpleNasForSnapAgent((ZENRATEC.Agent.Database.SnapAgentType)snapAgentType, nas);

                return 0;
            }
            catch (Exception e)
            {
                _log.Error("Register SnapAgent get expection: " + e.ToString());
                _log.Error(e.StackTrace);
                return -1;
            }
        }

        /// <summary>
        /// Removes every agent type registered for this NAS serial number and then the NAS record
        /// itself. A failed NAS-side unregister is only logged: the local record is removed anyway
        /// and the loop goes on. The return value is the result code the session holds after its
        /// last call, which is the last unregister's code. When no agent was found, it is whatever
        /// code the session already held. It returns -1 on exception.
        /// </summary>
        public int UnregisterNas(NasData nasData)
        {
            _log.Info("======Un register SnapAgent begins ======");
            try
            {
                string nasIp = "";//use ipv4 first
                if (nasData.MasterNasPort.RegisterNasIP != null)
                {
                    nasIp = nasData.MasterNasPort.RegisterNasIP;
                }
                else
                {
                    nasIp = nasData.MasterNasPort.IPv4 != null ? nasData.MasterNasPort.IPv4 : nasData.MasterNasPort.IPv6;
                }
                
                NasPort masterNasPort = nasData.MasterNasPort;
                NasCGI cgi = GetNasCGI(nasIp, masterNasPort.Port, (int)masterNasPort.ConnectionType, nasData.Username, nasData.Password);

                foreach (ZENRATEC.Agent.Database.SnapAgent snapAgent in AgentDatabase.GetInstance().FindSnapAgentsBySerialNumber(nasData.SerialNumber))
                {
                    string nasSnapAgentName = "";
                    switch (snapAgent.AgentType)
                    {
                        case ZENRATEC.Agent.Database.SnapAgentType.Windows: nasSnapAgentName = AgentDatabase.GetInstance().AgentID + ".0"; break;
                        case ZENRATEC.Agent.Database.SnapAgentType.VMware: nasSnapAgentName = AgentDatabase.GetInstance().AgentID + ".1"; break;
                    }

                    cgi.UnregisterSnapAgent(nasSnapAgentName, NasCGI.DEFAULT_TIMEOUT);
                    if (cgi.GetResultCode() < 0)
                    {
                        _log.Info("Un register SnapAgent failed! ResultCode: " + cgi.GetResultCode() + " ResultMessage : " + cgi.GetResultMessage());
                    }
                    // Runs whether or not the NAS accepted the unregister above.
                    AgentDatabase.GetInstance().RemoveSimpleNasForSnapAgent(snapAgent.AgentType, nasData.SerialNumber);
                }

                // Runs even when some NAS-side unregisters failed.
                AgentDatabase.GetInstance().RemoveNasDataByNasId(nasData.NasId);

                return cgi.GetResultCode();
            }
            catch (Exception e)
            {
                _log.Error("Un register SnapAgent get expection: " + e.ToString());
                _log.Error(e.StackTrace);
                return -1;
            }
        }

        /// <summary>
        /// Unregisters one agent type only. Unlike the single-argument overload, it removes the
        /// local record only when the NAS accepted the unregister, so a NAS failure leaves both
        /// sides registered and returns the negative NAS code. It returns -1 when no local record
        /// of that type exists or on exception, and 0 on success. The NAS data record is kept.
        /// </summary>
        public int UnregisterNas(NasData nasData, SnapAgentType snapAgentType)
        {
            try
            {
                string nasIp = "";//use ipv4 first
                if (nasData.MasterNasPort.RegisterNasIP != null)
                {
                    nasIp = nasData.MasterNasPort.RegisterNasIP;
                }
                else
                {
                    nasIp = nasData.MasterNasPort.IPv4 != null ? nasData.MasterNasPort.IPv4 : nasData.MasterNasPort.IPv6;
                }

                NasPort masterNasPort = nasData.MasterNasPort;
                NasCGI cgi = GetNasCGI(nasIp, masterNasPort.Port, (int)masterNasPort.ConnectionType, nasData.Username, nasData.Password);

                ZENRATEC.Agent.Database.SnapAgent snapAgent = AgentDatabase.GetInstance().FindSnapAgentByTpyeAndSerialNumber((ZENRATEC.Agent.Database.SnapAgentType)snapAgentType, nasData.SerialNumber);
                if (snapAgent == null)
                {
                    return -1;
                }
                else
                {
                    string nasSnapAgentName = "";
                    switch (snapAgent.AgentType)
                    {
                        case ZENRATEC.Agent.Database.SnapAgentType.Windows: nasSnapAgentName = AgentDatabase.GetInstance().AgentID + ".0"; break;
                        case ZENRATEC.Agent.Database.SnapAgentType.VMware: nasSnapAgentName = AgentDatabase.GetInstance().AgentID + ".1"; break;
                    }

                    cgi.UnregisterSnapAgent(nasSnapAgentName, NasCGI.DEFAULT_TIMEOUT);
                    if (cgi.GetResultCode() < 0)
                    {
                        Console.WriteLine("UnregisterSnapAgent fails! resultCode: {0}; ErrorMessage: {1}", cgi.GetResultCode(), cgi.GetResultMessage());
                        return cgi.GetResultCode();
                    }
                    else
                    {
                        AgentDatabase.GetInstance().RemoveSimpleNasForSnapAgent(snapAgent.AgentType, nasData.SerialNumber);
                    }
                }

                return 0;
            }
            catch (Exception e)
            {
                _log.Error(e.ToString());
                _log.Error(e.StackTrace);
                return -1;
            }
        }

        /// <summary>
        /// Sends the database's agent version to the NAS for each agent type registered to this
        /// serial number. Each result becomes nasData's ForSnapAgentWindows or ForSnapAgentVMware
        /// flag, which is true only for a result code of exactly 0. When no agent is registered,
        /// both flags are cleared. A type absent from the list keeps its previous flag, and an
        /// exception is logged and swallowed, leaving flags as far as the loop got.
        /// </summary>
        public void UpdateAgentInfo(NasData nasData)
        {
            try
            {
                string nasIp = "";//use ipv4 first
                if (nasData.MasterNasPort.RegisterNasIP != null)
                {
                    nasIp = nasData.MasterNasPort.RegisterNasIP;
                }
                else
                {
                    nasIp = nasData.MasterNasPort.IPv4 != null ? nasData.MasterNasPort.IPv4 : nasData.MasterNasPort.IPv6;
                }

                NasPort masterNasPort = nasData.MasterNasPort;
                NasCGI cgi = GetNasCGI(nasIp, masterNasPort.Port, (int)masterNasPort.ConnectionType, nasData.Username, nasData.Password);

                List<ZENRATEC.Agent.Database.SnapAgent> registedSnapAgentList = AgentDatabase.GetInstance().FindSnapAgentsBySerialNumber(nasData.SerialNumber);
                if (registedSnapAgentList.Count > 0)
                {
                    string version = AgentDatabase.GetInstance().Version;
                    foreach (ZENRATEC.Agent.Database.SnapAgent snapAgent in registedSnapAgentList)
                    {
                        string nasSnapAgentName = "";
                        int outRet = -1;
                        switch (snapAgent.AgentType)
                        {
                            case ZENRATEC.Agent.Database.SnapAgentType.Windows: nasSnapAgentName = AgentDatabase.GetInstance().AgentID + ".0"; break;
                            case ZENRATEC.Agent.Database.SnapAgentType.VMware: nasSnapAgentName = AgentDatabase.GetInstance().AgentID + ".1"; break;
                        }
                        // The version string comes from AgentDatabase and is sent under the
                        // rebuilt agent name.
                        cgi.UpdateSnapAgentInfo(nasSnapAgentName, version, NasCGI.DEFAULT_TIMEOUT);
                        outRet = cgi.GetResultCode();
                        string errorMessage = cgi.GetResultMessage();
                        switch (snapAgent.AgentType)
                        {
                            case ZENRATEC.Agent.Database.SnapAgentType.Windows: nasData.ForSnapAgentWindows = (outRet == 0) ? true : false; break;
                            case ZENRATEC.Agent.Database.SnapAgentType.VMware: nasData.ForSnapAgentVMware = (outRet == 0) ? true : false; break;
                        }
                    }
                }
                else
                {
                    nasData.ForSnapAgentVMware = false;
                    nasData.ForSnapAgentWindows = false;
                }
            }
            catch (Exception e)
            {
                _log.Error(e.ToString());
                _log.Error(e.StackTrace);
            }
        }

        /// <summary>
        /// Works like UpdateAgentInfo but walks AgentDatabase.AgentList instead of the agents
        /// filtered by this NAS's serial number, and reports through the two ref flags rather than
        /// nasData. A result code of 0 counts as registered. A flag is written only when an agent
        /// of that type is in the list; otherwise, or on exception, the caller's value stays.
        /// </summary>
        public void GetRegisteredSnapAgent(NasData nasData, ref bool windowsSnapAgentRegistered, ref bool vmwareSnapAgentRegistered)
        {
            try
            {
                string nasIp = "";//use ipv4 first
                if (nasData.MasterNasPort.RegisterNasIP != null)
                {
                    nasIp = nasData.MasterNasPort.RegisterNasIP;
                }
                else
                {
                    nasIp = nasData.MasterNasPort.IPv4 != null ? nasData.MasterNasPort.IPv4 : nasData.MasterNasPort.IPv6;
                }

                NasPort masterNasPort = nasData.MasterNasPort;
                NasCGI cgi = GetNasCGI(nasIp, masterNasPort.Port, (int)masterNasPort.ConnectionType, nasData.Username, nasData.Password);

                List<ZENRATEC.Agent.Database.SnapAgent> registedSnapAgentList = AgentDatabase.GetInstance().AgentList;

                foreach (ZENRATEC.Agent.Database.SnapAgent snapAgent in registedSnapAgentList)
                {
                    string nasSnapAgentName = "";
                    string version = AgentDatabase.GetInstance().Version;
                    switch (snapAgent.AgentType)
                    {
                        case ZENRATEC.Agent.Database.SnapAgentType.Windows: nasSnapAgentName = AgentDatabase.GetInstance().AgentID + ".0"; break;
                        case ZENRATEC.Agent.Database.SnapAgentType.VMware: nasSnapAgentName = AgentDatabase.GetInstance().AgentID + ".1"; break;
                    }

                    cgi.UpdateSnapAgentInfo(nasSnapAgentName, version, NasCGI.DEFAULT_TIMEOUT);
                    int ret =  cgi.GetResultCode();
                    string errorMessage = cgi.GetResultMessage();
                    switch (snapAgent.AgentType)
                    {
                        case ZENRATEC.Agent.Database.SnapAgentType.Windows: windowsSnapAgentRegistered = (ret == 0) ? true : false; break;
                        case ZENRATEC.Agent.Database.SnapAgentType.VMware: vmwareSnapAgentRegistered = (ret == 0) ? true : false; break;
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error(e.ToString());
                _log.Error(e.StackTrace);
            }
        }

        /// <summary>
        /// Collects the iSCSI initiators connected to the targets behind the given LUNs into
        /// connectedHostInfoDict, keyed by IQN with the host IP as value; the first IP seen for an
        /// IQN is kept. Return codes: 0 found hosts, -4 dictionary still empty, -5 exception, -6
        /// LUN list failure, -8 connect-type error. Every path except -8 drops the cached session.
        /// </summary>
        public int GetLunConnectedHostInfo(NasData nasData, string taskLunNaa, string clientIp, ref Dictionary<string, string> connectedHostInfoDict)
        {
            try
            {
                // taskLunNaa is comma-separated: "a,b" gives two NAAs, each compared exactly with
                // the NAS LUN's Naa.
                List<string> lunNaas = taskLunNaa.Split(',').ToList();
                _log.Debug("GetLunConnectedHostInfo taskLunNaa: " + taskLunNaa);
                // The session uses the available port whose IPv4 or IPv6 equals clientIp. When
                // none matches, the dereference below throws and the method returns -5.
                NasPort nasPort = nasData.AvailablePortList.Find((nasPt) => { return nasPt.IPv4 == clientIp || nasPt.IPv6 == clientIp;});
                string nasIp = nasPort.IPv4 != null ? nasPort.IPv4 : nasPort.IPv6;
                NasCGI cgi = GetNasCGI(nasIp, nasPort.Port, (int)nasPort.ConnectionType, nasData.Username, nasData.Password);
                // GetNasCGI already throws for this code when it creates a session, so this check
                // only sees the last code held by a session that was already cached.
                if (cgi.GetResultCode() == NasCGI.ERROR_MISC_CONNECT_TYPE)
                {
                    _log.Error("NAS might be in force secure connection. (GetLunConnectedHostInfo ERROR_MISC_CONNECT_TYPE)");
                    return -8;
                }

                // Passes false as the first argument, as the other read-only LUN queries do; the
                // revert steps pass true.
                List<NAS.StructLunInfo> nasLunList = cgi.GetLunList(false, NasCGI.DEFAULT_TIMEOUT);
                if (cgi.GetResultCode() < 0 || nasLunList == null)
                {
                    // Drops the failed session so the next call logs in again.
                    RemoveNasCGI(clientIp);
                    _log.Error(String.Format("GetLunConnectedHostInfo error. cgi.GetResultCode = {0} and nasLunList is null = {1}",
                        cgi.GetResultCode().ToString(), (nasLunList == null)));
                    return -6;
                }
                _log.Debug("nasLunList count: " + nasLunList.Count.ToString());

                string currentPoolName = "";
                List<NAS.StructLunInfo> theSamePoolNasLunList = new List<NAS.StructLunInfo>();
                List<int> targetIndexList = new List<int>();
                foreach (NAS.StructLunInfo nasLun in nasLunList)
                {
                    _log.Debug("naa: " + nasLun.Naa);
                    if (lunNaas.Contains(nasLun.Naa))
                    {
                        currentPoolName = nasLun.LocatedPool;
                        theSamePoolNasLunList.Add(nasLun);
                        targetIndexList.Add(nasLun.MappedTargetIndex);
                    }
                }

                // Caches each target by index so that LUNs sharing a target cost one GetTargetInfo
                // call: LUNs mapped to targets 2, 2 and 5 need only two queries.
                Dictionary<int, NAS.StructTargetInfo> uniqueTargetInfoList = new Dictionary<int, NAS.StructTargetInfo>();
                foreach (int targetIndex in targetIndexList)
                {
                    NAS.StructTargetInfo nasTargetInfo;
                    if (uniqueTargetInfoList.ContainsKey(targetIndex))
                        nasTargetInfo = uniqueTargetInfoList[targetIndex];
                    else
                    {
                        nasTargetInfo = cgi.GetTargetInfo(targetIndex, false, NasCGI.DEFAULT_TIMEOUT);
                        uniqueTargetInfoList.Add(targetIndex, nasTargetInfo);
                    }

                    foreach (NAS.StructIscsiConnectHost host in nasTargetInfo.ConnectedHostList)
                    {
                        if (!connectedHostInfoDict.ContainsKey(host.Iqn))
                        {
                            connectedHostInfoDict.Add(host.Iqn, host.Ip);
                        }
                    }
                }

                // Also counts entries the caller passed in, so a non-empty input dictionary never
                // yields -4.
                if (connectedHostInfoDict.Count == 0)
                {
                    _log.Error("this lun without any connected host");
                    RemoveNasCGI(clientIp);
                    return -4;
                }

                RemoveNasCGI(clientIp);
                return 0;
            }
            catch (Exception e)
            {
                _log.Error(e.ToString());
                _log.Error(e.StackTrace);
                RemoveNasCGI(clientIp);
                return -5;
            }
        }

        /// <summary>
        /// Maps every LUN NAA on the NAS to its Type through the master port's IPv4 or IPv6
        /// address; RegisterNasIP is not consulted here. It returns an empty dictionary when the
        /// list call fails or anything throws, and the session stays cached.
        /// </summary>
        public Dictionary<String, int> GetNasAllLunType(NasData nasData)
        {
            Dictionary<String, int> luns = new Dictionary<string, int>();
            try
            {
                NasPort nasPort = nasData.MasterNasPort;
                string nasIp = nasPort.IPv4 != null ? nasPort.IPv4 : nasPort.IPv6;
                NasCGI cgi = GetNasCGI(nasIp, nasPort.Port, (int)nasPort.ConnectionType, nasData.Username, nasData.Password);

                List<NAS.StructLunInfo> nasLunList = cgi.GetLunList(false, NasCGI.DEFAULT_TIMEOUT);
                if (cgi.GetResultCode() < 0 || nasLunList == null)
                {
                    return luns;
                }

                foreach (NAS.StructLunInfo nasLun in nasLunList)
                {
                    // Indexer assignment, so a repeated NAA keeps the last type seen instead of
                    // throwing.
                    luns[nasLun.Naa] = nasLun.Type;
                }
                return luns;
            }
            catch (Exception e)
            {
                _log.Error(e.ToString());
                _log.Error(e.StackTrace);
                return luns;
            }
        }

        /// <summary>
        /// Returns the Name of the first LUN whose Naa equals lunNaa exactly, using a
        /// case-sensitive comparison. It returns "n/a" when the list call fails, no LUN matches, or
        /// anything throws.
        /// </summary>
        public string GetLunName(NasData nasData, string lunNaa)
        {
            try
            {
                NasPort nasPort = nasData.MasterNasPort;
                string nasIp = nasPort.IPv4 != null ? nasPort.IPv4 : nasPort.IPv6;
                NasCGI cgi = GetNasCGI(nasIp, nasPort.Port, (int)nasPort.ConnectionType, nasData.Username, nasData.Password);

                List<NAS.StructLunInfo> nasLunList = cgi.GetLunList(false, NasCGI.DEFAULT_TIMEOUT);
                if (cgi.GetResultCode() < 0 || nasLunList == null)
                {
                    return "n/a";
                }

                foreach (NAS.StructLunInfo nasLun in nasLunList)
                {
                    if (lunNaa.Equals(nasLun.Naa))
                    {
                        return nasLun.Name;
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error(e.ToString());
                _log.Error(e.StackTrace);
            }

            return "n/a";
        }

        /// <summary>
        /// Polls a NAS snapshot task by the task ID taken from TakeNasSnapshot's reply. Status 0
        /// means still running and sleeps 5 s before the next poll. Statuses 1 and -1 are copied to
        /// status and return true, so true means finished rather than succeeded, and the caller
        /// must check status. A negative result code or any other status returns false with status
        /// untouched. After 120 polls (about 10 minutes of sleeping) or on exception, status
        /// becomes -2 and false is returned.
        /// </summary>
        private bool getNASSnapshotTakeStatus(NasCGI cgi, string taskID, ref int status)
        {
            try
            {
                int tryCount = 0;
                int taskType = 1; //1 is Snapshot task
                _log.Debug("TryCount: " + tryCount.ToString() + taskType.ToString());
                for (; tryCount < 120; tryCount++)
                {
                    NAS.StructSnapshot takeSnapshotInfo = cgi.VssGetSnapshotTaskStatus(taskID, taskType, NasCGI.DEFAULT_TIMEOUT);
                    _log.Debug("Snapshot status: " + takeSnapshotInfo.status);
                    if (cgi.GetResultCode() < 0)
                    {
                        return false;
                    }
                    else
                    {
                        switch (takeSnapshotInfo.status)
                        {
                            case 0:
                                System.Threading.Thread.Sleep(5000);
                                break;
                            case 1:
                                status = takeSnapshotInfo.status;
                                return true;
                            case -1:
                                status = takeSnapshotInfo.status;
                                return true;
                            default:
                                return false;
                        }
                    }
                }
                status = -2;
                return false;
            }
            catch (Exception)
            {
                status = -2;
                return false;
            }
        }

        /// <summary>
        /// First of the three VMware take steps. It connects to vCenter, requires the share for
        /// lunNaa to be mounted and backed by a known datastore, then snapshots every powered-on VM
        /// on that datastore in parallel, using the memory and quiesce settings. Each failure marks
        /// the task Error at 100 with its own code (-9 no vCenter, -6 unmounted or no datastore,
        /// -10 VM snapshot, -1 exception) and returns -1. Success returns 0 with the task still
        /// running.
        /// </summary>
        public int preTakeVmwareSnapshot(NasData nasData, string taskId, string taskLunNaa, string lunNaa, string clientIp)
        {
            TaskManager taskMgr = TaskManager.GetInstance();
            List<VsVirtualMachine> powerOnVMs = new List<VsVirtualMachine>();
            try
            {
                VsUtil vsUtil = ConnectToVsUtil();
                if (vsUtil == null)
                {
                    taskMgr.UpdateTaskStatus(taskId, taskLunNaa, TaskManager.TaskState.Error, 100,
                        TaskManager.SnapAction.takeSnapshot, -9, "Fail to connect to vCenter.");
                    return -1;
                }
                // Progress reaches 10 before the slower share and datastore lookups.
                taskMgr.UpdateTaskStatusProgress(taskId, 10);

                // GetShares and GetDS each call ConnectToVsUtil again, which reloads the database
                // each time; GetShares also overwrites nasData.lunList.
                List<StructShareInfo> shareInfoList = GetShares(nasData);
                StructShareInfo shareInfo = shareInfoList.Find((share) => {return share.identity == lunNaa;});
                if (shareInfo.isMounted == false)
                {
                    taskMgr.UpdateTaskStatus(taskId, taskLunNaa, TaskManager.TaskState.Error, 100,
                    TaskManager.SnapAction.takeSnapshot, -6, "Lun is not mounted by host.");
                    return -1;
                }

                VsDatastore ds = GetDS(nasData, lunNaa);
                if (ds == null)
                {
                    taskMgr.UpdateTaskStatus(taskId, taskLunNaa, TaskManager.TaskState.Error, 100,
                        TaskManager.SnapAction.takeSnapshot, -6, string.Format("Fail to find datastore with LUN NAA {0} in registed vCenter.", lunNaa));
                    return -1;
                }

                // Only powered-on VMs are snapshotted; with none, the step succeeds without
                // creating any VM snapshot.
                powerOnVMs = GetPowerOnVMs(ds);
                if (powerOnVMs.Count > 0)
                {
                    List<string> lunNaaList = taskLunNaa.Split(',').ToList();
                    // Splits a 30-point share by LUNs and then by VMs with integer division: 2
                    // LUNs and 4 VMs give 30/2=15 and 15/4=3 per VM. With more than 30 VMs on one
                    // LUN the step is 0 and progress does not move.
                    int increaseProgress = 30 / lunNaaList.Count / powerOnVMs.Count;
                    bool anyVmTakeSnapshotFailed = ThreadsUtil<VsVirtualMachine>.WaitForAsyncProcesses(powerOnVMs, (vm) =>
                    {
                        // A null return from CreateSnapshot counts as failure for that VM.
                        bool vmSnapCreated = (vm.CreateSnapshot(ZENRATEC_SNAPSHOT_NAME, ZENRATEC_SNAPSHOT_DESC,
                            AgentDatabase.GetInstance().VMwareSettings.SnapVmMemoryEnabled, AgentDatabase.GetInstance().VMwareSettings.SnapVmQuiesceEnabled) != null);
                        taskMgr.IncreaseTaskStatusProgress(taskId, increaseProgress);
                        return vmSnapCreated;
                    });
                    // A false aggregate result from WaitForAsyncProcesses is what fails this step.
                    if (anyVmTakeSnapshotFailed == false)
                    {
                        taskMgr.UpdateTaskStatus(taskId, taskLunNaa, TaskManager.TaskState.Error, 100,
                        TaskManager.SnapAction.takeSnapshot, -10, "Fail to take virtual machine snapshot.");
                        return -1;
                    }
                }
            }
            catch (Exception e)
            {
                taskMgr.UpdateTaskStatus(taskId, taskLunNaa, TaskManager.TaskState.Error, 100,
                TaskManager.SnapAction.takeSnapshot, -1, e.Message);
                _log.Error(e.ToString());
                _log.Error(e.StackTrace);
                // Clears any cached NAS session for clientIp so the next step logs in afresh.
                RemoveNasCGI(clientIp);
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Second take step. It starts the NAS snapshot for all LUNs in taskLunNaa on the port
        /// matching clientIp, polls it through getNASSnapshotTakeStatus, and sets progress to 80.
        /// After the start attempt, PostTakeNasSnapshot is called on every path, failed or not,
        /// before returning. It returns 0 with the task still running when the NAS reports status
        /// 1. Every failure marks the task Error with -11, or -1 on exception, and drops the
        /// session.
        /// </summary>
        public int takeVmwareSnapshot(NasData nasData, string taskId, string taskLunNaa, string clientIp)
        {
            TaskManager taskMgr = TaskManager.GetInstance();
            try
            {
                NasPort nasPort = nasData.AvailablePortList.Find((nasPt) => { return nasPt.IPv4 == clientIp || nasPt.IPv6 == clientIp; });
                string nasIp = nasPort.IPv4 != null ? nasPort.IPv4 : nasPort.IPv6;
                NasCGI cgi = GetNasCGI(nasIp, nasPort.Port, (int)nasPort.ConnectionType, nasData.Username, nasData.Password);

                NAS.StructSnapshotTask takeSnapshotInfo = cgi.TakeNasSnapshot(taskId, taskLunNaa, "", NasCGI.DEFAULT_TIMEOUT);
                if (cgi.GetResultCode() < 0 || takeSnapshotInfo == null)
                {
                    taskMgr.UpdateTaskStatus(taskId, taskLunNaa, TaskManager.TaskState.Error, 100,
                    TaskManager.SnapAction.takeSnapshot, -11, string.Format("Failed to start NAS Snapshot task. resultCode={0} resultMessage={1}", 
                        cgi.GetResultCode(), cgi.GetResultMessage()));
                    cgi.PostTakeNasSnapshot(NasCGI.DEFAULT_TIMEOUT);
                    RemoveNasCGI(clientIp);
                    return -1;
                }
                else
                {
                    int status = 0;
                    // False here means the poll itself failed or ran out of attempts, which
                    // differs from a snapshot that finished with status -1 below.
                    if (getNASSnapshotTakeStatus(cgi, takeSnapshotInfo.taskID, ref status) == false)
                    {
                        taskMgr.UpdateTaskStatus(taskId, taskLunNaa, TaskManager.TaskState.Error, 100,
                        TaskManager.SnapAction.takeSnapshot, -11, "Failed to query NAS Snapshot task status.");
                        cgi.PostTakeNasSnapshot(NasCGI.DEFAULT_TIMEOUT);
                        RemoveNasCGI(clientIp);
                        return -1;
                    }
                    // Only status 1 is success; a finished task with -1 reaches the failure branch
                    // after progress and cleanup have run.
                    bool ret = (status == 1) ? true : false;
                    // Progress moves to 80 before the outcome is checked, so a failed snapshot
                    // also passes through 80 before its Error status.
                    taskMgr.UpdateTaskStatusProgress(taskId, 80);
                    cgi.PostTakeNasSnapshot(NasCGI.DEFAULT_TIMEOUT);
                    if (ret == false)
                    {
                        _log.Error(String.Format("Take Snapshot fails! resultCode: {0}; ErrorMessage: {1}",
                            cgi.GetResultCode(), cgi.GetResultMessage()));
                        taskMgr.UpdateTaskStatus(taskId, taskLunNaa, TaskManager.TaskState.Error, 100,
                        TaskManager.SnapAction.takeSnapshot, -11, "Fail to take NAS lun snapshot.");
                        RemoveNasCGI(clientIp);
                        return -1;
                    }
                }
            }
            catch (Exception e)
            {
                taskMgr.UpdateTaskStatus(taskId, taskLunNaa, TaskManager.TaskState.Error, 100,
                TaskManager.SnapAction.takeSnapshot, -1, e.Message);
                _log.Error(e.ToString());
                _log.Error(e.StackTrace);
                RemoveNasCGI(clientIp);
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Last take step. It removes the tagged snapshot from each powered-on VM on the datastore
        /// in parallel, adding up to 20 progress points, then drops the session. A removal failure
        /// writes -12 and is rethrown, so the catch writes a second Error status with -1 and the
        /// same message before returning -1.
        /// </summary>
        public int postVmwareSnapshot(NasData nasData, string taskId, string taskLunNaa, string lunNaa, string clientIp)
        {
            TaskManager taskMgr = TaskManager.GetInstance();

            List<VsVirtualMachine> powerOnVMs = new List<VsVirtualMachine>();
            try
            {
                // GetDS returns null when no datastore matches; GetPowerOnVMs then throws on it
                // and the catch reports -1.
                VsDatastore ds = GetDS(nasData, lunNaa);
                powerOnVMs = GetPowerOnVMs(ds);
                if (powerOnVMs.Count > 0)
                {
                    List<string> lunNaaList = taskLunNaa.Split(',').ToList();
                    // Same integer split as the take step but from 20: 1 LUN and 3 VMs give 6 per
                    // VM.
                    int increaseProgress = 20 / lunNaaList.Count / powerOnVMs.Count;
                    bool anyVmRemvoveSnapshotFailed = ThreadsUtil<VsVirtualMachine>.WaitForAsyncProcesses(powerOnVMs, (vm) =>
                    {
                        bool vmSnapRemoved = vm.RemoveSnapshots(ZENRATEC_SNAPSHOT_NAME);
                        taskMgr.IncreaseTaskStatusProgress(taskId, increaseProgress);
                        return vmSnapRemoved;
                    });
                    if (anyVmRemvoveSnapshotFailed == false)
                    {
                        taskMgr.UpdateTaskStatus(taskId, taskLunNaa, TaskManager.TaskState.Error, 100,
                        TaskManager.SnapAction.takeSnapshot, -12, "Fail to delete virtual machine snapshot.");
                        throw new Exception("Fail to delete virtual machine snapshot.");
                    }
                }
            }
            catch (Exception e)
            {
                taskMgr.UpdateTaskStatus(taskId, taskLunNaa, TaskManager.TaskState.Error, 100,
                TaskManager.SnapAction.takeSnapshot, -1, e.Message);
                _log.Error(e.ToString());
                _log.Error(e.StackTrace);
                RemoveNasCGI(clientIp);
                return -1;
            }

            // Dropped on success too, so each take cycle starts with a fresh NAS login.
            RemoveNasCGI(clientIp);
            if (taskMgr.AreLunsBusy(taskLunNaa)) // still running: the NAS snapshot did not fail
                taskMgr.UpdateTaskStatus(taskId, taskLunNaa, TaskManager.TaskState.Done, 100,
                    TaskManager.SnapAction.takeSnapshot, 0, "n/a");
            return 0;
        }

        /// <summary>
        /// First revert step, working over the datastores the caller passes in. Order matters:
        /// powered-on VMs are switched off first, then each mounted host loses its static iSCSI
        /// targets for the datastore and rescans. Only after that is the NAS target behind each LUN
        /// disabled and polled until its status reads -1. Progress starts at 10 and gains up to 20
        /// for power-off and 20 for target removal. Failures mark the task Error with -13, -14 or
        /// -18 (-1 on exception) and return -1; success returns 0 with the task still running.
        /// </summary>
        public int preRevertVmwareSnapshot(NasData nasData, string taskId, string taskLunNaaList, string clientIp, List<VsDatastore> listDs)
        {
            bool taskResult = false;
            int count = 0;
            TaskManager taskMgr = TaskManager.GetInstance();
            try
            {
                taskMgr.UpdateTaskStatusProgress(taskId, 10);
                List<string> lunNaaList = taskLunNaaList.Split(',').ToList();
                // The outer assignment happens after WaitForAsyncProcesses returns, so its result
                // replaces whatever the per-datastore lambdas wrote to taskResult.
                taskResult = ThreadsUtil<VsDatastore>.WaitForAsyncProcesses(listDs, (ds) =>
                {
                    try
                    {
                        List<VsVirtualMachine> powerOnVMs = GetPowerOnVMs(ds);
                        _log.Info("# of power VM:" + powerOnVMs.Count.ToString());
                        if (powerOnVMs.Count > 0)
                        {
                            List<string> lunNaas = taskLunNaaList.Split(',').ToList();
                            // Each VM's share is 20/LUNs/VMs with integer division: 2 LUNs and 5
                            // VMs give 2 points per VM.
                            int increaseProgress = 20 / lunNaas.Count / powerOnVMs.Count;
                            taskResult = ThreadsUtil<VsVirtualMachine>.WaitForAsyncProcesses(powerOnVMs, (vm) =>
                            {
                                bool powerOffResult = vm.PowerOff();
                                taskMgr.IncreaseTaskStatusProgress(taskId, increaseProgress);
                                return powerOffResult;
                            });
                            if (taskResult == false)
                            {
                                _log.Error("Fail to power off virtual machine.");
                                return false;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // The lambda writes the Error status itself; the check after the parallel
                        // run writes it again with the same code.
                        taskMgr.UpdateTaskStatus(taskId, taskLunNaaList, TaskManager.TaskState.Error, 100,
                            TaskManager.SnapAction.revertSnapshot, -13, "Fail to power off virtual machine.");
                        _log.Error(e.ToString());
                        _log.Error(e.StackTrace);
                        return false;
                    }
                    return true;
                });
                if (taskResult == false)
                {
                    taskMgr.UpdateTaskStatus(taskId, taskLunNaaList, TaskManager.TaskState.Error, 100,
                        TaskManager.SnapAction.revertSnapshot, -13, "Fail to power off virtual machine.");
                    RemoveNasCGI(clientIp);
                    return -1;
                }

                // Each initiator IQN used by the datastore's iSCSI connections is mapped to an HBA
                // on a mounted host. The first host searched decides the entry, and Find yields
                // null when that host lacks such an HBA.
                foreach (VsDatastore ds in listDs)
                {
                    List<VsHostSystem> listHost = ds.MountedHostList;
                    List<string> dsConnectHbaIqn = new List<string>();
                    // Only the keys of hostHbaMap are tested by the host lambda below; its values
                    // are not read there.
                    Dictionary<string, HostInternetScsiHba> hostHbaMap = new Dictionary<string, HostInternetScsiHba>();
                    foreach (VsRemoteNas remoteNas in ds.RemoteNasList)
                    {
                        string initIqn = (remoteNas as VsRemoteIscsi).InitiatorIQN;
                        if (false == dsConnectHbaIqn.Contains(initIqn))
                        {
                            dsConnectHbaIqn.Add(initIqn);
                        }

                        foreach (VsHostSystem hs in listHost)
                        {
                            HostInternetScsiHba scsiHba = hs.IscsiHbaList.Find((hostHba) => 
                            {
                                return hostHba.iScsiName == initIqn;
                            });

                            if (hostHbaMap.ContainsKey(initIqn) == false)
                                hostHbaMap[initIqn] = scsiHba;
                        }
                    }

                    if (listHost.Count > 0)
                    {

                        List<string> lunNaas = taskLunNaaList.Split(',').ToList();
                        // Host share of 20 points: 2 LUNs and 3 hosts give 20/2=10 and 10/3=3 per
                        // host.
                        int increaseProgress = 20 / lunNaas.Count / listHost.Count;
                        taskResult = ThreadsUtil<VsHostSystem>.WaitForAsyncProcesses(listHost, (hs) =>
                        {
                            try
                            {
                                // A failure to remove the targets is only logged; the host still
                                // rescans.
                                hs.RemoveInternetScsiStaticTargets(ds);
                            }
                            catch (Exception e)
                            {
                                _log.Error(e.ToString());
                                _log.Error(e.StackTrace);
                            }

                            HostInternetScsiHba hba = null;
                            // The first HBA on this host whose name is one of the datastore's
                            // initiator IQNs is the one rescanned.
                            foreach (var iscsihba in hs.IscsiHbaList)
                            {
                                if (hostHbaMap.ContainsKey(iscsihba.iScsiName))
                                {
                                    hba = iscsihba;
                                    break;
                                }
                            }
                            hs.RescanHba(hba.device);
                            taskMgr.IncreaseTaskStatusProgress(taskId, increaseProgress);
                            // The host lambda returns true even when target removal failed.
                            return true;
                        });
                        if (taskResult == false)
                        {
                            taskMgr.UpdateTaskStatus(taskId, taskLunNaaList, TaskManager.TaskState.Error, 100,
                                TaskManager.SnapAction.revertSnapshot, -14, "Fail to remove host iscsi Targets.");
                            _log.Error("Fail to remove host iscsi Targets.");
                            return -1;
                        }
                    }
                }

                NasPort nasPort = nasData.AvailablePortList.Find((nasPt) => { return nasPt.IPv4 == clientIp || nasPt.IPv6 == clientIp; });
                string nasIp = nasPort.IPv4 != null ? nasPort.IPv4 : nasPort.IPv6;
                NasCGI cgi = GetNasCGI(nasIp, nasPort.Port, (int)nasPort.ConnectionType, nasData.Username, nasData.Password);

                foreach (string lunNaa in lunNaaList)
                {
                    // The list is fetched again for each LUN, with true as the first argument.
                    List<NAS.StructLunInfo> nasLunList = cgi.GetLunList(true, NasCGI.DEFAULT_TIMEOUT);
                    if (nasLunList == null)
                    {
                        taskMgr.UpdateTaskStatus(taskId, taskLunNaaList, TaskManager.TaskState.Error, 100,
                            TaskManager.SnapAction.revertSnapshot, -13, "Fail to get lun list info");
                        _log.Error("Fail to get lun list info.");
                        return -1;
                    }
                    NAS.StructLunInfo lunInfo = nasLunList.Find((lun) => { return lun.Naa == lunNaa; });
                    // A negative MappedTargetIndex means the LUN has no target to disable, which
                    // stops the task with -13.
                    if (lunInfo.MappedTargetIndex < 0)
                    {
                        taskMgr.UpdateTaskStatus(taskId, taskLunNaaList, TaskManager.TaskState.Error, 100,
                            TaskManager.SnapAction.revertSnapshot, -13, "Fail to get mapped taregt info");
                        _log.Error("Fail to get mapped taregt info.");
                        return -1;
                    }

                    NAS.StructTargetInfo targetInfo = cgi.GetTargetInfo(lunInfo.MappedTargetIndex, true, NasCGI.DEFAULT_TIMEOUT);
                    // False disables the target; postRevert passes true to enable it again.
                    cgi.EditIscsiTargetStatus(targetInfo.Alias, targetInfo.Name, targetInfo.Index, false, NasCGI.DEFAULT_TIMEOUT);
                    if (cgi.GetResultCode() < 0)
                    {
                        taskMgr.UpdateTaskStatus(taskId, taskLunNaaList, TaskManager.TaskState.Error, 100,
                            TaskManager.SnapAction.revertSnapshot, -18, "Fail to de-active iSCSI taregt");
                        RemoveNasCGI(clientIp);
                        _log.Error("Fail to de-active iSCSI taregt");
                        return -1;
                    }

                    // The loop allows 5 more reads 5 s apart, so the target has about 25 s to
                    // report status -1 before -18 is written.
                    targetInfo = cgi.GetTargetInfo(targetInfo.Index, false, NasCGI.DEFAULT_TIMEOUT);
                    count = 0;
                    while (targetInfo.Status != -1 && count < 5)
                    {
                        count++;
                        System.Threading.Thread.Sleep(5000);
                        targetInfo = cgi.GetTargetInfo(targetInfo.Index, false, NasCGI.DEFAULT_TIMEOUT);
                    }
                    if (targetInfo.Status != -1)
                    {
                        taskMgr.UpdateTaskStatus(taskId, taskLunNaaList, TaskManager.TaskState.Error, 100,
                            TaskManager.SnapAction.revertSnapshot, -18, "iSCSI target is not offline.");
                        RemoveNasCGI(clientIp);
                        _log.Error("iSCSI target is not offline.");
                        return -1;
                    }

                }
            }
            catch (Exception e)
            {
                taskMgr.UpdateTaskStatus(taskId, taskLunNaaList, TaskManager.TaskState.Error, 100,
                TaskManager.SnapAction.revertSnapshot, -1, e.Message);
                _log.Error(e.ToString());
                _log.Error(e.StackTrace);
                RemoveNasCGI(clientIp);
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// NAS step of a revert. It asks the NAS to revert the task's LUNs with a timeout of 60000
        /// instead of DEFAULT_TIMEOUT, and sets progress to 70 before checking the result. A
        /// negative result marks the task Error with -15. An exception is only logged, with no task
        /// status. Both failures drop the session and return -1. On success it sleeps 10 s and
        /// returns 0, so the next step starts after that pause.
        /// </summary>
        public int RevertVmwareSnapshot(NasData nasData, string taskId, string taskLunNaa, string clientIp)
        {
            TaskManager taskMgr = TaskManager.GetInstance();
            try
            {
                NasPort nasPort = nasData.AvailablePortList.Find((nasPt) => { return nasPt.IPv4 == clientIp || nasPt.IPv6 == clientIp; });
                string nasIp = nasPort.IPv4 != null ? nasPort.IPv4 : nasPort.IPv6;
                NasCGI cgi = GetNasCGI(nasIp, nasPort.Port, (int)nasPort.ConnectionType, nasData.Username, nasData.Password);

                cgi.RevertNasSnapshot(taskId, taskLunNaa, 60000);
                taskMgr.UpdateTaskStatusProgress(taskId, 70);
                if (cgi.GetResultCode() < 0)
                {
                    taskMgr.UpdateTaskStatus(taskId, taskLunNaa, TaskManager.TaskState.Error, 100,
                        TaskManager.SnapAction.revertSnapshot, -15, "Fail to revert NAS lun snapshot.");
                    string message = "Revert Snapshot fails! resultCode: " +
                        cgi.GetResultCode().ToString() + " ErrorMessage: " + cgi.GetResultMessage();
                    _log.Error(message);
                    RemoveNasCGI(clientIp);
                    return -1;
                }

                System.Threading.Thread.Sleep(10000);
            }
            catch (Exception e)
            {
                _log.Error(e.ToString());
                _log.Error(e.StackTrace);
                RemoveNasCGI(clientIp);
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Last revert step, undoing preRevert in reverse order. It enables each LUN's NAS target
        /// and waits until its status leaves -1. Then, per datastore and per host, it re-adds the
        /// static targets and rescans until the datastore is back and mounted on that host. Finally
        /// it waits for the datastore's VMs, reverts each to its latest tagged snapshot and deletes
        /// that snapshot. Only then is the task marked Done with code 0. Failures report -9, -13,
        /// -16, -17, -19 or -1 and return -1.
        /// </summary>
        public int postRevertVmwareSnapshot(NasData nasData, string taskId, string taskLunNaaList, string clientIp, List<VsDatastore> listDs)
        {
            TaskManager taskMgr = TaskManager.GetInstance();
            try
            {
                VsUtil vsUtil = ConnectToVsUtil();
                if (vsUtil == null)
                {
                    taskMgr.UpdateTaskStatus(taskId, taskLunNaaList, TaskManager.TaskState.Error, 100,
                        TaskManager.SnapAction.revertSnapshot, -9, "Fail to connect to vCenter.");
                    RemoveNasCGI(clientIp);
                    return -1;
                }

                bool taskResult = false;
                List<string> lunNaaList = taskLunNaaList.Split(',').ToList();
                NasPort nasPort = nasData.AvailablePortList.Find((nasPt) => { return nasPt.IPv4 == clientIp || nasPt.IPv6 == clientIp; });
                string nasIp = nasPort.IPv4 != null ? nasPort.IPv4 : nasPort.IPv6;
                NasCGI cgi = GetNasCGI(nasIp, nasPort.Port, (int)nasPort.ConnectionType, nasData.Username, nasData.Password);

                int reGetTargetInfoCount = 0;
                foreach (string lunNaa in lunNaaList)
                {
                    List<NAS.StructLunInfo> nasLunList = cgi.GetLunList(true, NasCGI.DEFAULT_TIMEOUT);
                    if (nasLunList == null)
                    {
                        taskMgr.UpdateTaskStatus(taskId, taskLunNaaList, TaskManager.TaskState.Error, 100,
                            TaskManager.SnapAction.revertSnapshot, -13, "Fail to get lun list info");
                        return -1;
                    }
                    NAS.StructLunInfo lunInfo = nasLunList.Find((lun) => { return lun.Naa == lunNaa; });
                    if (lunInfo.MappedTargetIndex < 0)
                    {
                        taskMgr.UpdateTaskStatus(taskId, taskLunNaaList, TaskManager.TaskState.Error, 100,
                            TaskManager.SnapAction.revertSnapshot, -13, "Fail to get mapped taregt info");
                        return -1;
                    }

                    NAS.StructTargetInfo targetInfo = cgi.GetTargetInfo(lunInfo.MappedTargetIndex, true, NasCGI.DEFAULT_TIMEOUT);
                    cgi.EditIscsiTargetStatus(targetInfo.Alias, targetInfo.Name, targetInfo.Index, true, NasCGI.DEFAULT_TIMEOUT);
                    if (cgi.GetResultCode() < 0)
                    {
                        taskMgr.UpdateTaskStatus(taskId, taskLunNaaList, TaskManager.TaskState.Error, 100,
                            TaskManager.SnapAction.revertSnapshot, -19, "Fail to active iSCSI taregt");
                        RemoveNasCGI(clientIp);
                        return -1;
                    }

                    targetInfo = cgi.GetTargetInfo(targetInfo.Index, false, NasCGI.DEFAULT_TIMEOUT);
                    reGetTargetInfoCount = 0;
                    // Opposite of the preRevert wait: re-reads while the status is still -1, up to
                    // 5 more reads 5 s apart, and fails with -19 if it never changes.
                    while ((targetInfo.Status == -1) && (reGetTargetInfoCount < 5))
                    {
                        reGetTargetInfoCount++;
                        System.Threading.Thread.Sleep(5000);
                        targetInfo = cgi.GetTargetInfo(targetInfo.Index, false, NasCGI.DEFAULT_TIMEOUT);
                    }

                    if (targetInfo.Status == -1)
                    {
                        taskMgr.UpdateTaskStatus(taskId, taskLunNaaList, TaskManager.TaskState.Error, 100,
                            TaskManager.SnapAction.revertSnapshot, -19, "Fail to active iSCSI taregt");
                        reGetTargetInfoCount = 0;
                        RemoveNasCGI(clientIp);
                        return -1;
                    }

                    
                }

                // Datastores are handled in parallel, and inside each datastore its hosts are
                // handled in parallel.
                taskResult = ThreadsUtil<VsDatastore>.WaitForAsyncProcesses(listDs, (ds) =>
                {
                    try
                    {
                        List<VsHostSystem> listHost = ds.MountedHostList;
                        List<string> dsConnectHbaIqn = new List<string>();
                        foreach (VsRemoteNas remoteNas in ds.RemoteNasList)
                        {
                            // The as-cast yields null for a connection that is not iSCSI;
                            // dereferencing it throws, and the lambda's catch reports -1 for that
                            // datastore.
                            string initIqn = (remoteNas as VsRemoteIscsi).InitiatorIQN;
                            if (false == dsConnectHbaIqn.Contains(initIqn))
                            {
                                dsConnectHbaIqn.Add(initIqn);
                            }
                        }
                        reGetTargetInfoCount = 0;
                        if (listHost.Count > 0)
                        {
                            taskResult = ThreadsUtil<VsHostSystem>.WaitForAsyncProcesses(listHost, (hs) =>
                            {
                                HostInternetScsiHba hba = null;
                                // Re-adds a static target for each connection whose initiator IQN
                                // matches an HBA on this host. hba ends up as the last matching
                                // HBA, and that is the one rescanned below.
                                foreach (var iscsihba in hs.IscsiHbaList)
                                {
                                    if (dsConnectHbaIqn.Contains(iscsihba.iScsiName))
                                    {
                                        hba = iscsihba;
                                        foreach (VsRemoteNas nas in ds.RemoteNasList)
                                        {
                                            string ip = (nas as VsRemoteIscsi).RemoteHost;
                                            int port = (nas as VsRemoteIscsi).RemotePort;
                                            string targetIqn = (nas as VsRemoteIscsi).TargetIQN;
                                            string initIqn = (nas as VsRemoteIscsi).InitiatorIQN;
                                            if (iscsihba.iScsiName == initIqn)
                                            {
                                                hs.AddInternetScsiStaticTargets(ip, port, targetIqn, initIqn);
                                            }
                                        }
                                    }
                                }
                                // A 2 s pause separates adding the targets from the first rescan.
                                System.Threading.Thread.Sleep(2000);
                                VsDatastore newDs = null;
                                // Each attempt builds a new VsHostSystem from hs.VimMor and
                                // rescans through it. The lambda returns true only when a
                                // same-named datastore is listed and its mounted hosts include
                                // this host by name. newDs is set as soon as the name appears,
                                // even if the host check fails.
                                ThreadsUtil<int>.RetryProcedure(5, 3000, () =>
                                {
                                    _log.Debug("Rescan ds");
                                    VsHostSystem h = vsUtil.CreateHostSystem(hs.VimMor);
                                    h.RescanHba(hba.device);
                                    foreach (VsDatastore dataStore in h.DatastoreList)
                                    {
                                        if (dataStore.Name == ds.Name)
                                        {
                                            newDs = dataStore;
                                        }
                                    }
                                    if (newDs == null)
                                        return false;
                                    else
                                    {
                                        foreach (VsHostSystem host in newDs.MountedHostList)
                                        {
                                            if (h.Name.Equals(host.Name))
                                            {
                                                return true;
                                            }
                                        }
                                        return false;
                                    }
                                });

                                // Reached only when no datastore with that name ever appeared: the
                                // targets are removed, re-added after a 2 s pause, and the rescan
                                // sequence runs once more.
                                if (newDs == null)
                                {
                                    //Workaround method
                                    _log.Debug("Workaround method begin, remove and add iscsi target again.");
                                    hs.RemoveInternetScsiStaticTargets(ds);
                                    System.Threading.Thread.Sleep(2000);
                                    foreach (var iscsihba in hs.IscsiHbaList)
                                    {
                                        if (dsConnectHbaIqn.Contains(iscsihba.iScsiName))
                                        {
                                            hba = iscsihba;
                                            foreach (VsRemoteNas nas in ds.RemoteNasList)
                                            {
                                                string ip = (nas as VsRemoteIscsi).RemoteHost;
                                                int port = (nas as VsRemoteIscsi).RemotePort;
                                                string targetIqn = (nas as VsRemoteIscsi).TargetIQN;
                                                string initIqn = (nas as VsRemoteIscsi).InitiatorIQN;
                                                if (iscsihba.iScsiName == initIqn)
                                                {
                                                    hs.AddInternetScsiStaticTargets(ip, port, targetIqn, initIqn);
                                                }
                                            }
                                        }
                                    }
                                    System.Threading.Thread.Sleep(2000);
                                    ThreadsUtil<int>.RetryProcedure(5, 3000, () =>
                                    {
                                        _log.Debug("Rescan ds");
                                        VsHostSystem h = vsUtil.CreateHostSystem(hs.VimMor);
                                        h.RescanHba(hba.device);
                                        foreach (VsDatastore dataStore in h.DatastoreList)
                                        {
                                            if (dataStore.Name == ds.Name)
                                            {
                                                newDs = dataStore;
                                            }
                                        }
                                        if (newDs == null)
                                            return false;
                                        else
                                        {
                                            foreach (VsHostSystem host in newDs.MountedHostList)
                                            {
                                                if (h.Name.Equals(host.Name))
                                                {
                                                    return true;
                                                }
                                            }
                                            return false;
                                        }
                                    });
                                }

                                // The host counts as reattached when a same-named datastore was
                                // seen, whether or not the mounted-host check passed.
                                return newDs != null;
                            });

                            if (taskResult == false)
                            {
                                taskMgr.UpdateTaskStatus(taskId, taskLunNaaList, TaskManager.TaskState.Error, 100,
                                    TaskManager.SnapAction.revertSnapshot, -16, "Fail to add host iscsiTargets.");
                                RemoveNasCGI(clientIp);
                                _log.Error("Fail to add host iscsiTargets.");
                                return false;
                            }
                        }

                        List<VsVirtualMachine> allVMs = null;
                        // Reads a fresh, refreshed datastore object from ds.VimMor on each
                        // attempt. allVMs keeps the last list read, and a datastore that never
                        // reports VMs simply skips the revert block below.
                        ThreadsUtil<int>.RetryProcedure(10, 3000, () =>
                        {
                            _log.Debug("Waiting for connected VMs");
                            VsDatastore newDs = vsUtil.CreateDatastore(ds.VimMor);
                            newDs.RefreshDatastoreStorageInfo();
                            allVMs = newDs.ConnectedVirtualMachineList;
                            if (allVMs != null)
                            {
                                _log.Debug("# of VMs " + allVMs.Count.ToString());
                            }

                            return allVMs.Count > 0;
                        });

                        if (allVMs.Count > 0)
                        {
                            List<string> lunNaas = taskLunNaaList.Split(',').ToList();
                            // VM share of 20 points: 1 LUN and 4 VMs give 5 per VM.
                            int increaseProgress = 20 / lunNaas.Count / allVMs.Count;
                            taskResult = ThreadsUtil<VsVirtualMachine>.WaitForAsyncProcesses(allVMs, (vm) =>
                            {
                                ManagedObjectReference snapshotMor = null;
                                // Looks for the newest snapshot carrying the tag. A VM without one
                                // counts as a success and is left untouched.
                                ThreadsUtil<int>.RetryProcedure(12, 5000, () =>
                                {
                                    _log.Debug("Rescaning Snapshot: ");
                                    snapshotMor = vm.GetLatestSnapshot(ZENRATEC_SNAPSHOT_NAME);
                                    return snapshotMor != null;
                                });
                                if (snapshotMor == null)
                                {
                                    _log.Debug("No ZENRATEC Snapshot Agent Snapshot");
                                    return true;
                                }

                                bool vmSnapReverted = false;
                                // Up to 3 revert attempts, 3 s apart. The snapshot is removed only
                                // after a successful revert, and the VM's result becomes the
                                // removal result.
                                for (int retry = 0; retry < 3; retry++ )
                                {
                                    vmSnapReverted = vm.RevertToSnapshot(snapshotMor, false);
                                    if (vmSnapReverted == true)
                                    {
                                        break;
                                    }
                                    System.Threading.Thread.Sleep(3000);
                                }
                                if (vmSnapReverted)
                                {
                                    vmSnapReverted = vm.RemoveSnapshots(ZENRATEC_SNAPSHOT_NAME);
                                }
                                else
                                {
                                    _log.Debug("RevertToSnapshot failed");
                                }
                                // Progress is added for each VM whether its revert succeeded or
                                // not.
                                taskMgr.IncreaseTaskStatusProgress(taskId, increaseProgress);
                                return vmSnapReverted;
                            });
                            if (taskResult == false)
                            {
                                taskMgr.UpdateTaskStatus(taskId, taskLunNaaList, TaskManager.TaskState.Error, 100,
                                    TaskManager.SnapAction.revertSnapshot, -17, "Fail to revert/remove virtual machine snapshot.");
                                RemoveNasCGI(clientIp);
                                _log.Error("Fail to revert/remove virtual machine snapshot.");
                                return false;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        taskMgr.UpdateTaskStatus(taskId, taskLunNaaList, TaskManager.TaskState.Error, 100,
                            TaskManager.SnapAction.revertSnapshot, -1, ex.Message);
                        _log.Error(ex.ToString());
                        _log.Error(ex.StackTrace);
                        return false;
                    }

                    return true;
                });
                // The datastore lambdas have already written the Error status, so this path
                // returns -1 without another update.
                if (taskResult == false) return -1;
            }
            catch (Exception e)
            {
                taskMgr.UpdateTaskStatus(taskId, taskLunNaaList, TaskManager.TaskState.Error, 100,
                TaskManager.SnapAction.revertSnapshot, -1, e.Message);
                _log.Error(e.ToString());
                _log.Error(e.StackTrace);
                RemoveNasCGI(clientIp);
                return -1;
            }

            // Append final task finish information
            taskMgr.UpdateTaskStatus(taskId, taskLunNaaList, TaskManager.TaskState.Done, 100,
                TaskManager.SnapAction.revertSnapshot, 0, "n/a");

            // Dropped on success as well, so the next task logs in afresh.
            RemoveNasCGI(clientIp);
            return 0;
        }

        /// <summary>
        /// Windows snapshot. It resolves each LUN NAA in the comma-separated taskLunNaa to one or
        /// more volume paths through the native library and passes all of them to VssRequester. It
        /// returns -3 when a LUN or the whole set has no volume path, -6 when resolution or
        /// anything else throws, and otherwise VssRequester's return value. The -3 and -6 paths
        /// also mark the task Error with code -6.
        /// </summary>
        public int TakeWinSnapshot(string clientIp, string securityKey, string taskId, string taskLunNaa)
        {
            int rtnVal = Int32.MinValue;
            List<string> volPaths = new List<string>();
            try
            {
                //the taskLunNaaList is a string combined from lunNaaList, with ',' as separator
                string[] taskLunNaaList = taskLunNaa.Split(',');
                try
                {
                    foreach (string lunNaa in taskLunNaaList)
                    {
                        var outVolPaths = GetVolumePathByLunNaa(lunNaa);
                        // One LUN without a path stops the whole task, even if other LUNs
                        // resolved.
                        if (outVolPaths.Length == 0)
                        {
                            TaskManager.GetInstance().UpdateTaskStatus(taskId, taskLunNaa, TaskManager.TaskState.Error, 100,
                            TaskManager.SnapAction.takeSnapshot, -6, "Lun is not mounted by host.");
                            return -3;
                        }

                        //the volumePath is a string combined from all volumePath, with ',' as separator
                        string[] oneVolPaths = outVolPaths.Split(',');
                        foreach (string oneVolPath in oneVolPaths)
                        {
                            volPaths.Add(oneVolPath);
                        }
                    }
                }
                catch (Exception e)
                {
                    _log.Error(e.ToString());
                    _log.Error(e.StackTrace);
                    TaskManager.GetInstance().UpdateTaskStatus(taskId, taskLunNaa, TaskManager.TaskState.Error, 100,
                    TaskManager.SnapAction.takeSnapshot, -6, e.Message);
                    return -6;
                }
                if (volPaths.Count > 0)
                {
                    // The callback records which task and LUN list each volume's NAA belongs to,
                    // returning 0, or -1 if storing fails.
                    rtnVal = VssRequester.GetInstance().TakeWinSnapshot(taskId, taskLunNaa, volPaths,
                        (volLunNaa) => //StoreTaskInfoInMemory
                        {
                            try
                            {
                                SnapshotAgentTask task = new SnapshotAgentTask();
                                task.taskID = taskId;
                                task.MasterLunNaa = taskLunNaa;
                                // Indexer assignment replaces any entry for the same NAA, so a
                                // later task on that volume takes over the mapping.
                                _taskInfoMap[volLunNaa] = task;

                                return 0;
                            }
                            catch (Exception e)
                            {
                                _log.Error(e.ToString());
                                _log.Error(e.StackTrace);
                                return -1;
                            }
                        }
                        );
                }
                else
                {
                    TaskManager.GetInstance().UpdateTaskStatus(taskId, taskLunNaa, TaskManager.TaskState.Error, 100,
                            TaskManager.SnapAction.takeSnapshot, -6, "Lun is not mounted by host.");
                    return -3;
                }
                return rtnVal;
            }
            catch (Exception e)
            {
                _log.Error(e.ToString());
                _log.Error(e.StackTrace);
                TaskManager.GetInstance().UpdateTaskStatus(taskId, taskLunNaa, TaskManager.TaskState.Error, 100,
                        TaskManager.SnapAction.takeSnapshot, -6, "Unknown error");
                return -6;
            }
        }

        /// <summary>
        /// Returns the task stored under that key. For an unknown key it returns a default
        /// SnapshotAgentTask whose taskID and MasterLunNaa are null, which lets callers tell the
        /// two cases apart.
        /// </summary>
        public SnapshotAgentTask GetTaskInfo(string snapshotSetId)
        {
            if (_taskInfoMap.ContainsKey(snapshotSetId))
            {
                return _taskInfoMap[snapshotSetId];
            }
            SnapshotAgentTask invalid = new SnapshotAgentTask();
            return invalid;
        }

        /// <summary>
        /// Returns the cached session for server, or creates one. A new session is rejected when it
        /// reports the forced-HTTPS connect-type error, which also writes an event-log entry. It
        /// then logs in and is cached only after the login succeeds. Every failure is logged and
        /// rethrown, so callers get either a logged-in session or an exception, and nothing is
        /// cached for a failed address.
        /// </summary>
        protected NasCGI GetNasCGI(string server, int port, int connType, string username, string password)
        {
            // A cached session is returned without contacting the NAS, so a hit says nothing about
            // whether the NAS is still reachable.
            if (_nacCgiMap.ContainsKey(server))
            {
                return _nacCgiMap[server];
            }
            else
            {
                try
                {
                    NasCGI cgi = NasCGI.CreateInstance(new NAS.StructConnectionInfo
                    {
                        server = server,
                        port = port,
                        protocolType = ((NasCGI.CONNECTION_TYPE)connType)
                    });
                    if (cgi == null)
                    {
                        throw new Exception("NasCGI CreateInstance is null");
                    }
                    if (cgi.GetResultCode() == NasCGI.ERROR_MISC_CONNECT_TYPE)
                    {
                        string source = "ZENRATEC Snapshot Agent";
                        string message = "Snapshot Agent can not connect with NAS because the NAS is in \"Force secure connection(HTTPS) only\" state.\nPlease use Snapshot Agent Manager to edit NAS by using SSL connection.";
                        _log.Error("Snapshot Agent can not connect with NAS because the NAS is in \"Force secure connection(HTTPS) only\" state.\nPlease use Snapshot Agent Manager to edit NAS by using SSL connection.");
                        EventLog.WriteEntry(source, message, EventLogEntryType.Error, 12345);
                        throw new Exception("NAS might be in force secure connection. (GetNasCGI ERROR_MISC_CONNECT_TYPE)");
                    }
                    cgi.Login(username, password, null, NasCGI.DEFAULT_TIMEOUT);

                    if (cgi.GetResultCode() < 0)
                    {
                        string source = "ZENRATEC Snapshot Agent";
                        string message = "Snapshot Agent failed to login NAS due to incorrect username or password.\nPlease use Snapshot Agent Manager to modify NAS setting with correct username and password.";
                        EventLog.WriteEntry(source, message, EventLogEntryType.Error);
                        _log.Error(String.Format("Login fails! resultCode: {0}; ErrorMessage: {1}",
                            cgi.GetResultCode(), cgi.GetResultMessage()));
                        throw new Exception("Login ResultCode() < 0");
                    }

                    // Cached only once the login result code is non-negative.
                    _nacCgiMap[server] = cgi;
                    return cgi;
                }
                catch (Exception e)
                {
                    _log.Error(e.ToString());
                    _log.Error(e.StackTrace);
                    throw e;
                }
            }
        }

        /// <summary>
        /// Dictionary.Remove returns false rather than throwing for an unknown key, so removing a
        /// server that was never cached does nothing. The next GetNasCGI call for that server logs
        /// in again.
        /// </summary>
        protected void RemoveNasCGI(string server)
        {
            try
            {
                _nacCgiMap.Remove(server);
            }
            catch (Exception e)
            {
                _log.Error("Failed to remove NAS CGI(" + server + " ) in Snapshot Agent memory");
                _log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Draws 4 bytes from the OS cryptographic RNG, reads them as an Int32 and clears the sign
        /// bit, so the key is a decimal string from 0 to 2147483647. Bytes that read as -5 become
        /// 2147483643 after the mask.
        /// </summary>
        protected string GenerateSecurityKey()
        {
            byte[] bytes = new byte[4];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(bytes);
            }
            int key = BitConverter.ToInt32(bytes, 0) & Int32.MaxValue;
            return Convert.ToString(key);
        }

        /// <summary>
        /// Collects the matching keys first and removes them afterwards, because removing from a
        /// Dictionary while enumerating it throws InvalidOperationException. Errors are logged
        /// (stack trace only) and swallowed.
        /// </summary>
        public void RemoveTaskInfoByTaskId(string taskId)
        {
            try
            {
                List<KeyValuePair<string, SnapshotAgentTask>> removeList = new List<KeyValuePair<string, SnapshotAgentTask>>();
                foreach (KeyValuePair<string, SnapshotAgentTask> entry in _taskInfoMap)
                {
                    if (entry.Value.taskID == taskId)
                    {
                        removeList.Add(entry);
                    }
                }

                foreach (KeyValuePair<string, SnapshotAgentTask> item in removeList)
                {
                    _taskInfoMap.Remove(item.Key);
                }
            }
            catch (Exception e)
            {
                _log.Error(e.StackTrace);
            }
        }

        /// <summary>
        /// Returns true when the master address logs in, or when any other available port logs in;
        /// that port is then flagged IsMaster. A cached session for an address counts as success
        /// without contacting the NAS. Ports matching the original address are flagged not master
        /// and skipped during the search. If no port succeeds, those ports are flagged master again
        /// and false is returned. A successful probe leaves its session cached.
        /// </summary>
        public bool checkNasStatus(NasData nas)
        {
            string orgNasIp = "";//use ipv4 first
            if (nas.MasterNasPort.RegisterNasIP != null)
            {
                orgNasIp = nas.MasterNasPort.RegisterNasIP;
            }
            else
            {
                orgNasIp = nas.MasterNasPort.IPv4 != null ? nas.MasterNasPort.IPv4 : nas.MasterNasPort.IPv6;
            }
            //checking orgNas first
            try
            {
                GetNasCGI(orgNasIp, nas.MasterNasPort.Port, (int)nas.MasterNasPort.ConnectionType, nas.Username, nas.Password);
                return true;
            }
            catch (Exception e)
            {
                _log.Error("Error occured when checking NAS status! Try to find other avaiable port...");
                _log.Error(e.ToString());
                _log.Error(e.StackTrace);
            }

            //found avaiable nas IP from nas.AvailablePortList
            NasPort newNasPort = ThreadsUtil<NasPort>.WaitForOneThreadSuccess(nas.AvailablePortList, (nasPort) =>
            {
                // The original address already failed above, so it is skipped and demoted while
                // the other ports are tried.
                if (nasPort.IPv4 == orgNasIp || nasPort.IPv6 == orgNasIp)
                {
                    nasPort.IsMaster = false;
                    return false;
                }
                try
                {
                    string nasIp = nasPort.IPv4 != null ? nasPort.IPv4 : nasPort.IPv6;
                    GetNasCGI(nasIp, nasPort.Port, (int)nasPort.ConnectionType, nas.Username, nas.Password);
                }
                catch (Exception e)
                {
                    _log.Error(e.ToString());
                    _log.Error(e.StackTrace);
                    return false;
                }
                nasPort.IsMaster = true;
                return true;
            });

            // Ports that failed their probe keep whatever IsMaster value they had before.
            if (newNasPort == null)
            {
                foreach (NasPort nasPort in nas.AvailablePortList)
                {
                    if (nasPort.IPv4 == orgNasIp || nasPort.IPv6 == orgNasIp)
                    {
                        nasPort.IsMaster = true;
                    }
                }
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Returns a living vCenter session for the server in the freshly reloaded settings. Under
        /// vsUtilLock it drops every cached session that is no longer living, then reuses the
        /// cached session for the server or creates and caches a new one. An IPv6 server is wrapped
        /// in brackets to build the https URL ending in /sdk. It returns null when creating a
        /// session for a new server fails. A call lasting over 120 s writes an error log and an
        /// event-log warning with the duration, whatever its outcome.
        /// </summary>
        protected VsUtil ConnectToVsUtil()
        {
            lock (vsUtilLock)
            {
                DateTime now = DateTime.Now;
                try
                {
                    AgentDatabase db = AgentDatabase.GetInstance();
                    db.ReloadDatabase();
                    string vcUri = IsIPv6(db.VMwareSettings.VcServer) ? "[" + db.VMwareSettings.VcServer + "]" : db.VMwareSettings.VcServer;

                    // remove dead sessions
                    if (_vsUtilMap != null)
                    {
                        // ToArray copies the dead entries first, so removing them does not disturb
                        // the enumeration.
                        foreach (var elem in _vsUtilMap.Where((e) => { return !e.Value.IsLivingSession; }).ToArray())
                        {
                            _vsUtilMap.Remove(elem.Key);
                        }
                    }

                    VsUtil vsUtil = null;
                    // Create sessions
                    if (!_vsUtilMap.ContainsKey(db.VMwareSettings.VcServer))
                    {
                        vsUtil = VsUtil.CreateInstance(String.Format("https://{0}/sdk", vcUri), db.VMwareSettings.VcUsername, db.VMwareSettings.VcPassword);
                        if (vsUtil != null)
                        {
                            _vsUtilMap[db.VMwareSettings.VcServer] = vsUtil;
                            return vsUtil;
                        }
                        else
                            return null;
                    }
                    else
                    {
                        vsUtil = _vsUtilMap[db.VMwareSettings.VcServer];
                        // After the sweep above, this entry is normally living; if it died in
                        // between, a new session replaces it.
                        if (!vsUtil.IsLivingSession)
                        {
                            vsUtil = VsUtil.CreateInstance(String.Format("https://{0}/sdk", vcUri), db.VMwareSettings.VcUsername, db.VMwareSettings.VcPassword);
                            _vsUtilMap[db.VMwareSettings.VcServer] = vsUtil;
                            return vsUtil;
                        }
                        else
                        {
                            return vsUtil;
                        }
                    }
                }
                finally
                {
                    TimeSpan total = DateTime.Now - now;
                    // Threshold in seconds for the slow-vCenter warning; it only reports and never
                    // aborts the call.
                    double timeoutInSec = 120F;
                    if (total.TotalSeconds > timeoutInSec)
                    {
                        string source = "ZENRATEC Snapshot Agent";
                        string message = "VMware vCenter took long time to response properties request from Snapshot Agent.\nThis may cause Snapshot Agent Manager function improperly.\nPlease make sure vCenter is not in heavy loading.";
                        message = string.Format("{0}\nDuration: {1} seconds. Timeout: {2} seconds", message, total.TotalSeconds, timeoutInSec);
                        _log.Error(message);
                        EventLog.WriteEntry(source, message, EventLogEntryType.Warning);
                    }
                }
            }
        }

        /// <summary>
        /// Windows agents report the local OS version string. VMware agents report the vCenter API
        /// type and version joined by a space, which needs a working session. Any other type gives
        /// an empty string.
        /// </summary>
        public string GetOsVersion(ZENRATEC.Agent.Database.SnapAgent snapAgent)
        {
            switch (snapAgent.AgentType)
            {
                case ZENRATEC.Agent.Database.SnapAgentType.Windows:
                    System.OperatingSystem os = System.Environment.OSVersion;
                    return os.VersionString;

                case ZENRATEC.Agent.Database.SnapAgentType.VMware:
                    VsUtil vsUtil = ConnectToVsUtil();
                    return vsUtil.ApiType + " " + vsUtil.ApiVersion;
            }

            return "";
        }

        /// <summary>
        /// Lists iSCSI LUNs from all vCenter datastores whose remote host is one of this NAS's
        /// addresses, as share records with type 0. Mounted datastores fill the name and path with
        /// the datastore name; unmounted ones leave them unset. A record equal to one already added
        /// is skipped. Every matching NAA is appended to lunList, which replaces nasData.lunList.
        /// </summary>
        public List<StructShareInfo> GetShares(NasData nasData)
        {
            List<StructShareInfo> shareInfoes = new List<StructShareInfo>();
            List<VsDatastore> datastores = ConnectToVsUtil().GetDatastoreList();

            List<string> lunList = new List<string>();
            foreach (VsDatastore ds in datastores)
            {
                foreach (VsRemoteNas remoteNas in ds.RemoteNasList)
                {
                    // Requires the connection to be iSCSI and not NFS, and its remote host to
                    // belong to this NAS.
                    if (nasData.ContainedIp(remoteNas.RemoteHost) &&
                        remoteNas is VsRemoteNfs == false && remoteNas is VsRemoteIscsi)
                    {
                        VsRemoteIscsi remoteIscsi = remoteNas as VsRemoteIscsi;
                        StructShareInfo info = new StructShareInfo();
                        info.type = 0;
                        info.identity = remoteIscsi.Naa.Substring(4);//remove "naa."
                        lunList.Add(info.identity);
                        if (ds.IsMounted)
                        {
                            info.volumeName = ds.Name;
                            info.volumePath = ds.Name;
                            info.isMounted = ds.IsMounted;
                        }
                        else
                        {
                            info.isMounted = ds.IsMounted;
                        }
                        if (!shareInfoes.Contains(info))
                        {
                            shareInfoes.Add(info);
                        }
                    }
                }
            }

            nasData.lunList = lunList;

            return shareInfoes;
        }

        /// <summary>
        /// Uses the same match rule as GetShares: this NAS's address, iSCSI, and the NAA after its
        /// first four characters equal to lunNaa. It returns the first matching datastore, or null
        /// when none matches.
        /// </summary>
        public VsDatastore GetDS(NasData nasData, string lunNaa)
        {
            List<VsDatastore> datastores = ConnectToVsUtil().GetDatastoreList();
            foreach (VsDatastore ds in datastores)
            {
                foreach (VsRemoteNas remoteNas in ds.RemoteNasList)
                {
                    if (nasData.ContainedIp(remoteNas.RemoteHost) &&
                        remoteNas is VsRemoteNfs == false && remoteNas is VsRemoteIscsi &&
                        (remoteNas as VsRemoteIscsi).Naa.Substring(4).Equals(lunNaa))
                    {
                        return ds;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Keeps the datastore's connected VMs that report IsPowerOn, in their original order.
        /// </summary>
        public List<VsVirtualMachine> GetPowerOnVMs(VsDatastore ds)
        {
            List<VsVirtualMachine> powerOnVMs = new List<VsVirtualMachine>();
            List<VsVirtualMachine> vms = ds.ConnectedVirtualMachineList;
            foreach (VsVirtualMachine vm in vms)
            {
                if (vm.IsPowerOn)
                {
                    powerOnVMs.Add(vm);
                }
            }
            return powerOnVMs;
        }

        /// <summary>
        /// Returns the IQN of every iSCSI HBA on every host mounting the datastore. Null host or
        /// HBA lists are skipped and duplicates are kept.
        /// </summary>
        public List<string> GetMountedHostListIscsiInfo(VsDatastore ds)
        {
            List<string> netNameList = new List<string>();

            List<VsHostSystem> hsList = ds.MountedHostList;
            if (hsList != null)
            {
                foreach (VsHostSystem hostSys in hsList)
                {
                    List<HostInternetScsiHba> hbaList = hostSys.IscsiHbaList;
                    if (hbaList != null)
                    {
                        foreach (HostInternetScsiHba hba in hbaList)
                        {
                            string iqn = hba.iScsiName;
                            netNameList.Add(iqn);
                        }
                    }
                }
            }
            return netNameList;
        }

        /// <summary>
        /// True only for text that parses as an IPv6 address. IPv4 text, host names and unparsable
        /// input all give false, which is how ConnectToVsUtil decides whether to add brackets.
        /// </summary>
        public bool IsIPv6(string addr)
        {
            IPAddress addressToCheck;

            //validate IP address first	
            if (IPAddress.TryParse(addr, out addressToCheck))
            {
                //check if IP address is IPv6	
                if (addressToCheck.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
    }
}
