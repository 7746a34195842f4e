/*
 * Turns XML-RPC calls for network, port, status, service-binding, iSCSI target, LUN and sync-job
 * data into requests on the NasCGI registered under the caller's client ID, then flattens the
 * typed results into XmlRpcStruct maps. Most methods follow one sequence: log the call, look up
 * the NasCGI in _registeredNASs, issue one request, copy that object's result code and message
 * into the response, and add payload keys only when the request returned something. LUN data is
 * always mapped by SetLunInfo, so GetLunList, GetLunInfo and GetIscsiAllInfo share the same LUN
 * key names. Any exception, whether from the lookup or the NAS call, is answered by
 * unknownQapiException and is never rethrown to the XML-RPC layer.
 */
using System;
using CookComputing.XmlRpc;
using log4net;
using ZENRATEC.RemoteAPI.Nas;
using System.Collections.Generic;
using System.Web;

namespace ZENRATEC.RemoteAPI.XmlRpcServer
{
    public partial class QRemoteApiServer : MarshalByRefObject, IQRemoteAPI
    {
        /// <summary>
        /// Returns which of NFS, NFS 4.1 and iSCSI are enabled; cacheUsed and timeout are passed
        /// through unchanged, so caching and waiting are decided inside NasCGI.
        /// </summary>
        public XmlRpcStruct GetNetInfo(int clientID, bool cacheUsed, int timeout) {
            try {
                _log.Info("===== GetNetInfo method(" + clientID + ") begin...");
                //Build Response>>
                XmlRpcStruct response = new XmlRpcStruct();
                //Send command to nas>>
                NasCGI nasCgi = _registeredNASs[clientID];
                // The client ID is used as a key into _registeredNASs with no check of its own, so
                // an unregistered ID is reported only through the catch block below.
                NAS.StructNetInfo requestResult = nasCgi.GetNetInfo(cacheUsed, timeout);

                // Result code and message are read from the same NasCGI after the request, so they
                // describe that request; moving these reads above the call would report the
                // previous operation's outcome instead.
                response["resultCode"] = nasCgi.GetResultCode();
                response["resultMessage"] = nasCgi.GetResultMessage();

                // A null result leaves only resultCode and resultMessage in the struct, so callers
                // must look at the code before reading the protocol flags.
                if (requestResult != null) {
                    response["nfsProtocolEnabled"] = requestResult.nfsProtocolEnabled;
                    response["nfs41ProtocolEnabled"] = requestResult.nfs41ProtocolEnabled;
                    response["iscsiProtocolEnabled"] = requestResult.iscsiProtocolEnabled;
                }
                return response;
            }
            catch (Exception ex) {
                // Every public method here ends in this same catch, so a failing call still
                // returns a struct instead of an XML-RPC fault from this method.
                return unknownQapiException(ex);
            }
        }

        /// <summary>
        /// Same lookup, request and status-copy sequence as GetNetInfo, but the payload is the
        /// single freeCapacityAlertSize value.
        /// </summary>
        public XmlRpcStruct GetFreeCapacityAlertInfo(int clientID, bool cacheUsed, int timeout) {
            try {
                _log.Info("===== GetFreeCapacityAlertInfo method(" + clientID + ") begin...");
                //Build Response>>
                XmlRpcStruct response = new XmlRpcStruct();
                //Send command to nas>>
                NasCGI nasCgi = _registeredNASs[clientID];
                NAS.StructFreeCapacityAlertInfo requestResult = nasCgi.GetFreeCapacityAlertInfo(cacheUsed, timeout);

                response["resultCode"] = nasCgi.GetResultCode();
                response["resultMessage"] = nasCgi.GetResultMessage();

                // freeCapacityAlertSize is omitted entirely, not set to a default, when the NAS
                // request returns null.
                if (requestResult != null) {
                    response["freeCapacityAlertSize"] = requestResult.freeCapacityAlertSize;
                }
                return response;
            }
            catch (Exception ex) {
                return unknownQapiException(ex);
            }
        }

        /// <summary>
        /// Forwards the supplied string to NasCGI for decryption and returns its output under the
        /// key "password"; the key is absent when NasCGI returns null.
        /// </summary>
        public XmlRpcStruct GetAesDecrypt(int clientID, string password, bool cacheUsed, int timeout) {
            try {
                _log.Info("===== GetAesDecrypt method(" + clientID + ") begin...");
                //Build Response>>
                XmlRpcStruct response = new XmlRpcStruct();
                //Send command to nas>>
                NasCGI nasCgi = _registeredNASs[clientID];
                string requestResult = nasCgi.GetAesDecrypt(password, cacheUsed, timeout);

                response["resultCode"] = nasCgi.GetResultCode();
                response["resultMessage"] = nasCgi.GetResultMessage();

                if (requestResult != null) {
                    response["password"] = requestResult;
                }
                return response;
            }
            catch (Exception ex) {
                return unknownQapiException(ex);
            }
        }

        /// <summary>
        /// Builds one XmlRpcStruct per LUN through SetLunInfo and returns them as an array under
        /// lunList.
        /// </summary>
        public XmlRpcStruct GetLunList(int clientID, bool cacheUsed, int timeout) {
            try {
                _log.Info("===== GetLunList method(" + clientID + ") begin...");
                //Build Response>>
                XmlRpcStruct response = new XmlRpcStruct();
                //Send command to nas>>
                NasCGI nasCgi = _registeredNASs[clientID];
                List<NAS.StructLunInfo> requestResult = nasCgi.GetLunList(cacheUsed, timeout);

                response["resultCode"] = nasCgi.GetResultCode();
                response["resultMessage"] = nasCgi.GetResultMessage();

                // An empty list still produces a lunList key holding a zero-length array, while a
                // null list produces no lunList key; callers can use this to tell "no LUNs" from
                // "request gave nothing".
                if (requestResult != null) {
                    List<XmlRpcStruct> lunInfoList = new List<XmlRpcStruct>();
                    foreach (NAS.StructLunInfo lunInfo in requestResult) {
                        XmlRpcStruct lunTemp;
                        SetLunInfo(lunInfo, out lunTemp);
                        lunInfoList.Add(lunTemp);
                    }
                    // Lists are turned into arrays before being stored, as XML-RPC.NET maps arrays
                    // onto XML-RPC array values; the same conversion is used for every list in
                    // this file.
                    response["lunList"] = lunInfoList.ToArray();
                }
                return response;
            }
            catch (Exception ex) {
                return unknownQapiException(ex);
            }
        }

        /// <summary>
        /// Unlike the other getters, the LUN fields are placed at the top level of the response,
        /// and resultCode and resultMessage are added to that same struct afterwards.
        /// </summary>
        public XmlRpcStruct GetLunInfo(int clientID, int lunIndex, bool cacheUsed, int timeout) {
            try {
                _log.Info("===== GetLunInfo method(" + clientID + ") begin...");
                NasCGI nasCgi = _registeredNASs[clientID];
                NAS.StructLunInfo lunInfo = nasCgi.GetLunInfo(lunIndex, cacheUsed, timeout);
                XmlRpcStruct response;
                // When NasCGI returns null, SetLunInfo hands back an empty struct, so the response
                // then carries only resultCode and resultMessage.
                SetLunInfo(lunInfo, out response);
                // These two keys are written after SetLunInfo fills the struct, which keeps them
                // from being replaced; none of the LUN keys use these names anyway.
                response["resultCode"] = nasCgi.GetResultCode();
                response["resultMessage"] = nasCgi.GetResultMessage();
                return response;
            }
            catch (Exception ex) {
                return unknownQapiException(ex);
            }
        }

        /// <summary>
        /// Copies one LUN record into a new XmlRpcStruct under fixed key names, which all three
        /// LUN-returning methods depend on; the out parameter is always assigned, even for null
        /// input.
        /// </summary>
        private void SetLunInfo(NAS.StructLunInfo lunInfo, out XmlRpcStruct result)
        {

            result = new XmlRpcStruct();
            // A null LUN yields an empty struct rather than null, so callers can add it to a list
            // or set keys on it without checking.
            if (lunInfo == null) { return; }
            result["lunIndex"] = lunInfo.Index;
            result["lunName"] = lunInfo.Name;
            result["lunStatus"] = lunInfo.Status;
            result["lunNaa"] = lunInfo.Naa;
            result["lunVolFree"] = lunInfo.VolumeFree;
            result["lunCapacity"] = lunInfo.Capacity;
            result["lunPath"] = lunInfo.Path;
            result["lunType"] = lunInfo.Type;
            result["isThinProvision"] = lunInfo.IsThinProvision;
            result["poolID"] = lunInfo.PoolId;
            result["volSize"] = lunInfo.VolumeSize;
            result["progress"] = lunInfo.Progress;
            result["encryptionEnabled"] = lunInfo.EncryptionEnabled;
            result["isLocked"] = lunInfo.IsLocked;
            result["blockSize"] = lunInfo.BlockSize;
            // This key starts with a capital letter, unlike the other LUN keys; clients look up
            // keys by exact name, so it must stay as written.
            result["Owner"] = lunInfo.Owner;
            // MappedTargetList and IsLunEnabledList become two separate arrays under lunTargetList
            // and lunEnableList; the code keeps them apart.
            result["lunTargetList"] = lunInfo.MappedTargetList.ToArray();
            result["lunEnableList"] = lunInfo.IsLunEnabledList.ToArray();
            result["volIndex"] = lunInfo.VolumeIndex;
            result["locatedPool"] = lunInfo.LocatedPool;
            result["isMapped"] = lunInfo.IsMapped;
        }

        /// <summary>
        /// Returns the NAS system, SSL and service ports and the SSL-force flag, logging each value
        /// at debug level for tracing.
        /// </summary>
        public XmlRpcStruct GetNasPorts(int clientID, bool cacheUsed, int timeout) {
            try {
                _log.Info("===== GetNasPorts method(" + clientID + ") begin...");
                //Build Response>>
                XmlRpcStruct response = new XmlRpcStruct();
                //Send command to nas>>
                NasCGI nasCgi = _registeredNASs[clientID];
                NAS.StructNasPorts requestResult = nasCgi.GetNasPorts(cacheUsed, timeout);

                response["resultCode"] = nasCgi.GetResultCode();
                response["resultMessage"] = nasCgi.GetResultMessage();
                // Reads back the values just stored in the response, so the log shows exactly what
                // the client will receive.
                _log.Debug("    resultCode: " + response["resultCode"] + " resultMessage: " + response["resultMessage"]);
                if (requestResult != null) {
                    response["systemPort"] = requestResult.systemPort;
                    response["sslPort"] = requestResult.sslPort;
                    response["servicePort"] = requestResult.servicePort;
                    response["sslForce"] = requestResult.sslForce;
                    _log.Debug("    systemPort: " + response["systemPort"]);
                    _log.Debug("    sslPort: " + response["sslPort"]);
                    _log.Debug("    servicePort: " + response["servicePort"]);
                    _log.Debug("    sslForce: " + response["sslForce"]);
                }
                return response;
            }
            catch (Exception ex) {
                return unknownQapiException(ex);
            }
        }

        /// <summary>
        /// Takes no cacheUsed argument, so the status request is given only the timeout; the status
        /// string is returned under nasStatus when not null.
        /// </summary>
        public XmlRpcStruct GetNasStatus(int clientID, int timeout) {
            try {
                _log.Info("===== GetNasStatus method(" + clientID + ") begin...");
                //Build Response>>
                XmlRpcStruct response = new XmlRpcStruct();
                //Send command to nas>>
                NasCGI nasCgi = _registeredNASs[clientID];
                string result = nasCgi.GetNasStatus(timeout);

                response["resultCode"] = nasCgi.GetResultCode();
                response["resultMessage"] = nasCgi.GetResultMessage();
                _log.Debug("    resultCode: " + response["resultCode"] + " resultMessage: " + response["resultMessage"]);
                if (result != null) {
                    response["nasStatus"] = result;
                    _log.Debug("    nasStatus: " + response["nasStatus"]);
                }
                return response;
            }
            catch (Exception ex) {
                return unknownQapiException(ex);
            }
        }

        /// <summary>
        /// Returns the service-binding switch, the interface names, and for each service a
        /// per-interface enable array.
        /// </summary>
        public XmlRpcStruct GetServiceBinding(int clientID, bool cacheUsed, int timeout) {
            try {
                _log.Info("===== GetServiceBinding method(" + clientID + ") begin...");
                //Build Response>>
                XmlRpcStruct response = new XmlRpcStruct();
                //Send command to nas>>
                NasCGI nasCgi = _registeredNASs[clientID];
                NAS.StructServiceBindingInfo serviceBindingInfo = nasCgi.GetServiceBindingInfo(cacheUsed, timeout);
                response["resultCode"] = nasCgi.GetResultCode();
                response["resultMessage"] = nasCgi.GetResultMessage();
                _log.Debug("    resultCode: " + response["resultCode"] + " resultMessage: " + response["resultMessage"]);

                if (serviceBindingInfo != null) {
                    response["enableServBind"] = serviceBindingInfo.serviceBindingEnable;
                    _log.Debug("    enableServBind: " + response["enableServBind"]);
                    // The interface names are copied one by one into a new list only to produce a
                    // string array for XML-RPC; their order is kept, so index i here matches index
                    // i in each service's interfaceEnableList.
                    List<string> interfaceList = new List<string>();
                    foreach (string ifname in serviceBindingInfo.interfaceList) {
                        interfaceList.Add(ifname);
                    }
                    response["interfaceList"] = interfaceList.ToArray();

                    // Each service becomes a struct with its name and a bool array parallel to the
                    // interface list above.
                    List<XmlRpcStruct> serviceList = new List<XmlRpcStruct>();
                    foreach (NAS.StructServiceBinding serviceBindingStruct in serviceBindingInfo.serviceBindingList) {
                        XmlRpcStruct service = new XmlRpcStruct();
                        service["name"] = serviceBindingStruct.serviceName;
                        List<bool> interfaceEnableList = new List<bool>();
                        foreach (bool ifEnable in serviceBindingStruct.interfaceEnableList) {
                            // When service binding is off, every interface is reported as enabled
                            // whatever the stored flag says; for example, flags [false, true]
                            // become [true, true] when serviceBindingEnable is false but stay
                            // [false, true] when it is true.
                            if (!serviceBindingInfo.serviceBindingEnable) {
                                interfaceEnableList.Add(true);
                            } else {
                                interfaceEnableList.Add(ifEnable);
                            }
                        }
                        service["interfaceEnableList"] = interfaceEnableList.ToArray();
                        serviceList.Add(service);
                    }
                    response["serviceList"] = serviceList.ToArray();
                }
                return response;
            }
            catch (Exception ex) {
                return unknownQapiException(ex);
            }
        }

        /// <summary>
        /// Builds a three-part snapshot from one NAS request: the iSCSI portal settings under
        /// iscsiPortal, targets under targetListInfo and LUNs under lunListInfo.
        /// </summary>
        public XmlRpcStruct GetIscsiAllInfo(int clientID, bool cacheUsed, int timeout) {
            try {
                _log.Info("===== GetIscsiAllInfo method(" + clientID + ") begin...");
                //Build Response>>
                XmlRpcStruct response = new XmlRpcStruct();
                //Send command to nas>>
                NasCGI nasCgi = _registeredNASs[clientID];
                NAS.StructIscsiAllInfo iscsiInfo = nasCgi.GetIscsiAllInfo(cacheUsed, timeout);

                response["resultCode"] = nasCgi.GetResultCode();
                response["resultMessage"] = nasCgi.GetResultMessage();
                // When the request returns null, none of the three sections appear, not even as
                // empty arrays, so clients should test resultCode or look for the keys first.
                if (iscsiInfo != null) {
                    //iSCSI Portal Info Re-construct
                    XmlRpcStruct iscsiPortalInfo = new XmlRpcStruct();
                    iscsiPortalInfo["bServiceEnable"] = iscsiInfo.iscsiPortalInfo.bServiceEnable;
                    // servicePort is written only when the service is enabled, so the key is
                    // missing, not zero, for a disabled portal.
                    if (iscsiInfo.iscsiPortalInfo.bServiceEnable) {
                        iscsiPortalInfo["servicePort"] = iscsiInfo.iscsiPortalInfo.servicePort;
                    }
                    iscsiPortalInfo["bISNSEnable"] = iscsiInfo.iscsiPortalInfo.bISNSEnable;
                    // ISNSIP is likewise present only when iSNS is enabled; a client that reads it
                    // without checking bISNSEnable gets no value.
                    if (iscsiInfo.iscsiPortalInfo.bISNSEnable) {
                        iscsiPortalInfo["ISNSIP"] = iscsiInfo.iscsiPortalInfo.ISNSIP;
                    }
                    iscsiPortalInfo["targetIQNPrefix"] = iscsiInfo.iscsiPortalInfo.targetIQNPrefix;
                    iscsiPortalInfo["targetIQNPostfix"] = iscsiInfo.iscsiPortalInfo.targetIQNPostfix;
                    List<XmlRpcStruct> volList = new List<XmlRpcStruct>();
                    // Each volume under the portal becomes a struct with number, name, path and
                    // size, in the order NasCGI supplied.
                    foreach (NAS.StructVolInfo volInfo in iscsiInfo.iscsiPortalInfo.volList) {
                        XmlRpcStruct vol = new XmlRpcStruct();
                        vol["volNo"] = volInfo.volNo;
                        vol["volName"] = volInfo.volName;
                        vol["volPath"] = volInfo.volPath;
                        vol["volSize"] = volInfo.volSize;
                        volList.Add(vol);
                    }
                    iscsiPortalInfo["volList"] = volList.ToArray();
                    response["iscsiPortal"] = iscsiPortalInfo;

                    //Target List Re-construct
                    List<XmlRpcStruct> targetInfoList = new List<XmlRpcStruct>();
                    // Each target summary is flattened into one struct: the target's own fields, a
                    // connected-host array and the IDs of LUNs mapped to it.
                    foreach (NAS.StructTargetWithLunIDListSummary targetInfo in iscsiInfo.targetInfoList) {
                        XmlRpcStruct target = new XmlRpcStruct();
                        target["targetIndex"] = targetInfo.target.targetIndex;
                        target["targetName"] = targetInfo.target.targetName;
                        target["targetIqn"] = targetInfo.target.targetIqn;
                        // Fields with the _scb and SCA/SCB names are copied with no interpretation
                        // here; their meaning comes from NasCGI.
                        target["targetIqn_scb"] = targetInfo.target.targetIqn_scb;
                        target["activeSCA"] = targetInfo.target.activeSCA;
                        target["activeSCB"] = targetInfo.target.activeSCB;
                        target["targetAlias"] = targetInfo.target.targetAlias;
                        target["targetStatus"] = targetInfo.target.targetStatus;
                        target["targetOwner"] = targetInfo.target.targetOwner;
                        List<XmlRpcStruct> connectHostList = new List<XmlRpcStruct>();
                        // Connected hosts are reduced to IP and IQN pairs under hostIp and
                        // hostIqn.
                        foreach (NAS.StructIscsiConnectHost host in targetInfo.ConnectedHostList) {
                            XmlRpcStruct connectHost = new XmlRpcStruct();
                            connectHost["hostIp"] = host.Ip;
                            connectHost["hostIqn"] = host.Iqn;
                            connectHostList.Add(connectHost);
                        }
                        target["connectHostList"] = connectHostList.ToArray();
                        // mappedLunIDList holds only LUN IDs; full LUN records come from the
                        // lunListInfo section below, built with the same SetLunInfo used by
                        // GetLunList.
                        target["mappedLunIDList"] = targetInfo.lunIDList.ToArray();
                        targetInfoList.Add(target);
                    }
                    response["targetListInfo"] = targetInfoList.ToArray();

                    //Lun List Re-construct
                    List<XmlRpcStruct> lunInfoList = new List<XmlRpcStruct>();
                    foreach (NAS.StructLunInfo lunInfo in iscsiInfo.lunInfoList) {
                        XmlRpcStruct lunTemp;
                        SetLunInfo(lunInfo, out lunTemp);
                        lunInfoList.Add(lunTemp);
                    }
                    response["lunListInfo"] = lunInfoList.ToArray();
                }
                return response;
            }
            catch (Exception ex) {
                return unknownQapiException(ex);
            }
        }

        /// <summary>
        /// Returns the NAS host entries as an array of index, hostId and name structs under
        /// hostList, or no hostList key when the request returns null.
        /// </summary>
        public XmlRpcStruct GetHostList(int clientID, bool cacheUsed, int timeout) {
            try {
                _log.Info("===== GetHostList method(" + clientID + ") begin...");
                //Build Response>>
                XmlRpcStruct response = new XmlRpcStruct();
                //Send command to nas>>
                NasCGI nasCgi = _registeredNASs[clientID];
                List<NAS.StructHostInfo> requestResult = nasCgi.GetHostList(cacheUsed, timeout);

                response["resultCode"] = nasCgi.GetResultCode();
                response["resultMessage"] = nasCgi.GetResultMessage();

                if (requestResult != null) {
                    List<XmlRpcStruct> hostInfoList = new List<XmlRpcStruct>();
                    foreach (NAS.StructHostInfo hostInfo in requestResult) {
                        XmlRpcStruct temp = new XmlRpcStruct();
                        temp["index"] = hostInfo.index;
                        temp["hostId"] = hostInfo.hostId;
                        temp["name"] = hostInfo.name;
                        hostInfoList.Add(temp);
                    }
                    response["hostList"] = hostInfoList.ToArray();
                }
                return response;
            }
            catch (Exception ex) {
                return unknownQapiException(ex);
            }
        }

        /// <summary>
        /// Decides whether a LUN, identified by its NAA string, is part of any sync job by first
        /// fetching job IDs and then the NAA values for those jobs.
        /// </summary>
        public XmlRpcStruct CheckLunHasSyncJob(int clientID, string naa, bool cacheUsed, int timeout) {
            try {
                _log.Info("===== CheckLunHasSyncJob method(" + clientID + ") begin...");
                //Build Response>>
                XmlRpcStruct response = new XmlRpcStruct();
                //Send command to nas>>
                NasCGI nasCgi = _registeredNASs[clientID];
                // bSync starts false and is always written to the response, so "no jobs", "no NAA
                // list" and "no match" all come back as false.
                bool bSync = false;
                List<string> jobIDList = nasCgi.GetSyncJobList(timeout);
                if (jobIDList != null) {
                    List<string> naaList = null;
                    // The second request uses NasCGI.DEFAULT_TIMEOUT rather than the caller's
                    // timeout, and the caller's cacheUsed applies only here, not to the job-list
                    // request.
                    naaList = nasCgi.GetSyncNaaList(jobIDList, cacheUsed, NasCGI.DEFAULT_TIMEOUT);
                    if (naaList != null) {
                        foreach (string _naa in naaList) {
                            // The match is an ordinal, case-sensitive string comparison, so the
                            // caller's naa must be written exactly as NasCGI returns it; the first
                            // match ends the search.
                            if (_naa.Equals(naa)) {
                                bSync = true;
                                break;
                            }
                        }
                    }
                }

                response["bSync"] = bSync;
                // Result code and message come from whichever NasCGI call ran last: GetSyncNaaList
                // when job IDs were found, otherwise GetSyncJobList.
                response["resultCode"] = nasCgi.GetResultCode();
                response["resultMessage"] = nasCgi.GetResultMessage();
                return response;
            }
            catch (Exception ex) {
                return unknownQapiException(ex);
            }
        }

        /// <summary>
        /// The volume check is done entirely inside NasCGI.VolHasSyncJob from the path; cacheUsed
        /// is accepted but not passed on.
        /// </summary>
        public XmlRpcStruct CheckVolHasSyncJob(int clientID, string path , bool cacheUsed, int timeout) {
            try {
                _log.Info("===== CheckVolHasSyncJob method(" + clientID + ") begin...");
                //Build Response>>
                XmlRpcStruct response = new XmlRpcStruct();
                //Send command to nas>>
                NasCGI nasCgi = _registeredNASs[clientID];
                bool bSync = nasCgi.VolHasSyncJob(path, timeout);

                response["bSync"] = bSync;
                response["resultCode"] = nasCgi.GetResultCode();
                response["resultMessage"] = nasCgi.GetResultMessage();
                return response;
            }
            catch (Exception ex) {
                return unknownQapiException(ex);
            }
        }

        /// <summary>
        /// Asks the NAS to create an iSCSI target and returns the new targetIndex when NasCGI
        /// reports a created target.
        /// </summary>
        public XmlRpcStruct CreateTarget(int clientID, string targetName, string controllerName, int clusterEnabled, int timeout) {
            try {
                _log.Info("===== CreateTarget method(" + clientID + ") begin...");
                //Build Response>>
                XmlRpcStruct response = new XmlRpcStruct();
                //Send command to nas>>
                NasCGI nasCgi = _registeredNASs[clientID];
                NAS.StructCreateTarget createTarget = nasCgi.CreateTarget(targetName, controllerName, clusterEnabled, timeout);

                response["resultCode"] = nasCgi.GetResultCode();
                response["resultMessage"] = nasCgi.GetResultMessage();

                if (createTarget != null) {
                    response["targetIndex"] = createTarget.targetIndex;
                }

                return response;
            }
            catch (Exception ex) {
                return unknownQapiException(ex);
            }
        }

        /// <summary>
        /// Overload without an alias: the initiator IQN is passed again as the alias, so the
        /// initiator appears under its own IQN.
        /// </summary>
        public XmlRpcStruct AddTargetInitByIndex(int clientID, int targetIndex, string initIqn, int chap, string chapName, string chapSecret, int mChap, string mChapName, string mChapSecret, int timeout) {
            return AddTargetInitByIndex(clientID, targetIndex, initIqn, initIqn, chap, chapName, chapSecret, mChap, mChapName, mChapSecret, timeout);
        }

        /// <summary>
        /// Adds an initiator, with CHAP and mutual-CHAP settings, to the target chosen by index;
        /// only the status code and message are returned.
        /// </summary>
        public XmlRpcStruct AddTargetInitByIndex(int clientID, int targetIndex, string initIqn, string initAlias, int chap, string chapName, string chapSecret, int mChap, string mChapName, string mChapSecret, int timeout) {
            try {
                _log.Info("===== AddTargetInit method by Index(" + clientID + ") begin...");
                //Build Response>>
                XmlRpcStruct response = new XmlRpcStruct();
                //Send command to nas>>
                NasCGI nasCgi = _registeredNASs[clientID];
                nasCgi.AddTargetInit(targetIndex, initIqn, initAlias, chap, chapName, chapSecret, mChap, mChapName, mChapSecret, timeout);

                response["resultCode"] = nasCgi.GetResultCode();
                response["resultMessage"] = nasCgi.GetResultMessage();

                return response;
            }
            catch (Exception ex) {
                return unknownQapiException(ex);
            }
        }

        /// <summary>
        /// Same alias defaulting as the index overload: initIqn is sent as both IQN and alias.
        /// </summary>
        public XmlRpcStruct AddTargetInitByIqn(int clientID, string targetIqn, string initIqn, int chap, string chapName, string chapSecret, int mChap, string mChapName, string mChapSecret, int timeout) {
            return AddTargetInitByIqn(clientID, targetIqn, initIqn, initIqn, chap, chapName, chapSecret, mChap, mChapName, mChapSecret, timeout);
        }

        /// <summary>
        /// Same as AddTargetInitByIndex except the target is chosen by IQN, which selects the other
        /// NasCGI.AddTargetInit overload.
        /// </summary>
        public XmlRpcStruct AddTargetInitByIqn(int clientID, string targetIqn, string initIqn, string initAlias, int chap, string chapName, string chapSecret, int mChap, string mChapName, string mChapSecret, int timeout) {
            try {
                _log.Info("===== AddTargetInit method by Iqn(" + clientID + ") begin...");
                //Build Response>>
                XmlRpcStruct response = new XmlRpcStruct();
                //Send command to nas>>
                NasCGI nasCgi = _registeredNASs[clientID];
                nasCgi.AddTargetInit(targetIqn, initIqn, initAlias, chap, chapName, chapSecret, mChap, mChapName, mChapSecret, timeout);

                response["resultCode"] = nasCgi.GetResultCode();
                response["resultMessage"] = nasCgi.GetResultMessage();

                return response;
            }
            catch (Exception ex) {
                return unknownQapiException(ex);
            }
        }

        /// <summary>
        /// Changes the CHAP settings of an existing initiator on a target chosen by IQN; no alias
        /// is sent, and only the status code and message are returned.
        /// </summary>
        public XmlRpcStruct EditTargetInitByIqn(int clientID, string targetIqn, string initIqn, int chap, string chapName, string chapSecret, int mChap, string mChapName, string mChapSecret, int timeout) {
            try {
                _log.Info("===== EditTargetInitByIqn method by Iqn(" + clientID + ") begin...");
                //Build Response>>
                XmlRpcStruct response = new XmlRpcStruct();
                //Send command to nas>>
                NasCGI nasCgi = _registeredNASs[clientID];
                nasCgi.EditTargetInit(targetIqn, initIqn, chap, chapName, chapSecret, mChap, mChapName, mChapSecret, timeout);

                response["resultCode"] = nasCgi.GetResultCode();
                response["resultMessage"] = nasCgi.GetResultMessage();

                return response;
            }
            catch (Exception ex) {
                return unknownQapiException(ex);
            }
        }

        /// <summary>
        /// Overload without a sector size, which forwards "512" as the default, passed as a string
        /// like the explicit overload's parameter.
        /// </summary>
        public XmlRpcStruct CreateBlockBasedLun(int clientID, int lunAllocatedType, String lunName, int lunCapacity, String poolID, int timeout) {
            return CreateBlockBasedLun(clientID, lunAllocatedType, lunName, lunCapacity, poolID, "512", timeout);
        }

        /// <summary>
        /// Creates a block-based LUN in the given pool and returns its lunIndex when NasCGI reports
        /// one; lunAllocatedType and lunCapacity are passed through as given, so their units and
        /// allowed values are decided by NasCGI.
        /// </summary>
        public XmlRpcStruct CreateBlockBasedLun(int clientID, int lunAllocatedType, String lunName, int lunCapacity, String poolID, string sectorSize, int timeout) {
            try {
                //Build Response>>
                XmlRpcStruct response = new XmlRpcStruct();
                //Send command to nas>>
                NasCGI nasCgi = _registeredNASs[clientID];
                NAS.StructCreateLun createLun = nasCgi.CreateBlockBasedLun(lunAllocatedType, lunName, lunCapacity, poolID, sectorSize, timeout);

                response["resultCode"] = nasCgi.GetResultCode();
                response["resultMessage"] = nasCgi.GetResultMessage();

                // A null result leaves lunIndex out, so a client must check resultCode before
                // treating the LUN as created.
                if (createLun != null) {
                    response["lunIndex"] = createLun.lunIndex;
                }

                return response;
            }
            catch (Exception ex) {
                return unknownQapiException(ex);
            }
        }
    }
}
