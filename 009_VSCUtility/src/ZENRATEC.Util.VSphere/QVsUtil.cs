/*
 * VsTask mirrors a plugin operation as a server-side vSphere task: its constructor asks the task
 * manager to create a task on a datacenter, cluster, host or datastore and sets it running, and
 * later calls report progress, description text and the final success or error; when no task was
 * created every update is skipped. VsUtil is the abstract connection wrapper: CreateInstance
 * connects by session cookie or credentials, then picks a version-specific subclass from the
 * server's apiType and apiVersion. It also provides property reads, blocking waits on server
 * tasks, extension registration and display strings, while subclasses supply object factories and
 * list queries.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.ComponentModel;
using log4net;
using log4net.Config;

using Vim25Api;
using AppUtil;

namespace ZENRATEC.Util.VSphere
{
    public class VsTask
    {
        private VsUtil _vsUtil;
        /// <summary>
        /// Null when the constructor skipped or failed task creation; each setter checks it and
        /// returns without a server call, so callers can use any VsTask unconditionally.
        /// </summary>
        private TaskInfo _taskInfo;

        public enum TaskRole
        {
            /// <summary>
            /// The Description text, not the member name, is what the constructor sends as the
            /// task's initiator string.
            /// </summary>
            [Description("Administrator")]
            Administrator = 0,
            [Description("ZENRATEC")]
            VelveroPlugin = 1,
        }

        public enum TaskId
        {
            /// <summary>
            /// The member name itself (for example "CreateDatastore") becomes the task type id; the
            /// Description is only read by GetTaskDescription.
            /// </summary>
            [Description("Create Datastore")]
            CreateDatastore = 0,
            [Description("Disconnect Datastore")]
            DisconnectDatastore = 1,
            [Description("Destroy Datastore")]
            DestroyDatastore = 2,
            [Description("Connect Datastore")]
            ConnectDatastore = 3,

            [Description("Create iSCSI Target On Nas")]
            CreateIscsiTargetOnNas = 4,
            [Description("Create Iscsi Lun On Nas")]
            CreateIscsiLunOnNas = 5,
            [Description("Destory Iscsi Target On Nas")]
            DestoryIscsiTargetOnNas = 6,
            [Description("Destory Iscsi Lun On Nas")]
            DestoryIscsiLunOnNas = 7
        }

        //use Description to get TaskRole text
        public static string GetTaskRole(TaskRole taskRole)
        {
            // Looks up the enum member's field by name and returns its first Description; every
            // member here carries one, so attributes[0] exists for defined values.
            FieldInfo fi = taskRole.GetType().GetField(taskRole.ToString());
            object[] attributes = fi.GetCustomAttributes(typeof(DescriptionAttribute), true);
            return ((DescriptionAttribute)attributes[0]).Description;
        }

        //use Description to get TaskId.xxx text
        public static string GetTaskDescription(TaskId taskId)
        {
            FieldInfo fi = taskId.GetType().GetField(taskId.ToString());
            object[] attributes = fi.GetCustomAttributes(typeof(DescriptionAttribute), true);
            return ((DescriptionAttribute)attributes[0]).Description;
        }

        //use Resources  TASK_xxx
        public static string GetTaskDescriptionByResource(TaskId taskId)
        {
            // Builds a resource key from the member name, e.g. DestroyDatastore gives
            // "TASK_DestroyDatastore".
            return "TASK_" + taskId.ToString();
        }

        /// <summary>
        /// vsUtil must be non-null because the task manager is read before the try; any failure
        /// inside the try is printed to the console and swallowed, leaving an inert task.
        /// </summary>
        public VsTask(VsUtil vsUtil, ManagedObjectReference objMor, TaskId taskId, TaskRole taskRole)
        {
            _vsUtil = vsUtil;
            ManagedObjectReference taskManagerRef = _vsUtil.SvcContent.taskManager;
            try
            {
                //ignore VC's HostSystem 'ha-host'
                if (objMor.Value == "ha-host")
                {
                    // Returning here leaves _taskInfo null, so later updates are ignored.
                    return;
                }
                //ignore ManagedEntity and GuestOperationsManager  eg.<type>ManagedEntity</type> <value>host-21</value> <type>GuestOperationsManager</type> <value>guestOperationsManager</value>
                if (objMor.type != "Datacenter" && objMor.type != "ClusterComputeResource" && objMor.type != "HostSystem" && objMor.type != "Datastore")
                {
                    // Any other object type also returns with no task.
                    return;
                }
                string strTaskId = taskId.ToString();
                string strTaskRole = VsTask.GetTaskRole(taskRole);

                // Arguments: target object, type id from the member name, initiator from the role
                // description, not cancelable, no parent task.
                TaskInfo taskInfo = _vsUtil.VimSvc.CreateTask(taskManagerRef, objMor, strTaskId, strTaskRole, false, null);
                this.SetTaskInfo(taskInfo);
                this.SetState(TaskInfoState.running);
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine("error:" + e.ToString());
            }
        }

        /// <summary>
        /// Lets a caller attach a TaskInfo directly; setting null disables all later updates.
        /// </summary>
        public void SetTaskInfo(TaskInfo taskInfo)
        {
            _taskInfo = taskInfo;
        }

        /// <summary>
        /// Two separate server calls, progress first and then the message; either does nothing when
        /// no task exists.
        /// </summary>
        public void SetProgressAndDescription(int percentDone, string message)
        {
            this.UpdateProgress(percentDone);
            this.SetDescription(message);
        }

        /// <summary>
        /// Only the message matching the outcome is sent, and it is set before the final state.
        /// </summary>
        public void SetCompleted(bool isSuccessful, string successMessage, string failedMessage)
        {
            if (isSuccessful)
            {
                this.SetDescription(successMessage);
                this.SetState(TaskInfoState.success);
            }
            else
            {
                this.SetDescription(failedMessage);
                this.SetState(TaskInfoState.error);
            }
        }

        public void SetState(TaskInfoState taskState)
        {
            if (_taskInfo == null)
            {
                return;
            }
            // An error state is sent with a generic MethodFault and the fixed text "Operation
            // failed"; the caller's failure message reaches the task only through SetDescription.
            if (taskState == TaskInfoState.error)
            {
                LocalizedMethodFault fault = new LocalizedMethodFault();
                fault.fault = new MethodFault();
                fault.localizedMessage = "Operation failed";
                _vsUtil.VimSvc.SetTaskState(_taskInfo.task, taskState, null, fault);
            }
            else
            {
                _vsUtil.VimSvc.SetTaskState(_taskInfo.task, taskState, null, null);
            }
        }

        public void SetDescription(string message)
        {
            if (_taskInfo == null)
            {
                return;
            }
            LocalizableMessage msg = new LocalizableMessage();
            // Every description uses the fixed key "msg" with the caller's text as the message.
            msg.key = "msg";
            msg.message = message;
            _vsUtil.VimSvc.SetTaskDescription(_taskInfo.task, msg);
        }

        public void UpdateProgress(int percentDone)
        {
            if (_taskInfo == null)
            {
                return;
            }
            // percentDone is forwarded unchanged; no range check is done here.
            _vsUtil.VimSvc.UpdateProgress(_taskInfo.task, percentDone);
        }
    }
    
    //create appUtil
    public abstract class VsUtil
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(VsUtil));

        public enum DsType
        {
            NFS = 0,
            VMFS = 1,
            /// <summary>
            /// Unknow maps to the "Unknow" display text in ConvertToDatastoreTypeString.
            /// </summary>
            Unknow = 2,
        }

        /// <summary>
        /// Connection helper from AppUtil; every service property below goes through it.
        /// </summary>
        protected ExtendedAppUtil _cb;

        /// <summary>
        /// Set by GetInstance to the vCenter instanceUuid for VirtualCenter servers and to the
        /// service URL for host agents.
        /// </summary>
        protected string _uid;
        public string UID // datacenter._uid will be use to distinguish different Vsphere app
        {
            get
            {
                return _uid;
            }
        }
        /// <summary>
        /// ApiType and ApiVersion are filled by GetInstance after construction, so they are still
        /// null inside subclass constructors.
        /// </summary>
        public string ApiType { get; set; }
        public string ApiVersion { get; set; }
        public ServiceUtilV25 SvcUtil
        {
            get
            {
                // Each getter asks the helper on every access; nothing is cached in VsUtil.
                return _cb.getServiceUtilV25();
            }
        }
        public SvcConnectionV25 ScvConnection
        {
            get
            {
                return _cb.getServiceConnectionV25();
            }
        }
        public VimService VimSvc
        {
            get
            {
                return _cb.getServiceConnectionV25().Service;
            }
        }
        public ServiceContent SvcContent
        {
            get
            {
                return _cb.getServiceConnectionV25()._sic;
            }
        }

        protected VsUtil(ExtendedAppUtil cb, string uid)
        {
            _cb = cb;
            _uid = uid;
        }

        /// <summary>
        /// Tries the cookie connection twice; if both attempts return null, GetInstance fails on
        /// the null helper inside its try and returns null.
        /// </summary>
        public static VsUtil CreateInstance(string serviceUrl, Cookie sessionCookie)
        {
            ExtendedAppUtil cb = Connect(serviceUrl, sessionCookie);
            if (cb == null)
            {
                cb = Connect(serviceUrl, sessionCookie);
            }
            return GetInstance(cb, serviceUrl);
        }

        public static VsUtil CreateInstance(string serviceUrl, string username, string password)
        {
            // No retry here; a failed login also ends in a null result from GetInstance.
            ExtendedAppUtil cb = Connect(serviceUrl, username, password);
            return GetInstance(cb, serviceUrl);
        }

        /// <summary>
        /// Maps server kind and API version to a subclass: e.g. VirtualCenter 5.5 gives VsUtilV51v
        /// keyed by instanceUuid, HostAgent 6.7 gives VsUtilV60h keyed by the service URL; unlisted
        /// kinds or versions, and any exception, return null.
        /// </summary>
        private static VsUtil GetInstance(ExtendedAppUtil cb, string serviceUrl)
        {
            try
            {
                VsUtil vsUtil = null;
                // apiType separates a vCenter server from a standalone host agent; apiVersion then
                // selects the version family.
                string apiType = cb._connection._sic.about.apiType;
                string apiVersion = cb._connection._sic.about.apiVersion;
                switch (apiType)
                {
                    //server
                    case "VirtualCenter":
                        string instanceUuid = cb._connection._sic.about.instanceUuid;
                        switch (apiVersion)
                        {
                            case "4.1":
                                vsUtil = new V41v.VsUtilV41v(cb, instanceUuid);
                                break;
                            case "5.0":
                            case "5.1":
                            case "5.5":
                                // Versions 5.0 to 5.5 share one implementation, as do 6.0 to 6.7.
                                vsUtil = new V51v.VsUtilV51v(cb, instanceUuid);
                                break;
                            case "6.0":
                            case "6.5":
                            case "6.7":
                                vsUtil = new V60v.VsUtilV60v(cb, instanceUuid);
                                break;
                            default:
                                //not implemented
                                return null;
                        }
                        break;
                    //host
                    case "HostAgent":
                        switch (apiVersion)
                        {
                            case "4.1":
                                vsUtil = new V41h.VsUtilV41h(cb, serviceUrl);
                                break;
                            case "5.0":
                            case "5.1":
                            case "5.5":
                                vsUtil = new V51h.VsUtilV51h(cb, serviceUrl);
                                break;
                            case "6.0":
                            case "6.5":
                            case "6.7":
                                vsUtil = new V60h.VsUtilV60h(cb, serviceUrl);
                                break;
                            default:
                                //not implemented
                                return null;
                        }
                        break;
                    default:
                        // "VirtualCenter", "HostAgent", are mandatory
                        return null;
                }
                // Reached only when a case above assigned vsUtil.
                vsUtil.ApiType = apiType;
                vsUtil.ApiVersion = apiVersion;
                return vsUtil;
            }
            catch (Exception)
            {
                return null;
            }
        }

        //Csharp CANNOT get cookie detailed data through WebheaderClooection  http://groups.google.com/group/microsoft.public.dotnet.languages.vb/browse_thread/thread/a2ee157316ae4f5c
        public static ExtendedAppUtil Connect(string serviceUrl, Cookie sessionCookie)
        {
            try
            {
                // Credentials are left empty; the session cookie is handed to connect instead.
                Hashtable optionValues = new Hashtable();
                optionValues.Add("url", serviceUrl);
                optionValues.Add("username", "");
                optionValues.Add("password", "");
                // Both Connect overloads initialize the helper under the same application name.
                ExtendedAppUtil cb = ExtendedAppUtil.initialize("QSVCPlugin", null, optionValues);
                cb.connect(sessionCookie);
                return cb;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static ExtendedAppUtil Connect(string url, string username, string password)
        {
            // Options are passed in command-line form, name then value.
            string[] args = new string[6] { "--url", url, 
                                            "--username", username, 
                                            "--password", password                         
                                          };
            try
            {
                ExtendedAppUtil cb = ExtendedAppUtil.initialize("QSVCPlugin", args);
                cb.connect();
                return cb;
            }
            catch (Exception)
            {
                // Any failure, including a rejected login, returns null.
                return null;
            }
        }

        protected void Connect()
        {
            _cb.connect();
        }
        protected void Disconnect()
        {
            _cb.disConnect();
        }
        public bool IsLivingSession
        {
            get
            {
                try
                {
                    // True only for a non-empty current session key; a null key throws on Length
                    // and, like any other error, is logged and reported as false.
                    string sessionKey = (string)SvcUtil.GetDynamicProperty(SvcContent.sessionManager, "currentSession.key");
                    return sessionKey.Length > 0;
                }
                catch (Exception e)
                {
                    _log.Error(e.ToString());
                    _log.Error(e.StackTrace);
                }
                return false;
            }
        }
        /// <summary>
        /// Returns every descendant of root with the given managed type, as an untyped ArrayList.
        /// </summary>
        public ArrayList GetMorList(ManagedObjectReference root, string type)
        {
            return SvcUtil.GetDecendentMoRefs(root, type);
        }
        public ManagedObjectReference GetMor(string type, string pluginMorName)
        {
            return SvcUtil.GetDecendentMoRef(null, type, pluginMorName);
        }

        //get property with 'moRef' values
        public ManagedObjectReference GetMorProperty(ManagedObjectReference vimMor, string propName) // propName: "info.definedHost"
        {
            return SvcUtil.GetMoRefProp(vimMor, propName);
        }

        //get property with 'value'  
        public object GetDynamicProperty(ManagedObjectReference vimMor, string propName)
        {
            // Returns the raw property value; callers cast it, e.g. to DatastoreSummary for
            // "summary".
            return SvcUtil.GetDynamicProperty(vimMor, propName);
        }

        //get property with 'values'  
        public DynamicProperty[] GetDynamicPropertyArray(ManagedObjectReference vimMor, string propName)
        {
            // Requests a single property of one object and returns the property set of the first
            // returned object.
            return _cb.getServiceUtilV25().GetObjectProperties(null, vimMor, new string[] { propName })[0].propSet;
        }

        public abstract List<VsHostSystem> GetHostSystemList();
        public abstract List<VsDatastore> GetDatastoreList();

        public bool WaitTask(ManagedObjectReference taskMor)
        {
            // Blocks until info.state reaches success or error; result[0] holds the state and
            // result[1] the error value.
            try
            {
                //used timeout fault
                object[] result = _cb.getServiceUtilV25().WaitForValues(taskMor, new string[] { "info.state", "info.error" }, new string[] { "state" },
                                  new object[][] { new object[]
                      {
                          TaskInfoState.success,
                          TaskInfoState.error
                      }});

                // Success is judged from the state alone.
                bool retBool = result[0].Equals(TaskInfoState.success); //  info.state           

                if (!retBool)
                {
                    // On failure the localized message and each fault message are logged; an error
                    // while logging is itself only logged.
                    if (result.Length >= 2 && result[1] is LocalizedMethodFault)
                    {
                        try
                        {
                            LocalizedMethodFault e = ((LocalizedMethodFault)(result[1]));
                            _log.Error(e.localizedMessage.ToString());
                            // A null fault or message array throws here and is caught by the inner
                            // handler below.
                            foreach (LocalizableMessage msg in e.fault.faultMessage)
                            {
                                _log.Error(msg.message);
                            }
                        }
                        catch (Exception e)
                        {
                            _log.Error(e.ToString());
                            _log.Error(e.StackTrace);
                        }
                    }
                }
                return retBool;
            }
            catch (WebException e)
            {
                if (e.Status == WebExceptionStatus.Timeout)
                {
                    _log.Error("WaitTask WebExceptionStatus.Timeout Exception. Retry again...");
                    // A timeout retries by calling itself again, with no limit on attempts; other
                    // WebExceptions fall through to false, and other exception types propagate.
                    return this.WaitTask(taskMor);
                }
            }
            return false;
        }
        public object WaitForTaskDoneWithReturnObject(ManagedObjectReference taskMor)
        {
            bool result = WaitTask(taskMor);
            if (!result)
            {
                return null;
            }
            // WaitTask has already seen success, so the first read normally returns; the queued
            // and running cases poll once a second.
            while (true)
            {
                TaskInfo taskInfo = (TaskInfo)SvcUtil.GetDynamicProperty(taskMor, "info");
                switch (taskInfo.state)
                {
                    case TaskInfoState.queued:
                    case TaskInfoState.running:
                        System.Threading.Thread.Sleep(1000);
                        break;
                    case TaskInfoState.success:
                        // A failed task and a successful task with a null result both yield null.
                        return taskInfo.result;
                    case TaskInfoState.error:
                    default:
                        return null;
                }
            }
        }
        /// <summary>
        /// Same polling as WaitForTaskDoneWithReturnObject, returning only the outcome.
        /// </summary>
        public bool WaitForTaskDone(ManagedObjectReference taskMor)
        {
            bool result = WaitTask(taskMor);
            if (!result)
            {
                return false;
            }
            while (true)
            {
                TaskInfo taskInfo = (TaskInfo)SvcUtil.GetDynamicProperty(taskMor, "info");
                switch (taskInfo.state)
                {
                    case TaskInfoState.queued:
                    case TaskInfoState.running:
                        System.Threading.Thread.Sleep(1000);
                        break;
                    case TaskInfoState.success:
                        return true;
                    case TaskInfoState.error:
                    default:
                        return false;
                }
            }
        }

        public void RegisterExtension(Extension extension)
        {
            try
            {
                ManagedObjectReference extMgr = _cb.getServiceConnectionV25()._sic.extensionManager;
                _cb.getServiceConnectionV25().Service.RegisterExtension(extMgr, extension);
            }
            catch (Exception err)
            {
                // Registration errors are printed and swallowed, so callers cannot tell a failed
                // registration from a successful one.
                Console.WriteLine(err.Message);
            }
        }

        public void UnregisterExtension(string extensionKey)
        {
            // Unlike registration and lookup, unregistration lets exceptions propagate.
            ManagedObjectReference extMgr = _cb.getServiceConnectionV25()._sic.extensionManager;
            _cb.getServiceConnectionV25().Service.UnregisterExtension(extMgr, extensionKey);
        }

        public Extension FindExtension(string extensionKey)
        {
            try
            {
                ManagedObjectReference extMgr = _cb.getServiceConnectionV25()._sic.extensionManager;
                // Errors are printed and turned into null.
                return _cb.getServiceConnectionV25().Service.FindExtension(extMgr, extensionKey);
            }
            catch (Exception err)
            {
                Console.WriteLine(err.Message);
                return null;
            }
        }

        /// <summary>
        /// Always returns a VsTask, even when no server task was created for objMor.
        /// </summary>
        public VsTask CreateTask(ManagedObjectReference objMor, VsTask.TaskId taskId, VsTask.TaskRole taskRole)
        {
            return new VsTask(this, objMor, taskId, taskRole);
        }

        public abstract VsVirtualMachine CreatVirtualMachine(ManagedObjectReference vimMor);
        public abstract VsDatastore CreateDatastore(ManagedObjectReference vimMor);
        public abstract VsHostSystem CreateHostSystem(ManagedObjectReference vimMor);
        public abstract VsCluster CreateCluster(ManagedObjectReference vimMor);
        public abstract VsDatacenter CreateDatacenter(ManagedObjectReference vimMor);
        public abstract VsObject CreateVsObject(ManagedObjectReference vimMor);
        public abstract List<VsDatastore> GetDatastoreList(ManagedObjectReference vimMor);
        public abstract List<VsHostSystem> GetHostSystemList(ManagedObjectReference vimMor);
        public abstract List<VsHostSystem> GetDCHostSystemList(ManagedObjectReference vimMor);
        public abstract string GetName(ManagedObjectReference vimMor);

        public static string ConvertToDatastoreTypeString(VsUtil.DsType dsType)
        {
            switch (dsType)
            {
                case DsType.NFS:
                    return "NFS";
                // VMFS is shown as "iSCSI"; NFS and VMFS are the only mapped kinds, and everything
                // else gives "Unknow".
                case DsType.VMFS:
                    return "iSCSI";
                default:
                    return "Unknow";
            }
        }

        public static string ConvertToVmPowerStateString(VirtualMachinePowerState powerState)
        {
            switch (powerState)
            {
                case VirtualMachinePowerState.poweredOn:
                    return "Power On";
                case VirtualMachinePowerState.poweredOff:
                    return "Power Off";
                case VirtualMachinePowerState.suspended:
                    return "Suspended";
                // States other than on, off and suspended give "Unknow".
                default:
                    return "Unknow";
            }
        }
    }
}
