/*
 * Exposes storage queries of a registered NAS as XML-RPC methods of the remoting server. Each
 * public method looks up the NasCGI for the caller's clientID in the shared _registeredNASs table
 * and forwards its other arguments unchanged to a NasCGI method of the same or a similar name. It
 * then builds an XmlRpcStruct reply that carries resultCode and resultMessage, taken from that
 * NasCGI after the call. Data keys are added only when the call returned something non-null,
 * except in the two boolean queries, which always add their flag. Nested records become
 * XmlRpcStruct values and lists become arrays, and any exception inside a method is turned into a
 * reply by unknownQapiException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using log4net;
using CookComputing.XmlRpc;
using System.Runtime.Remoting.Lifetime;
using System.Xml.Serialization;
using System.ServiceModel;
using System.Runtime.Serialization.Json;
using ZENRATEC.RemoteAPI.Nas;

namespace ZENRATEC.RemoteAPI.XmlRpcServer
{
    public partial class QRemoteApiServer : MarshalByRefObject, IQRemoteAPI
    {
        /// <summary>
        /// Returns every pool as an array of structs under poolList, with cacheUsed and timeout
        /// forwarded as given. A null list from the NAS leaves the reply with only the result code
        /// and message, so a client must treat a missing poolList as no data rather than as an
        /// empty list.
        /// </summary>
        public XmlRpcStruct GetPoolList(Int32 clientID, Boolean cacheUsed, Int32 timeout)
        {
            try
            {
                // Each method logs its start with the client id at Info level; the detail lines
                // further down use Debug.
                _log.Info("===== GetPoolList method(" + clientID + ") begin...");
                XmlRpcStruct objReturn = new XmlRpcStruct();
                // The clientID selects the NasCGI stored at registration, and every step below
                // talks to that one object.
                NasCGI oNAS = _registeredNASs[clientID];
                IList<NAS.StructPoolInfo> oStructPoolInfoList = oNAS.GetPoolList(cacheUsed, timeout);

                // Code and message are read from oNAS after the call instead of from its return
                // value, so they are reported even when the list is null.
                objReturn["resultCode"] = oNAS.GetResultCode();
                objReturn["resultMessage"] = oNAS.GetResultMessage();
                if (oStructPoolInfoList != null)
                {
                    List<XmlRpcStruct> poolList = new List<XmlRpcStruct>();
                    // Each pool record becomes its own struct; for two pools the reply holds
                    // poolList as an array of two structs, each with the eight keys below.
                    foreach (NAS.StructPoolInfo poolInfo in oStructPoolInfoList)
                    {
                        XmlRpcStruct oStruct = new XmlRpcStruct();
                        oStruct["poolID"] = poolInfo.Id;
                        oStruct["poolStatus"] = poolInfo.Status;
                        oStruct["poolCapacity"] = poolInfo.Capacity;
                        oStruct["poolFreesize"] = poolInfo.FreeSize;
                        oStruct["poolOwner"] = poolInfo.Owner;
                        oStruct["poolName"] = poolInfo.Name;
                        // RaidLevel and RaidStatus are copied into arrays so the serializer writes
                        // them as nested XML-RPC arrays inside the pool struct.
                        oStruct["raidLevel"] = poolInfo.RaidLevel.ToArray();
                        oStruct["raidStatus"] = poolInfo.RaidStatus.ToArray();

                        poolList.Add(oStruct);
                    }

                    // The list is flattened with ToArray so the reply holds a plain .NET array,
                    // the form the XML-RPC serializer writes as an array.
                    objReturn["poolList"] = poolList.ToArray();
                }

                return objReturn;
            }
            catch (Exception e)
            {
                // Any exception in the try block becomes the struct built by unknownQapiException,
                // so it does not propagate out of the XML-RPC method and the caller still gets a
                // struct.
                return unknownQapiException(e);
            }
        }

        /// <summary>
        /// Flat reply for one pool: the six pool keys sit at the top level next to resultCode, not
        /// in a nested struct. The V2 record adds lunMetaReserveRatio, which GetPoolList does not
        /// send, while the name and RAID fields that GetPoolList sends are absent here.
        /// </summary>
        public XmlRpcStruct GetPoolInfo(Int32 clientID, string poolID, Boolean cacheUsed, Int32 timeout)
        {
            try
            {
                _log.Info("===== GetPoolInfo method(" + clientID + ") begin...");
                XmlRpcStruct objReturn = new XmlRpcStruct();
                NasCGI oNAS = _registeredNASs[clientID];
                NAS.StructPoolInfoV2 oStructPoolInfo = oNAS.GetPoolInfo(poolID, cacheUsed, timeout);

                objReturn["resultCode"] = oNAS.GetResultCode();
                objReturn["resultMessage"] = oNAS.GetResultMessage();
                // When the NAS returns no record the reply carries only resultCode and
                // resultMessage, so clients should check resultCode before reading any pool key.
                if (oStructPoolInfo != null)
                {
                    objReturn["poolID"] = oStructPoolInfo.poolID;
                    objReturn["poolStatus"] = oStructPoolInfo.poolStatus;
                    objReturn["poolCapacity"] = oStructPoolInfo.poolCapacity;
                    objReturn["poolFreesize"] = oStructPoolInfo.poolFreesize;
                    objReturn["poolOwner"] = oStructPoolInfo.poolOwner;
                    objReturn["lunMetaReserveRatio"] = oStructPoolInfo.lunMetaReserveRatio;
                }
                
                return objReturn;
            }
            catch (Exception e)
            {
                return unknownQapiException(e);
            }
        }

        /// <summary>
        /// Describes one iSCSI target chosen by its integer index and flattens the target record
        /// into top-level keys; the ACL comes back as an array of initiator IQNs under
        /// targetAclList, next to their count in targetInitCnt.
        /// </summary>
        public XmlRpcStruct GetTargetInfo(Int32 clientID, Int32 targetIndex, Boolean cacheUsed, Int32 timeout)
        {
            try
            {
                _log.Info("===== GetTargetAcl method(" + clientID + ") begin...");
                XmlRpcStruct objReturn = new XmlRpcStruct();
                NasCGI oNAS = _registeredNASs[clientID];
                NAS.StructTargetInfo structTargetInfo = oNAS.GetTargetInfo(targetIndex, cacheUsed, timeout);

                objReturn["resultCode"] = oNAS.GetResultCode();
                objReturn["resultMessage"] = oNAS.GetResultMessage();
                if(structTargetInfo != null)
                {
                    objReturn["targetIndex"] = structTargetInfo.Index;
                    objReturn["targetName"] = structTargetInfo.Name;
                    objReturn["targetStatus"] = structTargetInfo.Status;
                    objReturn["targetIqn"] = structTargetInfo.Iqn;
                    // ScbIqn is written under two key names, targetIqn_scb and scbTargetIqn, with
                    // the same value, so a client reading either name gets it.
                    objReturn["targetIqn_scb"] = structTargetInfo.ScbIqn;
                    objReturn["scbTargetIqn"] = structTargetInfo.ScbIqn;
                    objReturn["targetInitCnt"] = structTargetInfo.InitiatorCount;
                    // InitiatorIqnList is copied to an array so the ACL travels as an XML-RPC
                    // array; its length and targetInitCnt both come from the NAS record and are
                    // not compared with each other here.
                    objReturn["targetAclList"] = structTargetInfo.InitiatorIqnList.ToArray();
                }         
                           
                return objReturn;
            }
            catch (Exception e)
            {
                return unknownQapiException(e);
            }
        }

        /// <summary>
        /// Forwards targetIqn and interfaceSlotID to the NAS method of the same name and returns
        /// the IQN it gives back under targetIqn; unlike most methods here it forwards no cacheUsed
        /// or timeout.
        /// </summary>
        public XmlRpcStruct GetTargetIqnByOtherTargetIqn(Int32 clientID, string targetIqn, int interfaceSlotID)
        {
            try
            {
                _log.Info("===== GetTargetAcl method(" + clientID + ") begin...");
                XmlRpcStruct objReturn = new XmlRpcStruct();
                NasCGI oNAS = _registeredNASs[clientID];
                string retTargetIqn = oNAS.GetTargetIqnByOtherTargetIqn(targetIqn, interfaceSlotID);

                objReturn["resultCode"] = oNAS.GetResultCode();
                objReturn["resultMessage"] = oNAS.GetResultMessage();
                // A null answer leaves targetIqn out of the reply, so when no IQN came back a
                // client sees a missing key, not an empty string.
                if(retTargetIqn != null)
                {
                    objReturn["targetIqn"] = retTargetIqn;
                }         
                           
                return objReturn;
            }
            catch (Exception e)
            {
                return unknownQapiException(e);
            }
        }

        /// <summary>
        /// Asks the NAS for a capacity limit from the thin flag, the LUN flag, a pool id and a
        /// requested size. volSize and the returned limit stay strings end to end, so no unit
        /// conversion or parsing happens in this layer.
        /// </summary>
        public XmlRpcStruct GetCapacityLimit(Int32 clientID, Boolean isThin, Boolean isLUN, String poolID, String volSize, Int32 timeout)
        {
            try
            {
                _log.Info("===== GetCapacityLimit method(" + clientID + ") begin...");
                XmlRpcStruct objReturn = new XmlRpcStruct();
                NasCGI oNAS = _registeredNASs[clientID];
                string strCapacityLimit = oNAS.GetCapacityLimit(isThin, isLUN, poolID, volSize, timeout);

                objReturn["resultCode"] = oNAS.GetResultCode();
                objReturn["resultMessage"] = oNAS.GetResultMessage();
                // Logged after both values are stored and read back from objReturn, so the log
                // shows exactly what the client receives.
                _log.Debug("    resultCode: " + objReturn["resultCode"] + " resultMsg: " + objReturn["resultMessage"]);

                // capacityLimit is added only when the NAS returned a string; with null the reply
                // has just the two result keys.
                if (strCapacityLimit != null)
                {
                    objReturn["capacityLimit"] = strCapacityLimit;
                    _log.Debug("    capacityLimit: " + objReturn["capacityLimit"]);
                }

                return objReturn;
            }
            catch (Exception ex)
            {
                return unknownQapiException(ex);
            }
        }

        /// <summary>
        /// Of the cache volume record, only ssdcache_enable is sent to the client, and only when
        /// the record is not null.
        /// </summary>
        public XmlRpcStruct GetCacheVolInfo(Int32 clientID, Boolean cacheUsed, Int32 timeout)
        {
            try
            {
                _log.Info("===== GetCacheVolInfo method(" + clientID + ") begin...");

                XmlRpcStruct objReturn = new XmlRpcStruct();
                NasCGI oNAS = _registeredNASs[clientID];
                NAS.StructCacheVolInfo structCacheVolInfo = oNAS.GetCacheVolInfo(cacheUsed, timeout);

                objReturn["resultCode"] = oNAS.GetResultCode();
                objReturn["resultMessage"] = oNAS.GetResultMessage();
                _log.Debug("    resultCode: " + objReturn["resultCode"] + " resultMsg: " + objReturn["resultMessage"]);

                if (structCacheVolInfo != null)
                {
                    objReturn["ssdcache_enable"] = structCacheVolInfo.ssdcache_enable;
                    _log.Debug("    ssdcache_enable: " + objReturn["ssdcache_enable"]);
                }

                return objReturn;
            }
            catch (Exception ex)
            {
                return unknownQapiException(ex);
            }
        }

        /// <summary>
        /// Forwards only the timeout; the NAS answer is a plain bool, so there is no null case to
        /// test.
        /// </summary>
        public XmlRpcStruct IsForcedEnableSecurity(Int32 clientID, Int32 timeout)
        {
            try
            {
                _log.Info("===== IsForcedEnableSecurity method(" + clientID + ") begin...");
                XmlRpcStruct objReturn = new XmlRpcStruct();
                NasCGI oNAS = _registeredNASs[clientID];
                bool bForcedEnableSecurity = oNAS.IsForcedEnableSecurity(timeout);

                objReturn["resultCode"] = oNAS.GetResultCode();
                objReturn["resultMessage"] = oNAS.GetResultMessage();
                _log.Debug("    resultCode: " + objReturn["resultCode"] + " resultMsg: " + objReturn["resultMessage"]);

                // Unlike the record-based methods, the flag is written even when resultCode
                // reports an error, so bForcedEnableSecurity is always present and a client must
                // check resultCode before relying on it.
                objReturn["bForcedEnableSecurity"] = bForcedEnableSecurity;
                _log.Debug("    bForcedEnableSecurity: " + objReturn["bForcedEnableSecurity"]);

                return objReturn;
            }
            catch (Exception ex)
            {
                return unknownQapiException(ex);
            }
        }

        /// <summary>
        /// Copies the model limits record field by field into fourteen top-level keys covering
        /// pool, volume, RAID and cache sizes and several support flags.
        /// </summary>
        public XmlRpcStruct GetModelLimit(Int32 clientID, Boolean cacheUsed, Int32 timeout)
        {
            try
            {
                _log.Info("===== GetModelLimit method(" + clientID + ") begin...");
                XmlRpcStruct objReturn = new XmlRpcStruct();
                NasCGI oNAS = _registeredNASs[clientID];
                NAS.StructModelLimit structModelLimit = oNAS.GetModelLimit(cacheUsed, timeout);

                objReturn["resultCode"] = oNAS.GetResultCode();
                objReturn["resultMessage"] = oNAS.GetResultMessage();
                _log.Debug("    resultCode: " + objReturn["resultCode"] + " resultMsg: " + objReturn["resultMessage"]);

                if (structModelLimit != null)
                {
                    // Key names match the record's field names one to one, so a new field in the
                    // record needs its own line here and, if it should be logged, one among the
                    // debug lines below.
                    objReturn["isSambaA4Support"] = structModelLimit.isSambaA4Support;
                    objReturn["isSnapshotSupport"] = structModelLimit.isSnapshotSupport;
                    objReturn["maxDiskNumPerRaid5"] = structModelLimit.maxDiskNumPerRaid5;
                    objReturn["maxRaidPerPool"] = structModelLimit.maxRaidPerPool;
                    objReturn["maxPoolNum"] = structModelLimit.maxPoolNum;
                    objReturn["maxPoolSize"] = structModelLimit.maxPoolSize;
                    objReturn["maxVolNum"] = structModelLimit.maxVolNum;
                    objReturn["maxVolSize"] = structModelLimit.maxVolSize;
                    objReturn["minVolSize"] = structModelLimit.minVolSize;
                    objReturn["cacheVolSupport"] = structModelLimit.cacheVolSupport;
                    objReturn["maxCacheVolSize"] = structModelLimit.maxCacheVolSize;
                    objReturn["minCacheVolSize"] = structModelLimit.minCacheVolSize;
                    objReturn["fileBasedSupport"] = structModelLimit.fileBasedSupport;
                    objReturn["isFlexibleVolumeSupport"] = structModelLimit.isFlexibleVolumeSupport;
                    // Each of the fourteen keys is logged at debug by reading it back from
                    // objReturn, in a different order from the copy order above.
                    _log.Debug("    maxDiskNumPerRaid5: " + objReturn["maxDiskNumPerRaid5"]);
                    _log.Debug("    maxRaidPerPool: " + objReturn["maxRaidPerPool"]);
                    _log.Debug("    maxPoolNum: " + objReturn["maxPoolNum"]);
                    _log.Debug("    maxPoolSize: " + objReturn["maxPoolSize"]);                    
                    _log.Debug("    maxVolNum: " + objReturn["maxVolNum"]);
                    _log.Debug("    maxVolSize: " + objReturn["maxVolSize"]);
                    _log.Debug("    minVolSize: " + objReturn["minVolSize"]);
                    _log.Debug("    cacheVolSupport: " + objReturn["cacheVolSupport"]);
                    _log.Debug("    maxCacheVolSize: " + objReturn["maxCacheVolSize"]);
                    _log.Debug("    minCacheVolSize: " + objReturn["minCacheVolSize"]);
                    _log.Debug("    fileBasedSupport: " + objReturn["fileBasedSupport"]);
                    _log.Debug("    isSnapshotSupport: " + objReturn["isSnapshotSupport"]);
                    _log.Debug("    isSambaA4Support: " + objReturn["isSambaA4Support"]);
                    _log.Debug("    isFlexibleVolumeSupport: " + objReturn["isFlexibleVolumeSupport"]);
                }

                return objReturn;
            }
            catch (Exception e)
            {
                return unknownQapiException(e);
            }
        }

        /// <summary>
        /// Returns the iSCSI portal settings and the volumes listed with them. servicePort and
        /// ISNSIP are sent only when their matching enable flag is true, so a client must read the
        /// flag before the value.
        /// </summary>
        public XmlRpcStruct GetIscsiPortalInfo(Int32 clientID, Boolean cacheUsed, Int32 timeout)
        {
            try
            {
                _log.Info("===== GetIscsiPortalInfo method(" + clientID + ") begin...");
                XmlRpcStruct objReturn = new XmlRpcStruct();
                NasCGI oNAS = _registeredNASs[clientID];
                NAS.StructIscsiPortalInfo oStructIscsiPortalInfo = oNAS.GetIscsiPortalInfo(cacheUsed, timeout);
                
                objReturn["resultCode"] = oNAS.GetResultCode();
                objReturn["resultMessage"] = oNAS.GetResultMessage();
                _log.Debug("    resultCode: " + objReturn["resultCode"] + " resultMessage: " + objReturn["resultMessage"]);

                if (oStructIscsiPortalInfo != null)
                {
                    objReturn["bServiceEnable"] = oStructIscsiPortalInfo.bServiceEnable;

                    // With bServiceEnable false the reply has bServiceEnable set to false and no
                    // servicePort key at all.
                    if (oStructIscsiPortalInfo.bServiceEnable)
                    {
                        objReturn["servicePort"] = oStructIscsiPortalInfo.servicePort;
                    }

                    objReturn["bISNSEnable"] = oStructIscsiPortalInfo.bISNSEnable;

                    if (oStructIscsiPortalInfo.bISNSEnable)
                    {
                        objReturn["ISNSIP"] = oStructIscsiPortalInfo.ISNSIP;
                    }

                    // The IQN prefix and postfix are sent as separate keys; this layer does not
                    // join them.
                    objReturn["targetIQNPrefix"] = oStructIscsiPortalInfo.targetIQNPrefix;
                    objReturn["targetIQNPostfix"] = oStructIscsiPortalInfo.targetIQNPostfix;

                    List<XmlRpcStruct> oStructVolList = new List<XmlRpcStruct>();
                    // Each volume becomes a struct with volNo, volName, volPath and volSize; an
                    // empty volList yields an empty volList array rather than a missing key.
                    foreach (NAS.StructVolInfo oStructVol in oStructIscsiPortalInfo.volList)
                    {
                        XmlRpcStruct oStruct2 = new XmlRpcStruct();
                        oStruct2["volNo"] = oStructVol.volNo;
                        oStruct2["volName"] = oStructVol.volName;
                        oStruct2["volPath"] = oStructVol.volPath;
                        oStruct2["volSize"] = oStructVol.volSize;

                        oStructVolList.Add(oStruct2);
                    }

                    objReturn["volList"] = oStructVolList.ToArray();
                }              

                return objReturn;
            }
            catch (Exception e)
            {
                return unknownQapiException(e);
            }
        }

        /// <summary>
        /// Looks up the volumes whose numbers are in volNo, an untyped array forwarded as received
        /// from XML-RPC, and returns them as a struct of structs keyed by volume number.
        /// </summary>
        public XmlRpcStruct GetVolsInfo(Int32 clientID, object[] volNo, Boolean cacheUsed, Int32 timeout)
        {
            try
            {
                _log.Info("===== GetVolsInfo method(" + clientID + ") begin...");
                XmlRpcStruct objReturn = new XmlRpcStruct();
                NasCGI oNAS = _registeredNASs[clientID];
                Dictionary<int, NAS.StructVolSummary> volSummaryList = oNAS.GetVolsInfo(volNo, cacheUsed, timeout);

                objReturn["resultCode"] = oNAS.GetResultCode();
                objReturn["resultMessage"] = oNAS.GetResultMessage();

                // A null dictionary leaves volsInfo out entirely, while an empty one yields an
                // empty volsInfo struct.
                if (volSummaryList != null)
                {
                    XmlRpcStruct volSummaryDic = new XmlRpcStruct();
                    // Each entry becomes a struct of eighteen keys, including the per-volume CIFS,
                    // NFS, AFP and FTP flags and raidStatus.
                    foreach(KeyValuePair<int, NAS.StructVolSummary> entry in volSummaryList)
                    {
                        XmlRpcStruct structVolSummary = new XmlRpcStruct();
                        structVolSummary["volID"] = entry.Value.Id;
                        structVolSummary["volLabel"] = entry.Value.Label;
                        structVolSummary["volCapacity"] = entry.Value.Capacity;
                        structVolSummary["volFreeSize"] = entry.Value.FreeSize;
                        structVolSummary["volStatus"] = entry.Value.Status;
                        structVolSummary["bEncryptfs"] = entry.Value.EncryptedFs;
                        structVolSummary["bEncryptfsActive"] = entry.Value.EncryptedFsActive;
                        structVolSummary["volPath"] = entry.Value.MountPath;
                        structVolSummary["volType"] = entry.Value.Type;
                        structVolSummary["unclean"] = entry.Value.Unclean;
                        structVolSummary["poolID"] = entry.Value.PoolId;
                        structVolSummary["isThinVol"] = entry.Value.IsThin;
                        structVolSummary["volRealSizeKB"] = entry.Value.RealSizeKb;
                        structVolSummary["cifsEnable"] = entry.Value.CifsEnable;
                        structVolSummary["nfsEnable"] = entry.Value.NfsEnable;
                        structVolSummary["afpEnable"] = entry.Value.AfpEnable;
                        structVolSummary["ftpEnable"] = entry.Value.FtpEnable;
                        structVolSummary["raidStatus"] = entry.Value.RaidStatus;

                        ((Hashtable)volSummaryDic)[entry.Key.ToString()] = structVolSummary;
                    }

                    // The nested struct is keyed by the integer volume number written as a string,
                    // since XML-RPC struct member names are strings; the volume stored under key 3
                    // reaches the client as volsInfo["3"].
                    objReturn["volsInfo"] = volSummaryDic;
                }

                return objReturn;
            }
            catch (Exception e)
            {
                return unknownQapiException(e);
            }
        }

        /// <summary>
        /// Finds the single volume behind a share path and returns its summary flat in the reply.
        /// It sends thirteen of the eighteen fields GetVolsInfo sends, leaving out the four
        /// protocol flags and raidStatus.
        /// </summary>
        public XmlRpcStruct GetVolsInfoByShares(Int32 clientID, string remotePath, Boolean cacheUsed, Int32 timeout)
        {
            try
            {
                _log.Info("===== GetVolsInfoByShares method(" + clientID + ") begin...");
                XmlRpcStruct objReturn = new XmlRpcStruct();
                NasCGI oNAS = _registeredNASs[clientID];
                NAS.StructVolSummary structVolSummary = oNAS.GetVolsInfoByShares(remotePath, cacheUsed, timeout);

                objReturn["resultCode"] = oNAS.GetResultCode();
                objReturn["resultMessage"] = oNAS.GetResultMessage();

                if (structVolSummary != null)
                {
                    // Key names match those used in GetVolsInfo, so a client can read both replies
                    // with the same field names.
                    objReturn["volID"] = structVolSummary.Id;
                    objReturn["volLabel"] = structVolSummary.Label;
                    objReturn["volCapacity"] = structVolSummary.Capacity;
                    objReturn["volFreeSize"] = structVolSummary.FreeSize;
                    objReturn["volRealSizeKB"] = structVolSummary.RealSizeKb;
                    objReturn["volStatus"] = structVolSummary.Status;
                    objReturn["bEncryptfs"] = structVolSummary.EncryptedFs;
                    objReturn["bEncryptfsActive"] = structVolSummary.EncryptedFsActive;
                    objReturn["volPath"] = structVolSummary.MountPath;
                    objReturn["volType"] = structVolSummary.Type;
                    objReturn["isThinVol"] = structVolSummary.IsThin;
                    objReturn["unclean"] = structVolSummary.Unclean;
                    objReturn["poolID"] = structVolSummary.PoolId;
                }

                return objReturn;
            }
            catch (Exception e)
            {
                return unknownQapiException(e);
            }
        }

        /// <summary>
        /// Answers the datastore question with the NAS volume check for the same remotePath.
        /// bDatastoreDestroyable is always set, even when resultCode reports an error, so clients
        /// should read it together with that code.
        /// </summary>
        public XmlRpcStruct IsDatastoreDestroyable(Int32 clientID, string remotePath, Boolean cacheUsed, Int32 timeout)
        {
            try
            {
                _log.Info("===== IsDatastoreDestroyable method(" + clientID + ") begin...");
                XmlRpcStruct objReturn = new XmlRpcStruct();
                NasCGI oNAS = _registeredNASs[clientID];
                bool bDatastoreDestroyable = oNAS.IsVolumeDestroyable(remotePath, cacheUsed, timeout);

                objReturn["resultCode"] = oNAS.GetResultCode();
                objReturn["resultMessage"] = oNAS.GetResultMessage();
                objReturn["bDatastoreDestroyable"] = bDatastoreDestroyable;

                return objReturn;
            }
            catch (Exception e)
            {
                return unknownQapiException(e);
            }
        }

        /// <summary>
        /// Lists the volumes of one pool, giving only number, label and type for each volume.
        /// </summary>
        public XmlRpcStruct GetPoolVolumeList(Int32 clientID, string poolID, Boolean cacheUsed, Int32 timeout)
        {
            try
            {
                _log.Info("===== GetPoolVolumeList method(" + clientID + ") begin...");
                XmlRpcStruct objReturn = new XmlRpcStruct();
                NasCGI oNAS = _registeredNASs[clientID];
                List<NAS.StructPoolVolumeInfo> poolVolumeList = oNAS.GetPoolVolumeList(poolID, cacheUsed, timeout);

                objReturn["resultCode"] = oNAS.GetResultCode();
                objReturn["resultMessage"] = oNAS.GetResultMessage();

                if (poolVolumeList != null)
                {
                    // An empty list from the NAS gives an empty poolVolumeList array, while null
                    // leaves the key out.
                    List<XmlRpcStruct> oStructStruct = new List<XmlRpcStruct>();
                    foreach (NAS.StructPoolVolumeInfo oStructVol in poolVolumeList)
                    {
                        XmlRpcStruct oStruct2 = new XmlRpcStruct();
                        oStruct2["volNo"] = oStructVol.volNo;
                        oStruct2["volLabel"] = oStructVol.volLabel;
                        oStruct2["volumeType"] = oStructVol.volumeType;

                        oStructStruct.Add(oStruct2);
                    }

                    objReturn["poolVolumeList"] = oStructStruct.ToArray();
                }

                return objReturn;
            }
            catch (Exception e)
            {
                return unknownQapiException(e);
            }
        }

        /// <summary>
        /// Returns the supportAcl flag and one struct per share carrying shareName, hidden,
        /// encrypted and selectVolume.
        /// </summary>
        public XmlRpcStruct GetSharesInfo(Int32 clientID, Boolean cacheUsed, Int32 timeout)
        {
            try
            {
                _log.Info("===== GetSharesInfo method(" + clientID + ") begin...");
                XmlRpcStruct objReturn = new XmlRpcStruct();
                NasCGI oNAS = _registeredNASs[clientID];
                NAS.StructSharesInfo structShareInfo = oNAS.GetSharesInfo(cacheUsed, timeout);

                objReturn["resultCode"] = oNAS.GetResultCode();
                objReturn["resultMessage"] = oNAS.GetResultMessage();

                if (structShareInfo != null)
                {
                    // supportAcl sits at the top level beside shareList, so it comes once per
                    // reply rather than once per share.
                    objReturn["supportAcl"] = structShareInfo.supportAcl;
                    List<XmlRpcStruct> oStructStructs = new List<XmlRpcStruct>();
                    foreach (NAS.StructShareSummary oStructShare in structShareInfo.shareList)
                    {
                        XmlRpcStruct oStruct2 = new XmlRpcStruct();
                        oStruct2["shareName"] = oStructShare.shareName;
                        oStruct2["hidden"] = oStructShare.hidden;
                        oStruct2["encrypted"] = oStructShare.encrypted;
                        oStruct2["selectVolume"] = oStructShare.selectVolume;

                        oStructStructs.Add(oStruct2);
                    }

                    // Shares keep the order in which the NAS record lists them.
                    objReturn["shareList"] = oStructStructs.ToArray();
                }

                return objReturn;
            }
            catch (Exception e)
            {
                return unknownQapiException(e);
            }
        }
    }
}
