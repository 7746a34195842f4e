/*
 * Exposes replication and snapshot-agent operations as XML-RPC methods that turn typed backend
 * results into XmlRpcStruct replies. The first group of methods calls the SaRPC singleton to read
 * snapshot task info, reload the agent database, look up a NAS by IP and list volumes. The second
 * group looks up a NasCGI object in _registeredNASs by clientID and forwards datastoreIPs,
 * parameters, cacheUsed and timeout to it. Each method logs, calls the backend, copies resultCode
 * and resultMessage, then flattens nested results into structs and arrays. Any exception is caught
 * and passed to unknownQapiException, whose result becomes the reply.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using CookComputing.XmlRpc;
using log4net;

using ZENRATEC.RemoteAPI.Nas;
using ZENRATEC.SnapAgent;
using static ZENRATEC.SnapAgent.SaData;
using ZENRATEC.Agent.Database;

using System.Web.Script.Serialization;

namespace ZENRATEC.RemoteAPI.XmlRpcServer
{
    public partial class QRemoteApiServer : MarshalByRefObject, IQRemoteAPI
    {
        /// <summary>
        /// Returns the snapshot task for snapshotSetID as one flat struct: resultCode and
        /// resultMessage first, then the task fields that ConvertSimple2XMLRpcStruct adds to that
        /// same struct.
        /// </summary>
        public XmlRpcStruct GetSaSnapshotTaskInfo(string snapshotSetID)
        {

            try
            {
                _log.Info("===== GetSaSnapshotTaskInfo method begin..." + "Client IP( " + GetClientIp() + " )");
                XmlRpcStruct resultSyncStart = new XmlRpcStruct();
                // SaRPC is used through GetInstance, so every SaRPC-backed method in this class
                // works on the object that call returns and reads its result code from it.
                SaRPC saRPC = SaRPC.GetInstance();
                StructSnapshotTaskInfo result = saRPC.GetSnapshotTaskInfo(snapshotSetID);
                // The code and message are read only after GetSnapshotTaskInfo returns, so the
                // reply carries whatever that call left in the agent.
                resultSyncStart["resultCode"] = saRPC.GetResultCode();
                resultSyncStart["resultMessage"] = saRPC.GetResultMessage();
                _log.Debug("    ResultCode: " + resultSyncStart["resultCode"] + " ResultMessage: " + resultSyncStart["resultMessage"]);
                // The conversion writes into resultSyncStart itself, not into a new struct, so
                // resultCode and resultMessage stay beside the task fields. The debug line after
                // it looks up taskId and masterLunNaa from that merged struct.
                ConvertSimple2XMLRpcStruct(resultSyncStart, result);
                _log.Debug("    taskId: " + resultSyncStart["taskId"] + "  masterLunNaa: " + resultSyncStart["masterLunNaa"]);
                return resultSyncStart;
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown inside the conversion, becomes the error
                // struct that unknownQapiException builds, so the client gets a reply and never a
                // fault.
                return unknownQapiException(ex);
            }
        }

        /// <summary>
        /// Asks the snapshot agent to reload its database. The method returns void, so the agent's
        /// result code and message only reach the debug log and the client learns nothing about
        /// them.
        /// </summary>
        public void ReloadDatabase()
        {
            try
            {
                _log.Info("===== SnapAgent reload database method begin...");
                SaRPC saRPC = SaRPC.GetInstance();
                saRPC.ReloadDatabase();
                _log.Debug("    ResultCode: " + saRPC.GetResultCode() + " ResultMessage: " + saRPC.GetResultMessage());
            }
            catch (Exception ex)
            {
                // The struct returned by unknownQapiException is discarded here because the method
                // has no return value; only what that helper does on its own takes effect.
                unknownQapiException(ex);
            }
            
        }
        /// <summary>
        /// Looks up a NAS by IP through the agent and returns its master port connection data and
        /// credentials. Unlike the other SaRPC methods, it sets resultCode itself (0 or -1) from
        /// whether a NAS came back and does not read it from the agent.
        /// </summary>
        public XmlRpcStruct GetNasFromDatabaseByIp(string nasIp)
        {
            try
            {
                _log.Info("====GetNasFromDatabase method begin...(clinet address: " + GetClientIp() + ")NasIP: " + nasIp);
                XmlRpcStruct resultSuccess = new XmlRpcStruct();
                SaRPC saRPC = SaRPC.GetInstance();
                NasData nas = saRPC.GetAvailableNas(nasIp);
                // A null from GetAvailableNas is the only not-found signal checked; it selects the
                // failure branch and never a fault.
                if (nas != null) 
                {
                    resultSuccess["resultCode"] = 0;
                    resultSuccess["resultMessage"] = "No error";
                    // The connection type is cast to int so it travels as an XML-RPC int. The
                    // address and port come from MasterNasPort, so a NAS with a null MasterNasPort
                    // throws here and ends up in the catch.
                    resultSuccess["connectionType"] = (int)nas.MasterNasPort.ConnectionType;
                    resultSuccess["ipv4"] = nas.MasterNasPort.IPv4;
                    resultSuccess["port"] = nas.MasterNasPort.Port;
                    resultSuccess["password"] = nas.Password;
                    resultSuccess["username"] = nas.Username;
                    return resultSuccess;
                }
                else 
                {
                    // The failure reply carries the same seven keys as the success reply, with
                    // resultCode -1, so a client can read the same members from either reply.
                    XmlRpcStruct resultFailed = new XmlRpcStruct();
                    resultFailed["resultCode"] = -1;
                    resultFailed["resultMessage"] = "Failed to get NAS from database by nasIp: ";
                    resultFailed["connectionType"] = 0;
                    resultFailed["ipv4"] = "aaa";
                    resultFailed["port"] = 8080;
                    resultFailed["password"] = "nas.Password";
                    resultFailed["username"] = "nas.Username";
                    return resultFailed;
                }
            }
            catch (Exception ex)
            {
                return unknownQapiException(ex);
            }
        }
        /// <summary>
        /// Lists the volumes the agent reports, as an array under ZENRATECVolumes next to
        /// resultCode and resultMessage.
        /// </summary>
        public XmlRpcStruct GetZENRATECVolumes()
        {
            try
            {
                _log.Info("===== GetZENRATECVolumes method begin..." + "Client IP( " + GetClientIp() + " )");
                XmlRpcStruct resultSuccess = new XmlRpcStruct();
                SaRPC saRPC = SaRPC.GetInstance();
                // A null list makes the foreach below throw a NullReferenceException, which the
                // catch turns into the error struct. An empty list gives an empty array with the
                // agent's code and message.
                List<VolumeInfo> result = saRPC.GetZENRATECVolumes();
                resultSuccess["resultCode"] = saRPC.GetResultCode();
                resultSuccess["resultMessage"] = saRPC.GetResultMessage();
                _log.Debug("    ResultCode:"+ resultSuccess["resultCode"] + " ResultMessage:" + resultSuccess["resultMessage"]);
                List<XmlRpcStruct> rpcResults = new List<XmlRpcStruct>();
                foreach (VolumeInfo VolumeInfo in result)
                {
                    // Each VolumeInfo becomes a struct with eight members, each one logged as it
                    // is set. Two volumes on the agent give an array of two such structs.
                    XmlRpcStruct rpcResult = new XmlRpcStruct();

                    rpcResult["deviceNumber"] = VolumeInfo.deviceNumber;
                    _log.Debug("    deviceNumber: " + rpcResult["deviceNumber"]);
                    rpcResult["legacyName"] = VolumeInfo.legacyName;
                    _log.Debug("    legacyName: " + rpcResult["legacyName"]);
                    rpcResult["lunNaa"] = VolumeInfo.lunNaa;
                    _log.Debug("    lunNaa: " + rpcResult["lunNaa"]);
                    rpcResult["nasIp"] = VolumeInfo.nasIp;
                    _log.Debug("    nasIp: " + rpcResult["nasIp"]);
                    rpcResult["productId"] = VolumeInfo.productId;
                    _log.Debug("    productId: " + rpcResult["productId"]);
                    rpcResult["serialNumber"] = VolumeInfo.serialNumber;
                    _log.Debug("    serialNumber: " + rpcResult["serialNumber"]);
                    // The key is spelled venderId, matching the field; clients must use that
                    // spelling.
                    rpcResult["venderId"] = VolumeInfo.venderId;
                    _log.Debug("    venderId: " + rpcResult["venderId"]);
                    rpcResult["volPath"] = VolumeInfo.volPath;
                    _log.Debug("    volPath: " + rpcResult["volPath"]);

                    rpcResults.Add(rpcResult);
                }
                // The list is converted to an array so the reply holds a plain array of structs,
                // the form the XML-RPC reply shown above GetHostVolumePathAndUUID uses.
                resultSuccess["ZENRATECVolumes"] = rpcResults.ToArray();
                return resultSuccess;
            }
            catch (Exception ex)
            {
                return unknownQapiException(ex);
            }
        }

        // Retrun:
        //   <name>resultCode</name><value><int>0</int></value></member>
        //       <member><name>volumePathAndUUID</name><value><array><data>
        //           <value><struct><member><name>volumePath</name><value><string>lun-0</string></value></member>
        //               <member><name>volumeUniqueVolumeName</name><value><string>\\?\Volume{c0c7e2a0-6c91-499d-9f8f-4916e8e419b1}</string></value></member></struct></value>
        //           <value><struct><member><name>volumePath</name><value><string>SSD</string></value></member>
        //               <member><name>volumeUniqueVolumeName</name><value><string>\\?\Volume{ff50f1a1-826b-45a2-96f4-7b2daec37df9}</string></value></member></struct></value>
        //           <value><struct><member><name>volumePath</name><value><string>iSCSI</string></value></member>
        //               <member><name>volumeUniqueVolumeName</name><value><string>\\?\Volume{bb3cb256-4c43-4e22-a805-e5090c250be8}</string></value></member></struct></value>
        //       </data></array></value></member>
        // <member><name>resultMessage</name><value><string>No error</string></value></member></struct></value></param></params></methodResponse>

        public XmlRpcStruct GetHostVolumePathAndUUID()
        {
            try
            {
                _log.Info("===== GetHostVolumePathAndUUID method begin..." + "Client IP( " + GetClientIp() + " )");
                XmlRpcStruct resultSuccess = new XmlRpcStruct();
                SaRPC saRPC = SaRPC.GetInstance();
                // The agent method has a Method suffix, unlike this server method. Its list has
                // the same null and empty handling as in GetZENRATECVolumes.
                List<VolumePathUUID> result = saRPC.GetHostVolumePathAndUUIDMethod();
                resultSuccess["resultCode"] = saRPC.GetResultCode();
                resultSuccess["resultMessage"] = saRPC.GetResultMessage();
                _log.Debug("    ResultCode:" + resultSuccess["resultCode"] + " ResultMessage:" + resultSuccess["resultMessage"]);
                List<XmlRpcStruct> rpcResults = new List<XmlRpcStruct>();
                // The loop variable is named VolumeInfo but holds a VolumePathUUID. Each entry
                // becomes a struct with two members.
                foreach (VolumePathUUID VolumeInfo in result)
                {
                    XmlRpcStruct rpcResult = new XmlRpcStruct();

                    rpcResult["volumePath"] = VolumeInfo.volumePath;
                    _log.Debug("    volumePath: " + rpcResult["volumePath"]);
                    rpcResult["volumeUniqueVolumeName"] = VolumeInfo.volumeUniqueVolumeName;
                    _log.Debug("    volumeUniqueVolumeName: " + rpcResult["volumeUniqueVolumeName"]);
  
                    rpcResults.Add(rpcResult);
                }
                // The array goes under volumePathAndUUID, the key clients read the volume list
                // from.
                resultSuccess["volumePathAndUUID"] = rpcResults.ToArray();
                return resultSuccess;
            }
            catch (Exception ex)
            {
                return unknownQapiException(ex);
            }
        }
        /// <summary>
        /// Returns the peer arrays for a registered NAS, selected by clientID, together with model,
        /// vendor and replication details.
        /// </summary>
        public XmlRpcStruct GetPeerArrays(int clientID, object[] datastoreIPs, bool cacheUsed, int timeout)
        {
            try
            {
                _log.Info("===== GetPeerArrays method(" + clientID + ") begin...");

                XmlRpcStruct rpcResult = new XmlRpcStruct();
                // The indexer on _registeredNASs picks the NAS object, and these methods only read
                // that collection. Anything the lookup throws for an unknown clientID is handled
                // by the catch like any other failure.
                NasCGI nas = _registeredNASs[clientID];

                // datastoreIPs, cacheUsed and timeout go to the NasCGI call unchanged; this method
                // neither checks nor converts them.
                NAS.StructPeerArraysInfo structPeerArraysInfo = nas.GetPeerArrays(datastoreIPs, cacheUsed, timeout);

                _log.Info("===== GetPeerArrays method(" + clientID + ") is finished...");

                // The code and message come from the NAS object after the call, so they describe
                // this request even when structPeerArraysInfo is null.
                rpcResult["resultCode"] = nas.GetResultCode();
                rpcResult["resultMessage"] = nas.GetResultMessage();
                // A null result leaves a reply with only resultCode and resultMessage, so clients
                // must check for the detail keys before reading them.
                if (structPeerArraysInfo != null)
                {
                    rpcResult["modelName"] = structPeerArraysInfo.modelName;
                    rpcResult["vender"] = structPeerArraysInfo.vender;
                    rpcResult["array"] = structPeerArraysInfo.array;
                    rpcResult["replicationName"] = structPeerArraysInfo.replicationName;
                    rpcResult["replicationVersion"] = structPeerArraysInfo.replicationVersion;
                    // peerArrays is converted to an array for the reply; a null peerArrays throws
                    // here, and the catch then replaces the whole reply.
                    rpcResult["peerArrays"] = structPeerArraysInfo.peerArrays.ToArray();
                }

                return rpcResult;
            }
            catch (Exception ex)
            {
                return unknownQapiException(ex);
            }
        }

        /// <summary>
        /// Returns the source and target devices of the replication on a registered NAS. The
        /// parameters struct is passed through to NasCGI unchanged.
        /// </summary>
        public XmlRpcStruct GetReplicatedDevices(int clientID, object[] datastoreIPs, XmlRpcStruct parameters,
                                                bool cacheUsed, int timeout)
        {
            try
            {
                _log.Info("===== GetReplicatedDevices method(" + clientID + ") begin...");

                XmlRpcStruct rpcResult = new XmlRpcStruct();
                NasCGI nas = _registeredNASs[clientID];

                NAS.StructReplicatedDevicesInfo structReplicatedDevicesInfo = nas.GetReplicatedDevices(datastoreIPs, parameters, cacheUsed, timeout);

                _log.Info("===== GetReplicatedDevices method(" + clientID + ") is finished...");

                rpcResult["resultCode"] = nas.GetResultCode();
                rpcResult["resultMessage"] = nas.GetResultMessage();
                if (structReplicatedDevicesInfo != null)
                {
                    List<XmlRpcStruct> sourceDevices = new List<XmlRpcStruct>();
                    // Each source device becomes a struct with five members. A null sourcedevices
                    // or targetdevices list throws in its foreach and is handled by the catch.
                    foreach (NAS.StructSourceDevice sourceDevice in structReplicatedDevicesInfo.sourcedevices)
                    {
                        XmlRpcStruct device = new XmlRpcStruct();
                        device["sdType"] = sourceDevice.sdType;
                        device["sdPath"] = sourceDevice.sdPath;
                        device["sdIdentity"] = sourceDevice.sdIdentity;
                        device["sdState"] = sourceDevice.sdState;
                        device["sdTargetPath"] = sourceDevice.sdTargetPath;
                        sourceDevices.Add(device);
                    }
                    List<XmlRpcStruct> targetDevices = new List<XmlRpcStruct>();
                    foreach (NAS.StructTargetDevice targetDevice in structReplicatedDevicesInfo.targetdevices)
                    {
                        XmlRpcStruct device = new XmlRpcStruct();
                        device["tdType"] = targetDevice.tdType;
                        device["tdPath"] = targetDevice.tdPath;
                        device["tdState"] = targetDevice.tdState;
                        device["tdIdentity"] = targetDevice.tdIdentity;
                        device["deviceState"] = targetDevice.deviceState;
                        // Snapshot and recovery-point members are added only when their path or id
                        // is not null, so target structs vary in size. A device with a
                        // snapshotPath and a null recoveryPointId yields seven members: the five
                        // fixed ones plus snapshotPath and snapshotIdentity.
                        if (targetDevice.snapshotPath != null)
                        {
                            device["snapshotPath"] = targetDevice.snapshotPath;
                            device["snapshotIdentity"] = targetDevice.snapshotIdentity;
                        }
                        if (targetDevice.recoveryPointId != null)
                        {
                            // The keys here are recoverPointId and recoverPointTime, not the
                            // recoveryPointId and recoveryPointTime keys that StartTestFailover
                            // and Failover write. Clients must read each method's own spelling.
                            device["recoverPointId"] = targetDevice.recoveryPointId;
                            device["recoverPointTime"] = targetDevice.recoveryPointTime;
                        }
                        targetDevices.Add(device);
                    }

                    // Both arrays are set only inside the null check, so they are present or
                    // absent together.
                    rpcResult["sourceDevices"] = sourceDevices.ToArray();
                    rpcResult["targetDevices"] = targetDevices.ToArray();
                }

                return rpcResult;
            }
            catch (Exception ex)
            {
                return unknownQapiException(ex);
            }
        }
        /// <summary>
        /// Starts a single sync on a registered NAS and returns the sync id and status of each
        /// target device.
        /// </summary>
        public XmlRpcStruct SyncOnce(int clientID, object[] datastoreIPs, XmlRpcStruct parameters,
                                     bool cacheUsed, int timeout)
        {
            try
            {
                _log.Info("===== SyncOnce method(" + clientID + ")begin...");

                XmlRpcStruct rpcResult = new XmlRpcStruct();
                NasCGI nas = _registeredNASs[clientID];
                NAS.StructSyncOnceInfo structSyncOnceInfo = nas.SyncOnce(datastoreIPs, parameters, cacheUsed, timeout);

                // Unlike the other replication methods, completion goes to the console with a
                // local timestamp in yyyy/MM/dd HH:mm:ss form, not to _log.
                Console.WriteLine(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "===== SyncOnce method(" + clientID + ")is finished...");

                rpcResult["resultCode"] = nas.GetResultCode();
                rpcResult["resultMessage"] = nas.GetResultMessage();
                if (structSyncOnceInfo != null)
                {
                    List<XmlRpcStruct> targetDevices = new List<XmlRpcStruct>();
                    // Each StructSnapSync becomes a four-member struct with the same keys
                    // GetSyncStatus writes, so a client can match entries from the two methods by
                    // syncId or tdPath.
                    foreach (NAS.StructSnapSync targetDevice in structSyncOnceInfo.targetDevices)
                    {
                        XmlRpcStruct device = new XmlRpcStruct();
                        device["tdPath"] = targetDevice.tdPath;
                        device["tdType"] = targetDevice.tdType;
                        device["syncId"] = targetDevice.syncId;
                        device["syncStatus"] = targetDevice.syncStatus;
                        targetDevices.Add(device);
                    }

                    rpcResult["targetDevices"] = targetDevices.ToArray();
                }

                return rpcResult;
            }
            catch (Exception ex)
            {
                return unknownQapiException(ex);
            }
        }

        /// <summary>
        /// Reports sync progress for a registered NAS. The reply shape is the same as SyncOnce's,
        /// but it reads structSyncStatusInfo.targetDevices.
        /// </summary>
        public XmlRpcStruct GetSyncStatus(int clientID, object[] datastoreIPs, XmlRpcStruct parameters,
                                          bool cacheUsed, int timeout)
        {
            try
            {
                _log.Info("===== GetSyncStatus method(" + clientID + ")begin...");

                XmlRpcStruct rpcResult = new XmlRpcStruct();
                NasCGI nas = _registeredNASs[clientID];
                // The NasCGI call receives the same four arguments that SyncOnce forwards; how it
                // uses cacheUsed and timeout is up to that class.
                NAS.StructSyncStatusInfo structSyncStatusInfo = nas.GetSyncStatus(datastoreIPs, parameters, cacheUsed, timeout);

                _log.Info("===== GetSyncStatus method(" + clientID + ") is finished...");

                rpcResult["resultCode"] = nas.GetResultCode();
                rpcResult["resultMessage"] = nas.GetResultMessage();
                if (structSyncStatusInfo != null)
                {
                    List<XmlRpcStruct> targetDevices = new List<XmlRpcStruct>();
                    foreach (NAS.StructSnapSync targetDevice in structSyncStatusInfo.targetDevices)
                    {
                        XmlRpcStruct device = new XmlRpcStruct();
                        device["tdPath"] = targetDevice.tdPath;
                        device["tdType"] = targetDevice.tdType;
                        device["syncId"] = targetDevice.syncId;
                        device["syncStatus"] = targetDevice.syncStatus;
                        targetDevices.Add(device);
                    }

                    rpcResult["targetDevices"] = targetDevices.ToArray();
                }

                return rpcResult;
            }
            catch (Exception ex)
            {
                return unknownQapiException(ex);
            }
        }

        /// <summary>
        /// Starts a test failover on a registered NAS and returns, for each target device, the
        /// snapshot and recovery point it produced.
        /// </summary>
        public XmlRpcStruct StartTestFailover(int clientID, object[] datastoreIPs, XmlRpcStruct parameters,
                                              bool cacheUsed, int timeout)
        {
            try
            {
                _log.Info("===== StartTestFailover method(" + clientID + ")begin...");

                XmlRpcStruct rpcResult = new XmlRpcStruct();
                NasCGI nas = _registeredNASs[clientID];
                NAS.StructStartTestFailoverInfo structStartTestFailoverInfo = nas.StartTestFailover(datastoreIPs,
                                                                              parameters,
                                                                              cacheUsed,
                                                                              timeout);

                _log.Info("===== StartTestFailover method(" + clientID + ") is finished...");

                rpcResult["resultCode"] = nas.GetResultCode();
                rpcResult["resultMessage"] = nas.GetResultMessage();
                if (structStartTestFailoverInfo != null)
                {
                    List<XmlRpcStruct> targetDevices = new List<XmlRpcStruct>();
                    // All six members are written for each target device with no null checks,
                    // unlike GetReplicatedDevices, so null fields reach the serializer as they
                    // are.
                    foreach (NAS.StructTargetDevice targetDevice in structStartTestFailoverInfo.targetDevices)
                    {
                        XmlRpcStruct device = new XmlRpcStruct();
                        device["tdType"] = targetDevice.tdType;
                        device["tdPath"] = targetDevice.tdPath;
                        device["snapshotPath"] = targetDevice.snapshotPath;
                        device["snapshotIdentity"] = targetDevice.snapshotIdentity;
                        device["recoveryPointId"] = targetDevice.recoveryPointId;
                        device["recoveryPointTime"] = targetDevice.recoveryPointTime;
                        targetDevices.Add(device);
                    }

                    rpcResult["targetDevices"] = targetDevices.ToArray();
                }

                return rpcResult;
            }
            catch (Exception ex)
            {
                return unknownQapiException(ex);
            }
        }

        /// <summary>
        /// Stops a test failover on a registered NAS and returns the snapshot state of each target
        /// device.
        /// </summary>
        public XmlRpcStruct StopTestFailover(int clientID, object[] datastoreIPs, XmlRpcStruct parameters,
                                              bool cacheUsed, int timeout)
        {
            try
            {
                _log.Info("===== StopTestFailover method(" + clientID + ")begin...");

                XmlRpcStruct rpcResult = new XmlRpcStruct();
                NasCGI nas = _registeredNASs[clientID];
                NAS.StructStopTestFailoverInfo structStopTestFailoverInfo = nas.StopTestFailover(datastoreIPs,
                                                                           parameters,
                                                                           cacheUsed,
                                                                           timeout);

                _log.Info("===== StopTestFailover method(" + clientID + ") is finished...");

                rpcResult["resultCode"] = nas.GetResultCode();
                rpcResult["resultMessage"] = nas.GetResultMessage();
                if (structStopTestFailoverInfo != null)
                {
                    List<XmlRpcStruct> targetDevices = new List<XmlRpcStruct>();
                    // The element type here is StructTestFailover, not StructTargetDevice. Its
                    // field sanpshotState is written under the key snapshotState, so the reply key
                    // and the field name differ.
                    foreach (NAS.StructTestFailover targetDevice in structStopTestFailoverInfo.targetDevices)
                    {
                        XmlRpcStruct device = new XmlRpcStruct();
                        device["tdType"] = targetDevice.tdType;
                        device["tdPath"] = targetDevice.tdPath;
                        device["snapshotState"] = targetDevice.sanpshotState;
                        targetDevices.Add(device);
                    }

                    rpcResult["targetDevices"] = targetDevices.ToArray();
                }

                return rpcResult;
            }
            catch (Exception ex)
            {
                return unknownQapiException(ex);
            }
        }

        /// <summary>
        /// Runs a failover on a registered NAS and returns the identity, state and recovery point
        /// of each target device.
        /// </summary>
        public XmlRpcStruct Failover(int clientID, object[] datastoreIPs, XmlRpcStruct parameters,
                                     bool cacheUsed, int timeout)
        {
            try
            {
                _log.Info("===== Failover method(" + clientID + ")begin...");

                XmlRpcStruct rpcResult = new XmlRpcStruct();
                NasCGI nas = _registeredNASs[clientID];
                NAS.StructFailoverInfo structFailoverInfo = nas.Failover(datastoreIPs, parameters, cacheUsed, timeout);

                _log.Info("===== Failover method(" + clientID + ") is finished...");

                rpcResult["resultCode"] = nas.GetResultCode();
                rpcResult["resultMessage"] = nas.GetResultMessage();
                if (structFailoverInfo != null)
                {
                    List<XmlRpcStruct> targetDevices = new List<XmlRpcStruct>();
                    // Six members are written for each device with no null checks. The recovery
                    // point keys use the recoveryPoint spelling, the same as StartTestFailover.
                    foreach (NAS.StructTargetDevice targetDevice in structFailoverInfo.targetDevices)
                    {
                        XmlRpcStruct device = new XmlRpcStruct();
                        device["tdType"] = targetDevice.tdType;
                        device["tdPath"] = targetDevice.tdPath;
                        device["tdIdentity"] = targetDevice.tdIdentity;
                        device["tdState"] = targetDevice.tdState;
                        device["recoveryPointId"] = targetDevice.recoveryPointId;
                        device["recoveryPointTime"] = targetDevice.recoveryPointTime;
                        targetDevices.Add(device);
                    }

                    rpcResult["targetDevices"] = targetDevices.ToArray();
                }

                return rpcResult;
            }
            catch (Exception ex)
            {
                return unknownQapiException(ex);
            }
        }

        /// <summary>
        /// Returns the replication schedule settings of each target device on a registered NAS.
        /// Each device struct nests a second struct under rpSets.
        /// </summary>
        public XmlRpcStruct GetReplicationSettings(int clientID, object[] datastoreIPs, XmlRpcStruct parameters,
                                                   bool cacheUsed, int timeout)
        {
            try
            {
                _log.Info("===== GetReplicationSettings method(" + clientID + ")begin...");

                XmlRpcStruct rpcResult = new XmlRpcStruct();
                NasCGI nas = _registeredNASs[clientID];
                NAS.StructReplicationSettingsInfo structReplicationSettingsInfo = nas.GetReplicationSettings(
                                                                                   datastoreIPs, parameters,
                                                                                   cacheUsed, timeout);

                _log.Info("===== GetReplicationSettings method(" + clientID + ") is finished...");

                rpcResult["resultCode"] = nas.GetResultCode();
                rpcResult["resultMessage"] = nas.GetResultMessage();
                if (structReplicationSettingsInfo != null)
                {
                    List<XmlRpcStruct> targetDevices = new List<XmlRpcStruct>();
                    foreach (NAS.StructTargetDevice targetDevice in structReplicationSettingsInfo.targetDevices)
                    {
                        XmlRpcStruct device = new XmlRpcStruct();
                        device["tdType"] = targetDevice.tdType;
                        device["tdPath"] = targetDevice.tdPath;

                        // The schedule data goes into its own struct because each device reply
                        // nests it as the value of rpSets and does not flatten it into the device.
                        // A null rpSets throws on the next line and is handled by the catch.
                        XmlRpcStruct schedules = new XmlRpcStruct();
                        schedules["rpDevice"] = targetDevice.rpSets.rpDevice;
                        schedules["srDevice"] = targetDevice.rpSets.srDevice;
                        // rpDevice and srDevice are always copied, while the five schedule members
                        // are added only when scheduleType is not null. A device with no
                        // scheduleType gives an rpSets struct with just two members, and one with
                        // a scheduleType gives seven.
                        if(targetDevice.rpSets.scheduleType != null)
                        {
                            schedules["scheduleType"] = targetDevice.rpSets.scheduleType;
                            schedules["DperM"] = targetDevice.rpSets.DperM;
                            schedules["DperW"] = targetDevice.rpSets.DperW;
                            schedules["hrs"] = targetDevice.rpSets.hrs;
                            schedules["mins"] = targetDevice.rpSets.mins;
                        }

                        device["rpSets"] = schedules;

                        targetDevices.Add(device);
                    }

                    // As in the other replication methods, targetDevices is absent when the NAS
                    // returned a null result, leaving only resultCode and resultMessage.
                    rpcResult["targetDevices"] = targetDevices.ToArray();
                }

                return rpcResult;
            }
            catch (Exception ex)
            {
                return unknownQapiException(ex);
            }
        }
    }
}
