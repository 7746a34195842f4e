/*
 * Declares the XML-RPC contract of a remote storage API as a C# interface. An XmlRpcMethod
 * attribute binds each method to a wire name, so XML-RPC.NET can match a call named
 * "qRemoteAPI.getPoolList" to GetPoolList. There are two wire prefixes. "qRemoteAPI." calls mostly
 * take a clientID first and a timeout last, while "snapAgent." calls take neither. Nearly every
 * result is an XmlRpcStruct, a string-keyed map whose keys are set by the implementing code and
 * not here. XML-RPC passes parameters by position only, so the order and type of every parameter
 * list is part of the wire contract.
 */
using System;
using System.Web;
using System.Web.Script.Serialization;
using log4net;

using ZENRATEC.RemoteAPI.XmlRpcServer;

namespace ZENRATEC.RemoteAPI.XmlRpcServer {
    /// <summary>
    /// A remote caller sends the attribute string, not the C# method name. Renaming a C# method
    /// leaves the wire name as it was, but editing an attribute string breaks any caller that still
    /// sends the old one. XML-RPC has no overloading, so the attribute strings must stay distinct
    /// even where two C# methods share a name, as the AddTargetInitByIndex, AddTargetInitByIqn and
    /// CreateBlockBasedLun pairs do.
    /// </summary>
    public interface IQRemoteAPI {
        /// <summary>
        /// The (clientID, cacheUsed, timeout) list used here recurs in many of the getters below.
        /// Boolean maps to the XML-RPC boolean type and Int32 to its 32-bit int type, so no value
        /// outside -2,147,483,648 to 2,147,483,647 can be sent in any Int32 slot of this interface.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getNetworkInfo")]
        CookComputing.XmlRpc.XmlRpcStruct GetNetworkInfo(Int32 clientID, Boolean cacheUsed, Int32 timeout);

        /// <summary>
        /// QapInit is one of the few qRemoteAPI calls without a leading clientID; it takes appID
        /// and appSecret strings instead. The QAP calls after it take a client identifier first,
        /// which QapRelease names qapClientID. All of them except QapGetOSVersion also pass the
        /// qapProduction flag just before timeout.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.qapInit")]
        CookComputing.XmlRpc.XmlRpcStruct QapInit(String appID, String appSecret, Boolean qapProduction, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.qapRelease")]
        CookComputing.XmlRpc.XmlRpcStruct QapRelease(Int32 qapClientID, Boolean qapProduction, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.qapGetToken")]
        CookComputing.XmlRpc.XmlRpcStruct QapGetToken(Int32 clientID, Boolean qapProduction, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.qapRevokeToken")]
        CookComputing.XmlRpc.XmlRpcStruct QapRevokeToken(Int32 clientID, Boolean qapProduction, Int32 timeout);

        /// <summary>
        /// recordContext and recordData travel as nested XML-RPC structs. Their keys are not fixed
        /// by this interface, so caller and implementation must agree on them outside this
        /// declaration. uriType is a plain Int32 with no enum to limit its values at this layer.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.qapSendRecord")]
        CookComputing.XmlRpc.XmlRpcStruct QapSendRecord(Int32 clientID, Int32 uriType, CookComputing.XmlRpc.XmlRpcStruct recordContext, CookComputing.XmlRpc.XmlRpcStruct recordData, Boolean qapProduction, Int32 timeout);

        /// <summary>
        /// Takes only a timeout, with no client identifier and no qapProduction flag, unlike the
        /// other QAP calls above it.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.qapGetOSVersion")]
        CookComputing.XmlRpc.XmlRpcStruct QapGetOSVersion(Int32 timeout);

        /// <summary>
        /// The Vss calls identify volumes, LUNs and snapshots by free-form strings such as vssID,
        /// lunNaa and snapshotNaa. The interface checks no format, so any string, including an
        /// empty one, reaches the implementation as sent.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.vssGetLunType")]
        CookComputing.XmlRpc.XmlRpcStruct VssGetLunType(Int32 clientID, String vssID, String lunNaa, Boolean cacheUsed, Int32 timeout);

        /// <summary>
        /// Takes a taskID string and an Int32 snapAgent value but no vssID or LUN identifier,
        /// unlike the Vss calls around it.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.vssGetSnapshotTaskStatus")]
        CookComputing.XmlRpc.XmlRpcStruct VssGetSnapshotTaskStatus(Int32 clientID, String taskID, Int32 snapAgent, Int32 timeout);

        /// <summary>
        /// Takes the same vssID and LUN strings as VssGetLunType but no cacheUsed flag.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.vssCreateSnapshotTask")]
        CookComputing.XmlRpc.XmlRpcStruct VssCreateSnapshotTask(Int32 clientID, String vssID, String lunNAA, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.vssDeleteSnapshot")]
        CookComputing.XmlRpc.XmlRpcStruct VssDeleteSnapshot(Int32 clientID, String vssID, String snapshotNaa, Int32 timeout);

        /// <summary>
        /// VssRecoverSnapshot repeats this parameter list in the same order and adds lunNaa just
        /// before timeout. Because binding is positional, an argument list built for one of the two
        /// calls cannot be sent to the other unchanged.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.vssMapSnapshot")]
        CookComputing.XmlRpc.XmlRpcStruct VssMapSnapshot(Int32 clientID, String vssID, String snapshotNaa, String initiatorIqn, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.vssRecoverSnapshot")]
        CookComputing.XmlRpc.XmlRpcStruct VssRecoverSnapshot(Int32 clientID, String vssID, String snapshotNaa, String initiatorIqn, String lunNaa, Int32 timeout);

        /// <summary>
        /// type, security and message are all strings. A caller that swaps two of them gets no type
        /// error from XML-RPC, because only their position tells them apart.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.vssSentEventLogMessage")]
        CookComputing.XmlRpc.XmlRpcStruct VssSentEventLogMessage(Int32 clientID, String type, String security, String message, Int32 timeout);

        /// <summary>
        /// async is a contextual keyword in C#, reserved only inside async methods, so it compiles
        /// here as an ordinary Boolean parameter name.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.vssPrepareSnapshot")]
        CookComputing.XmlRpc.XmlRpcStruct VssPrepareSnapshot(Int32 clientID, String vssID, String lunNaa, Boolean async, Int32 timeout);

        /// <summary>
        /// Keyed by lunNaa alone, without the vssID that VssPrepareSnapshot and VssEndSnapshot
        /// receive.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.vssGetPrepareStatus")]
        CookComputing.XmlRpc.XmlRpcStruct VssGetPrepareStatus(Int32 clientID, String lunNaa, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.vssEndSnapshot")]
        CookComputing.XmlRpc.XmlRpcStruct VssEndSnapshot(Int32 clientID, String vssID, String lunNaa, Int32 timeout);

        /// <summary>
        /// Init takes a server, a port and a raw Int32 protocolType instead of a clientID. Release,
        /// declared next, is the only qRemoteAPI call that returns a bare Int32 rather than a
        /// struct, and it takes no timeout.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.init")]
        CookComputing.XmlRpc.XmlRpcStruct Init(String server, Int32 port, Int32 protocolType, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.release")]
        Int32 Release(Int32 clientID);

        /// <summary>
        /// GetApiInfo takes no parameters and GetSessionId only a clientID. Neither carries the
        /// timeout that most qRemoteAPI calls end with.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getApiInfo")]
        CookComputing.XmlRpc.XmlRpcStruct GetApiInfo();

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getSessionId")]
        CookComputing.XmlRpc.XmlRpcStruct GetSessionId(Int32 clientID);

        /// <summary>
        /// methods is an Object[], so the XML-RPC array it carries may mix element types, structs
        /// included. The shape of each element is decided by the implementation, not by this
        /// declaration.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.multipleCall")]
        CookComputing.XmlRpc.XmlRpcStruct MultipleCall(Int32 clientID, Object[] methods, Boolean cacheUsed, Int32 timeout);

        /// <summary>
        /// RegisterSnapAgent takes an agentId, a securityKey and an agentPort. UnregisterSnapAgent
        /// needs only the agentId. UpdateSnapAgentInfo further down takes agentID and agentVersion
        /// strings.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.registerSnapAgent")]
        CookComputing.XmlRpc.XmlRpcStruct RegisterSnapAgent(Int32 clientID, String agentId, String securityKey, Int32 agentPort, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.unregisterSnapAgent")]
        CookComputing.XmlRpc.XmlRpcStruct UnregisterSnapAgent(Int32 clientID, String agentId, Int32 timeout);

        /// <summary>
        /// TakeNasSnapshot and RevertNasSnapshot both take a taskId and a lunNaa, but only
        /// TakeNasSnapshot adds groupId. PostTakeNasSnapshot takes nothing beyond clientID and
        /// timeout.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.takeNasSnapshot")]
        CookComputing.XmlRpc.XmlRpcStruct TakeNasSnapshot(Int32 clientID, String taskId, String lunNaa, Int32 groupId, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.postTakeNasSnapshot")]
        CookComputing.XmlRpc.XmlRpcStruct PostTakeNasSnapshot(Int32 clientID, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.revertNasSnapshot")]
        CookComputing.XmlRpc.XmlRpcStruct RevertNasSnapshot(Int32 clientID, String taskId, String lunNaa, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.updateSnapAgentInfo")]
        CookComputing.XmlRpc.XmlRpcStruct UpdateSnapAgentInfo(Int32 clientID, String agentID, String agentVersion, Int32 timeout);

        /// <summary>
        /// From here through GetHostVolumePathAndUUID the wire names use the snapAgent prefix, and
        /// none of these methods takes a clientID or timeout. Most take a securityKey string as
        /// their first parameter. GetSaBasicInfo, GetSaSnapshotTaskInfo, ReloadDatabase,
        /// GetNasFromDatabaseByIp, GetZENRATECVolumes and GetHostVolumePathAndUUID do not.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("snapAgent.getBasicInfo")]
        CookComputing.XmlRpc.XmlRpcStruct GetSaBasicInfo();

        [CookComputing.XmlRpc.XmlRpcMethod("snapAgent.getSystemInfo")]
        CookComputing.XmlRpc.XmlRpcStruct GetSaSystemInfo(String securityKey);

        /// <summary>
        /// AsyncTakeSaSnapshot and AsyncRevertSaSnapshot have identical parameter lists
        /// (securityKey, taskId, lunNaa). Only the wire name decides which operation is run.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("snapAgent.asyncTakeSnapshot")]
        CookComputing.XmlRpc.XmlRpcStruct AsyncTakeSaSnapshot(String securityKey, String taskId, String lunNaa);

        [CookComputing.XmlRpc.XmlRpcMethod("snapAgent.asyncRevertSnapshot")]
        CookComputing.XmlRpc.XmlRpcStruct AsyncRevertSaSnapshot(String securityKey, String taskId, String lunNaa);

        [CookComputing.XmlRpc.XmlRpcMethod("snapAgent.getTaskStatus")]
        CookComputing.XmlRpc.XmlRpcStruct GetSaSnapshotTaskStatus(String securityKey, String taskId);

        [CookComputing.XmlRpc.XmlRpcMethod("snapAgent.getLunStatus")]
        CookComputing.XmlRpc.XmlRpcStruct GetSaLunStatus(String securityKey, String lunNaa);

        /// <summary>
        /// Takes a snapshotSetID string with no securityKey, unlike the task and LUN status queries
        /// just above it.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("snapAgent.getSnapshotTaskInfo")]
        CookComputing.XmlRpc.XmlRpcStruct GetSaSnapshotTaskInfo(String snapshotSetID);

        [CookComputing.XmlRpc.XmlRpcMethod("snapAgent.removeAgent")]
        CookComputing.XmlRpc.XmlRpcStruct RemoveAgentInNas(String securityKey);

        /// <summary>
        /// The only method in this interface declared void, so it carries no result struct back to
        /// the caller.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("snapAgent.reloadDatabase")]
        void ReloadDatabase();

        [CookComputing.XmlRpc.XmlRpcMethod("snapAgent.getNasFromDatabaseByIp")]
        CookComputing.XmlRpc.XmlRpcStruct GetNasFromDatabaseByIp(String nasIp);

        [CookComputing.XmlRpc.XmlRpcMethod("snapAgent.getZENRATECVolumes")]
        CookComputing.XmlRpc.XmlRpcStruct GetZENRATECVolumes();

        [CookComputing.XmlRpc.XmlRpcMethod("snapAgent.getHostVolumePathAndUUID")]
        CookComputing.XmlRpc.XmlRpcStruct GetHostVolumePathAndUUID();

        /// <summary>
        /// datastoreIPs is typed Object[] rather than String[], so the interface does not restrict
        /// the XML-RPC array to strings. GetPeerArrays and GetCorrespondingDataPorts take it
        /// without the parameters struct that the other replication calls add.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getPeerArrays")]
        CookComputing.XmlRpc.XmlRpcStruct GetPeerArrays(Int32 clientID, Object[] datastoreIPs, Boolean cacheUsed, Int32 timeout);

        /// <summary>
        /// GetReplicatedDevices and the calls that follow, through RestoreReplication except
        /// GetCorrespondingDataPorts, all share one parameter list: (clientID, datastoreIPs,
        /// parameters, cacheUsed, timeout). Only the wire name and the keys placed in parameters
        /// tell these operations apart.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getReplicatedDevices")]
        CookComputing.XmlRpc.XmlRpcStruct GetReplicatedDevices(Int32 clientID, Object[] datastoreIPs, CookComputing.XmlRpc.XmlRpcStruct parameters, Boolean cacheUsed, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getSyncStatus")]
        CookComputing.XmlRpc.XmlRpcStruct GetSyncStatus(Int32 clientID, Object[] datastoreIPs, CookComputing.XmlRpc.XmlRpcStruct parameters, Boolean cacheUsed, Int32 timeout);

        /// <summary>
        /// The wire name is the attribute string exactly as written, and it is spelled differently
        /// from the C# method name. A remote caller must send the attribute spelling.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getRplicationSettings")]
        CookComputing.XmlRpc.XmlRpcStruct GetReplicationSettings(Int32 clientID, Object[] datastoreIPs, CookComputing.XmlRpc.XmlRpcStruct parameters, Boolean cacheUsed, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getCorrespondingDataPorts")]
        CookComputing.XmlRpc.XmlRpcStruct GetCorrespondingDataPorts(Int32 clientID, Object[] datastoreIPs, Boolean cacheUsed, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.syncOnce")]
        CookComputing.XmlRpc.XmlRpcStruct SyncOnce(Int32 clientID, Object[] datastoreIPs, CookComputing.XmlRpc.XmlRpcStruct parameters, Boolean cacheUsed, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.startTestFailover")]
        CookComputing.XmlRpc.XmlRpcStruct StartTestFailover(Int32 clientID, Object[] datastoreIPs, CookComputing.XmlRpc.XmlRpcStruct parameters, Boolean cacheUsed, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.stopTestFailover")]
        CookComputing.XmlRpc.XmlRpcStruct StopTestFailover(Int32 clientID, Object[] datastoreIPs, CookComputing.XmlRpc.XmlRpcStruct parameters, Boolean cacheUsed, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.failover")]
        CookComputing.XmlRpc.XmlRpcStruct Failover(Int32 clientID, Object[] datastoreIPs, CookComputing.XmlRpc.XmlRpcStruct parameters, Boolean cacheUsed, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.prepareReverseReplication")]
        CookComputing.XmlRpc.XmlRpcStruct PrepareReverseReplication(Int32 clientID, Object[] datastoreIPs, CookComputing.XmlRpc.XmlRpcStruct parameters, Boolean cacheUsed, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.reverseReplication")]
        CookComputing.XmlRpc.XmlRpcStruct ReverseReplication(Int32 clientID, Object[] datastoreIPs, CookComputing.XmlRpc.XmlRpcStruct parameters, Boolean cacheUsed, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.prepareRestoreReplication")]
        CookComputing.XmlRpc.XmlRpcStruct PrepareRestoreReplication(Int32 clientID, Object[] datastoreIPs, CookComputing.XmlRpc.XmlRpcStruct parameters, Boolean cacheUsed, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.restoreReplication")]
        CookComputing.XmlRpc.XmlRpcStruct RestoreReplication(Int32 clientID, Object[] datastoreIPs, CookComputing.XmlRpc.XmlRpcStruct parameters, Boolean cacheUsed, Int32 timeout);

        /// <summary>
        /// Takes only a clientID, with neither cacheUsed nor timeout.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getFeatureSet")]
        CookComputing.XmlRpc.XmlRpcStruct GetFeatureSet(Int32 clientID);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getBasicInfo")]
        CookComputing.XmlRpc.XmlRpcStruct GetBasicInfo(Int32 clientID, Boolean cacheUsed, Int32 timeout);

        /// <summary>
        /// modelName is passed as a string with no cacheUsed flag, unlike GetModelLimit below,
        /// which takes cacheUsed but no model name.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getModelType")]
        CookComputing.XmlRpc.XmlRpcStruct GetModelType(Int32 clientID, String modelName, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getAesDecrypt")]
        CookComputing.XmlRpc.XmlRpcStruct GetAesDecrypt(Int32 clientID, String password, Boolean cacheUsed, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getSystemInfo")]
        CookComputing.XmlRpc.XmlRpcStruct GetSystemInfo(Int32 clientID, Boolean cacheUsed, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getTargetList")]
        CookComputing.XmlRpc.XmlRpcStruct GetTargetList(Int32 clientID, Boolean cacheUsed, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getTargetListWithLunIDList")]
        CookComputing.XmlRpc.XmlRpcStruct GetTargetListWithLunIDList(Int32 clientID, Boolean cacheUsed, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getPoolList")]
        CookComputing.XmlRpc.XmlRpcStruct GetPoolList(Int32 clientID, Boolean cacheUsed, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getPoolInfo")]
        CookComputing.XmlRpc.XmlRpcStruct GetPoolInfo(Int32 clientID, String poolID, Boolean cacheUsed, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getTargetInfo")]
        CookComputing.XmlRpc.XmlRpcStruct GetTargetInfo(Int32 clientID, Int32 targetIndex, Boolean cacheUsed, Int32 timeout);

        /// <summary>
        /// Unlike its neighbours, this call has no timeout, and interfaceSlotID is its last
        /// parameter.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getTargetIqnByOtherTargetIqn")]
        CookComputing.XmlRpc.XmlRpcStruct GetTargetIqnByOtherTargetIqn(Int32 clientID, String targetIqn, Int32 interfaceSlotID);

        /// <summary>
        /// isThin and isLUN are Booleans, while poolID and volSize are strings. A size sent as a
        /// string is not bound by the Int32 range that limits lunCapacity in the create calls
        /// further down.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getCapacityLimit")]
        CookComputing.XmlRpc.XmlRpcStruct GetCapacityLimit(Int32 clientID, Boolean isThin, Boolean isLUN, String poolID, String volSize, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.isForcedEnableSecurity")]
        CookComputing.XmlRpc.XmlRpcStruct IsForcedEnableSecurity(Int32 clientID, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getModelLimit")]
        CookComputing.XmlRpc.XmlRpcStruct GetModelLimit(Int32 clientID, Boolean cacheUsed, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getCacheVolInfo")]
        CookComputing.XmlRpc.XmlRpcStruct GetCacheVolInfo(Int32 clientID, Boolean cacheUsed, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getIscsiPortalInfo")]
        CookComputing.XmlRpc.XmlRpcStruct GetIscsiPortalInfo(Int32 clientID, Boolean cacheUsed, Int32 timeout);

        /// <summary>
        /// volNo is an array despite its singular name, and it is typed Object[], so element types
        /// are not fixed. CreateNfsShare and WaitVolReadyAfterCreating below take a single Int32
        /// volNo instead.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getVolsInfo")]
        CookComputing.XmlRpc.XmlRpcStruct GetVolsInfo(Int32 clientID, Object[] volNo, Boolean cacheUsed, Int32 timeout);

        /// <summary>
        /// GetVolsInfoByShares and IsDatastoreDestroyable identify their target by a remotePath
        /// string rather than a volume number. RemoveVolume below uses the same remotePath form.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getVolsInfoByShares")]
        CookComputing.XmlRpc.XmlRpcStruct GetVolsInfoByShares(Int32 clientID, String remotePath, Boolean cacheUsed, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.isDatastoreDestroyable")]
        CookComputing.XmlRpc.XmlRpcStruct IsDatastoreDestroyable(Int32 clientID, String remotePath, Boolean cacheUsed, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getPoolVolumeList")]
        CookComputing.XmlRpc.XmlRpcStruct GetPoolVolumeList(Int32 clientID, String poolID, Boolean cacheUsed, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getSharesInfo")]
        CookComputing.XmlRpc.XmlRpcStruct GetSharesInfo(Int32 clientID, Boolean cacheUsed, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getLunList")]
        CookComputing.XmlRpc.XmlRpcStruct GetLunList(Int32 clientID, Boolean cacheUsed, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getNetInfo")]
        CookComputing.XmlRpc.XmlRpcStruct GetNetInfo(Int32 clientID, Boolean cacheUsed, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getFreeCapacityAlertInfo")]
        CookComputing.XmlRpc.XmlRpcStruct GetFreeCapacityAlertInfo(Int32 clientID, Boolean cacheUsed, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getLunInfo")]
        CookComputing.XmlRpc.XmlRpcStruct GetLunInfo(Int32 clientID, Int32 lunIndex, Boolean cacheUsed, Int32 timeout);

        /// <summary>
        /// int is the C# alias of Int32, so this timeout has the same type on the wire as the
        /// others.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getNasPorts")]
        CookComputing.XmlRpc.XmlRpcStruct GetNasPorts(Int32 clientID, Boolean cacheUsed, int timeout);

        /// <summary>
        /// Takes no cacheUsed flag, unlike most of the status getters around it.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getNasStatus")]
        CookComputing.XmlRpc.XmlRpcStruct GetNasStatus(Int32 clientID, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getHostList")]
        CookComputing.XmlRpc.XmlRpcStruct GetHostList(Int32 clientID, Boolean cacheUsed, Int32 timeout);

        /// <summary>
        /// CheckLunHasSyncJob is keyed by a naa string and CheckVolHasSyncJob by a path string. The
        /// two calls are otherwise the same in shape.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.checkLunHasSyncJob")]
        CookComputing.XmlRpc.XmlRpcStruct CheckLunHasSyncJob(Int32 clientID, String naa, Boolean cacheUsed, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.checkVolHasSyncJob")]
        CookComputing.XmlRpc.XmlRpcStruct CheckVolHasSyncJob(Int32 clientID, String path, Boolean cacheUsed, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getServiceBinding")]
        CookComputing.XmlRpc.XmlRpcStruct GetServiceBinding(Int32 clientID, Boolean cacheUsed, Int32 timeout);
        
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getIscsiAllInfo")]
        CookComputing.XmlRpc.XmlRpcStruct GetIscsiAllInfo(Int32 clientID, Boolean cacheUsed, Int32 timeout);

        /// <summary>
        /// GetQoSInfo and EnableQoS take only clientID and timeout. The later QoS calls name
        /// policies and groups by strings.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getQosInfo")]
        CookComputing.XmlRpc.XmlRpcStruct GetQoSInfo(Int32 clientID, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.enableQoS")]
        CookComputing.XmlRpc.XmlRpcStruct EnableQoS(Int32 clientID, Int32 timeout);

        /// <summary>
        /// CreateQoSPolicy and ModifyQoSPolicy have identical parameter lists in the same order, so
        /// one argument array fits both. weight, max, min, burst and burstTime are Int32 values
        /// with no range check at this layer.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.createQoSPolicy")]
        CookComputing.XmlRpc.XmlRpcStruct CreateQoSPolicy(Int32 clientID, String policyName, Int32 weight,
                                                          String ioType, Int32 max, Int32 min, Int32 burst,
                                                          Int32 burstTime, Int32 timeout);

        /// <summary>
        /// A group refers to its policy by the policyName string. DeleteQoSPolicy and
        /// DeleteQoSGroup below each take only a name.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.createQoSGroup")]
        CookComputing.XmlRpc.XmlRpcStruct CreateQoSGroup(Int32 clientID, String groupName, String poolID,
                                                         String type, String lunName, String policyName, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.deleteQoSPolicy")]
        CookComputing.XmlRpc.XmlRpcStruct DeleteQoSPolicy(Int32 clientID, String policyName, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.deleteQoSGroup")]
        CookComputing.XmlRpc.XmlRpcStruct DeleteQoSGroup(Int32 clientID, String groupName, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.modifyQoSPolicy")]
        CookComputing.XmlRpc.XmlRpcStruct ModifyQoSPolicy(Int32 clientID, String policyName, Int32 weight,
                                                          String ioType, Int32 max, Int32 min, Int32 burst,
                                                          Int32 burstTime, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getEnclosure")]
        CookComputing.XmlRpc.XmlRpcStruct GetEnclosure(Int32 clientID, Boolean cacheUsed, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getDeviceInfo")]
        CookComputing.XmlRpc.XmlRpcStruct GetDeviceInfo(Int32 clientID, Boolean cacheUsed, Int32 timeout);

        /// <summary>
        /// disks is one String rather than an array, so a caller has to encode its disk selection
        /// into a single string. RemovePool identifies the pool by a poolId string.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.createPool")]
        CookComputing.XmlRpc.XmlRpcStruct CreatePool(Int32 clientID, String poolName, String disks, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.removePool")]
        CookComputing.XmlRpc.XmlRpcStruct RemovePool(Int32 clientID, String poolId, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getDiskHealth")]
        CookComputing.XmlRpc.XmlRpcStruct GetDiskHealth(Int32 clientID, String deviceId, Boolean cacheUsed, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getDriveInfo")]
        CookComputing.XmlRpc.XmlRpcStruct GetDriveInfo(Int32 clientID, String deviceId, Boolean cacheUsed, Int32 timeout);

        /// <summary>
        /// Login takes username, password and sid strings after the clientID. Logout takes only the
        /// clientID and a timeout.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.login")]
        CookComputing.XmlRpc.XmlRpcStruct Login(Int32 clientID, String username, String password, String sid, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.logout")]
        CookComputing.XmlRpc.XmlRpcStruct Logout(Int32 clientID, Int32 timeout);

        /// <summary>
        /// Takes only a clientID, with no timeout.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.clearCache")]
        CookComputing.XmlRpc.XmlRpcStruct ClearCache(Int32 clientID);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.createTarget")]
        CookComputing.XmlRpc.XmlRpcStruct CreateTarget(Int32 clientID, String targetName, String controllerName, Int32 clusterEnabled, Int32 timeout);
        
        /// <summary>
        /// The two AddTargetInitByIndex overloads differ only by initAlias, inserted after initIqn.
        /// C# chooses between them by argument count, while a remote caller chooses by wire name,
        /// where the WithAlias suffix marks the longer form.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.addTargetInitByIndex")]
        CookComputing.XmlRpc.XmlRpcStruct AddTargetInitByIndex(Int32 clientID, Int32 targetIndex, String initIqn, 
                                                               Int32 chap, String chapName, String chapSecret,
                                                               Int32 mChap, String mChapName, String mChapSecret, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.addTargetInitByIndexWithAlias")]
        CookComputing.XmlRpc.XmlRpcStruct AddTargetInitByIndex(Int32 clientID, Int32 targetIndex, String initIqn, String initAlias,
                                                               Int32 chap, String chapName, String chapSecret, Int32 mChap,
                                                               String mChapName, String mChapSecret, Int32 timeout);

        /// <summary>
        /// These overloads mirror the AddTargetInitByIndex pair but address the target by a
        /// targetIqn string instead of an Int32 index.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.addTargetInitByIqn")]
        CookComputing.XmlRpc.XmlRpcStruct AddTargetInitByIqn(Int32 clientID, String targetIqn, String initIqn,
                                                             Int32 chap, String chapName, String chapSecret,
                                                             Int32 mChap, String mChapName, String mChapSecret, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.addTargetInitByIqnWithAlias")]
        CookComputing.XmlRpc.XmlRpcStruct AddTargetInitByIqn(Int32 clientID, String targetIqn, String initIqn, String initAlias,
                                                             Int32 chap, String chapName, String chapSecret,
                                                             Int32 mChap, String mChapName, String mChapSecret, Int32 timeout);

        /// <summary>
        /// Uses the same parameter list as the non-alias AddTargetInitByIqn, with no initAlias
        /// slot.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.editTargetInitByIqn")]
        CookComputing.XmlRpc.XmlRpcStruct EditTargetInitByIqn(Int32 clientID, String targetIqn, String initIqn,
                                                              Int32 chap, String chapName, String chapSecret,
                                                              Int32 mChap, String mChapName, String mChapSecret, Int32 timeout);

        /// <summary>
        /// The WithSector overload adds a sectorSize string just before timeout. lunCapacity is an
        /// Int32 in both, so it cannot exceed 2,147,483,647 in whatever unit the implementation
        /// uses.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.createBlockBasedLun")]
        CookComputing.XmlRpc.XmlRpcStruct CreateBlockBasedLun(Int32 clientID, Int32 lunAllocatedType, String lunName,
                                                              Int32 lunCapacity, String poolID, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.createBlockBasedLunWithSector")]
        CookComputing.XmlRpc.XmlRpcStruct CreateBlockBasedLun(Int32 clientID, Int32 lunAllocatedType, String lunName,
                                                              Int32 lunCapacity, String poolID, String sectorSize, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.createFileBasedLun")]
        CookComputing.XmlRpc.XmlRpcStruct CreateFileBasedLun(Int32 clientID, Int32 lunAllocatedType, String lunName,
                                                             Int32 lunCapacity, String lunPath, Int32 timeout);

        /// <summary>
        /// Addresses both LUN and target by Int32 index. UnmapLunFromTarget below takes the same
        /// list.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.mapLuntoTarget")]
        CookComputing.XmlRpc.XmlRpcStruct MapLuntoTarget(Int32 clientID, Int32 lunIndex, Int32 targetIndex, Int32 timeout);

        /// <summary>
        /// lunParam is an XmlRpcStruct whose keys are not fixed here. The Int32 lunType is passed
        /// beside it.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.createLun")]
        CookComputing.XmlRpc.XmlRpcStruct CreateLun(Int32 clientID, Int32 lunType, CookComputing.XmlRpc.XmlRpcStruct lunParam, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.createNfsShare")]
        CookComputing.XmlRpc.XmlRpcStruct CreateNfsShare(Int32 clientID, String shareName, Int32 volNo, Int32 timeout);


        /// <summary>
        /// volcapacity is a string and the pool is named by poolname, where other pool calls take a
        /// poolID. ssdCache, compress and dedup are Int32 values, the same trio
        /// CreateBlockBasedLunOnTarget takes.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.createNfsShareOnPool")]
        CookComputing.XmlRpc.XmlRpcStruct CreateNfsShareOnPool(Int32 clientID, String shareName, String volcapacity, String poolname, 
                                                               Int32 allocatedType, Int32 ssdCache, Int32 compress, Int32 dedup, Int32 timeout);

        /// <summary>
        /// volCapacity is a string here, while the LUN create calls take an Int32 capacity.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.createVolume")]
        CookComputing.XmlRpc.XmlRpcStruct CreateVolume(Int32 clientID, String volLabel, String poolID, Int32 volAllocatedType, 
                                                       String volCapacity, Int32 timeout);
        
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.removeVolume")]
        CookComputing.XmlRpc.XmlRpcStruct RemoveVolume(Int32 clientID, String remotePath, Int32 timeout);
        
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.removeFolder")]
        CookComputing.XmlRpc.XmlRpcStruct RemoveFolder(Int32 clientID, String shareName, Int32 timeout);

        /// <summary>
        /// Takes both a volID and a shareName, with sizeUnit and volCapacity as separate strings.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.resizeVolume")]
        CookComputing.XmlRpc.XmlRpcStruct ResizeVolume(Int32 clientID, Int32 volID, String shareName, String sizeUnit, String volCapacity, Int32 timeout);
                
        /// <summary>
        /// The five String arrays arrive as independent XML-RPC arrays. The interface imposes no
        /// relation between their lengths.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.setNfsAcl")]
        CookComputing.XmlRpc.XmlRpcStruct SetNfsAcl(Int32 clientID, String shareName, String access, 
                                                    String[] allowIP, String[] permission, String[] squashOption,
                                                    String[] anonymousGroup, String[] anonymousUser, Int32 timeout);
        
        /// <summary>
        /// Names the share by sharePath, where SetNfsAcl uses shareName. Entries to delete are
        /// given as an allowIP array.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.deleteNfsAcl")]
        CookComputing.XmlRpc.XmlRpcStruct DeleteNfsAcl(Int32 clientID, String sharePath, String[] allowIP, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.waitVolReadyAfterCreating")]
        CookComputing.XmlRpc.XmlRpcStruct WaitVolReadyAfterCreating(Int32 clientID, Int32 volNo, Int32 timeout);

        /// <summary>
        /// Extends the CreateBlockBasedLun parameters with targetIndex, followed by ssdCache,
        /// compress and dedup, before timeout.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.createBlockBasedLunOnTarget")]
        CookComputing.XmlRpc.XmlRpcStruct CreateBlockBasedLunOnTarget(Int32 clientID, Int32 lunAllocatedType, String lunName,
                                                                      Int32 lunCapacity, String poolID, Int32 targetIndex,
                                                                      Int32 ssdCache, Int32 compress, Int32 dedup, Int32 timeout);

        /// <summary>
        /// Extends the CreateFileBasedLun parameters with targetIndex just before timeout.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.createFileBasedLunOnTarget")]
        CookComputing.XmlRpc.XmlRpcStruct CreateFileBasedLunOnTarget(Int32 clientID, Int32 lunAllocatedType, String lunName,
                                                                     Int32 lunCapacity, String lunPath, Int32 targetIndex, Int32 timeout);
                
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.deleteTarget")]
        CookComputing.XmlRpc.XmlRpcStruct DeleteTarget(Int32 clientID, Int32 targetIndex, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.deleteIscsiLun")]
        CookComputing.XmlRpc.XmlRpcStruct DeleteIscsiLun(Int32 clientID, Int32 lunIndex, Int32 timeout);

        /// <summary>
        /// DeleteIscsiAcl identifies the target and initiator by strings, while DeleteTarget and
        /// DeleteIscsiLun above use Int32 indexes.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.deleteIscsiAcl")]
        CookComputing.XmlRpc.XmlRpcStruct DeleteIscsiAcl(Int32 clientID, String targetIQN, String initiatorIQN, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.enableIscsi")]
        CookComputing.XmlRpc.XmlRpcStruct EnableIscsi(Int32 clientID, Int32 timeout);

        /// <summary>
        /// nfsService and nfs4Service are separate Booleans, passed in that order.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.enableNfs")]
        CookComputing.XmlRpc.XmlRpcStruct EnableNfs(Int32 clientID, Boolean nfsService, Boolean nfs4Service, Int32 timeout);

        /// <summary>
        /// GetFileCloneStatus takes a filePath and an Int32 procId. CreateFileClone takes only
        /// source and destination paths.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.createFileClone")]
        CookComputing.XmlRpc.XmlRpcStruct CreateFileClone(Int32 clientID, String srcPath, String dstPath, Int32 timeout);

        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.getFileCloneStatus")]
        CookComputing.XmlRpc.XmlRpcStruct GetFileCloneStatus(Int32 clientID, String filePath, Int32 procId, Int32 timeout);

        /// <summary>
        /// Takes targetAlias, targetName and targetIndex together, along with the targetEnable
        /// flag.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.editIscsiTargetStatus")]
        CookComputing.XmlRpc.XmlRpcStruct EditIscsiTargetStatus(Int32 clientID, String targetAlias, String targetName, Int32 targetIndex, 
                                                                Boolean targetEnable, Int32 timeout);
        
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.editIscsiLunStatus")]
        CookComputing.XmlRpc.XmlRpcStruct EditIscsiLunStatus(Int32 clientID, Int32 lunIndex, Int32 targetIndex, Boolean lunEnable, Int32 timeout);
        
        /// <summary>
        /// lunCapacity is a double here, the only double in this interface, and maps to the XML-RPC
        /// double type. The create calls take capacity as Int32. lunStatus and lunThinAllocate are
        /// Int32 values and editLunUnitSelector is a string.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.editIscsiLunCapacity")]
        CookComputing.XmlRpc.XmlRpcStruct EditIscsiLunCapacity(Int32 clientID, String lunName, double lunCapacity, Int32 lunIndex, String lunPath, 
                                                               Int32 lunStatus, Int32 lunThinAllocate, String editLunUnitSelector, Int32 timeout);
                
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.unmapLunFromTarget")]
        CookComputing.XmlRpc.XmlRpcStruct UnmapLunFromTarget(Int32 clientID, Int32 lunIndex, Int32 targetIndex, Int32 timeout);

        /// <summary>
        /// CreateLunSnapshot addresses the LUN by an Int32 lunID. CloneLunFromSnapshot addresses
        /// the snapshot by a snapshotID string and places the clone under the given targetIndex.
        /// </summary>
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.createLunSnapshot")]
        CookComputing.XmlRpc.XmlRpcStruct CreateLunSnapshot(Int32 clientID, Int32 lunID, String snapshotName, Int32 timeout);
        
        [CookComputing.XmlRpc.XmlRpcMethod("qRemoteAPI.cloneLunFromSnapshot")]
        CookComputing.XmlRpc.XmlRpcStruct CloneLunFromSnapshot(Int32 clientID, String snapshotID, String clonedLunName, Int32 targetIndex, Int32 timeout);
    }
}
