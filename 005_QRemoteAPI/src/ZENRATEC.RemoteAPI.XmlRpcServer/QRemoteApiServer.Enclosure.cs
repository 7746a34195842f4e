/*
 * Exposes XML-RPC operations that read or change storage settings on a NAS registered under a
 * client ID, and plain data classes defined alongside them. Each operation follows the same path:
 * log the call, look up the NasCGI in the static _registeredNASs map, make one NasCGI request,
 * then copy the returned structure into an XmlRpcStruct. resultCode and resultMessage are read
 * from the same NasCGI after the request, so they report the outcome of that request. Any
 * exception, including an unregistered client ID, is turned into the return value of
 * unknownQapiException instead of reaching the XML-RPC layer.
 */
using System;
using System.Collections.Generic;
using CookComputing.XmlRpc;


namespace ZENRATEC.RemoteAPI.XmlRpcServer
{
	public partial class QRemoteApiServer :  MarshalByRefObject, IQRemoteAPI

	{

        /// <summary>
        /// Static, so one map is shared by every QRemoteApiServer instance in the process; it maps
        /// an int key to a credential record.
        /// </summary>
        private static Dictionary<int, credential> _accessInfos = new Dictionary<int,credential>();

        /// <summary>
        /// Static counters starting at 0, shared across all server instances like the maps here.
        /// </summary>
        private static int _clientID = 0;

        private static int _qapClientID = 0;

        /// <summary>
        /// Fixed list of two project type names, held as a shared static array.
        /// </summary>
        private static string[] _projectTypes = { "vsphere_web_client", "vasa" };

        static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(QRemoteApiServer));

        //Registered NAS
        private static Dictionary<int, ZENRATEC.RemoteAPI.Nas.NasCGI> _registeredNASs = new Dictionary<int, ZENRATEC.RemoteAPI.Nas.NasCGI>();

        /// <summary>
        /// Returns the QoS enable flag and one struct per policy, or only resultCode and
        /// resultMessage when the NAS returns no QoS data.
        /// </summary>
        public XmlRpcStruct GetQoSInfo(int clientID, Int32 timeout)
        {
            try
            {
                _log.Info("==== GetQosInfo method(" + clientID + ") begin...");

                XmlRpcStruct result = new XmlRpcStruct();
                // The dictionary indexer throws KeyNotFoundException for a client ID that was
                // never registered, and the catch block below handles it.
                ZENRATEC.RemoteAPI.Nas.NasCGI nas = _registeredNASs[clientID];

                ZENRATEC.RemoteAPI.Nas.NAS.StructQoSInfo structQosInfo = nas.GetQosInfo(true, ZENRATEC.RemoteAPI.Nas.NasCGI.DEFAULT_TIMEOUT);

                // In this method the code and message are set before the QoS fields, so they are
                // present whether or not structQosInfo is null.
                result["resultCode"] = nas.GetResultCode();
                result["resultMessage"] = nas.GetResultMessage();

                if(structQosInfo!=null){
                    result["isQosEnable"] = structQosInfo.qosStatus;
                    List<XmlRpcStruct> qosPolicyInfoList = new List<XmlRpcStruct>();
                    // Each policy becomes its own struct with seven keys. For example, two
                    // policies on the NAS give a qosPolicyList of length 2, in the NAS's order.
                    foreach (ZENRATEC.RemoteAPI.Nas.NAS.StructQoSPolicyInfo qosPolicyInfo in structQosInfo.qosPolicyInfo) {
                        XmlRpcStruct qosPolicy = new XmlRpcStruct();
                        qosPolicy["policyName"] = qosPolicyInfo.policyName;
                        qosPolicy["weight"] = qosPolicyInfo.weight;
                        qosPolicy["ioType"] = qosPolicyInfo.ioType;
                        qosPolicy["ioMax"] = qosPolicyInfo.ioMax;
                        qosPolicy["ioMin"] = qosPolicyInfo.ioMin;
                        qosPolicy["ioBurst"] = qosPolicyInfo.ioBurst;
                        qosPolicy["ioBurstTime"] = qosPolicyInfo.ioBurstTime;
                        qosPolicyInfoList.Add(qosPolicy);
                    }
                    // Stored as an array rather than the List, so the XML-RPC reply carries a
                    // plain array value.
                    result["qosPolicyList"] = qosPolicyInfoList.ToArray();
                }
               
                return result;
            }
            catch (Exception e)
            {
                // Shared by every method in this class, so a missing client and a failed NAS call
                // both return through this helper.
                return unknownQapiException(e);
            }

        }


        /// <summary>
        /// Forwards all policy values unchanged in one NasCGI call and returns only the result code
        /// and message, with no policy data.
        /// </summary>
        public XmlRpcStruct ModifyQoSPolicy(int clientID, string policyName, Int32 weight, String ioType, Int32 max, Int32 min, Int32 burst, Int32 burstTime, Int32 timeout)
        {
            try
            {
                _log.Info("==== modifyQoSPolicy method(" + clientID + ") begin...");

                XmlRpcStruct result = new XmlRpcStruct();
                ZENRATEC.RemoteAPI.Nas.NasCGI nas = _registeredNASs[clientID];

                nas.ModifyQoSPolicy(policyName, weight, ioType,max,min,burst,burstTime, ZENRATEC.RemoteAPI.Nas.NasCGI.DEFAULT_TIMEOUT);

                result["resultCode"] = nas.GetResultCode();
                result["resultMessage"] = nas.GetResultMessage();

                return result;
            }
            catch (Exception e)
            {
                return unknownQapiException(e);
            }

        }

        /// <summary>
        /// Builds an enclosure struct holding raidList and poolList, and each pool carries its own
        /// poolRaidInfo array. The enclosure key is absent when the NAS returns null.
        /// </summary>
        public XmlRpcStruct GetEnclosure(int clientID, Boolean cacheUsed, Int32 timeout)
        {
            try
            {
                _log.Info("==== getEnclosure method(" + clientID + ") begin...");

                XmlRpcStruct result = new XmlRpcStruct();
                ZENRATEC.RemoteAPI.Nas.NasCGI nas = _registeredNASs[clientID];

                ZENRATEC.RemoteAPI.Nas.NAS.StructEnclosureInfo structEnclosureInfo = nas.GetEnclosure(ZENRATEC.RemoteAPI.Nas.NasCGI.DEFAULT_TIMEOUT);

                if (structEnclosureInfo != null)
                {
                    XmlRpcStruct enclosure = new XmlRpcStruct();

                    List<XmlRpcStruct> poolInfoList = new List<XmlRpcStruct>();
                    foreach (ZENRATEC.RemoteAPI.Nas.NAS.StructPoolInfo poolInfo in structEnclosureInfo.poolInfoList)
                    {
                        XmlRpcStruct pinfo = new XmlRpcStruct();
                        pinfo["poolID"] = poolInfo.Id;
                        pinfo["poolStatus"] = poolInfo.Status;
                        // Capacity and free size are converted to Int64 so that byte counts beyond
                        // the Int32 range still fit.
                        pinfo["poolCapacity"] = Convert.ToInt64(poolInfo.Capacity);
                        pinfo["poolFreesize"] = Convert.ToInt64(poolInfo.FreeSize);
                        pinfo["poolOwner"] = poolInfo.Owner;
                        pinfo["poolName"] = poolInfo.Name;
                        pinfo["poolUuid"] = poolInfo.Uuid;

                        List<XmlRpcStruct> poolRaidInfoList = new List<XmlRpcStruct>();
                        // Nested loop: the RAID members of each pool go inside that pool's struct,
                        // apart from the enclosure-wide raidList built below.
                        foreach (ZENRATEC.RemoteAPI.Nas.NAS.PoolRaidInfo raidInfo in poolInfo.RaidInfoList) {
                            XmlRpcStruct rinfo = new XmlRpcStruct();
                            // memberID and raidLevel are sent as strings, whatever type the NAS
                            // structure holds them in.
                            rinfo["memberID"] = Convert.ToString(raidInfo.MemberId);
                            rinfo["raidLevel"] = Convert.ToString(raidInfo.RaidLevel);
                            poolRaidInfoList.Add(rinfo);
                        }
                        pinfo["poolRaidInfo"] = poolRaidInfoList.ToArray();
                        poolInfoList.Add(pinfo);
                    }

                    List<XmlRpcStruct> raidInfoList = new List<XmlRpcStruct>();
                    foreach (ZENRATEC.RemoteAPI.Nas.NAS.RaidInfo raidInfo in structEnclosureInfo.raidInfoList)
                    {
                        XmlRpcStruct rinfo = new XmlRpcStruct();
                        rinfo["raidId"] = Convert.ToString(raidInfo.RaidId);
                        rinfo["raidLevel"] = Convert.ToString(raidInfo.RaidLevel);
                        rinfo["spareHdList"] = raidInfo.SpareHdList;
                        rinfo["pdList"] = raidInfo.PdList;
                        raidInfoList.Add(rinfo);
                    }

                    enclosure["raidList"] = raidInfoList.ToArray();
                    enclosure["poolList"] = poolInfoList.ToArray();
                    result["enclosure"] = enclosure;

                }

                // The code and message are set after the optional enclosure block, so callers
                // always get them, even when enclosure is missing.
                result["resultCode"] = nas.GetResultCode();
                result["resultMessage"] = nas.GetResultMessage();

                return result;
            }
            catch (Exception e)
            {
                return unknownQapiException(e);
            }

        }


        /// <summary>
        /// Same shape as GetEnclosure, but the enclosure struct holds raidList and diskList instead
        /// of pools. Its RAID entries use the same four keys as in GetEnclosure.
        /// </summary>
        public XmlRpcStruct GetDeviceInfo(int clientID, Boolean cacheUsed, Int32 timeout)
        {
            try
            {
                _log.Info("==== getDeviceInfo method(" + clientID + ") begin...");

                XmlRpcStruct result = new XmlRpcStruct();
                ZENRATEC.RemoteAPI.Nas.NasCGI nas = _registeredNASs[clientID];

                ZENRATEC.RemoteAPI.Nas.NAS.StructEnclosureInfo structEnclosureInfo = nas.GetDeviceInfo(ZENRATEC.RemoteAPI.Nas.NasCGI.DEFAULT_TIMEOUT);

                if (structEnclosureInfo != null)
                {
                    XmlRpcStruct enclosure = new XmlRpcStruct();

                    List<XmlRpcStruct> raidInfoList = new List<XmlRpcStruct>();
                    foreach (ZENRATEC.RemoteAPI.Nas.NAS.RaidInfo raidInfo in structEnclosureInfo.raidInfoList)
                    {
                        XmlRpcStruct rinfo = new XmlRpcStruct();
                        rinfo["raidId"] = Convert.ToString(raidInfo.RaidId);
                        rinfo["raidLevel"] = Convert.ToString(raidInfo.RaidLevel);
                        rinfo["spareHdList"] = raidInfo.SpareHdList;
                        rinfo["pdList"] = raidInfo.PdList;
                        raidInfoList.Add(rinfo);
                    }

                    List<XmlRpcStruct> diskInfoList = new List<XmlRpcStruct>();
                    foreach (ZENRATEC.RemoteAPI.Nas.NAS.DiskInfo diskInfo in structEnclosureInfo.diskInfoList)
                    {
                        XmlRpcStruct dinfo = new XmlRpcStruct();
                        dinfo["isCreatable"] = diskInfo.IsCreatable;
                        // CapacityBytes is converted to Int64 for large disks. hdNo is converted
                        // to Int32, and the SSD and global-spare flags are converted to strings.
                        dinfo["capacityBytes"] = Convert.ToInt64(diskInfo.CapacityBytes);
                        dinfo["hdStatus"] = diskInfo.HdStatus;
                        dinfo["hdType"] = diskInfo.HdType;
                        dinfo["hdIfssd"] = Convert.ToString(diskInfo.HdIfssd);
                        dinfo["hdGlobalSpare"] = Convert.ToString(diskInfo.HdGlobalSpare);
                        dinfo["hdNo"] = Convert.ToInt32(diskInfo.HdNo);
                        dinfo["pdType"] = diskInfo.PdType;
                        dinfo["hdRevision"] = diskInfo.HdRevision;
                        dinfo["hdRpm"] = diskInfo.HdRpm;
                        diskInfoList.Add(dinfo);
                    }

                    enclosure["raidList"] = raidInfoList.ToArray();
                    enclosure["diskList"] = diskInfoList.ToArray();
                    result["enclosure"] = enclosure;

                }

                result["resultCode"] = nas.GetResultCode();
                result["resultMessage"] = nas.GetResultMessage();

                return result;
            }
            catch (Exception e)
            {
                return unknownQapiException(e);
            }
        }

        /// <summary>
        /// Unlike the methods above, this one passes the caller's timeout to the NAS request. It
        /// puts Id and Summary at the top level of the result rather than in a nested struct.
        /// </summary>
        public XmlRpcStruct GetDiskHealth(int clientID, string deviceId, Boolean cacheUsed, Int32 timeout)
        {
            try
            {
                _log.Info("==== getDiskHealth method(" + clientID + ") begin...");

                XmlRpcStruct result = new XmlRpcStruct();
                ZENRATEC.RemoteAPI.Nas.NasCGI nas = _registeredNASs[clientID];

                ZENRATEC.RemoteAPI.Nas.NAS.StructDiskHealth structDiskHealth = nas.GetDiskHelth(deviceId,timeout);

                if (structDiskHealth != null)
                {
                    // These keys start with a capital letter, unlike the other keys in this class.
                    result["Id"] = structDiskHealth.Id;
                    result["Summary"] = Convert.ToString(structDiskHealth.Summary);
                }

                result["resultCode"] = nas.GetResultCode();
                result["resultMessage"] = nas.GetResultMessage();

                return result;
            }
            catch (Exception e)
            {
                return unknownQapiException(e);
            }

        }


        /// <summary>
        /// Creates a pool from a disk ID string and returns the new pool ID when the NAS gives one
        /// back.
        /// </summary>
        public XmlRpcStruct CreatePool(int clientID, string poolName, string diskIds, Int32 timeout)
        {
            try
            {
                _log.Info("==== CreatePool method(" + clientID + ") begin...");

                XmlRpcStruct result = new XmlRpcStruct();
                ZENRATEC.RemoteAPI.Nas.NasCGI nas = _registeredNASs[clientID];

                // Every colon is removed before the disk IDs are sent: "0:1:2" becomes "012". A
                // null diskIds throws here and ends in the catch block.
                string poolId = nas.CreatePool(poolName, diskIds.Replace(":",""), timeout);

                // poolId is added only when it is non-null, so callers must check that the key
                // exists before they read it.
                if (poolId != null)
                {
                    result["poolId"] = poolId;
                }

                result["resultCode"] = nas.GetResultCode();
                result["resultMessage"] = nas.GetResultMessage();

                return result;
            }
            catch (Exception e)
            {
                return unknownQapiException(e);
            }
        }

        /// <summary>
        /// Removes the pool through the NAS and returns only the result code and message of that
        /// request.
        /// </summary>
        public XmlRpcStruct RemovePool(int clientID, string poolId, Int32 timeout)
        {
            try
            {
                _log.Info("==== RemovePool method(" + clientID + ") begin...");

                XmlRpcStruct result = new XmlRpcStruct();
                ZENRATEC.RemoteAPI.Nas.NasCGI nas = _registeredNASs[clientID];

                nas.RemovePool(poolId, timeout);

                result["resultCode"] = nas.GetResultCode();
                result["resultMessage"] = nas.GetResultMessage();

                return result;
            }
            catch (Exception e)
            {
                return unknownQapiException(e);
            }
        }

        /// <summary>
        /// Returns the model family, model and serial at the top level when the NAS returns drive
        /// data. Otherwise the result holds only the code and message.
        /// </summary>
        public XmlRpcStruct GetDriveInfo(int clientID, string deviceId, Boolean cacheUsed, Int32 timeout)
        {
            try
            {
                _log.Info("==== GetDriveInfo method(" + clientID + ") begin...");

                XmlRpcStruct result = new XmlRpcStruct();
                ZENRATEC.RemoteAPI.Nas.NasCGI nas = _registeredNASs[clientID];

                ZENRATEC.RemoteAPI.Nas.NAS.StructDriveInfo structDriveInfo = nas.GetDriveInfo(deviceId, timeout);

                if (structDriveInfo != null)
                {
                    result["modelFamily"] = structDriveInfo.ModelFamily;
                    result["model"] = structDriveInfo.Model;
                    result["serial"] = structDriveInfo.Serial;
                }

                result["resultCode"] = nas.GetResultCode();
                result["resultMessage"] = nas.GetResultMessage();

                return result;
            }
            catch (Exception e)
            {
                return unknownQapiException(e);
            }
        }

        
	}

    /// <summary>
    /// Plain data holders with public members, some as properties and some as fields. Their
    /// snake_case names stay as they are, and they hold no logic.
    /// </summary>
    public class TokenResponse
    {
        public string access_token { get; set; }
        public string token_type { get; set; }
        public int expires_in { get; set; }
        public string refresh_token { get; set; }
        public List<string> scope { get; set; }
        public string error { get; set; }
        public string error_description { get; set; }
    }
    public class SendRecordResponse
    {
        public string message { get; set; }
        public int code { get; set; }
    }
    public class vsphereWebClientContext
    {
        public string os_name;
        public string os_version;
        public string device_name;
        public string device_uuid;
        public string app_version;
        public string app_language;
    }
    public class vsphereWebClientRecord
    {
        public string record_type;
        public string record_time;
        public string result_code;
        public string result_message;
        public string install_type;
    }
    public class vsphereWebClientInstaller
    {
        public vsphereWebClientContext context;
        public List<vsphereWebClientRecord> records;
    }
    /// <summary>
    /// Used as the value type of the shared _accessInfos map. It holds an app ID, its secret and an
    /// access token.
    /// </summary>
    public class credential
    {
        public string appID;
        public string appSecret;
        public string accessToken;
    }
}
