/*
 * Exposes the agent's client-facing operations: reading agent and system info, starting snapshot
 * take and revert tasks, querying task and LUN status, and removing or checking a NAS. Requests
 * scoped to a NAS first resolve a NAS record by security key, then the matching snap-agent record,
 * and replace the caller's IP with one taken from that NAS record. Host volume data comes from a
 * native DLL that returns a count plus a pointer to a contiguous struct array, which private
 * wrappers walk element by element. Snapshot work runs on new threads, so a request returns once
 * the task is dispatched and progress is tracked through TaskManager. Each call records its
 * outcome in _resultCode and _resultMsg, which callers read afterwards through GetResultCode and
 * GetResultMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZENRATEC.Util.VSphere;
using System.Threading;
using System.Runtime.InteropServices;
using ZENRATEC.Agent.Database;
using ZENRATEC.SnapAgent.Util;
using log4net;

namespace ZENRATEC.SnapAgent
{
    public class SaRPC
    {
        /// <summary>
        /// Lazily created shared instance handed out by GetInstance.
        /// </summary>
        protected static SaRPC _this = null;

        private static readonly ILog _log = LogManager.GetLogger(typeof(SaRPC));
        #region Structure

        public enum OsType { Windows = 0, vSphere, Linux, MacOsX }
        /// <summary>
        /// Negative values mark states where the agent cannot serve; GetSystemInfo reports only 0
        /// (Online).
        /// </summary>
        public enum AgentStatus { CheckingVolume = 2, TakingSnapshot = 1, Online = 0, Offline = -1, AuthenticationFailed = -2 }
        public enum ShareType { IScsi = 0, NFS, CIFS }
        public const int EVENT_SUCCESSFUL = 0;
        /// <summary>
        /// Error codes set the top bit, so as int they are negative, and the category sits in bits
        /// 8 and up: 0x80000300 is -2147483648 + 768 = -2147482880.
        /// </summary>
        public const int ERROR_MISC = -2147483648; // 0x80000000
        public const int ERROR_GENERAL = -2147483392; // 0x80000100
        public const int ERROR_TAKE_WINDOWS_SNAPSHOT = -2147483136; // 0x80000200
        public const int ERROR_TAKE_VMWARE_SNAPSHOT = -2147482880; // 0x80000300
        public const int ERROR_REVERT_WINDOWS_SNAPSHOT = -2147482624; // 0x80000400
        public const int ERROR_REVERT_VMWARE_SNAPSHOT = -2147482368; // 0x80000500

        /// <summary>
        /// Same value as ERROR_GENERAL, so the two codes are indistinguishable by number.
        /// </summary>
        public const int ERROR_BUSY_ANOTHER_TASK_IN_PROGRESS = -2147483392; // 0x80000100: another task is in progress.
        /// <summary>
        /// Same value as ERROR_TAKE_WINDOWS_SNAPSHOT.
        /// </summary>
        public const int ERROR_SNAPSHOT_SNAPAGENT_TAKE_WIN_SNAPSHOT_FAIL = -2147483136; //0x80000200 = unrecoverable error at snapshot action. eg. create_shadow_volume
        /// <summary>
        /// One above the previous code, i.e. 0x80000201.
        /// </summary>
        public const int ERROR_NO_VSS_HWPROVIDER_SUPPORT = -2147483135;

        /// <summary>
        /// Sequential ANSI layout lets Marshal.PtrToStructure read the native record; each string
        /// is a char pointer, so the field order must match the native struct. The size is 4 + 7×4
        /// = 32 bytes in a 32-bit process; in a 64-bit process the int is padded to 8 and followed
        /// by 7×8 bytes, giving 64.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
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
        /// Two char pointers: 8 bytes per element in a 32-bit process and 16 in a 64-bit one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct VolumePathUUID
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public string volumePath;

            [MarshalAs(UnmanagedType.LPStr)]
            public string volumeUniqueVolumeName;
        }

        /// <summary>
        /// One char pointer per element; it carries a host iSCSI initiator IQN.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct HostIscsiInfo
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public string initiatorIqn;
        }

        #endregion

        #region RPC for C++ DLL

        /// <summary>
        /// The returned ANSI string is marshalled into a managed string; GetLunStatus treats a
        /// non-empty result as a mounted volume.
        /// </summary>
        [DllImport("QDll.dll", CallingConvention = CallingConvention.StdCall,
        CharSet = CharSet.Ansi,
        EntryPoint = "GetVolumePathByLunNaa")]
        [return: MarshalAs(UnmanagedType.LPStr)]
        static private extern String GetVolumePathByLunNaa(String lunNaa);

        /// <summary>
        /// Returns the element count and writes a pointer to the first VolumeInfo of a contiguous
        /// native array.
        /// </summary>
        [DllImport("QDll.dll", CallingConvention = CallingConvention.StdCall,
        CharSet = CharSet.Ansi )]
        static private extern int GetVolumesByVenderId(String venderId, out IntPtr volInfos);

        [DllImport("QDll.dll", CallingConvention = CallingConvention.StdCall,
        CharSet = CharSet.Ansi)]
        static private extern int GetHostIscsiInitiatorIqns(out IntPtr hostIscsiInfos);

        [DllImport("QDll.dll", CallingConvention = CallingConvention.StdCall,
        CharSet = CharSet.Ansi)]
        static private extern int GetHostVolumePathAndUUID(out IntPtr volInfos);

        /// <summary>
        /// Queries the native library with a fixed vendor string and copies count records out of
        /// native memory. A count of zero yields an empty array and the pointer is never read; a
        /// negative count makes the array allocation throw OverflowException.
        /// </summary>
        static private VolumeInfo[] GetVolumesByVenderId(String venderId)
        {
            IntPtr nativeArray;
            int volCount =  GetVolumesByVenderId("ZENRATEC", out nativeArray);
            var volInfos = new VolumeInfo[volCount];

            for (int i = 0; i < volCount; i++)
            {
                volInfos[i] = (VolumeInfo)Marshal.PtrToStructure(nativeArray, typeof(VolumeInfo));
                // Moves the pointer through a long so 64-bit addresses keep their full width; each
                // step is one struct size, e.g. 64 bytes in a 64-bit process, so element i is read
                // at base + i×64.
                nativeArray = (IntPtr) ((long)nativeArray + Marshal.SizeOf(typeof(VolumeInfo)));
            }

            return volInfos;
        }

        /// <summary>
        /// Same count-plus-pointer walk as GetVolumesByVenderId, using the stride of HostIscsiInfo.
        /// </summary>
        static private HostIscsiInfo[] GetHostIscsiInitiatorIqns()
        {
            IntPtr hostIscsiInfos;
            int hostIscsiCount = GetHostIscsiInitiatorIqns(out hostIscsiInfos);
            var IscsiInfos = new HostIscsiInfo[hostIscsiCount];

            for (int i = 0; i < hostIscsiCount; i++)
            {
                IscsiInfos[i] = (HostIscsiInfo)Marshal.PtrToStructure(hostIscsiInfos, typeof(HostIscsiInfo));
                hostIscsiInfos = (IntPtr)((long)hostIscsiInfos + Marshal.SizeOf(typeof(HostIscsiInfo)));
            }

            return IscsiInfos;
        }

        /// <summary>
        /// Same walk for volume path and unique-name pairs; it also logs each element's native
        /// address at debug level.
        /// </summary>
        static private VolumePathUUID[] GetHostVolumePathAndUUID()
        {
            IntPtr hostVolInfos;
            int volCount = GetHostVolumePathAndUUID(out hostVolInfos);
            var volInfos = new VolumePathUUID[volCount];

            for (int i = 0; i < volCount; i++)
            {
                volInfos[i] = (VolumePathUUID)Marshal.PtrToStructure(hostVolInfos, typeof(VolumePathUUID));
                _log.Debug(hostVolInfos.ToString());
                hostVolInfos = (IntPtr)((long)hostVolInfos + Marshal.SizeOf(typeof(VolumePathUUID)));
            }

            return volInfos;
        }

        #endregion
        #region Get Data to Client

        /// <summary>
        /// Outcome of the last call on this instance: 0 with "n/a" on success, otherwise a negative
        /// code or 1 with a message. The next call overwrites it, so it must be read right after
        /// the call it describes.
        /// </summary>
        protected int _resultCode;
        protected string _resultMsg;

        /// <summary>
        /// Creates the instance on first use; because the constructor is protected, other instances
        /// come only from subclasses.
        /// </summary>
        public static SaRPC GetInstance()
        {
            if (_this == null)
                _this = new SaRPC();

            return _this;
        }

        protected SaRPC()
        {
        }

        /// <summary>
        /// Rebuilt on each GetSystemInfo while _sysInfoLock is held, so only one rebuild runs at a
        /// time.
        /// </summary>
        protected SaData.StructSystemInfo _sysInfoCache;
        private object _sysInfoLock = new object();

        /// <summary>
        /// Any exception while reading the agent database yields "unknown" in all three fields and
        /// result code -1000 instead of propagating.
        /// </summary>
        public SaData.StructBasicInfo GetBasicInfo()
        {
            SaData.StructBasicInfo basicInfo;

            try
            {
                basicInfo.agentId = AgentDatabase.GetInstance().AgentID;
                basicInfo.agentVersion = AgentDatabase.GetInstance().Version;
                basicInfo.windowsVersion = Environment.OSVersion.VersionString;

                _resultCode = 0;
                _resultMsg = "n/a";

                return basicInfo;
            }
            catch (System.Exception)
            {
                basicInfo.agentId = "unknown";
                basicInfo.agentVersion = "unknown";
                basicInfo.windowsVersion = "unknown";

                _resultCode = -1000;
                _resultMsg = "unknown";

                return basicInfo;
            }
        }

        /// <summary>
        /// Validates the security key, then rebuilds the share list for the agent's type and
        /// persists the NAS's registered IP. Failures return an empty StructSystemInfo: -4 for no
        /// NAS, -5 for no agent record, -6 for any exception during the rebuild.
        /// </summary>
        public SaData.StructSystemInfo GetSystemInfo(string clientIp, string securityKey)
        {           
            SaData.StructSystemInfo sysInfo;
            SaData.StructShareInfo volShare = new SaData.StructShareInfo();
            AgentDatabase rpcInstance = AgentDatabase.GetInstance();


            NasData nas = rpcInstance.FindNasDataBySecurityKey(securityKey);

            if (nas == null)
            {
                _resultCode = -4;
                _resultMsg = "No match NAS";

                sysInfo = new SaData.StructSystemInfo();
                return sysInfo;
            }

            // The clientIp argument is replaced. A stored registered IP wins, then IPv4, then
            // IPv6; e.g. with no registered IP and IPv4 null, the IPv6 address is used.
            if (nas.MasterNasPort.RegisterNasIP != null)
            {
                clientIp = nas.MasterNasPort.RegisterNasIP;
            }
            else
            {
                clientIp = (nas.MasterNasPort.IPv4 != null) ? nas.MasterNasPort.IPv4 : nas.MasterNasPort.IPv6;
            }

            // Confirms that this security key belongs to a snap agent registered for this NAS's
            // serial number, not just to the NAS.
            ZENRATEC.Agent.Database.SnapAgent sa = AgentDatabase.GetInstance().FindSnapAgentByNasIdentityAndSaKey(nas.SerialNumber, securityKey);
            if (sa == null)
            {
                _resultCode = -5;
                _resultMsg = "A wrong NAS.";

                sysInfo = new SaData.StructSystemInfo();
                return sysInfo;
            }

            // Monitor.Enter runs before the try, and the finally releases the lock on every exit
            // path, including the early return from the catch.
            Monitor.Enter(_sysInfoLock);
            {
                try
                {
                    _sysInfoCache.agentVersion = AgentDatabase.GetInstance().AgetntVersion;
                    _sysInfoCache.agentStatus = 0;
                    _sysInfoCache.osVersion = SnapAgent.GetInstance().GetOsVersion(sa);
                    _sysInfoCache.osType = (int)sa.AgentType;
                    // A fresh list each call keeps shares from an earlier call out of this result.
                    _sysInfoCache.shareList = new List<SaData.StructShareInfo>();

                    // Collects the LUN NAAs already added, so each LUN is listed once.
                    List<String> volpathList = new List<string>();
                    switch (sa.AgentType)
                    {
                        case SnapAgentType.Windows:
                            // On Windows the volumes come from the native enumeration and are
                            // filtered down to those served by this NAS.
                            VolumeInfo[] volInfos = GetVolumesByVenderId("ZENRATEC");

                            foreach (VolumeInfo v in volInfos)
                            {
                                // Skips volumes whose recorded NAS IP is not one of this NAS's
                                // addresses.
                                if (nas.ContainedIp(v.nasIp) == false)
                                {
                                    continue;
                                }

                                // Skips a LUN already added; several volume records can share one
                                // NAA.
                                if (volpathList.Contains(v.lunNaa))
                                {
                                    continue;
                                }
                                // Volumes with no path are not reported.
                                if (v.volPath.Length <= 0)
                                {
                                    continue;
                                }

                                volShare.type = (int)SaRPC.ShareType.IScsi;
                                volShare.identity = v.lunNaa;
                                // Commas become spaces, e.g. "C:\,D:\mnt" becomes "C:\ D:\mnt".
                                string volume_path = v.volPath.Replace(",", " ");
                                volShare.volumeName = volume_path;
                                volShare.volumePath = volume_path;
                                // Always true here, because empty paths were skipped above and
                                // Replace keeps the length.
                                volShare.isMounted = (volShare.volumePath.Length > 0);

                                // volShare is a struct, so Add stores a copy and refilling
                                // volShare on the next pass leaves earlier entries unchanged.
                                _sysInfoCache.shareList.Add(volShare);
                                volpathList.Add(v.lunNaa);
                            }
                            // Stores on the NAS record the LUN NAAs found on this host.
                            nas.lunList = volpathList;

                            break;
                        case SnapAgentType.VMware:

                            // For VMware the share list comes from SnapAgent.GetShares for this
                            // NAS rather than from host volumes.
                            _sysInfoCache.shareList = SnapAgent.GetInstance().GetShares(nas);

                            break;
                        default:
                            break;
                    }
                    // Saves the chosen IP on the NAS record, and WriteToDatabase then persists it.
                    nas.RegisterNasIp = clientIp;
                    rpcInstance.WriteToDatabase();
                    // Struct assignment copies the value fields, but shareList still refers to the
                    // same list object as the cache.
                    sysInfo = _sysInfoCache;
                }
                catch (Exception ex)
                {
                    _resultCode = -6;
                    _resultMsg = ex.ToString();
                    _log.Error(ex.StackTrace);

                    sysInfo = new SaData.StructSystemInfo();
                    return sysInfo;
                }
                finally
                {
                    Monitor.Exit(_sysInfoLock);
                }
            }

            // Reached only when the try block finished without an exception.
            _resultCode = 0;
            _resultMsg = "n/a";
            

            return sysInfo;
        }

        /// <summary>
        /// Validates the request, checks that the LUNs are free, then starts a background thread
        /// for the agent's type. The result code reflects only this dispatch; the task's own
        /// outcome is read through GetSnapshotTaskStatus.
        /// </summary>
        public void AsyncTakeSnapshot(string clientIp, string securityKey, string taskId, String taskLunNaa)
        {
            // Captured before validation, so the logged duration covers the whole request as well
            // as the snapshot itself.
            DateTime startTaskTime = DateTime.Now;
            NasData nas = AgentDatabase.GetInstance().FindNasDataBySecurityKey(securityKey);
            if (nas == null)
            {
                _resultCode = -4;
                _resultMsg = "No match NAS";
                return;
            }
            clientIp = AgentDatabase.GetInstance().FindClientIpByNas(nas);
            ZENRATEC.Agent.Database.SnapAgent sa = AgentDatabase.GetInstance().FindSnapAgentByNasIdentityAndSaKey(nas.SerialNumber, securityKey);
            if (sa == null)
            {
                _resultCode = -5;
                _resultMsg = "A wrong securityKey.";
                return;
            }
            Dictionary<String, String> hostIscsiInfo = new Dictionary<String, string>();
            // Fills hostIscsiInfo with the hosts connected to the LUNs; its keys are later matched
            // against each datastore's mounted host list, and its values name the host in
            // messages.
            if (SnapAgent.GetInstance().GetLunConnectedHostInfo(nas, taskLunNaa, clientIp, ref hostIscsiInfo) < 0)
            {
                _resultCode = -7;
                _resultMsg = "GetLunConnectedHostInfo failed";
                return;
            }

            // check the LunNaa is all not busy before we start to take snapshot
            if (TaskManager.GetInstance().AreLunsBusy(taskLunNaa))
            {
                String lunName = SnapAgent.GetInstance().GetLunName(nas, taskLunNaa);
                _resultCode = ERROR_BUSY_ANOTHER_TASK_IN_PROGRESS;
                _resultMsg = String.Format(
                    "Windows VSS is processing another task. LUN Name: {0}, LUN NAA: {1}",
                    lunName, taskLunNaa);
                return;
            }

            switch (sa.AgentType)
            {
                case SnapAgentType.Windows:
                    // The thread registers the task as Running before the Windows snapshot starts,
                    // so a status query made during the snapshot finds it.
                    Thread thdWin = new Thread(() =>
                    {
                        TaskManager.GetInstance().AddTaskStatus(taskId, taskLunNaa, ZENRATEC.SnapAgent.Util.TaskManager.TaskState.Running, 0, ZENRATEC.SnapAgent.Util.TaskManager.SnapAction.takeSnapshot, 0, "n/a");
                        int taskResult = SnapAgent.GetInstance().TakeWinSnapshot(clientIp, securityKey, taskId, taskLunNaa);
                        TimeSpan ts = DateTime.Now - startTaskTime;
                        _log.Info(String.Format("===== AsyncTakeSaSnapshot taskId = {0} take {1} to finish task. taskResult = {2}", taskId, ts.ToString(), taskResult.ToString()));
                    });

                    thdWin.Start();
                    break;
                case SnapAgentType.VMware:
                    // taskLunNaa is a comma-separated NAA list; e.g. "naa.A,naa.B" gives two LUNs,
                    // and each one is checked and processed.
                    String[] lunNaaArray = taskLunNaa.Split(',');

                    // pre vmware snapshot check host iscsi connect with vsphere
                    try
                    {
                        // Every LUN must map to a datastore, and every connected host must appear
                        // in that datastore's mounted hosts. The first miss returns -1 before any
                        // thread starts.
                        foreach (String reqLunNaa in lunNaaArray)
                        {
                            VsDatastore vsDS = SnapAgent.GetInstance().GetDS(nas, reqLunNaa);
                            if (vsDS == null)
                            {
                                throw new Exception(String.Format("Cannot find VsDatastore with LUN naa: {0}", reqLunNaa));
                            }
                            List<String> vsHostIscsiInfo = SnapAgent.GetInstance().GetMountedHostListIscsiInfo(vsDS);

                            foreach (var host in hostIscsiInfo)
                            {
                                if (!vsHostIscsiInfo.Contains(host.Key))
                                {
                                    _resultCode = -1;
                                    _resultMsg = String.Format("Cannot find the host {0} in vCenter, please check it with your administrator.", host.Value);
                                    return;
                                }
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        _resultCode = -7;
                        _resultMsg = "GetMountedHostListIscsiInfo failed " + ex.ToString() + ex.StackTrace;
                        return;
                    }
                    Thread thdVmw = new Thread(() =>
                    {
                        bool taskSuccess = true;
                        try
                        {
                            List<String> lunList = lunNaaArray.ToList();

                            TaskManager.GetInstance().AddTaskStatus(taskId, taskLunNaa, ZENRATEC.SnapAgent.Util.TaskManager.TaskState.Running, 0, ZENRATEC.SnapAgent.Util.TaskManager.SnapAction.takeSnapshot, 0, "n/a");

                            // Runs the pre step for each LUN through ThreadsUtil; a false result
                            // stops the task before any snapshot is taken.
                            taskSuccess = ThreadsUtil<String>.WaitForAsyncProcesses(lunList, delegate (string naa)
                            {
                                return SnapAgent.GetInstance().preTakeVmwareSnapshot(nas, taskId, taskLunNaa, naa, clientIp) == 0;
                            });

                            if (taskSuccess == false) return;

                            // Takes the snapshot once for the whole LUN list after every pre step
                            // has run.
                            int takeResult = SnapAgent.GetInstance().takeVmwareSnapshot(nas, taskId, taskLunNaa, clientIp);

                            // The post steps run even when the take failed, so what the pre step
                            // did for each LUN is always followed by its post step.
                            taskSuccess = ThreadsUtil<String>.WaitForAsyncProcesses(lunList, delegate (string naa)
                            {
                                return SnapAgent.GetInstance().postVmwareSnapshot(nas, taskId, taskLunNaa, naa, clientIp) == 0;
                            });

                            // A failed take marks the task failed even when the post steps
                            // succeed.
                            if (takeResult != 0) taskSuccess = false;
                        }
                        catch (Exception ex)
                        {
                            taskSuccess = false;
                            _log.Error(ex.ToString());
                            _log.Error(ex.StackTrace);
                            TaskManager.GetInstance().UpdateTaskStatus(taskId, taskLunNaa, TaskManager.TaskState.Error, 100,
                                TaskManager.SnapAction.takeSnapshot, ERROR_TAKE_VMWARE_SNAPSHOT, ex.Message);
                        }
                        finally
                        {
                            // Runs on every exit, including the early return after a failed pre
                            // step, so each task logs its duration.
                            TimeSpan ts = DateTime.Now - startTaskTime;
                            _log.Info(String.Format("===== AsyncTakeSaSnapshot taskId = {0} take {1} to finish task. taskResult = {2}", taskId, ts.ToString(), taskSuccess.ToString()));
                        }

                    });
                    thdVmw.Start();
                    break;
                default:
                    break;
            }

            // Success here means only that the task was dispatched; agent types other than Windows
            // and VMware also get 0 although no thread starts.
            _resultCode = 0;
            _resultMsg = "n/a";
        }

        /// <summary>
        /// Revert is supported only for VMware agents (-3 otherwise). It follows the same
        /// validation and busy check as a take, then runs pre-revert, revert and post-revert in
        /// order on a background thread.
        /// </summary>
        public void AsyncRevertSnapshot(string clientIp, string securityKey, string taskId, String taskLunNaa)
        {
            NasData nas = AgentDatabase.GetInstance().FindNasDataBySecurityKey(securityKey);
            if (nas == null)
            {
                _resultCode = -4;
                _resultMsg = "No match NAS";
                return;
            }
            clientIp = AgentDatabase.GetInstance().FindClientIpByNas(nas);
            ZENRATEC.Agent.Database.SnapAgent sa = AgentDatabase.GetInstance().FindSnapAgentByNasIdentityAndSaKey(nas.SerialNumber, securityKey);
            if (sa == null)
            {
                _resultCode = -5;
                _resultMsg = "A wrong securityKey.";
                return;
            }

            if (sa.AgentType != SnapAgentType.VMware)
            {
                _resultCode = -3;
                _resultMsg = "A mis-match function call is maded.";
                return;
            }

            // check the LunNaa is all not busy before we start to revert snapshot
            if (TaskManager.GetInstance().AreLunsBusy(taskLunNaa))
            {
                String lunName = SnapAgent.GetInstance().GetLunName(nas, taskLunNaa);
                _resultCode = ERROR_BUSY_ANOTHER_TASK_IN_PROGRESS;
                _resultMsg = String.Format(
                    "Windows VSS is processing another task. LUN Name: {0}, LUN NAA: {1}",
                    lunName, taskLunNaa);
                return;
            }

            Thread thdWin = new Thread(() =>
            {
                // Resolves every LUN's datastore before reverting anything; a missing one marks
                // the task Error with code -6 and nothing is reverted.
                List<String> lunList = taskLunNaa.Split(',').ToList();

                List<VsDatastore> dss = new List<VsDatastore>();

                TaskManager.GetInstance().AddTaskStatus(taskId, taskLunNaa, ZENRATEC.SnapAgent.Util.TaskManager.TaskState.Running, 0, ZENRATEC.SnapAgent.Util.TaskManager.SnapAction.revertSnapshot, 0, "n/a");

                foreach (String naa in lunList)
                {
                    VsDatastore t = SnapAgent.GetInstance().GetDS(nas, naa);
                    if (t == null)
                    {
                        _log.Error(String.Format("Fail to find datastore with LUN NAA {0} in registed vCenter.", naa));
                        TaskManager.GetInstance().UpdateTaskStatus(taskId, taskLunNaa, TaskManager.TaskState.Error, 100,
                            TaskManager.SnapAction.revertSnapshot, -6, String.Format("Fail to find datastore with LUN NAA {0} in registed vCenter.", naa));
                        return;
                    }
                    dss.Add(t);
                }
                try
                {
                    // A non-zero result only logs and stops; an exception also writes an Error
                    // status with ERROR_REVERT_VMWARE_SNAPSHOT.
                    if (SnapAgent.GetInstance().preRevertVmwareSnapshot(nas, taskId, taskLunNaa, clientIp, dss) != 0)
                    {
                        _log.Error("error at preRevertVmwareSnapshot");
                        return;
                    }

                }
                catch (Exception ex)
                {
                    _log.Error(ex.ToString());
                    _log.Error(ex.StackTrace);
                    TaskManager.GetInstance().UpdateTaskStatus(taskId, taskLunNaa, TaskManager.TaskState.Error, 100,
                        TaskManager.SnapAction.revertSnapshot, ERROR_REVERT_VMWARE_SNAPSHOT, ex.Message);
                    return;
                }

                // Runs only after pre-revert returned 0.
                if (SnapAgent.GetInstance().RevertVmwareSnapshot(nas, taskId, taskLunNaa, clientIp) != 0)
                {
                    _log.Error("error at RevertVmwareSnapshot");
                    return;
                }
                

                // A post-revert exception is only logged and is not written to the task status.
                try
                {
                    if (SnapAgent.GetInstance().postRevertVmwareSnapshot(nas, taskId, taskLunNaa, clientIp, dss) != 0)
                    {
                        _log.Error("error at postRevertVmwareSnapshot");
                        return;
                    }

                }
                catch (Exception ex)
                {
                    _log.Error(ex.ToString());
                    _log.Error(ex.StackTrace);
                    return;
                }
            });

            thdWin.Start();
            _resultCode = 0;
            _resultMsg = "n/a";
        }

        /// <summary>
        /// Every validation failure throws, so that each one is handled in the catch, which builds
        /// an Error status from the code and message set just before the throw.
        /// </summary>
        public TaskManager.TaskStatus GetSnapshotTaskStatus(string clientIp, string securityKey, string taskId)
        {
            try
            {
                NasData nas = AgentDatabase.GetInstance().FindNasDataBySecurityKey(securityKey);
                if (nas == null)
                {
                    _resultCode = -4;
                    _resultMsg = "No match NAS";
                    throw new Exception();
                }
                clientIp = AgentDatabase.GetInstance().FindClientIpByNas(nas);

                ZENRATEC.Agent.Database.SnapAgent sa = AgentDatabase.GetInstance().FindSnapAgentByNasIdentityAndSaKey(nas.SerialNumber, securityKey);
                if (sa == null)
                {
                    _resultCode = -5;
                    _resultMsg = "A wrong securityKey";
                    throw new Exception();
                }

                TaskManager.TaskStatus status = TaskManager.GetInstance().GetTaskStatus(taskId);
                if (status == null)
                {
                    _resultCode = -2;
                    _resultMsg = "No match taskId";
                    throw new Exception();
                }

                return status;
            }
            catch (System.Exception e)
            {
                
                // The fallback status has an empty LUN field, 100% progress and action unknown,
                // and carries the current _resultCode and _resultMsg.
                TaskManager.TaskStatus status = new TaskManager.TaskStatus(taskId, "", TaskManager.TaskState.Error, 100, TaskManager.SnapAction.unknown, _resultCode, _resultMsg);
                _log.Error(e.StackTrace);
                        
                return status;
            }
        }

        /// <summary>
        /// Sets 0 when no volume on this host is mounted for the LUN and -2 when one is. Validation
        /// failures give -4 or -5, and any exception gives -1000.
        /// </summary>
        public void GetLunStatus(string clientIp, string securityKey, string lunNaa)
        {
            try
            {
                NasData nas = AgentDatabase.GetInstance().FindNasDataBySecurityKey(securityKey);
                if (nas == null)
                {
                    _resultCode = -4;
                    _resultMsg = "No match NAS";
                    return;
                }
                clientIp = AgentDatabase.GetInstance().FindClientIpByNas(nas);

                ZENRATEC.Agent.Database.SnapAgent sa = AgentDatabase.GetInstance().FindSnapAgentByNasIdentityAndSaKey(nas.SerialNumber, securityKey);

                if (sa == null)
                {
                    _resultCode = -5;
                    _resultMsg = "A wrong securityKey";
                    return;
                }

                // The native lookup returns the volume path for the NAA; any non-empty path counts
                // as mounted.
                if (GetVolumePathByLunNaa(lunNaa).Length > 0)
                {
                    _resultCode = -2;
                    _resultMsg = "The volume is mounted.";
                    return;
                }

                _resultCode = 0;
                _resultMsg = "n/a";
            }
            catch (System.Exception e)
            {
                // The message ends as the fixed "Unknow error" with code -1000, and the stack
                // trace is logged.
                _resultMsg = e.ToString();
                _log.Error(e.StackTrace);

                _resultCode = -1000;
                _resultMsg = "Unknow error";
            }
        }

        /// <summary>
        /// Looks up a snapshot set's task. A null taskID means not found and gives code 1 with
        /// empty strings; an exception gives -1000 with empty strings.
        /// </summary>
        public SaData.StructSnapshotTaskInfo GetSnapshotTaskInfo(string snapshotSetId)
        {
            SaData.StructSnapshotTaskInfo taskInfo;

            try
            {
                SnapAgent.SnapshotAgentTask sa = SnapAgent.GetInstance().GetTaskInfo(snapshotSetId);
                taskInfo.taskId = sa.taskID;
                taskInfo.masterLunNaa = sa.MasterLunNaa;

                if (sa.taskID == null)
                {
                    _resultCode = 1;
                    _resultMsg = "Snapshot Set ID not found";

                    taskInfo.taskId = string.Empty;
                    taskInfo.masterLunNaa = string.Empty;

                    return taskInfo;
                }

                _resultCode = 0;
                _resultMsg = "n/a";

                return taskInfo;
            }
            catch (System.Exception e)
            {
                _resultMsg = e.ToString();
                _log.Error(e.StackTrace);

                _resultCode = -1000;
                _resultMsg = "Unknow error";

                taskInfo.taskId = string.Empty;
                taskInfo.masterLunNaa = string.Empty;

                return taskInfo;
            }
        }

        public void ReloadDatabase()
        {
            AgentDatabase.GetInstance().ReloadDatabase();
        }
        #endregion Get Data to Client

        #region Remove NAS invoked by GUI
        /// <summary>
        /// Removes this NAS from the agent's records, then writes and reloads the database; writing
        /// before reloading keeps the reload from bringing the removed entry back.
        /// </summary>
        public void RemoveAgentInNas(string clientIp, string securityKey)
        {
            NasData nas = AgentDatabase.GetInstance().FindNasDataBySecurityKey(securityKey);
            if (nas == null)
            {
                _resultCode = -4;
                _resultMsg = "No match NAS";
                return;
            }
            clientIp = AgentDatabase.GetInstance().FindClientIpByNas(nas);

            ZENRATEC.Agent.Database.SnapAgent sa = AgentDatabase.GetInstance().FindSnapAgentByNasIdentityAndSaKey(nas.SerialNumber, securityKey);
            if (sa == null)
            {
                _resultCode = -5;
                _resultMsg = "A wrong securityKey";
                return;
            }

            AgentDatabase.GetInstance().RemoveSimpleNasForSnapAgent(sa.AgentType, nas.SerialNumber);
            AgentDatabase.GetInstance().WriteToDatabase();
            AgentDatabase.GetInstance().ReloadDatabase();
            _resultCode = 0;
            _resultMsg = "n/a";
        }

        /// <summary>
        /// Returns null when no NAS has this IP or checkNasStatus rejects it; the database is
        /// reloaded only for an accepted NAS.
        /// </summary>
        public NasData GetAvailableNas(string nasIp)
        {
            NasData nasData = AgentDatabase.GetInstance().FindNasDataByIp(nasIp);

            if (nasData == null || !SnapAgent.GetInstance().checkNasStatus(nasData))
            {
                return null;
            }

            this.ReloadDatabase();

            return nasData;
        }
        #endregion Remove NAS

        public int GetResultCode()
        {
            return _resultCode;
        }

        public string GetResultMessage()
        {
            return _resultMsg;
        }

        /// <summary>
        /// Copies the native volume records into SaData.VolumeInfo values. On failure it sets -1
        /// with the stack trace and returns the list as it stands, which is empty when the native
        /// enumeration threw.
        /// </summary>
        public List<SaData.VolumeInfo> GetZENRATECVolumes()
        {
            List<SaData.VolumeInfo> volInfos = new List<SaData.VolumeInfo>();
            try
            {

                VolumeInfo[] info = GetVolumesByVenderId("ZENRATEC");
                for (int i = 0; i < info.Length; ++i)
                {
                    SaData.VolumeInfo tempInfo;
                    tempInfo.deviceNumber = info[i].deviceNumber;
                    tempInfo.legacyName = info[i].legacyName;
                    tempInfo.lunNaa = info[i].lunNaa;
                    tempInfo.nasIp = info[i].nasIp;
                    tempInfo.productId = info[i].productId;
                    tempInfo.serialNumber = info[i].serialNumber;
                    tempInfo.venderId = info[i].venderId;
                    tempInfo.volPath = info[i].volPath;
                    volInfos.Add(tempInfo);
                }

                _resultCode = 0;
                _resultMsg = "n/a";
                return volInfos;
            }
            catch (System.Exception e)
            {
                _resultCode = -1;
                _resultMsg = "Get ZENRATEC Volumes failed. Error msg = " + e.StackTrace;
                return volInfos;
            }
        }

        /// <summary>
        /// Same copy pattern for volume path and unique-name pairs, with -1 and the list as it
        /// stands on failure.
        /// </summary>
        public List<SaData.VolumePathUUID> GetHostVolumePathAndUUIDMethod()
        {
            List<SaData.VolumePathUUID> volPathAndID = new List<SaData.VolumePathUUID>();
            try
            {
                VolumePathUUID[] info = GetHostVolumePathAndUUID();
                for (int i = 0; i < info.Length; ++i)
                {
                    SaData.VolumePathUUID tempInfo;
                    tempInfo.volumePath = info[i].volumePath;
                    tempInfo.volumeUniqueVolumeName = info[i].volumeUniqueVolumeName;
                    volPathAndID.Add(tempInfo);
                }

                _resultCode = 0;
                _resultMsg = "n/a";
                return volPathAndID;
            }
            catch (System.Exception e)
            {
                _resultCode = -1;
                _resultMsg = "Get host volume path and UUID failed. Error msg = " + e.StackTrace;
                return volPathAndID;
            }
        }
    }
}
