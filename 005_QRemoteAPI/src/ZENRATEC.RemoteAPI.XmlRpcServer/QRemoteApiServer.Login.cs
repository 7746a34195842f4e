/*
 * Exposes XML-RPC operations that look up the NasCGI object registered under the caller's
 * clientID, forward the call to it, and flatten its typed result into an XmlRpcStruct. Every
 * method follows the same path: log the start, fetch the nas object from _registeredNASs, call it,
 * copy GetResultCode and GetResultMessage into resultCode and resultMessage, and add result fields
 * only when the returned object or list is not null. Lists become arrays of XmlRpcStruct so the
 * XML-RPC layer can send them as arrays of structs. Any exception, including one raised by the
 * clientID lookup, goes to unknownQapiException, and its struct is returned instead. The methods
 * share only _registeredNASs and _log, so a NAS must be registered under a clientID before any of
 * these calls can reach it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CookComputing.XmlRpc;
using log4net;
using ZENRATEC.RemoteAPI.Nas;

namespace ZENRATEC.RemoteAPI.XmlRpcServer
{
    public partial class QRemoteApiServer : MarshalByRefObject, ZENRATEC.RemoteAPI.XmlRpcServer.IQRemoteAPI
    {
        /// <summary>
        /// Returns the data ports the NAS reports for the given datastore IPs, as a list of ethDev,
        /// ethSlotid, type and ip maps under correspondingDataPorts. cacheUsed and timeout are
        /// passed unchanged to NasCGI, which decides whether a cached answer may be used and how
        /// long to wait.
        /// </summary>
        public XmlRpcStruct GetCorrespondingDataPorts(int clientID, object[] datastoreIPs, bool cacheUsed, int timeout)
        {
            _log.Info("===== GetCorrespondingDataPorts method(" + clientID + ")begin...");
            XmlRpcStruct retV = new XmlRpcStruct();

            try
            {
                // The lookup sits inside the try, so an unregistered or unusable clientID ends in
                // the catch and returns the unknownQapiException struct rather than throwing out
                // of the RPC call.
                NasCGI nas = _registeredNASs[clientID];
                List<NAS.StructEthernetIp> ethernetIps = nas.GetCorrespondingDataPorts(datastoreIPs, cacheUsed, timeout);
                // The result code and message are read right after the NAS call, so they come from
                // the nas object once that call has returned. They are copied even when the call
                // produced no list.
                retV["resultCode"] = nas.GetResultCode();
                retV["resultMessage"] = nas.GetResultMessage();
                // When the NAS returns null, the reply holds only resultCode and resultMessage and
                // has no correspondingDataPorts key. Callers must treat the key as optional.
                if (ethernetIps != null)
                {
                    List<XmlRpcStruct> rpcList = new List<XmlRpcStruct>();
                    foreach (NAS.StructEthernetIp eth in ethernetIps)
                    {
                        if (eth.ip == "" || eth.ethDev == "em0" )
                        {
                            continue;
                        }
                        XmlRpcStruct map = new XmlRpcStruct();
                        map["ethDev"] = eth.ethDev;
                        map["ethSlotid"] = eth.ethSlotid;
                        map["type"] = eth.type;
                        map["ip"] = eth.ip;
                        rpcList.Add(map);
                    }
                    // A list whose entries are all filtered out still yields the key, holding an
                    // empty array. This differs from the null case, where the key is absent.
                    retV["correspondingDataPorts"] = rpcList.ToArray();
                }
                return retV;
            }
            catch (Exception exception)
            {
                // Any failure inside the try, whether from the lookup, the NAS call or the
                // mapping, is turned into the struct built by unknownQapiException.
                return unknownQapiException(exception);
            }
        }

        /// <summary>
        /// Forwards the datastore IPs and the caller's parameters struct to
        /// NasCGI.PrepareReverseReplication and returns the affected devices under devices. Each
        /// device carries dPath, dType and reverseState.
        /// </summary>
        public XmlRpcStruct PrepareReverseReplication(int clientID, object[] datastoreIPs, XmlRpcStruct parameters, bool cacheUsed, int timeout)
        {
            _log.Info("===== PrapareReverseReplication method(" + clientID + ")begin...");
            XmlRpcStruct retV = new XmlRpcStruct();

            try
            {
                NasCGI nas = _registeredNASs[clientID];
                List<NAS.StructReverseDeviceInfo> reverseList = null;
                // The finish log line is written only when the NAS call returns without throwing,
                // so its absence in the log marks a call that failed or is still running.
                reverseList = nas.PrepareReverseReplication(datastoreIPs, parameters, cacheUsed, timeout);
                _log.Info("===== PrapareReverseReplication method(" + clientID + ")finish...");

                retV["resultCode"] = nas.GetResultCode();
                retV["resultMessage"] = nas.GetResultMessage();
                // As in the other methods, a null device list leaves devices out of the reply,
                // while an empty list gives an empty array.
                if (reverseList != null)
                {
                    List<XmlRpcStruct> rpcList = new List<XmlRpcStruct>();
                    foreach (NAS.StructReverseDeviceInfo reverse in reverseList)
                    {
                        XmlRpcStruct map = new XmlRpcStruct();
                        map["dPath"] = reverse.dPath;
                        map["dType"] = reverse.dType;
                        map["reverseState"] = reverse.reverseState;
                        rpcList.Add(map);
                    }
                    // Each device is copied field by field into its own XmlRpcStruct, so the reply
                    // does not expose the NAS struct type to the XML-RPC serializer.
                    retV["devices"] = rpcList.ToArray();
                }
                return retV;
            }
            catch (Exception exception)
            {
                return unknownQapiException(exception);
            }
        }

        /// <summary>
        /// Runs the reverse replication itself through NasCGI.ReverseReplication. The request and
        /// reply shapes match PrepareReverseReplication: datastore IPs and parameters go in, and a
        /// devices array of dPath, dType and reverseState comes out.
        /// </summary>
        public XmlRpcStruct ReverseReplication(int clientID, object[] datastoreIPs, XmlRpcStruct parameters, bool cacheUsed, int timeout)
        {
            _log.Info("===== ReverseReplication method(" + clientID + ")begin...");
            XmlRpcStruct retV = new XmlRpcStruct();

            try
            {
                NasCGI nas = _registeredNASs[clientID];
                List<NAS.StructReverseDeviceInfo> reverseList = null;
                // The parameters struct is passed through without being read here, so any
                // validation of its keys happens inside NasCGI.
                reverseList = nas.ReverseReplication(datastoreIPs, parameters, cacheUsed, timeout);
                _log.Info("===== ReverseReplication method(" + clientID + ")finish...");

                retV["resultCode"] = nas.GetResultCode();
                retV["resultMessage"] = nas.GetResultMessage();
                if (reverseList != null)
                {
                    List<XmlRpcStruct> rpcList = new List<XmlRpcStruct>();
                    foreach (NAS.StructReverseDeviceInfo reverse in reverseList)
                    {
                        XmlRpcStruct map = new XmlRpcStruct();
                        map["dPath"] = reverse.dPath;
                        map["dType"] = reverse.dType;
                        map["reverseState"] = reverse.reverseState;
                        rpcList.Add(map);
                    }
                    retV["devices"] = rpcList.ToArray();
                }
                return retV;
            }
            catch (Exception exception)
            {
                return unknownQapiException(exception);
            }
        }

        /// <summary>
        /// Forwards to NasCGI.PrepareRestoreReplication and returns the same devices layout as the
        /// reverse replication calls. The NAS result is still typed as StructReverseDeviceInfo, so
        /// restore and reverse replies can be read by the same client code.
        /// </summary>
        public XmlRpcStruct PrepareRestoreReplication(int clientID, object[] datastoreIPs, XmlRpcStruct parameters, bool cacheUsed, int timeout)
        {
            _log.Info("===== PrapareRestoreReplication method(" + clientID + ")begin...");
            XmlRpcStruct retV = new XmlRpcStruct();

            try
            {
                NasCGI nas = _registeredNASs[clientID];
                List<NAS.StructReverseDeviceInfo> reverseList = null;
                reverseList = nas.PrepareRestoreReplication(datastoreIPs, parameters, cacheUsed, timeout);
                _log.Info("===== PrapareReverseReplication method(" + clientID + ")finish...");
                // resultCode and resultMessage are set before the device list is inspected, so a
                // reply with a failure code can still carry devices if the NAS returned a list.
                retV["resultCode"] = nas.GetResultCode();
                retV["resultMessage"] = nas.GetResultMessage();
                if (reverseList != null)
                {
                    List<XmlRpcStruct> rpcList = new List<XmlRpcStruct>();
                    foreach (NAS.StructReverseDeviceInfo reverse in reverseList)
                    {
                        XmlRpcStruct map = new XmlRpcStruct();
                        map["dPath"] = reverse.dPath;
                        map["dType"] = reverse.dType;
                        map["reverseState"] = reverse.reverseState;
                        rpcList.Add(map);
                    }
                    retV["devices"] = rpcList.ToArray();
                }
                return retV;
            }
            catch (Exception exception)
            {
                return unknownQapiException(exception);
            }
        }

        /// <summary>
        /// Forwards to NasCGI.RestoreReplication with the datastore IPs, parameters, cache flag and
        /// timeout, and maps the returned device states into the devices array.
        /// </summary>
        public XmlRpcStruct RestoreReplication(int clientID, object[] datastoreIPs, XmlRpcStruct parameters, bool cacheUsed, int timeout)
        {
            _log.Info("===== RestoreReplication method(" + clientID + ")begin...");
            XmlRpcStruct retV = new XmlRpcStruct();

            try
            {
                NasCGI nas = _registeredNASs[clientID];
                List<NAS.StructReverseDeviceInfo> reverseList = null;
                // Each call takes the nas object fresh from _registeredNASs, so the restore acts
                // on whichever NasCGI is registered under clientID at the moment of the call.
                reverseList = nas.RestoreReplication(datastoreIPs, parameters, cacheUsed, timeout);
                _log.Info("===== RestoreReplication method(" + clientID + ")finish...");

                retV["resultCode"] = nas.GetResultCode();
                retV["resultMessage"] = nas.GetResultMessage();
                if (reverseList != null)
                {
                    List<XmlRpcStruct> rpcList = new List<XmlRpcStruct>();
                    foreach (NAS.StructReverseDeviceInfo reverse in reverseList)
                    {
                        XmlRpcStruct map = new XmlRpcStruct();
                        map["dPath"] = reverse.dPath;
                        map["dType"] = reverse.dType;
                        map["reverseState"] = reverse.reverseState;
                        rpcList.Add(map);
                    }
                    retV["devices"] = rpcList.ToArray();
                }
                return retV;
            }
            catch (Exception exception)
            {
                return unknownQapiException(exception);
            }
        }

        /// <summary>
        /// Logs the registered NAS in with the given credentials and optional sid, and returns
        /// username, password, sessionID and isAdmin from the login result. Those four keys appear
        /// only when NasCGI.Login returns a non-null StructLoginInfo.
        /// </summary>
        public XmlRpcStruct Login(int clientID, string username, string password, string sid, int timeout)
        {
            XmlRpcStruct retV = new XmlRpcStruct();
            try
            {
                _log.Info("===== Login method(" + clientID + ") begin...");
                NasCGI nas;
                nas = _registeredNASs[clientID];

                // username, password, sid and timeout are passed straight to NasCGI.Login. Whether
                // an existing sid is reused or a new session is made is decided there.
                NAS.StructLoginInfo loginInfo = nas.Login(username, password, sid, timeout);
                retV["resultCode"] = nas.GetResultCode();
                retV["resultMessage"] = nas.GetResultMessage();
                if (loginInfo != null)
                {
                    retV["username"] = loginInfo.username;
                    retV["password"] = loginInfo.password;
                    retV["sessionID"] = loginInfo.sessionID;
                    retV["isAdmin"] = loginInfo.isAdmin;
                }
                // The debug log shows the result code and message but never the password. The
                // catch below masks the password the same way.
                _log.Debug("    ResultCode: " + retV["resultCode"] + " ResultMessage: " + retV["resultMessage"]);
                // sessionID is read back from retV, not from loginInfo, so this line shows exactly
                // what the caller will receive.
                _log.Debug("\tSessionID: " + retV["sessionID"]);
                return retV;
            }
            catch (Exception exception)
            {
                _log.Error("clientID = " + clientID);
                _log.Error("username = " + username);
                // The password is written as a fixed mask so that credentials do not reach the
                // error log, while the other arguments are logged in full to help trace the
                // failing call.
                _log.Error("password = ********");
                _log.Error("sid = " + sid);
                _log.Error("timeout = " + timeout);
                _log.Error(exception.ToString());
                _log.Error(exception.StackTrace);
                retV["resultCode"] = -12345;
                retV["resultMessage"] = exception.ToString();
                return unknownQapiException(exception);
            }
        }

        /// <summary>
        /// Ends the NAS session for this clientID and returns only the result code and message.
        /// NasCGI.Logout returns nothing that is put into the reply.
        /// </summary>
        public XmlRpcStruct Logout(int clientID, int timeout)
        {
            XmlRpcStruct retV = new XmlRpcStruct();
            try
            {
                _log.Info("===== Logout method(" + clientID + ") begin...");
                NasCGI nas = _registeredNASs[clientID];

                // The timeout is the only argument passed on, so the session to end is the one
                // held by this clientID's NasCGI object.
                nas.Logout(timeout);
                retV["resultCode"] = nas.GetResultCode();
                retV["resultMessage"] = nas.GetResultMessage();
                _log.Debug("    ResultCode: " + retV["resultCode"] + " ResultMessage: " + retV["resultMessage"]);
                _log.Debug("\tSessionID: " + retV["sessionID"]);
                return retV;
            }
            catch (Exception exception)
            {
                // On failure, the clientID and timeout are logged with the full exception text and
                // stack trace before the generic error struct is returned.
                _log.Error("clientID = " + clientID);
                _log.Error("timeout = " + timeout);
                _log.Error(exception.ToString());
                _log.Error(exception.StackTrace);
                return unknownQapiException(exception);
            }
        }

        /// <summary>
        /// Asks the NasCGI object to clear its cache, which affects later calls made with cacheUsed
        /// set to true for this clientID. It takes no timeout, and its reply has only resultCode
        /// and resultMessage.
        /// </summary>
        public XmlRpcStruct ClearCache(int clientID)
        {
            try
            {
                _log.Info("===== ClearCache method(" + clientID + ") begin...");
                // Here retV is created inside the try. The catch therefore cannot touch it and
                // relies only on unknownQapiException.
                XmlRpcStruct retV = new XmlRpcStruct();

                NasCGI nas = _registeredNASs[clientID];

                nas.ClearCache();
                retV["resultCode"] = nas.GetResultCode();
                retV["resultMessage"] = nas.GetResultMessage();

                return retV;
            }
            catch (Exception exception)
            {
                return unknownQapiException(exception);
            }
        }

        /// <summary>
        /// Returns the NAS capability flags and limits from NasCGI.GetFeatureSet. It passes no
        /// cache flag or timeout, so both are left to NasCGI.
        /// </summary>
        public XmlRpcStruct GetFeatureSet(int clientID)
        {
            try
            {
                _log.Info("===== GetFeatureSet method(" + clientID + ") begin...");
                XmlRpcStruct retV = new XmlRpcStruct();
                NasCGI nas = _registeredNASs[clientID];
                NAS.StructFeatureSet structFeatureSet = nas.GetFeatureSet();
                retV["resultCode"] = nas.GetResultCode();
                retV["resultMessage"] = nas.GetResultMessage();
                // When the feature set is null, none of the capability keys are present, and a
                // caller cannot tell a missing feature from an unknown one without checking
                // resultCode.
                if (structFeatureSet != null)
                {
                    retV["hal"] = structFeatureSet.hal;
                    retV["lvm"] = structFeatureSet.lvm;
                    retV["fileBasedIscsiLun"] = structFeatureSet.fileBasedIscsiLun;
                    retV["blockBasedIscsiLun"] = structFeatureSet.blockBasedIscsiLun;
                    retV["storagePool"] = structFeatureSet.storagePool;
                    retV["maxStoragePool"] = structFeatureSet.maxStoragePool;
                    retV["maxIscsiLun"] = structFeatureSet.maxIscsiLun;
                    retV["maxVolume"] = structFeatureSet.maxVolume;
                    retV["alua"] = structFeatureSet.alua;
                    // The reply key names do not all match the field names: dedupLun is sent as
                    // dedupLunSupport and compressLun as compressLunSupport, so clients must use
                    // the reply names.
                    retV["dedupLunSupport"] = structFeatureSet.dedupLun;
                    retV["compressLunSupport"] = structFeatureSet.compressLun;
                    retV["isSupportQoS"] = structFeatureSet.isSupportQoS;
                }

                return retV;
            }
            catch (Exception exception)
            {
                return unknownQapiException(exception);
            }
        }

        /// <summary>
        /// Returns a short system summary (model name, storage V2 flag, firmware version, host name
        /// and internal model name), fetched through NasCGI.GetBasicInfo with the caller's cache
        /// flag and timeout.
        /// </summary>
        public XmlRpcStruct GetBasicInfo(int clientID, bool cacheUsed, int timeout)
        {
            XmlRpcStruct retV = new XmlRpcStruct();
            try
            {
                _log.Info("===== GetBasicInfo method(" + clientID + ") begin...");
                NasCGI nas;
                nas = _registeredNASs[clientID];
                NAS.StructBasicInfo basicInfo;
                basicInfo = nas.GetBasicInfo(cacheUsed, timeout);

                retV["resultCode"] = nas.GetResultCode();
                retV["resultMessage"] = nas.GetResultMessage();
                _log.Debug("    resultCode: " + retV["resultCode"] + " resultMessage: " + retV["resultMessage"]);
                if (basicInfo != null)
                {
                    retV["modelName"] = basicInfo.modelName;
                    // The reply keys are camelCase, while the source properties are IsStorageV2
                    // and hostname. The mapping here is what fixes the names isStorageV2 and
                    // hostName on the wire.
                    retV["isStorageV2"] = basicInfo.IsStorageV2;
                    retV["fwVersion"] = basicInfo.fwVersion;
                    retV["hostName"] = basicInfo.hostname;
                    retV["internalModelName"] = basicInfo.internalModelName;
                }
                return retV;
            }
            catch (Exception exception)
            {
                return unknownQapiException(exception);
            }
        }

        /// <summary>
        /// Asks NasCGI to classify the given model name and returns the result under modelType.
        /// </summary>
        public XmlRpcStruct GetModelType(int clientID, string modelName, int timeout)
        {
            XmlRpcStruct retV = new XmlRpcStruct();
            try
            {
                _log.Info("===== GetModelType method(" + clientID + ") begin...");
                NasCGI nas;
                nas = _registeredNASs[clientID];
                string modelType;
                modelType = nas.GetModelType(modelName, timeout);

                retV["resultCode"] = nas.GetResultCode();
                retV["resultMessage"] = nas.GetResultMessage();
                _log.Debug("    resultCode: " + retV["resultCode"] + " resultMessage: " + retV["resultMessage"]);
                // Unlike the other methods, modelType is stored without a null check, so the key
                // is written even when NasCGI returns no type.
                retV["modelType"] = modelType;

                return retV;
            }
            catch (Exception exception)
            {
                return unknownQapiException(exception);
            }
        }

        /// <summary>
        /// Returns the full system information, including firmware build and type, digest, serial
        /// number, share path prefix and the list of controllers. It is fetched through
        /// NasCGI.GetSystemInfo with the caller's cache flag and timeout.
        /// </summary>
        public XmlRpcStruct GetSystemInfo(int clientID, bool cacheUsed, int timeout)
        {
            try
            {
                _log.Info("===== GetSystemInfo method(" + clientID + ") begin...");
                XmlRpcStruct retV = new XmlRpcStruct();

                NasCGI nas;
                nas = _registeredNASs[clientID];
                NAS.StructSystemInfo systemInfo = nas.GetSystemInfo(cacheUsed, timeout);
                retV["resultCode"] = nas.GetResultCode();
                retV["resultMessage"] = nas.GetResultMessage();
                _log.Debug("    resultCode: " + retV["resultCode"] + " resultMessage: " + retV["resultMessage"]);
                if (systemInfo != null)
                {
                    retV["modelName"] = systemInfo.modelName;
                    retV["isStorageV2"] = systemInfo.isStorageV2;
                    retV["isZfs"] = systemInfo.isZfs;
                    retV["internalModelName"] = systemInfo.internalModelName;
                    retV["fwVersion"] = systemInfo.fwVersion;
                    retV["fwType"] = systemInfo.fwType;
                    retV["fwBuild"] = systemInfo.fwBuild;
                    retV["digest"] = systemInfo.digest;
                    retV["hostName"] = systemInfo.hostName;
                    retV["serialNumber"] = systemInfo.serialNumber;
                    retV["sharePathPrefix"] = systemInfo.sharePathPrefix;
                    _log.Debug("    modelName: " + retV["modelName"]);
                    _log.Debug("    internalModelName: " + retV["internalModelName"]);
                    _log.Debug("    fwVersion: " + retV["fwVersion"]);
                    _log.Debug("    hostName: " + retV["hostName"]);
                    _log.Debug("    serialNumber: " + retV["serialNumber"]);
                    _log.Debug("    sharePathPrefix: " + retV["sharePathPrefix"]);
                    _log.Debug("    isStorageV2: " + retV["isStorageV2"]);
                    // The controllers array is built only inside the null check on systemInfo. If
                    // systemInfo.controllers were null, the foreach would throw a
                    // NullReferenceException, which the catch turns into the unknownQapiException
                    // reply.
                    List<XmlRpcStruct> rpcList = new List<XmlRpcStruct>();
                    foreach (NAS.StructController ctrl in systemInfo.controllers)
                    {
                        XmlRpcStruct map = new XmlRpcStruct();
                        // Controller fields are renamed on the wire: ctlName becomes name,
                        // ctlSerialNumber becomes serialNumber and controllerId becomes
                        // controllerID.
                        map["name"] = ctrl.ctlName;
                        map["serialNumber"] = ctrl.ctlSerialNumber;
                        map["controllerID"] = ctrl.controllerId;
                        _log.Debug("    ctrlName: " + map["name"]);
                        _log.Debug("    ctrlSerialNumber: " + map["serialNumber"]);
                        _log.Debug("    controllerID: " + map["controllerID"]);
                        rpcList.Add(map);
                    }
                    retV["controllers"] = rpcList.ToArray();
                }

                return retV;

            }
            catch (Exception exception)
            {
                return unknownQapiException(exception);
            }
        }

        /// <summary>
        /// Lists the iSCSI targets known to the NAS, each with its index, name, IQNs for both
        /// controllers, activeSCA and activeSCB flags, alias, status and owner, under targetList.
        /// </summary>
        public XmlRpcStruct GetTargetList(int clientID, bool cacheUsed, int timeout)
        {
            try
            {
                _log.Info("===== GetTargetList method(" + clientID + ") begin...");
                XmlRpcStruct retV = new XmlRpcStruct();

                NasCGI nas;
                nas = _registeredNASs[clientID];
                List<NAS.StructTargetSummary> targetSummaryList;
                targetSummaryList = nas.GetTargetList(cacheUsed, timeout);

                retV["resultCode"] = nas.GetResultCode();
                retV["resultMessage"] = nas.GetResultMessage();
                if (targetSummaryList != null)
                {
                    List<XmlRpcStruct> rpcList = new List<XmlRpcStruct>();
                    foreach (NAS.StructTargetSummary targetSummary in targetSummaryList)
                    {
                        XmlRpcStruct map = new XmlRpcStruct();
                        map["targetIndex"] = targetSummary.targetIndex;
                        map["targetName"] = targetSummary.targetName;
                        map["targetIqn"] = targetSummary.targetIqn;
                        // targetIqn_scb keeps its underscore in the reply key, unlike the
                        // camelCase keys around it, so clients must match it exactly.
                        map["targetIqn_scb"] = targetSummary.targetIqn_scb;
                        map["activeSCA"] = targetSummary.activeSCA;
                        map["activeSCB"] = targetSummary.activeSCB;
                        map["targetAlias"] = targetSummary.targetAlias;
                        map["targetStatus"] = targetSummary.targetStatus;
                        map["targetOwner"] = targetSummary.targetOwner;
                        rpcList.Add(map);
                    }
                    retV["targetList"] = rpcList.ToArray();
                }

                return retV;

            }
            catch (Exception exception)
            {
                return unknownQapiException(exception);
            }
        }

        /// <summary>
        /// Same target fields as GetTargetList, with each target's LUN IDs added. It reads the
        /// nested target struct of each summary and flattens it into one map per target.
        /// </summary>
        public XmlRpcStruct GetTargetListWithLunIDList(int clientID, bool cacheUsed, int timeout)
        {
            try
            {
                _log.Info("===== GetTargetListWithLunIDList method(" + clientID + ") begin...");
                XmlRpcStruct retV = new XmlRpcStruct();

                NasCGI nas;
                nas = _registeredNASs[clientID];
                List<NAS.StructTargetWithLunIDListSummary> targetWithLunIDListSummaryList;
                targetWithLunIDListSummaryList = nas.GetTargetListWithLunIDList(cacheUsed, timeout);

                retV["resultCode"] = nas.GetResultCode();
                retV["resultMessage"] = nas.GetResultMessage();
                if (targetWithLunIDListSummaryList != null)
                {
                    List<XmlRpcStruct> targetLunList = new List<XmlRpcStruct>();
                    foreach (NAS.StructTargetWithLunIDListSummary targetLunSummary in targetWithLunIDListSummaryList)
                    {
                        XmlRpcStruct map = new XmlRpcStruct();
                        // All target fields come from targetLunSummary.target. A summary whose
                        // target is null makes this line throw, and the whole call then returns
                        // the unknownQapiException reply instead of a partial list.
                        map["targetIndex"] = targetLunSummary.target.targetIndex;
                        map["targetName"] = targetLunSummary.target.targetName;
                        map["targetIqn"] = targetLunSummary.target.targetIqn;
                        map["targetIqn_scb"] = targetLunSummary.target.targetIqn_scb;
                        map["activeSCA"] = targetLunSummary.target.activeSCA;
                        map["activeSCB"] = targetLunSummary.target.activeSCB;
                        map["targetAlias"] = targetLunSummary.target.targetAlias;
                        map["targetStatus"] = targetLunSummary.target.targetStatus;
                        map["targetOwner"] = targetLunSummary.target.targetOwner;
                        // lunIDList is converted with ToArray so it goes out as an XML-RPC array.
                        // An empty list gives an empty array, while a null lunIDList makes the
                        // call fail into the catch.
                        map["lunIDList"] = targetLunSummary.lunIDList.ToArray();
                        map["mappedLunIDList"] = targetLunSummary.lunIDList.ToArray();
                        targetLunList.Add(map);
                    }
                    retV["targetList"] = targetLunList.ToArray();
                }

                return retV;

            }
            catch (Exception exception)
            {
                return unknownQapiException(exception);
            }
        }
    }
}
