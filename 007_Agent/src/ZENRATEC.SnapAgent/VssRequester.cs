/*
 * Takes a VSS backup snapshot of chosen volumes through AlphaVSS using a hardware provider, and
 * reports progress and the final task state to TaskManager. TakeWinSnapshot reads writer and
 * script settings from AgentDatabase, builds backup components, enables the configured writers and
 * adds their selectable components. It then runs StartSnapshotSet, AddToSnapshotSet,
 * PrepareForBackup and DoSnapshotSet, repeating that set while another snapshot set is in
 * progress. Volume and LUN details come from a native DLL, marshalled into the VolumeInfo and
 * VolumePathUUID structs. Optional scripts run just before and after DoSnapshotSet through
 * exeScript, and an instance lock lets the shared instance take one snapshot at a time.
 */
using Alphaleonis.Win32.Vss;
using log4net;
using ZENRATEC.Agent.Database;
using ZENRATEC.SnapAgent.Util;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Threading;
namespace ZENRATEC.SnapAgent
{
    class VssRequester
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(VssRequester));

        private class tmpWriterStaus
        {
            public VssWriterState state;
            public string name;
        }

        public struct Profile
        {
            public List<VolumeInfo> volumeList;
            public Dictionary<string, Guid> selectedVssWriterDict;
            public Dictionary<string, Guid> unSelectedVssWriterDict;
            public string parentDirName;
            public string preScriptDir;
            public string preScriptFilePath;
            public string postScriptDir;
            public string postScriptFilePath;
            public string isValid;
            public string invalidMsg;
        }

        /// <summary>
        /// Thirty minutes in milliseconds; limits how long TakeWinSnapshot keeps retrying while
        /// another snapshot set is in progress.
        /// </summary>
        private const int MAX_WAITING_TIME = 1800000; //ms

        protected static VssRequester _this = null;

        /// <summary>
        /// Held for the whole of TakeWinSnapshot; since callers reach the class through
        /// GetInstance, snapshot requests run one after another.
        /// </summary>
        private object _lock4TakeSnapshot = new object();

        private Guid _PROVIDER_ZENRATEC_VSS_HW = new Guid("dda91ecd-e902-47c1-8f9c-111a64e15678");
        private Guid _PROVIDER_MS_SW_SHADOW_COPY_10 = new Guid("b5946137-7b9f-4925-af80-51abd60b20d5");
        private Guid _PROVIDER_MS_FILE_SHARE_SHADOW_COPY = new Guid("89300202-3cec-4981-9171-19f59559e0f2");
        private Guid _sqlServerWriter = new Guid("a65faa63-5ea8-4ebc-9dbd-a0c4db26912a");

        protected VssRequester()
        {
        }

        /// <summary>
        /// Creates the shared instance on the first call and returns that same object on later
        /// calls.
        /// </summary>
        public static VssRequester GetInstance()
        {
            if (_this == null)
            {
                _this = new VssRequester();
            }
            return _this;
        }

        /// <summary>
        /// Laid out to match the records the native library returns; each string field is a pointer
        /// to a null-terminated ANSI string, which is read when the struct is marshalled.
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

        [DllImport("QDll.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int GetVolumesByVenderId([MarshalAs(UnmanagedType.LPStr)] string venderId, out IntPtr volInfos);

        /// <summary>
        /// The native call sets volInfos to the start of a contiguous array and returns its length.
        /// Each element is copied out in turn, and the pointer then moves on by the managed size of
        /// VolumeInfo. In a 64-bit process that size is 64 bytes (the int padded to 8, plus seven
        /// 8-byte pointers), so the third record starts 128 bytes past the first; a count of zero
        /// yields an empty array.
        /// </summary>
        private static VolumeInfo[] GetVolumesByVenderId(string venderId)
        {
            IntPtr volInfos;
            int volCount = GetVolumesByVenderId("ZENRATEC", out volInfos);
            VolumeInfo[] infos = new VolumeInfo[volCount];
            for (int i = 0; i < volCount; ++i)
            {
                infos[i] = (VolumeInfo)Marshal.PtrToStructure(volInfos, typeof(VolumeInfo));
                // next pointer
                volInfos = (IntPtr)((long)volInfos + Marshal.SizeOf(typeof(VolumeInfo)));
            }
            return infos;
        }

        /// <summary>
        /// Maps a file path to the unique name of its volume; AddSelectedBackupComponent treats a
        /// null or empty result as no volume.
        /// </summary>
        [DllImport("QDll.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.LPStr)]
        private static extern string GetUniqueVolumeNameByPath([MarshalAs(UnmanagedType.LPStr)] string path);


        public struct VolumePathUUID
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public string volumePath;
            [MarshalAs(UnmanagedType.LPStr)]
            public string volumeUniqueVolumeName;
        }

        [DllImport("QDll.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int GetHostVolumePathAndUUID(out IntPtr volInfos);

        /// <summary>
        /// Walks the native array of VolumePathUUID records the same way as GetVolumesByVenderId
        /// and logs each record's address; TakeWinSnapshot uses the result only for logging.
        /// </summary>
        private static VolumePathUUID[] GetHostVolumePathAndUUID()
        {
            IntPtr pathUUIDs;
            int volCount = GetHostVolumePathAndUUID(out pathUUIDs);
            VolumePathUUID[] infos = new VolumePathUUID[volCount];
            for (int i = 0; i < volCount; ++i)
            {
                infos[i] = (VolumePathUUID)Marshal.PtrToStructure(pathUUIDs, typeof(VolumePathUUID));
                _log.Debug(pathUUIDs.ToString());
                // next pointer
                pathUUIDs = (IntPtr)((long)pathUUIDs + Marshal.SizeOf(typeof(VolumePathUUID)));
            }
            return infos;
        }

        /// <summary>
        /// Adds every selectable component of every writer whose metadata has been gathered, so
        /// GatherWriterMetadata must run first; non-selectable components are skipped, and the
        /// return value counts the components added.
        /// </summary>
        private int AddSelectedBackupComponent(IVssBackupComponents vssService)
        {
            int count = 0;
            foreach (IVssExamineWriterMetadata writer in vssService.WriterMetadata)
            {
                _log.Info("Writer name :" + writer.WriterName + " # of comp in writer: " + writer.Components.Count);

                foreach (IVssWMComponent comp in writer.Components)
                {
                    // check if the writer provide information about database file path, if yes add each volume path into snapshot set 
                    List<string> addDisks = new List<string>();
                    if (comp.Selectable)
                    {
                        vssService.AddComponent(writer.InstanceId, writer.WriterId, comp.Type, comp.LogicalPath, comp.ComponentName);

                        _log.Info("Add Component: " + comp.ComponentName + " of writer(" + writer.InstanceName + ")");

                        count++;

                        // Each file path is resolved to its volume's unique name and kept once per
                        // component; these names are only logged, and the snapshot set itself
                        // comes from the caller's volume list.
                        foreach (VssWMFileDescriptor file in comp.Files)
                        {
                            string volumeMountPoint = GetUniqueVolumeNameByPath(file.Path);
                            if (volumeMountPoint != "" && volumeMountPoint != null && !addDisks.Contains(volumeMountPoint))
                            {
                                addDisks.Add(volumeMountPoint);
                            }
                        }
                    }

                    // The volume list is logged for every component, including non-selectable
                    // ones, for which it stays empty.
                    string x = "";
                    foreach (var disk in addDisks)
                    {
                        x += " " + disk;
                    }
                    _log.Info(writer.WriterName + " require the following disk to be added into Snapshot set:");
                    _log.Info(x);
                }
            }
            return count;
        }

        /// <summary>
        /// GatherWriterStatus refreshes WriterStatus, so each call logs the writers' state at that
        /// moment; TakeWinSnapshot calls this after metadata gathering, after PrepareForBackup and
        /// after DoSnapshotSet.
        /// </summary>
        private void LogWriterStatus(IVssBackupComponents vssService)
        {
            #region failure log
            vssService.GatherWriterStatus();
            foreach (var writerStauts in vssService.WriterStatus)
            {
                _log.Info("Writer name: " + writerStauts.Name);
                _log.Info("Writer error code: " + writerStauts.ApplicationErrorCode.ToString());
                _log.Info("Writer error msg： " + writerStauts.ApplicationErrorMessage);
                _log.Info("Writer state: " + writerStauts.State.ToString());
                _log.Info("Writer failure: " + writerStauts.Failure.ToString());
            }
            #endregion
        }

        /// <summary>
        /// Adds each volume path, such as C:, to the current snapshot set under the hardware
        /// provider GUID. Before each add, if a handler is given, it is called with the LUN NAA of
        /// every vendor volume whose volPath contains the path as a substring, and its return value
        /// is ignored. Vendor volumes are queried once per call, so each pass of the retry loop
        /// queries them again and calls the handler again.
        /// </summary>
        private void AddToSnapshotSet(IVssBackupComponents vssService, List<string> volumeList, TakeSnapshotHandler takeSnapshotHandler = null)
        {
            VolumeInfo[] infos = GetVolumesByVenderId("ZENRATEC");
            #region add volume to snapshot set
            foreach (var path in volumeList)
            {
                //ex. C:, D:
                try
                {
                    _log.Info("Volume in Snapshot set: " + path + " is assigned to ZENRATEC VSS HW Provider.");
                    if (takeSnapshotHandler != null)
                    {
                        foreach (VolumeInfo lvInfo in infos)
                        {
                            if (lvInfo.volPath.Contains(path))
                            {
                                takeSnapshotHandler(lvInfo.lunNaa);
                            }
                        }
                    }
                    // VssObjectAlreadyExistsException from this call is swallowed, so a duplicate
                    // path in volumeList does not abort the snapshot; any other error is logged
                    // and rethrown to TakeWinSnapshot, which aborts the backup.
                    vssService.AddToSnapshotSet(path, _PROVIDER_ZENRATEC_VSS_HW);
                }
                catch (VssObjectAlreadyExistsException)
                {
                    // we can ignore it, just not to add the volume again
                }
                catch (Exception e)
                {
                    _log.Error(e.ToString());
                    _log.Error(e.StackTrace);
                    throw e;
                }
            }
            #endregion
        }

        /// <summary>
        /// Callback that AddToSnapshotSet invokes with a LUN NAA string; its int result is not
        /// read.
        /// </summary>
        public delegate int TakeSnapshotHandler(string snapshotSetId);

        /// <summary>
        /// Takes one VSS snapshot of volumeList and records the outcome on task taskId through
        /// TaskManager. It returns 0 on success and -1 on failure, and the failure reason goes into
        /// the task status rather than out as an exception.
        /// </summary>
        public int TakeWinSnapshot(string taskId, string lunNaa, List<string> volumeList, TakeSnapshotHandler takeSnapshotHandler = null)
        {
            // A missing handler is only logged; the snapshot still runs, just without the per-LUN
            // callbacks.
            if(takeSnapshotHandler == null)
            {
                _log.Error("21574861457");
            }
            lock (_lock4TakeSnapshot)
            {
                TaskManager taskManager = TaskManager.GetInstance();

                try
                {
                    // Writer selection and pre- and post-script paths come from the agent database
                    // and are logged before any VSS work begins.
                    VSSWriterSetting setting = AgentDatabase.GetInstance().vssWriterSetting;
                    _log.Info("vssWriterSetting Configured: " + setting.Configured);
                    _log.Info("vssWriterSetting IsAllVSSWriterSelected: " + setting.IsAllVSSWriterSelected);
                    _log.Info("vssWriterSetting PreScriptPath: " + setting.PreScriptPath);
                    _log.Info("vssWriterSetting PostScriptPath: " + setting.PostScriptPath);

                    for (int i = 0; i < setting.VSSWriterList.Count; i++)
                    {
                        _log.Info("vssWriterSetting VSSWriterList[" + (i + 1) + "]: " + setting.VSSWriterList[i].VSSWriterName + ", ID: " + setting.VSSWriterList[i].VSSWriterID);
                    }

                    // Host volume names are read here only for logging; a failure in this native
                    // call, as in reading the settings, lands in the outer catch.
                    VolumePathUUID[] hostVolPathUUIDs = GetHostVolumePathAndUUID();

                    for (int i = 0; i < hostVolPathUUIDs.Length; i++)
                    {
                        var hostVolPathUUID = hostVolPathUUIDs[i];
                        _log.Info("Volume Path: " + hostVolPathUUID.volumePath + " Unique Volume Name: " + hostVolPathUUID.volumeUniqueVolumeName);
                    }

                    // The backup components are disposed when this block ends, whichever return
                    // path is taken.
                    using (IVssBackupComponents vssService = VssUtils.LoadImplementation().CreateVssBackupComponents())
                    {
                        try
                        {
                            // The order matters: initialize, then set the backup state (component
                            // mode on, bootable system state on, full backup, no partial files),
                            // then set the context, and enable the writer classes before
                            // GatherWriterMetadata.
                            vssService.InitializeForBackup(null);
                            vssService.SetBackupState(true, true, VssBackupType.Full, false);
                            vssService.SetContext(VssSnapshotContext.Backup);
                            if (!setting.IsAllVSSWriterSelected)
                            {
                                foreach (VSSWriter vssWriter in setting.VSSWriterList)
                                {
                                    vssService.EnableWriterClasses(new Guid[] { new Guid(vssWriter.VSSWriterID) });
                                }
                            }
                            vssService.GatherWriterMetadata();
                            LogWriterStatus(vssService);
                            int addCount = 0;
                            // When writers are filtered and the list is empty, no components are
                            // added, and the snapshot is taken without writer components.
                            if (setting.IsAllVSSWriterSelected || setting.VSSWriterList.Count > 0)
                            {
                                addCount = AddSelectedBackupComponent(vssService);
                            }

                            _log.Info("Backup components count: " + addCount);

                            #region VSS Service Writer Log

                            // Counts the components VSS now holds per writer, as a cross-check
                            // against addCount; both counts are only logged.
                            int vssComponentCount = 0;
                            foreach (var writerComponetn in vssService.WriterComponents)
                            {
                                _log.Info("Writer Name: " + writerComponetn.WriterId.ToString());

                                foreach (IVssComponent comp in writerComponetn.Components)
                                {
                                    _log.Info("\t\tComponent Name: " + comp.ComponentName);

                                    vssComponentCount++;
                                }
                            }

                            _log.Info("Backup components count2: " + vssComponentCount);

                            #endregion

                            taskManager.UpdateTaskStatusProgress(taskId, 10);
                            _log.Info("Task progress: 10");

                            #region vss client take snapshot
                            // A VssSnapshotSetInProgressException restarts the whole sequence from
                            // StartSnapshotSet after 30 s, until 30 minutes have passed since
                            // startTime. For example, an in-progress error at 29.5 minutes sleeps
                            // and retries, while the first one seen after 30 minutes is rethrown
                            // to the catch below.
                            DateTime startTime = DateTime.Now;
                            while (true)
                            {
                                try
                                {
                                    #region snapshot steps
                                    _log.Info("vssService StartSnapshotSet()");
                                    vssService.StartSnapshotSet();

                                    _log.Info("vssService AddToSnapshotSet(volumeList)");
                                    AddToSnapshotSet(vssService, volumeList, takeSnapshotHandler);

                                    taskManager.UpdateTaskStatusProgress(taskId, 30);
                                    _log.Info("Task progress: 30");

                                    taskManager.UpdateTaskStatusProgress(taskId, 50);
                                    _log.Info("vssService PrepareForBackup and GatherWriterStatus. Task progress: 50");

                                    // PrepareForBackup comes after the volumes are in the set and
                                    // before DoSnapshotSet; the writer status it leaves is logged
                                    // to help diagnosis.
                                    vssService.PrepareForBackup();
                                    LogWriterStatus(vssService);

                                    taskManager.UpdateTaskStatusProgress(taskId, 70);
                                    _log.Info("vssClient DoSnapshotSet. Task progress: 70");


                                    // The post-script sits in finally, so it runs even when
                                    // DoSnapshotSet throws. An empty path skips a script, and
                                    // exeScript logs its own failures, so a script never stops the
                                    // snapshot. For most script types exeScript starts the process
                                    // without waiting, so a pre-script may still be running during
                                    // DoSnapshotSet.
                                    try
                                    {
                                        if (setting.PreScriptPath != "")
                                        {
                                            exeScript(setting.PreScriptPath);
                                        }
                                        vssService.DoSnapshotSet();
                                    }
                                    finally
                                    {
                                        if (setting.PostScriptPath != "")
                                        {
                                            exeScript(setting.PostScriptPath);
                                        }
                                    }

                                    LogWriterStatus(vssService);

                                    // BackupComplete tells the writers the backup has finished
                                    // before the task is marked Done at 100 percent.
                                    vssService.BackupComplete();

                                    taskManager.UpdateTaskStatus(taskId, lunNaa, TaskManager.TaskState.Done, 100, TaskManager.SnapAction.takeSnapshot, 0, "n/a");

                                    return 0;
                                    #endregion
                                }
                                catch (VssSnapshotSetInProgressException ex)
                                {
                                    _log.Error("Get exception!!! Exception: " + ex);
                                    if ((DateTime.Now - startTime).TotalMilliseconds > MAX_WAITING_TIME)
                                    {
                                        throw ex;
                                    }

                                    Thread.Sleep(1000 * 30);
                                    continue;
                                }
                            }

                            #endregion
                        }
                        catch (Exception e)
                        {
                            // Any failure in the VSS sequence drops the task's info in SnapAgent
                            // and aborts the backup, and only then is the exception type mapped to
                            // a task error code.
                            SnapAgent.GetInstance().RemoveTaskInfoByTaskId(taskId);

                            vssService.AbortBackup();

                            string description;

                            // Matching is by exact type name, so a subclass of a listed exception
                            // falls through to the default case.
                            switch (e.GetType().FullName)
                            {
                                case "System.Runtime.InteropServices.COMException":
                                    string sSource = "ZENRATEC SnapAgent";
                                    string sEvent = "SnapAgent take application consistent snapshot successfully.";
                                    EventLog.WriteEntry(sSource, sEvent, EventLogEntryType.Information);
                                    taskManager.UpdateTaskStatus(taskId, lunNaa, TaskManager.TaskState.Done, 100, TaskManager.SnapAction.takeSnapshot, 0, "n/a");
                                    return 0;
                                case "Alphaleonis.Win32.Vss.VssHoldWritesTimeoutException":
                                    taskManager.UpdateTaskStatus(taskId, lunNaa, TaskManager.TaskState.Error, 100, TaskManager.SnapAction.takeSnapshot, EnumVSSError.ErrorHoldWritesTimeout.GetHashCode(), "Vss can not hold writer in 10 seconds");
                                    break;
                                case "Alphaleonis.Win32.Vss.VssUnexpectedProviderErrorException":
                                    taskManager.UpdateTaskStatus(taskId, lunNaa, TaskManager.TaskState.Error, 100, TaskManager.SnapAction.takeSnapshot, EnumVSSError.ErrorUnexpectedVSSError.GetHashCode(), e.Message);
                                    break;
                                case "Alphaleonis.Win32.Vss.VssVolumeNotSupportedByProviderException":
                                    taskManager.UpdateTaskStatus(taskId, lunNaa, TaskManager.TaskState.Error, 100, TaskManager.SnapAction.takeSnapshot, EnumVSSError.ErrorInvalidArgument.GetHashCode(), e.Message);
                                    break;
                                case "Alphaleonis.Win32.Vss.VssProviderNotRegisteredException":
                                    taskManager.UpdateTaskStatus(taskId, lunNaa, TaskManager.TaskState.Error, 100, TaskManager.SnapAction.takeSnapshot, EnumVSSError.ErrorProviderNotRegistered.GetHashCode(), "VSS HW provider error");
                                    break;
                                default:                                // 預設
                                    taskManager.UpdateTaskStatus(taskId, lunNaa, TaskManager.TaskState.Error, 100, TaskManager.SnapAction.takeSnapshot, EnumVSSError.ErrorInvalidArgument.GetHashCode(), e.Message);
                                    break;
                            }
                            _log.Error("take snapshot error: " + e.ToString() + " HResult: " + e.Message);
                        }
                        // Reached only after the catch above has handled a failure without
                        // returning, since the try block either returns 0 or throws.
                        return -1;
                    }
                }
                catch (Exception e)
                {
                    // Handles failures outside the VSS sequence, such as reading settings, the
                    // native volume query or creating backup components, plus any exception thrown
                    // from the catch above, and reports them as an unexpected VSS error.
                    _log.Error(string.Format("Vss initialize failed. Error message: {0} {1}", e, e.StackTrace));
                    taskManager.UpdateTaskStatus(taskId, lunNaa, TaskManager.TaskState.Error, 100, TaskManager.SnapAction.takeSnapshot, EnumVSSError.ErrorUnexpectedVSSError.GetHashCode(), e.Message);
                    return -1;
                }
            }
        }

        /// <summary>
        /// Runs a script chosen by its lower-cased extension: .ps1 through PowerShell, .py and .pyw
        /// through Python, .pl and .plx through Perl, .xml through ant, and .bat or .cmd started
        /// directly, while other extensions do nothing. Interpreters are located with
        /// GetApplicationPath; if none is found, the empty FileName makes Process.Start throw, and
        /// like any other failure here it is only logged.
        /// </summary>
        public void exeScript(string scriptPath)
        {
            try               
            {
                string fileType = Path.GetExtension(scriptPath).ToLower();

                ProcessStartInfo start = new ProcessStartInfo();
 
                switch (fileType)
                {
                    case ".ps1":
                        start.FileName = GetApplicationPath("powershell.exe"); // get powershell.exe path
                        // Single quotes in the path are doubled for the PowerShell call operator,
                        // so C:\it's.ps1 is passed as "&'C:\it''s.ps1'".
                        start.Arguments = @"""&'" + scriptPath.Replace("'", "''") + @"'""";
                        start.WindowStyle = ProcessWindowStyle.Hidden;
                        Process.Start(start);
                        break;
                    case ".py":
                        start.FileName = GetApplicationPath("python.exe"); // get python.exe path
                        start.Arguments = "\"" + scriptPath + "\""; 
                        start.WindowStyle = ProcessWindowStyle.Hidden;
                        Process.Start(start);
                        break;
                    case ".pyw":
                        start.FileName = GetApplicationPath("pythonw.exe"); // find pythonw.exe path
                        start.Arguments = "\"" + scriptPath + "\"";
                        start.WindowStyle = ProcessWindowStyle.Hidden;
                        Process.Start(start);
                        break;
                    case ".xml":
                        string antPath = GetApplicationPath("ant.bat"); // get ant.bat path
                        runAntScript(scriptPath, antPath);
                        break;
                    case ".pl":
                    case ".plx":
                        start.FileName = GetApplicationPath("perl.exe"); // get perl.exe path
                        start.Arguments = "\"" + scriptPath + "\"";
                        start.WindowStyle = ProcessWindowStyle.Hidden;
                        Process.Start(start);
                        break;
                    case ".bat":
                    case ".cmd":
                        start.FileName = scriptPath;
                        start.WindowStyle = ProcessWindowStyle.Hidden;
                        Process.Start(start);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                _log.Error("Run script failed: " + e.Message);
            } 
        }

        /// <summary>
        /// Finds an executable by running cmd.exe with redirected input, typing where and the name
        /// followed by exit, then taking the first output line that is an existing file. The cmd
        /// banner and echoed commands fail the File.Exists test and are skipped, and the result is
        /// an empty string when nothing matches or the process cannot be run.
        /// </summary>
        public string GetApplicationPath(string applicationName)
        {
            // this function can't handle timeout
    
            string path = "";

            Process process = new Process();
            process.StartInfo.FileName = "cmd.exe";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.CreateNoWindow = true;

            try
            {
                process.Start();
                process.StandardInput.WriteLine("where " + applicationName);
                process.StandardInput.WriteLine("exit");
                string line;
 
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    //find path
                    if (File.Exists(line))
                    {
                        path = line.Trim();
                        break;
                    }
                } 

                process.WaitForExit();
                process.Close();
            }
            catch (Exception e)
            {
                path = "";
                _log.Error("Get " + applicationName + " path failed: " + e.Message);
            } 

            return path;
        }

        /// <summary>
        /// Changes into the build file's folder and runs ant there with no arguments, so ant uses
        /// its default build file in that folder; the file name itself is not passed.
        /// </summary>
        public void runAntScript(string buildFilePath, string antPath)
        {
            // this function can't handle timeout

            Process process = new Process();
            process.StartInfo.FileName = "cmd.exe";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.CreateNoWindow = true;

            try
            {
                process.Start();
                process.StandardInput.WriteLine("cd \"" + Path.GetDirectoryName(buildFilePath) + "\"");
                process.StandardInput.WriteLine("\"" + antPath + "\"");
                process.StandardInput.WriteLine("exit");
                // Output is read to the end before WaitForExit, so a full output pipe cannot keep
                // cmd from exiting; failures are logged, not thrown.
                _log.Info(process.StandardOutput.ReadToEnd());
                process.WaitForExit();
                process.Close();
            }
            catch (Exception e)
            {
                _log.Error("Run ant build.xml failed: " + e.Message + ", build.xml path: " + buildFilePath + ", ant path: " + antPath);
            }
        }

    }
}
