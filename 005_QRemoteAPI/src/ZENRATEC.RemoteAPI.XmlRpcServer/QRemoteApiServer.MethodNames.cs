/*
 * Declares the XML-RPC method name strings, service name, port and URI used by this partial class,
 * and implements the network-info query and the token calls for app credentials. GetNetworkInfo
 * finds a registered NAS connection by client ID, asks it for network data and turns the IPv4 and
 * IPv6 interfaces into arrays of XML-RPC structs. QapInit stores an app ID and secret under the
 * current client counter, gets an access token for it through QapGetToken and then advances the
 * counter. QapRelease revokes that token and drops the credential. Each public method here hands
 * an unexpected exception to unknownQapiException and returns what it gives back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;

using System.Web.Configuration;
using System.Web.Script.Serialization; 
using CookComputing.XmlRpc;
using ZENRATEC.RemoteAPI.Nas;

using log4net;

namespace ZENRATEC.RemoteAPI.XmlRpcServer
{
    /// <summary>QRemoteAPIServer</summary>
    public partial class QRemoteApiServer : MarshalByRefObject, IQRemoteAPI
    {
        #region SnapAgent
        /// <summary>
        /// Names with the qRemoteAPI. prefix for registering, unregistering and updating a snapshot
        /// agent and for taking, post-processing and reverting a NAS snapshot.
        /// </summary>
        public const String METHOD_REGISTER_SNAPAGENT = "qRemoteAPI.registerSnapAgent";
        public const String METHOD_UNREGISTER_SNAPAGENT = "qRemoteAPI.unregisterSnapAgent";
        public const String METHOD_TAKE_NAS_SNAPSHOT = "qRemoteAPI.takeNasSnapshot";
        public const String METHOD_POST_TAKE_NAS_SNAPSHOT = "qRemoteAPI.postTakeNasSnapshot";
        public const String METHOD_REVERT_NAS_SNAPSHOT = "qRemoteAPI.revertNasSnapshot";
        public const String METHOD_UPDATE_SNAPAGENT_INFO = "qRemoteAPI.updateSnapAgentInfo";

        //  SnapAgent method
        public const String METHOD_SA_GET_BASIC_INFO = "snapAgent.getBasicInfo";
        /// <summary>
        /// Along with getBasicInfo above, these names use the snapAgent. prefix rather than
        /// qRemoteAPI., which sets them apart from every other method name in this file.
        /// </summary>
        public const String METHOD_SA_GET_SYSTEM_INFO = "snapAgent.getSystemInfo";
        public const String METHOD_SA_TAKE_SNAPSHOT = "snapAgent.takeSnapshot";
        public const String METHOD_SA_ASYNC_TAKE_SNAPSHOT = "snapAgent.asyncTakeSnapshot";
        public const String METHOD_SA_ASYNC_REVERT_SNAPSHOT = "snapAgent.asyncRevertSnapshot";
        public const String METHOD_SA_GET_TASK_STATUS = "snapAgent.getTaskStatus";
        public const String METHOD_SA_GET_LUN_STATUS = "snapAgent.getLunStatus";
        public const String METHOD_SA_GET_SNAPSHOT_TASK_INFO = "snapAgent.getSnapshotTaskInfo";
        public const String METHOD_SA_RELOAD_DATABASE = "snapAgent.reloadDatabase";
        public const String METHOD_SA_REMOVE_SNAPAGENT_IN_NAS = "snapAgent.removeAgent";
        /// <summary>
        /// The last names of this group look up a NAS by IP and read volume paths and UUIDs, still
        /// under the snapAgent. prefix.
        /// </summary>
        public const String METHOD_SA_GET_NAS_FROM_DATABASE_BY_IP = "snapAgent.getNasFromDatabaseByIp";
        public const String METHOD_SA_GET_ZENRATEC_VOLUMES = "snapAgent.getZENRATECVolumes";
        public const String METHOD_SA_GET_HOST_VOLUME_PATH_AND_UUID = "snapAgent.getHostVolumePathAndUUID";

        #endregion

        #region Auto Snapshot
        /// <summary>
        /// Replication and failover names. Preparation and action come in pairs:
        /// prepareReverseReplication with reverseReplication, and prepareRestoreReplication with
        /// restoreReplication.
        /// </summary>
        public const String METHOD_GET_PEER_ARRAYS = "qRemoteAPI.getPeerArrays";
        public const String METHOD_GET_REPLICATED_DEVICES = "qRemoteAPI.getReplicatedDevices";
        public const String METHOD_SYNC_ONCE = "qRemoteAPI.syncOnce";
        public const String METHOD_GET_SYNC_STATUS = "qRemoteAPI.getSyncStatus";
        public const String METHOD_START_TEST_FAILOVER = "qRemoteAPI.startTestFailover";
        public const String METHOD_STOP_TEST_FAILOVER = "qRemoteAPI.stopTestFailover";
        public const String METHOD_FAILOVER = "qRemoteAPI.failover";
        public const String METHOD_GET_REPLICATION_SETTINGS = "qRemoteAPI.getRplicationSettings";
        public const String METHOD_PREPARE_REVERSE_REPLICATION = "qRemoteAPI.prepareReverseReplication";
        public const String METHOD_REVERSE_REPLICATION = "qRemoteAPI.reverseReplication";
        public const String METHOD_GET_CORRESPONDING_DATA_PORTS = "qRemoteAPI.getCorrespondingDataPorts";
        public const String METHOD_PREPARE_RESTORE_REPLICATION = "qRemoteAPI.prepareRestoreReplication";
        public const String METHOD_RESTORE_REPLICATION = "qRemoteAPI.restoreReplication";
        #endregion
        /// <summary>
        /// Stands alone between the Auto Snapshot and QapCGI regions and belongs to neither group.
        /// </summary>
        public const String METHOD_GET_FEATURE_SET = "qRemoteAPI.getFeatureSet";

        #region QapCGI
        /// <summary>
        /// The QapCGI group opens with session and cache calls, followed by read-only queries for
        /// system, target, pool, volume, share, LUN and network data.
        /// </summary>
        public const String METHOD_LOGIN = "qRemoteAPI.login";
        public const String METHOD_LOGOUT = "qRemoteAPI.logout";
        public const String METHOD_CLEAR_CACHE = "qRemoteAPI.clearCache";
        public const String METHOD_GET_BASIC_INFO = "qRemoteAPI.getBasicInfo";
        public const String METHOD_GET_MODEL_TYPE = "qRemoteAPI.getModelType";
        public const String METHOD_GET_SYSTEM_INFO = "qRemoteAPI.getSystemInfo";
        public const String METHOD_GET_TARGET_LIST = "qRemoteAPI.getTargetList";
        public const String METHOD_GET_TARGET_LIST_WITH_LUNID_LIST = "qRemoteAPI.getTargetListWithLunIDList";
        public const String METHOD_GET_POOL_LIST = "qRemoteAPI.getPoolList";
        public const String METHOD_GET_POOL_INFO = "qRemoteAPI.getPoolInfo";
        public const String METHOD_GET_TARGET_INFO = "qRemoteAPI.getTargetInfo";
        public const String METHOD_GET_TARGET_IQN_BY_OTHER_TARGET_IQN = "qRemoteAPI.getTargetIqnByOtherTargetIqn";
        public const String METHOD_GET_CAPACITY_LIMIT = "qRemoteAPI.getCapacityLimit";
        public const String METHOD_IS_FORCED_ENABLE_SECURITY = "qRemoteAPI.isForcedEnableSecurity";
        public const String METHOD_GET_MODEL_LIMIT = "qRemoteAPI.getModelLimit";
        public const String METHOD_GET_CACHE_VOL_INFO = "qRemoteAPI.getCacheVolInfo";
        public const String METHOD_GET_ISCSI_PORTAL_INFO = "qRemoteAPI.getIscsiPortalInfo";
        public const String METHOD_GET_VOLS_INFO = "qRemoteAPI.getVolsInfo";
        public const String METHOD_GET_VOLS_INFO_BY_SHARES = "qRemoteAPI.getVolsInfoByShares";
        public const String METHOD_IS_DATASTORE_DESTROYABLE = "qRemoteAPI.isDatastoreDestroyable";
        public const String METHOD_GET_POOL_VOLUME_LIST = "qRemoteAPI.getPoolVolumeList";
        public const String METHOD_GET_SHARES_INFO = "qRemoteAPI.getSharesInfo";
        public const String METHOD_GET_LUN_LIST = "qRemoteAPI.getLunList";
        public const String METHOD_GET_NET_INFO = "qRemoteAPI.getNetInfo";
        public const String METHOD_GET_FREE_CAPACITY_ALERT_INFO = "qRemoteAPI.getFreeCapacityAlertInfo";
        public const String METHOD_GET_LUN_INFO = "qRemoteAPI.getLunInfo";
        public const String METHOD_GET_NAS_PORTS = "qRemoteAPI.getNasPorts";
        public const String METHOD_GET_NAS_STATUS = "qRemoteAPI.getNasStatus";
        public const String METHOD_GET_HOST_LIST = "qRemoteAPI.getHostList";
        public const String METHOD_CHECK_LUN_HAS_SYNC_JOB = "qRemoteAPI.checkLunHasSyncJob";
        public const String METHOD_CHECK_VOL_HAS_SYNC_JOB = "qRemoteAPI.checkVolHasSyncJob";

        /// <summary>
        /// Service binding and combined iSCSI information sit apart from the queries above but
        /// before the calls that create or change objects.
        /// </summary>
        public const String METHOD_GET_SERVICE_BINDING = "qRemoteAPI.getServiceBinding";
        public const String METHOD_GET_ISCSI_ALL_INFO = "qRemoteAPI.getIscsiAllInfo";

        /// <summary>
        /// From here on the names create, map, edit, resize or delete targets, LUNs, NFS shares,
        /// volumes, ACLs and file clones.
        /// </summary>
        public const String METHOD_CREATE_TARGET = "qRemoteAPI.createTarget";
        public const String METHOD_ADD_TARGET_INIT_BY_INDEX = "qRemoteAPI.addTargetInitByIndex";
        public const String METHOD_ADD_TARGET_INIT_BY_IQN = "qRemoteAPI.addTargetInitByIqn";
        public const String METHOD_EDIT_TARGET_INIT_BY_IQN = "qRemoteAPI.editTargetInitByIqn";
        public const String METHOD_CREATE_BLOCK_BASED_LUN = "qRemoteAPI.createBlockBasedLun";
        public const String METHOD_CREATE_BLOCK_BASED_LUN_WITH_SECTOR = "qRemoteAPI.createBlockBasedLunWithSector";
        public const String METHOD_CREATE_FILE_BASED_LUN = "qRemoteAPI.createFileBasedLun";
        public const String METHOD_MAP_LUN_TO_TARGET = "qRemoteAPI.mapLuntoTarget";
        public const String METHOD_CREATE_LUN = "qRemoteAPI.createLun";
        public const String METHOD_CREATE_NFS_SHARE = "qRemoteAPI.createNfsShare";
        public const String METHOD_CREATE_NFS_SHARE_ON_POOL = "qRemoteAPI.createNfsShareOnPool";
        public const String METHOD_CREATE_VOLUME = "qRemoteAPI.createVolume";
        public const String METHOD_REMOVE_VOLUME = "qRemoteAPI.removeVolume";
        public const String METHOD_REMOVE_FOLDER = "qRemoteAPI.removeFolder";
        public const String METHOD_RESIZE_VOLUME = "qRemoteAPI.resizeVolume";
        public const String METHOD_SET_NFS_ACL = "qRemoteAPI.setNfsAcl";
        public const String METHOD_DELETE_NFS_ACL = "qRemoteAPI.deleteNfsAcl";
        public const String METHOD_WAIT_VOL_READY_AFTER_CREATING = "qRemoteAPI.waitVolReadyAfterCreating";
        public const String METHOD_CREATE_BLOCK_BASED_LUN_ON_TARGET = "qRemoteAPI.createBlockBasedLunOnTarget";
        public const String METHOD_CREATE_FILE_BASED_LUN_ON_TARGET = "qRemoteAPI.createFileBasedLunOnTarget";
        public const String METHOD_DELETE_TARGET = "qRemoteAPI.deleteTarget";
        public const String METHOD_DELETE_ISCSI_LUN = "qRemoteAPI.deleteIscsiLun";
        public const String METHOD_DELETE_ISCSI_ACL = "qRemoteAPI.deleteIscsiAcl";
        public const String METHOD_ENABLE_ISCSI = "qRemoteAPI.enableIscsi";
        public const String METHOD_ENABLE_NFS = "qRemoteAPI.enableNfs";
        public const String METHOD_CREATE_FILECLONE = "qRemoteAPI.createFileClone";
        public const String METHOD_GET_FILECLONE_STATUS = "qRemoteAPI.getFileCloneStatus";
        public const String METHOD_EDIT_ISCSI_TARGET_STATUS = "qRemoteAPI.editIscsiTargetStatus";
        public const String METHOD_EDIT_ISCSI_LUN_STATUS = "qRemoteAPI.editIscsiLunStatus";
        public const String METHOD_EDIT_ISCSI_LUN_CAPACITY = "qRemoteAPI.editIscsiLunCapacity";

        /// <summary>
        /// LUN unmapping and LUN snapshot or clone names.
        /// </summary>
        public const String METHOD_UNMAP_LUN_FROM_TARGET = "qRemoteAPI.unmapLunFromTarget";
        public const String METHOD_CREATE_LUN_SNAPSHOT = "qRemoteAPI.createLunSnapshot";
        public const String METHOD_CLONE_LUN_FROM_SNAPSHOT = "qRemoteAPI.cloneLunFromSnapshot";

        /// <summary>
        /// QoS names: reading the settings, turning QoS on, and creating, deleting and modifying
        /// policies and groups.
        /// </summary>
        public const String METHOD_GET_QOS_INFO = "qRemoteAPI.getQosInfo";
        public const String METHOD_ENABLE_QOS = "qRemoteAPI.enableQoS";
        public const String METHOD_CREATE_QOS_POLICY = "qRemoteAPI.createQoSPolicy";
        public const String METHOD_CREATE_QOS_GROUP = "qRemoteAPI.createQoSGroup";
        public const String METHOD_DELETE_QOS_POLICY = "qRemoteAPI.deleteQoSPolicy";
        public const String METHOD_DELETE_QOS_GROUP = "qRemoteAPI.deleteQoSGroup";
        public const String METHOD_MODIFY_QOS_POLICY = "qRemoteAPI.modifyQoSPolicy";

        public const String METHOD_GET_ENCLOSURE = "qRemoteAPI.getEnclosure";//enclosure Data
        public const String METHOD_GET_DEVICEINFO = "qRemoteAPI.getDeviceInfo";
        public const String METHOD_GET_DISKHEALTH = "qRemoteAPI.getDiskHealth";
        /// <summary>
        /// Pool creation and removal sit among the enclosure, disk and drive queries. The two
        /// WithAlias variants close the QapCGI group.
        /// </summary>
        public const String METHOD_CREATE_POOL = "qRemoteAPI.createPool";
        public const String METHOD_REMOVE_POOL = "qRemoteAPI.removePool";
        public const String METHOD_GET_DRIVEINFO = "qRemoteAPI.getDriveInfo";
        public const String METHOD_ADD_TARGET_INIT_BY_IQN_WITH_ALIAS = "qRemoteAPI.addTargetInitByIqnWithAlias";
        public const String METHOD_ADD_TARGET_INIT_BY_INDEX_WITH_ALIAS = "qRemoteAPI.addTargetInitByIndexWithAlias";
        #endregion

        /// <summary>
        /// Service Name
        /// </summary>
        public const String SERVICE_NAME = "QRemoteAPI";
        /// <summary>
        /// Built at compile time from SERVICE_NAME with IPv6 appended, so it always stays a
        /// separate name that follows SERVICE_NAME.
        /// </summary>
        public const String SERVICE_NAMEIPV6 = SERVICE_NAME + "IPv6";
        /// <summary>
        /// Service Port
        /// </summary>
        public const int SERVICE_PORT = 11169;
        /// <summary>
        /// Service URI
        /// </summary>
        public const String SERVICE_URI = "qremoteapi.rem";

        /// <summary>
        /// General calls outside the regions: batching several calls in one request, init and
        /// release, the session ID and API information. VERSION sits among them but is a plain
        /// string, not a method name.
        /// </summary>
        public const String METHOD_MULTIPLE_CALL = "qRemoteAPI.multipleCall";
        public const String METHOD_INIT = "qRemoteAPI.init";
        public const String METHOD_RELEASE = "qRemoteAPI.release";
        public const String METHOD_GET_SESSION_ID = "qRemoteAPI.getSessionId";
        public const String METHOD_GET_API_INFO = "qRemoteAPI.getApiInfo";
        public const String VERSION = "1.0.0";

        #region VSSCGI

        /// <summary>
        /// A numeric zero kept with the VSS names; it is not a method name.
        /// </summary>
        public const int EVENT_SUCCESSFUL = 0;
        public const string METHOD_VSS_GET_LUN_TYPE = "qRemoteAPI.vssGetLunType";
        /// <summary>
        /// The identifier leaves out Task but the string ends with it, so search by the string when
        /// tracing who sends this call.
        /// </summary>
        public const string METHOD_VSS_CREATE_SNAPSHOT = "qRemoteAPI.vssCreateSnapshotTask";
        public const string METHOD_VSS_GET_SNAPSHOT_TASK_STATUS = "qRemoteAPI.vssGetSnapshotTaskStatus";
        public const string METHOD_VSS_DELETE_SNAPSHOT = "qRemoteAPI.vssDeleteSnapshot";
        public const string METHOD_VSS_MAP_SNAPSHOT = "qRemoteAPI.vssMapSnapshot";
        public const string METHOD_VSS_RECOVER_SNAPSHOT = "qRemoteAPI.vssRecoverSnapshot";
        public const string METHOD_VSS_SENT_EVENT_LOG_MESSAGE = "qRemoteAPI.vssSentEventLogMessage";
        /// <summary>
        /// Prepare, prepare-status and end names. They complete the VSS set alongside the create,
        /// status, delete, map and recover names above.
        /// </summary>
        public const string METHOD_VSS_PREPARE_SNAPSHOT = "qRemoteAPI.vssPrepareSnapshot";
        public const string METHOD_VSS_GET_PREPARE_STATUS = "qRemoteAPI.vssGetPrepareStatus";
        public const string METHOD_VSS_END_SNAPSHOT = "qRemoteAPI.vssEndSnapshot";
        #endregion

        #region methods implementation

        #region QAP methods
        /// <summary>
        /// The getNetworkInfo name is grouped with the QAP token and record calls, although its
        /// method reads NAS data rather than calling the token service.
        /// </summary>
        public const string METHOD_GET_NETWORK_INFO = "qRemoteAPI.getNetworkInfo";
        public const string METHOD_QAP_INIT = "qRemoteAPI.qapInit";
        public const string METHOD_QAP_RELEASE = "qRemoteAPI.qapRelease";
        public const string METHOD_QAP_GET_TOKEN = "qRemoteAPI.qapGetToken";
        public const string METHOD_QAP_REVOKE_TOKEN = "qRemoteAPI.qapRevokeToken";
        public const string METHOD_QAP_SEND_RECORD = "qRemoteAPI.qapSendRecord";
        public const string METHOD_QAP_GET_OS_VERSION = "qRemoteAPI.qapGetOSVersion";
        #endregion

        #region Public Methods

        /// <summary>
        /// Looks up the NAS connection registered under clientID and asks it for network data,
        /// passing cacheUsed and timeout straight through. Builds a struct with resultCode and
        /// resultMessage and, when data came back, the port arrays.
        /// </summary>
        public XmlRpcStruct GetNetworkInfo(int clientID, bool cacheUsed, int timeout)
        {
            try
            {
                _log.Info("===== GetNetworkInfo method(" + clientID + ") begin...");

                XmlRpcStruct result = new XmlRpcStruct();
                // The lookup is inside the try, so a failure raised by it goes to the catch at the
                // end like any other error.
                NasCGI nasCGI = _registeredNASs[clientID];
                NAS.StructNetwork network = nasCGI.GetNetworkInfo(cacheUsed, timeout);

                // Code and message are read after GetNetworkInfo, so they describe that call. They
                // are always set, and when network is null they are the only keys in the reply.
                result["resultCode"] = nasCGI.GetResultCode();
                result["resultMessage"] = nasCGI.GetResultMessage();

                _log.Debug("    resultCode: " + result["resultCode"] + " resultMessage: " + result["resultMessage"]);

                if (network != null)
                {
                    List<XmlRpcStruct> structPort = new List<XmlRpcStruct>();
                    // One struct per IPv4 interface, in the order the NAS returned them.
                    foreach (NAS.StructIpV4Interface nasIpv4Port in network.IpV4Interfaces)
                    {
                        XmlRpcStruct port = new XmlRpcStruct();
                        port["interfaceID"] = nasIpv4Port.Id;
                        // Two slot keys are sent. interfaceSoltID is clamped to at least zero,
                        // while interfaceSlotID carries the raw value. For example, SlotId -1
                        // gives interfaceSoltID 0 and interfaceSlotID -1.
                        port["interfaceSoltID"] = Math.Max(0, nasIpv4Port.SlotId);
                        port["interfaceSlotID"] = nasIpv4Port.SlotId;
                        port["interfaceName"] = nasIpv4Port.Name;
                        port["interfaceMember"] = nasIpv4Port.Member;
                        port["bondingType"] = nasIpv4Port.BondingType;
                        // isManagePort takes PortType as it is; no boolean is computed from it
                        // here.
                        port["isManagePort"] = nasIpv4Port.PortType;
                        port["isFixed"] = nasIpv4Port.IsFixedIp;
                        port["status"] = nasIpv4Port.Status;
                        port["macAddress"] = nasIpv4Port.MacAddress;
                        port["ip"] = nasIpv4Port.IpAddress;
                        port["trunkPortStatus"] = nasIpv4Port.TrunkPortStatus;
                        port["netmask"] = nasIpv4Port.Netmask;

                        // Only some fields are logged. bondingType, netmask and the raw slot ID
                        // reach the client but not the debug log.
                        _log.Debug("    interfaceID: " + port["interfaceID"]);
                        _log.Debug("    interfaceSoltID: " + port["interfaceSoltID"]);
                        _log.Debug("    interfaceName: " + port["interfaceName"]);
                        _log.Debug("    ip: " + port["ip"]);
                        _log.Debug("    isFixed: " + port["isFixed"]);
                        _log.Debug("    status: " + port["status"]);
                        _log.Debug("    macAddress: " + port["macAddress"]);
                        _log.Debug("    isManagePort: " + port["isManagePort"]);
                        _log.Debug("    interfaceMember: " + port["interfaceMember"]);
                        _log.Debug("    trunkPortStatus: " + port["trunkPortStatus"]);

                        structPort.Add(port);
                    }
                    // The list is turned into an array before it is stored, so the reply carries
                    // an array of structs. An empty interface list gives an empty array, not a
                    // missing key.
                    result["nasIPv4Ports"] = structPort.ToArray();

                    List<XmlRpcStruct> structIpv6Ports = new List<XmlRpcStruct>();
                    // nasIPv6Ports is added only when the IPv6 list exists. A null list leaves the
                    // key out entirely, while an empty list gives an empty array.
                    if (network.IpV6Interfaces != null)
                    {
                        foreach (NAS.StructIpV6Interface nasIpv6PortsTmp in network.IpV6Interfaces)
                        {
                            // Null entries are skipped, so the array can be shorter than the
                            // source list, and positions in it need not match source positions.
                            if (nasIpv6PortsTmp != null)
                            {
                                XmlRpcStruct port = new XmlRpcStruct();
                                port["interfaceID"] = nasIpv6PortsTmp.Id;
                                // Same slot handling as for IPv4: the Solt key is clamped to zero
                                // or more and the Slot key keeps the raw value.
                                port["interfaceSoltID"] = Math.Max(0, nasIpv6PortsTmp.SlotId);
                                port["interfaceSlotID"] = nasIpv6PortsTmp.SlotId;
                                port["adapterIndex"] = nasIpv6PortsTmp.AdapterIndex;
                                port["ipv6"] = nasIpv6PortsTmp.IpAddress;
                                port["isFixed"] = nasIpv6PortsTmp.IsFixedIp;
                                port["prefixLength"] = nasIpv6PortsTmp.PrefixLength;
                                port["enabled"] = nasIpv6PortsTmp.Enabled;

                                structIpv6Ports.Add(port);
                            }
                        }
                        result["nasIPv6Ports"] = structIpv6Ports.ToArray();
                    }
                }
                return result;
            }
            catch (Exception unknown)
            {
                // Any exception thrown above, including one from the NAS call, is turned by
                // unknownQapiException into the struct returned to the caller.
                return unknownQapiException(unknown);
            }
        }

        /// <summary>
        /// Stores the app ID and secret under the current _qapClientID with an empty token, asks
        /// for a token at once, and returns that ID with the token call's code and message. The
        /// counter is advanced only after the token attempt, so the returned ID is the one the
        /// credential was stored under.
        /// </summary>
        public XmlRpcStruct QapInit(String appID, String appSecret, bool qapProduction, int timeout)
        {
            try
            {
                _log.Info("===== QapInit method begin...");

                XmlRpcStruct result = new XmlRpcStruct();
                // The credential is stored first because QapGetToken reads the app ID and secret
                // for this ID from _accessInfos.
                _accessInfos.Add(_qapClientID, new credential{
                        appID = appID,
                        appSecret = appSecret,
                        accessToken = ""
                    });

                // A failed token request does not undo the registration. The entry stays, the ID
                // is still returned and used up, and the failure shows only in resultCode.
                XmlRpcStruct tokenResult = QapGetToken(_qapClientID, qapProduction, timeout);

                result["qapClientID"] = _qapClientID;
                result["resultCode"] = tokenResult["resultCode"];
                result["resultMessage"] = tokenResult["resultMessage"];
                _log.Debug("    resultCode: " + result["resultCode"] + " resultMessage: " + result["resultMessage"]);

                // Reached only if nothing above threw. An exception from the Add skips the
                // increment, so the next call tries the same ID again.
                _qapClientID++;
                return result;
            }
            catch (Exception unknown)
            {
                return unknownQapiException(unknown);
            }
        }

        /// <summary>
        /// Revokes the token for qapClientID, drops its credential, and answers with code 0 and
        /// message n/a.
        /// </summary>
        public XmlRpcStruct QapRelease(int qapClientID, bool qapProduction, int timeout)
        {
            try
            {
                _log.Info("==== QapRelease method(" + qapClientID + ") begin...");

                // The revoke runs while the credential is still registered. Its return value, if
                // any, is not used, so the reply reports success whatever the revoke did, unless
                // an exception is thrown.
                QapRevokeToken(qapClientID, qapProduction, timeout);
                _accessInfos.Remove(qapClientID);

                XmlRpcStruct result = new XmlRpcStruct();
                result["resultCode"] = 0;
                result["resultMessage"] = "n/a";
                _log.Debug("    resultCode: " + result["resultCode"] + " resultMessage: " + result["resultMessage"]);
                return result;
            }
            catch (Exception unknown)
            {
                return unknownQapiException(unknown);
            }
        }

        /// <summary>
        /// Asks for an OAuth client-credentials token by POSTing the stored app ID and secret to
        /// /oauth/token on one of two hosts. On success it stores the returned access token in that
        /// client's credential. The code is 0 on success and -1 for each handled failure, each with
        /// its own message.
        /// </summary>
        public XmlRpcStruct QapGetToken(int qapClientID, bool qapProduction, int timeout)
        {
            HttpWebResponse response = null;
            StreamReader reader = null;

            XmlRpcStruct result = new XmlRpcStruct();
            string host = "";

            // Chosen outside the try because nothing here can fail. True selects the production
            // host, false the other one.
            if (qapProduction)
            {
                host = "auth.api.cloud-service.example";
            }
            else
            {
                host = "auth.api.alpha-cloud-service.example";
            }

            try
            {
                // A negative ID is turned away before _accessInfos is read, with -1 and a
                // not-initialized message. Zero and positive IDs go on to the lookup.
                if (qapClientID < 0)
                {
                    result["resultCode"] = -1;
                    result["resultMessage"] = "Qap does not init.";
                    return result;
                }

                _log.Info("===== QapGetToken method(" + qapClientID + ") begin...");
                // Builds the form body for the client_credentials grant from the app ID and secret
                // stored for this ID.
                String strPostData = String.Format("grant_type={0}&client_id={1}&client_secret={2}",
                    "client_credentials", _accessInfos[qapClientID].appID, _accessInfos[qapClientID].appSecret);

                // The fourth argument is null and the caller's timeout is passed on. A null
                // response is reported as -1 instead of being thrown.
                response = GetResponseByPost(host, "/oauth/token", strPostData, null, timeout);
                if (response == null)
                {
                    result["resultCode"] = -1;
                    result["resultMessage"] = "Null Response of request.";

                    _log.Debug("    resultCode: " + result["resultCode"] + " resultMessage: " + result["resultMessage"]);
                    return result;
                }

                // The reader and the response are closed in the finally block, whichever way the
                // method is left.
                reader = new StreamReader(response.GetResponseStream());

                JavaScriptSerializer js = new JavaScriptSerializer();
                string responseContent = reader.ReadToEnd();
                // The whole body is read into a string, and JavaScriptSerializer fills
                // TokenResponse by matching JSON member names such as access_token, error and
                // error_description.
                TokenResponse jsonOjbect = js.Deserialize<TokenResponse>(responseContent);

                // A non-null error marks a refused request. error_description becomes the message,
                // and the stored token is left as it was.
                if (jsonOjbect.error != null)
                {
                    result["resultCode"] = -1;
                    result["resultMessage"] = jsonOjbect.error_description;

                    _log.Debug("    resultCode: " + result["resultCode"] + " resultMessage: " + result["resultMessage"]);
                    return result;
                }

                // Overwrites the token in the stored credential, so a later successful call for
                // the same ID replaces the earlier token.
                _accessInfos[qapClientID].accessToken = jsonOjbect.access_token;

                result["resultCode"] = 0;
                result["resultMessage"] = "n/a";

                _log.Debug("    resultCode: " + result["resultCode"] + " resultMessage: " + result["resultMessage"]);
                return result;
            }
            catch (WebException)
            {
                // WebException is caught before the general handler, so HTTP and connection
                // failures give -1, a fixed message and an error log line. Other exceptions go to
                // unknownQapiException.
                result["resultCode"] = -1;
                result["resultMessage"] = "Server Error";

                _log.Error("    resultCode: " + result["resultCode"] + " resultMessage: " + result["resultMessage"]);
                return result;
            }
            catch (Exception unknown)
            {
                return unknownQapiException(unknown);
            }
            finally
            {
                // The reader is closed before the response. Each is null-checked because an early
                // return or an exception can leave either one not yet created.
                if (reader != null)
                {
                    reader.Close();
                }
                if (response != null)
                {
                    response.Close();
                }
            }
        }
        #endregion

        #endregion
    }
}
