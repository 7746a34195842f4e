/*
 * Runs two storage replication commands, stopping a test failover and running a failover. Each
 * command takes its parameters from the command XML and sends them as XML-RPC structs through a
 * QRemoteApiClient, then writes an XML reply into the shared _outputString and passes it to
 * Output. The call order in each method is fixed: parse, split the management URL and the optional
 * secondary URL, Init the client on the primary address with the secondary as fallback, load a
 * cached session id from qsra.xml for the address that answered, Login, run the operation,
 * SaveSessionId, then build the reply. Failover also queries pools, network ports and volumes to
 * list the storage port addresses in its reply. Every failure path writes an error code with
 * QSRAUtil.GenerateOutputError, logs "completed with errors", calls Output and returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;

using CookComputing.XmlRpc;

using ZENRATEC.RemoteAPI.XmlRpcClient;

namespace StorageReplication
{
    partial class ReplicationAdapter
    {
        // testFailoverStop command
        //
        // testfailover related information will be removed
        //
        void testFailoverStop(XmlNode commandNode, XmlNamespaceManager nsMgr)
        {
            // The outer handler catches anything the inner handlers do not, such as a failed cast
            // of a result field or an exception from Login, and reports it as MisicError. The
            // inner handlers report parsing and reply-building failures with their own codes.
            try
            {
                string managementUrl;
                string opaqueLinkInfo;
                string str_username;
                string str_password;
                XmlRpcStruct testFailoverParameters;

                // All values start empty, so a Connection with no Username, Password or Opaques
                // child is still accepted and the empty string is used for that value.
                managementUrl = "";
                opaqueLinkInfo = "";
                str_username = "";
                str_password = "";
                testFailoverParameters = new XmlRpcStruct();

                try 
                {
                    XmlNode connectionNode;
                    // SelectSingleNode returns null when no Connection element exists, so
                    // ChildNodes then throws NullReferenceException, which the catch below reports
                    // as FailedToParseTestFailoverStop.
                    connectionNode = commandNode.SelectSingleNode("ns:Connections/ns:Connection", nsMgr);
                    // Children are matched on XmlNode.Name, the qualified name, so only elements
                    // written without a prefix match these literals. Elements with other names are
                    // skipped.
                    foreach (XmlNode childNode in connectionNode.ChildNodes)
                    {
                        if (childNode.Name == "Addresses")
                        {
                            foreach (XmlNode addressNode in childNode.ChildNodes)
                            {
                                // An address element with no id attribute makes GetNamedItem
                                // return null and ends parsing with an exception. If several
                                // addresses carry the ManagementURL id, the last one wins.
                                if (addressNode.Attributes.GetNamedItem("id").Value == "ManagementURL")
                                {
                                    managementUrl = addressNode.InnerText;
                                }
                            }
                        }
                        else if (childNode.Name == "Username")
                        {
                            str_username = childNode.InnerText;
                        }
                        else if (childNode.Name == "Password")
                        {
                            str_password = childNode.InnerText;
                        }
                        else if (childNode.Name == "Opaques")
                        {
                            // InnerText joins all text under Opaques, and the result is later
                            // tested as the secondary URL.
                            opaqueLinkInfo = childNode.InnerText;
                        }
                    }

                    // deal with testFailoverStopParameters
                    XmlNode testFailoverStopParametersNode;
                    string arrayId;
                    testFailoverStopParametersNode = commandNode.SelectSingleNode("ns:TestFailoverStopParameters", nsMgr);
                    // An ArrayId element with no content has no FirstChild, and the resulting
                    // exception is reported as a parse failure.
                    arrayId = testFailoverStopParametersNode.SelectSingleNode("ns:ArrayId", nsMgr).FirstChild.Value;

                    List<XmlRpcStruct> targetDevices;
                    targetDevices = new List<XmlRpcStruct>();

                    XmlNode targetDevicesNode;
                    XmlNodeList targetDeviceNodeList;
                    targetDevicesNode = testFailoverStopParametersNode.SelectSingleNode("ns:TargetDevices", nsMgr);
                    // If there are no TargetDevice elements, SelectNodes returns an empty list and
                    // an empty targetDevices array is sent.
                    targetDeviceNodeList = targetDevicesNode.SelectNodes("ns:TargetDevice", nsMgr);

                    foreach (XmlNode node in targetDeviceNodeList)
                    {
                        string tdPath;
                        XmlRpcStruct targetDevice;
                        // The key attribute is passed as tdPath unchanged. A device without a key
                        // throws and aborts parsing.
                        tdPath = node.Attributes.GetNamedItem("key").Value;
                        targetDevice = new XmlRpcStruct();
                        targetDevice["tdPath"] = tdPath;
                        targetDevices.Add(targetDevice);

                        // This test only chooses a log message. Every device is added to the
                        // request whatever its path, and paths containing neither "/lun/" nor
                        // "/share/" are added without a log line.
                        if (tdPath.IndexOf("/lun/") >= 0)
                        {
                            Log4Sra(tdPath + " is an iSCSI lun");
                            Log4Sra("Offline and destroy test lun " + tdPath);
                        }
                        else if (tdPath.IndexOf("/share/") >= 0)
                        {
                            Log4Sra(tdPath + " is a NFS export");
                            Log4Sra("Offline and destroy test volume " + tdPath);
                        }
                    }

                    // These two keys, array and targetDevices, form the parameter struct passed to
                    // StopTestFailover.
                    testFailoverParameters["array"] = arrayId;
                    testFailoverParameters["targetDevices"] = targetDevices.ToArray();
                }
                catch(Exception exp)
                {
                    // The error is written before Output, and no client exists yet, so there is
                    // nothing to Release on this path.
                    QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.FailedToParseTestFailoverStop).ToString());
                    Log4Sra("Complete : testFailoverStop completed with errors");
                    Output(_outputString);  // testFailoverStop
                    ExceptionLog(exp.ToString());
                    return;
                }

                // distinguish the url is IP or URL
                string url;
                QRemoteApiClient.CONNECTION_TYPE connType;
                int nasPortNum;
                string secondaryUrl;
                QRemoteApiClient.CONNECTION_TYPE secondaryConnType;
                int secondaryNasPortNum;
                string preWarnMessages;

                url = "";
                connType = 0;
                nasPortNum = 0;
                secondaryUrl = "";
                secondaryConnType = 0;
                secondaryNasPortNum = 0;
                preWarnMessages = "";

                // splitURL fills connType, url and nasPortNum through ref arguments. An invalid
                // management URL ends the command before any connection is tried.
                if (isVaildURL(managementUrl))
                {
                    splitURL(managementUrl, ref connType, ref url, ref nasPortNum);
                }
                else
                {
                    QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.ManagementUrlNotValid).ToString());
                    Log4Sra("Complete : testFailoverStop completed with errors");
                    Output(_outputString);  // testFailoverStop
                    return;
                }

                // The secondary address is optional. A missing Opaques value appends warning 1004,
                // an unparseable one appends 1003, and in both cases secondaryUrl stays empty.
                if (opaqueLinkInfo == "")
                {
                    preWarnMessages += "<Warning code=\"1004\"/>\n";
                }
                else
                {
                    if (isVaildURL(opaqueLinkInfo))
                    {
                        splitURL(opaqueLinkInfo, ref secondaryConnType, ref secondaryUrl, ref secondaryNasPortNum);
                    }
                    else
                    {
                        preWarnMessages += "<Warning code=\"1003\"/>\n";
                    }
                }

                // init (get client id)
                Boolean isVaildResponse;
                XmlRpcStruct result;
                QRemoteApiClient qapi;

                isVaildResponse = true;

                // Only creating the client and the Init calls run under _thisLock. Login and the
                // operations below run outside the lock.
                lock (_thisLock)
                {
                    qapi = new QRemoteApiClient();
                    result = qapi.Init(url, nasPortNum, connType, _sraTimeout);
                }
                // A negative clientID means Init failed on the primary address. The secondary is
                // tried only if one was parsed; otherwise result still holds the primary failure
                // and the check below reports it.
                if ((int)result["clientID"] < 0)
                {
                    lock (_thisLock)
                    {
                        if (secondaryUrl.Length > 0)
                        {
                            result = qapi.Init(secondaryUrl, secondaryNasPortNum, secondaryConnType, _sraTimeout);
                        }
                    }
                    // After this block, a false isVaildResponse can only mean the secondary Init
                    // succeeded, because a second failure returns.
                    isVaildResponse = false;
                    if ((int)result["clientID"] < 0)
                    {
                        int resultCode;
                        resultCode = (int)result["resultCode"];

                        // The connect-type error code becomes NasForcedSecureConnection; any other
                        // negative code becomes StorageArrayNotReachable.
                        if (resultCode == QRemoteApiClient.ERROR_MISC_CONNECT_TYPE)
                        {
                            QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.NasForcedSecureConnection).ToString());
                        }
                        else
                        {
                            QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.StorageArrayNotReachable).ToString());
                        }

                        Log4Sra("Complete : testFailoverStop completed with errors");
                        Output(_outputString);  // testFailoverStop
                        // The client is released even though Init failed.
                        qapi.Release();
                        return;
                    }
                }

                string session_id;
                string checkIpAddress;

                session_id = "";
                if (isVaildResponse)
                {
                    // The address that accepted Init is the key for the session cache, so sessions
                    // for the primary and the secondary are looked up separately.
                    checkIpAddress = url;
                }
                else
                {
                    checkIpAddress = secondaryUrl;
                }
                // The relative path resolves against the current working directory. Without the
                // file, an empty session id is sent to Login.
                if (System.IO.File.Exists(@"qsra.xml"))
                {
                    session_id = LoadSessionId(@"qsra.xml", checkIpAddress);
                }
                // login (get session id)
                result = qapi.Login(str_username, str_password, session_id, _sraTimeout);
                // A negative resultCode from Login is reported as AuthenticationFailed, and the
                // cached session is left untouched.
                if ((int)result["resultCode"] < 0)
                {
                    QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.AuthenticationFailed).ToString());
                    Log4Sra("Complete : testFailoverStop completed with errors");
                    Output(_outputString);  // testFailoverStop
                    qapi.Release();
                    return;
                }

                // stopTestFailover
                XmlRpcStruct dataStore;
                dataStore = new XmlRpcStruct();
                // One NFS datastore entry is sent, whose dsIP is the address that answered Init.
                // Using the secondary adds warning 1007.
                dataStore["dsType"] = "NFS";
                // distinguish the url is IP or URL
                if (isVaildResponse)
                {
                    dataStore["dsIP"] = url;
                }
                else
                {
                    dataStore["dsIP"] = secondaryUrl;
                    preWarnMessages += "<Warning code=\"1007\"/>\n";
                }

                XmlRpcStruct[] datastores;
                datastores = new XmlRpcStruct[] { dataStore };

                result = qapi.StopTestFailover(datastores, testFailoverParameters, false, _sraTimeout);

                // Any negative resultCode ends the command. The switch only decides which code
                // reaches the reply.
                if ((int)result["resultCode"] < 0)
                {
                    int resultCode;
                    resultCode = (int)result["resultCode"];

                    // Code 0x80010001 maps to TargetDeviceNotExist. Code 0x80010002 is written
                    // with GenerateOutputWarning as warning 1077, but it still takes the
                    // "completed with errors" exit. Any other negative code becomes
                    // TestFailoverStopFailed.
                    switch (resultCode)
                    {
                        case -2147482367:   // 0x80010001 err_operation_stoptestfailover_tddoesnotexist
                            QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.TargetDeviceNotExist).ToString());
                            break;
                        case -2147482366:   // 0x80010002
                            QSRAUtil.GenerateOutputWarning(ref _outputString, "1077");
                            break;
                        default:
                            QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.TestFailoverStopFailed).ToString());
                            break;
                    }
                    Log4Sra("Complete : testFailoverStop completed with errors");
                    Output(_outputString);  // testFailoverStop
                    qapi.Release();
                    return;
                }

                // This runs only on the success path. Every earlier return skips it, so a failed
                // operation never updates qsra.xml.
                SaveSessionId(@"qsra.xml", session_id, checkIpAddress, qapi);

                try
                {
                    // The reply replaces whatever _outputString held, starting a new document.
                    _outputString = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n";
                    _outputString = _outputString + "<Response xmlns=\"http://www.vmware.com/srm/sra/v2\">\n";
                    _outputString = _outputString + "<TestFailoverStopResults>\n";
                    // The targetDevices field must be an object array of structs. A missing field
                    // or a wrong element type throws and is reported as
                    // FailedToCompleteResponseToTestFailoverStop.
                    object[] targetDevicesArray = (object[])result["targetDevices"];
                    // An empty array gives a TestFailoverStopResults element with no TargetDevices
                    // child.
                    if (targetDevicesArray.Length != 0)
                    {
                        _outputString = _outputString + "<TargetDevices>\n";
                        foreach (XmlRpcStruct targetDevice in targetDevicesArray)
                        {
                            // responseTestFailoverStop
                            string tdType;
                            string tdPath;
                            string replicaState;

                            // get result
                            tdType = (string)targetDevice["tdType"];
                            tdPath = (string)targetDevice["tdPath"];
                            replicaState = (string)targetDevice["snapshotState"];

                            // Each device the array returns is listed with an empty Success
                            // element, keyed by the tdPath it returned.
                            _outputString = _outputString + "<TargetDevice key=\"" + tdPath + "\">\n";
                            _outputString = _outputString + "<Success></Success>\n";
                            _outputString = _outputString + "</TargetDevice>\n";

                            Log4Sra("Snapshot copy " + tdPath + " is being unmounted");
                            Log4Sra("Snapshot copy " + tdPath + " is being offlined");
                            Log4Sra("Snapshot copy " + tdPath + " is being deleted");
                        }

                        _outputString = _outputString + "</TargetDevices>\n";
                    }

                    _outputString = _outputString + "</TestFailoverStopResults>\n";
                    _outputString = _outputString + "</Response>\n";
                    Output(_outputString);  // testFailoverStop
                    qapi.Release();
                    return;
                }
                catch (Exception exp)
                {
                    // By this point the operation has already succeeded on the array; only
                    // building the reply failed.
                    QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.FailedToCompleteResponseToTestFailoverStop).ToString());
                    Log4Sra("Complete : testFailoverStop completed with errors");
                    Output(_outputString);  // testFailoverStop
                    ExceptionLog(exp.ToString());
                    qapi.Release();
                    return;
                }
            }
            catch (Exception exp)
            {
                QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.MisicError).ToString());
                Log4Sra("Complete : testFailoverStop completed with errors");
                Output(_outputString);  // testFailoverStop
                ExceptionLog(exp.ToString());
            }
        }

        // Failover command
        void failover(XmlNode commandNode, XmlNamespaceManager nsMgr)
        {
            // Uses the same two-level error handling as testFailoverStop. Uncaught exceptions,
            // including those from the pool, network and volume queries, end up as MisicError.
            try
            {
                string managementUrl;
                string opaqueLinkInfo;
                string str_username;
                string str_password;
                XmlRpcStruct failoverParameters;

                managementUrl = "";
                opaqueLinkInfo = "";
                str_username = "";
                str_password = "";
                failoverParameters = new XmlRpcStruct();

                try
                {
                    // connection
                    XmlNode connectionNode;
                    // Same connection parsing as testFailoverStop: ManagementURL, Username,
                    // Password and Opaques taken from the first Connection element.
                    connectionNode = commandNode.SelectSingleNode("ns:Connections/ns:Connection", nsMgr);
                    foreach (XmlNode childNode in connectionNode.ChildNodes)
                    {
                        if (childNode.Name == "Addresses")
                        {
                            foreach (XmlNode addressNode in childNode.ChildNodes)
                            {
                                if (addressNode.Attributes.GetNamedItem("id").Value == "ManagementURL")
                                {
                                    managementUrl = addressNode.InnerText;
                                }
                            }
                        }
                        else if (childNode.Name == "Username")
                        {
                            str_username = childNode.InnerText;
                        }
                        else if (childNode.Name == "Password")
                        {
                            str_password = childNode.InnerText;
                        }
                        else if (childNode.Name == "Opaques")
                        {
                            opaqueLinkInfo = childNode.InnerText;
                        }
                    }

                    // failoverParameters
                    XmlNode failoverParametersNode;
                    failoverParametersNode = commandNode.SelectSingleNode("ns:FailoverParameters", nsMgr);

                    // array
                    string arrayId;
                    // ArrayId must have a text child, or parsing fails with FailedToParseFailover.
                    arrayId = failoverParametersNode.SelectSingleNode("ns:ArrayId", nsMgr).FirstChild.Value;

                    // accessgroups
                    XmlNode accessGroupsNode;
                    XmlNodeList accessGroupNodeList;
                    List<XmlRpcStruct> failoverAgParameters;
                    // AccessGroups is required under FailoverParameters; if it is missing,
                    // SelectNodes is called on null and parsing fails.
                    accessGroupsNode = failoverParametersNode.SelectSingleNode("ns:AccessGroups", nsMgr);
                    accessGroupNodeList = accessGroupsNode.SelectNodes("ns:AccessGroup", nsMgr);

                    failoverAgParameters = new List<XmlRpcStruct>();

                    foreach (XmlNode accessGroup in accessGroupNodeList)
                    {
                        string agId;
                        XmlNodeList initiatorNodeList;
                        List<XmlRpcStruct> agInitiatorsParameters;

                        // Each AccessGroup becomes a struct with agId and an initiators array of
                        // type/id structs. For example, group "h1" with two Initiator elements
                        // gives agId "h1" and an initiators array of length 2.
                        agId = accessGroup.Attributes.GetNamedItem("id").Value;
                        initiatorNodeList = accessGroup.SelectNodes("ns:Initiator", nsMgr);

                        // initiators
                        agInitiatorsParameters = new List<XmlRpcStruct>();

                        foreach (XmlNode initiator in initiatorNodeList)
                        {
                            XmlRpcStruct failoverInitiator;
                            failoverInitiator = new XmlRpcStruct();
                            string type;
                            string id;

                            // An initiator without a type or an id attribute throws and aborts
                            // parsing.
                            type = initiator.Attributes.GetNamedItem("type").Value;
                            id = initiator.Attributes.GetNamedItem("id").Value;

                            failoverInitiator["type"] = type;
                            failoverInitiator["id"] = id;

                            agInitiatorsParameters.Add(failoverInitiator);
                        }

                        // accessGroup
                        XmlRpcStruct failoverAgParameter;
                        failoverAgParameter = new XmlRpcStruct();
                        failoverAgParameter["agId"] = agId;
                        failoverAgParameter["initiators"] = agInitiatorsParameters.ToArray();

                        // add
                        failoverAgParameters.Add(failoverAgParameter);
                    }

                    // target device
                    XmlNode targetDevicesNode;
                    XmlNodeList targetDeviceNodeList;
                    List<XmlRpcStruct> failoverTdParameters;
                    targetDevicesNode = failoverParametersNode.SelectSingleNode("ns:TargetDevices", nsMgr);
                    targetDeviceNodeList = targetDevicesNode.SelectNodes("ns:TargetDevice", nsMgr);

                    failoverTdParameters = new List<XmlRpcStruct>();

                    foreach (XmlNode targetDevice in targetDeviceNodeList)
                    {
                        string key;
                        XmlNode TargetDeviceAccessGroupsNode;
                        XmlNodeList TargetDeviceAccessGroupNodeList;
                        List<string> tdAccessGroupsParameters;

                        // Each TargetDevice must contain its own AccessGroups element. Its group
                        // ids become a string array beside the device key, sent as tdPath.
                        key = targetDevice.Attributes.GetNamedItem("key").Value;
                        TargetDeviceAccessGroupsNode = targetDevice.SelectSingleNode("ns:AccessGroups", nsMgr);
                        TargetDeviceAccessGroupNodeList = TargetDeviceAccessGroupsNode.SelectNodes("ns:AccessGroup", nsMgr);

                        // access group id list
                        tdAccessGroupsParameters = new List<string>();

                        foreach (XmlNode TargetDeviceAccessGroup in TargetDeviceAccessGroupNodeList)
                        {
                            string accessGroupId;
                            accessGroupId = TargetDeviceAccessGroup.Attributes.GetNamedItem("id").Value;
                            tdAccessGroupsParameters.Add(accessGroupId);
                        }

                        // target device
                        XmlRpcStruct failoverTdParameter;
                        failoverTdParameter = new XmlRpcStruct();
                        failoverTdParameter["tdPath"] = key;
                        failoverTdParameter["accessGroups"] = tdAccessGroupsParameters.ToArray();

                        // add
                        failoverTdParameters.Add(failoverTdParameter);
                    }
                    // failoverParameter
                    failoverParameters["array"] = arrayId;
                    // ToArray stores XmlRpcStruct[] here. The reply code later casts
                    // failoverParameters["accessGroups"] back to XmlRpcStruct[], which relies on
                    // this exact type.
                    failoverParameters["accessGroups"] = failoverAgParameters.ToArray();
                    failoverParameters["targetDevices"] = failoverTdParameters.ToArray();
                }
                catch (Exception exp)
                {
                    QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.FailedToParseFailover).ToString());
                    Log4Sra("Complete : failover completed with errors");
                    Output(_outputString);  // failover
                    ExceptionLog(exp.ToString());
                    return;
                }

                // distinguish the url is IP or URL
                string url;
                QRemoteApiClient.CONNECTION_TYPE connType;
                int nasPortNum;
                string secondaryUrl;
                QRemoteApiClient.CONNECTION_TYPE secondaryConnType;
                int secondaryNasPortNum;
                string preWarnMessages;

                url = "";
                connType = 0;
                nasPortNum = 0;
                secondaryUrl = "";
                secondaryConnType = 0;
                secondaryNasPortNum = 0;
                preWarnMessages = "";

                // URL handling matches testFailoverStop: the management URL is mandatory, and the
                // secondary is optional with warnings 1004 or 1003.
                if (isVaildURL(managementUrl))
                {
                    splitURL(managementUrl, ref connType, ref url, ref nasPortNum);
                }
                else
                {
                    QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.ManagementUrlNotValid).ToString());
                    Log4Sra("Complete : failover completed with errors");
                    Output(_outputString);  // failover
                    return;
                }

                if (opaqueLinkInfo == "")
                {
                    preWarnMessages += "<Warning code=\"1004\"/>\n";
                }
                else
                {

                    if (isVaildURL(opaqueLinkInfo))
                    {
                        splitURL(opaqueLinkInfo, ref secondaryConnType, ref secondaryUrl, ref secondaryNasPortNum);
                    }
                    else
                    {
                        preWarnMessages += "<Warning code=\"1003\"/>\n";
                    }
                }

                // init (get client id)
                Boolean isVaildResponse;
                XmlRpcStruct result;
                QRemoteApiClient qapi;

                isVaildResponse = true;
                // As before, only construction and Init are serialised on _thisLock.
                lock (_thisLock)
                {
                    qapi = new QRemoteApiClient();
                    result = qapi.Init(url, nasPortNum, connType, _sraTimeout);
                }
                // Falls back to the secondary address when primary Init fails. When no secondary
                // was parsed, the primary failure code is reported below.
                if ((int)result["clientID"] < 0)
                {
                    lock (_thisLock)
                    {
                        if (secondaryUrl.Length > 0)
                        {
                            result = qapi.Init(secondaryUrl, secondaryNasPortNum, secondaryConnType, _sraTimeout);
                        }
                    }
                    isVaildResponse = false;
                    if ((int)result["clientID"] < 0)
                    {
                        int resultCode;
                        resultCode = (int)result["resultCode"];

                        // Same mapping as testFailoverStop: a connect-type failure becomes
                        // NasForcedSecureConnection, and anything else becomes
                        // StorageArrayNotReachable.
                        if (resultCode == QRemoteApiClient.ERROR_MISC_CONNECT_TYPE)
                        {
                            QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.NasForcedSecureConnection).ToString());
                        }
                        else
                        {
                            QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.StorageArrayNotReachable).ToString());
                        }

                        Output(_outputString);  // failover
                        qapi.Release();
                        return;
                    }
                }

                string session_id;
                string checkIpAddress;

                session_id = "";
                // The address that answered Init selects both the cached session and the datastore
                // dsIP.
                if (isVaildResponse)
                {
                    checkIpAddress = url;
                }
                else
                {
                    checkIpAddress = secondaryUrl;
                }
                if (System.IO.File.Exists(@"qsra.xml"))
                {
                    session_id = LoadSessionId(@"qsra.xml", checkIpAddress);
                }
                // login (get session id)
                result = qapi.Login(str_username, str_password, session_id, _sraTimeout);
                // A failed login releases the client and returns before the failover request is
                // sent.
                if ((int)result["resultCode"] < 0)
                {
                    QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.AuthenticationFailed).ToString());
                    Log4Sra("Complete : failover completed with errors");
                    Output(_outputString);  // failover
                    qapi.Release();
                    return;
                }

                // failover
                XmlRpcStruct dataStore;
                dataStore = new XmlRpcStruct();
                // A single NFS datastore entry points at the reachable address. Warning 1007 marks
                // use of the secondary.
                dataStore["dsType"] = "NFS";
                // distinguish the url is IP or URL
                if (isVaildResponse)
                {
                    dataStore["dsIP"] = url;
                }
                else
                {
                    dataStore["dsIP"] = secondaryUrl;
                    preWarnMessages += "<Warning code=\"1007\"/>\n";
                }

                XmlRpcStruct[] datastores;
                datastores = new XmlRpcStruct[] { dataStore };

                result = qapi.Failover(datastores, failoverParameters, false, _sraTimeout);

                if ((int)result["resultCode"] < 0)
                {
                    int resultCode;
                    resultCode = (int)result["resultCode"];
                    // Only 0x80010001 gets its own code, TargetDeviceNotExist; every other
                    // negative result becomes FailoverFailed.
                    if (resultCode == -2147482367)  // 0x80010001 err_operation_failback_tddoesnotexist
                    {
                        QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.TargetDeviceNotExist).ToString());
                    }
                    else
                    {
                        QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.FailoverFailed).ToString());
                    }

                    Log4Sra("Complete : failover completed with errors");
                    Output(_outputString);  // failover
                    qapi.Release();
                    return;
                }

                // generate storage port
                // 1. storage port include iscsi target ports by getting GetAdaptersInfo Default iscsi pool trgXXX ip
                // 2. storage port include nas port by calling GetVolsInfo
                List<string> lunNames;
                object[] statusTargets;
                object[] getLunsParams;
                XmlRpcStruct resultLuns;
                string[] splits;
                lunNames = new List<string>();

                // The third '/'-separated segment of each returned tdPath is taken as a volume
                // label. For example, "/lun/vol1" splits into "", "lun" and "vol1", giving "vol1".
                // A path with fewer than two slashes throws IndexOutOfRangeException, which the
                // outer handler reports.
                statusTargets = (object[])result["targetDevices"];
                foreach (XmlRpcStruct RpcStruct in statusTargets)
                {
                    string path;
                    string identity;

                    path = (string)RpcStruct["tdPath"];

                    splits = path.Split('/');
                    lunNames.Add(splits[2]);

                    identity = (string)RpcStruct["tdIdentity"];
                }

                Dictionary<String, int> poolCenterMapping;
                poolCenterMapping = new Dictionary<String, int>();
                XmlRpcStruct poolListParams;
                object[] poolListParam;
                // Pool owners are mapped to slot numbers: SCA to 0 and SCB to 1. Pools with any
                // other owner are left out. A pool name listed twice makes Dictionary.Add throw.
                poolListParams = qapi.GetPoolList(false, _sraTimeout);
                poolListParam = (object[])poolListParams["poolList"];

                foreach (XmlRpcStruct poolListparam in poolListParam)
                {
                    string poolName;
                    string poolOwner;
                    poolName = (string)poolListparam["poolName"];
                    poolOwner = (string)poolListparam["poolOwner"];

                    switch (poolOwner)
                    {
                        case "SCA":
                            poolCenterMapping.Add(poolName, 0);
                            break;
                        case "SCB":
                            poolCenterMapping.Add(poolName, 1);
                            break;
                    }
                }

                Dictionary<int, List<string>> ips;
                ips = new Dictionary<int, List<string>>();
                XmlRpcStruct getNetworkInfoParameters;
                object[] networkInfos;
                // Port addresses are grouped by interfaceSoltID. A slot gets a list even when none
                // of its addresses qualify, so ips.Count counts slots, not usable addresses.
                getNetworkInfoParameters = qapi.GetNetworkInfo(false, _sraTimeout);
                networkInfos = (object[])getNetworkInfoParameters["nasIPv4Ports"];
                foreach (XmlRpcStruct ip in networkInfos)
                {
                    int interfaceSoltId;
                    string status;
                    string ipAdress;
                    string interfaceName;
                    interfaceSoltId = (int)ip["interfaceSoltID"];
                    status = (string)ip["status"];
                    ipAdress = (string)ip["ip"];
                    interfaceName = (string)ip["interfaceName"];
                    if (!ips.ContainsKey(interfaceSoltId))
                    {
                        List<string> ipList;
                        ipList = new List<string>();
                        ips.Add(interfaceSoltId, ipList);
                    }
                    if ((ipAdress != "0.0.0.0") && (status == "1") && (interfaceName != "em0"))
                    {
                        ips[interfaceSoltId].Add(ipAdress);
                    }
                }

                List<int> iscsiConstant;
                List<string> iscsiIps;

                iscsiConstant = new List<int>();
                iscsiIps = new List<string>();
                // The single argument 0 is passed to GetVolsInfo as given.
                getLunsParams = new object[] { 0 };

                resultLuns = qapi.GetVolsInfo(getLunsParams, false, _sraTimeout);
                XmlRpcStruct resultlun;
                // volsInfo is a struct keyed by volume id. Its Keys are cast to ArrayList and
                // indexed alongside Count to walk every entry.
                resultlun = (XmlRpcStruct)resultLuns["volsInfo"];

                ArrayList volsInfoKeys;
                volsInfoKeys = ((ArrayList)(resultlun.Keys));

                for (int i = 0; i < resultlun.Count; i++)
                {
                    string volsInfoId;
                    XmlRpcStruct volsInfoProperty;
                    string volLabel;
                    string poolId;
                    int volType;

                    volsInfoId = (string)volsInfoKeys[i];
                    volsInfoProperty = (XmlRpcStruct)resultlun[volsInfoId];

                    volLabel = (string)volsInfoProperty["volLabel"];
                    poolId = (string)volsInfoProperty["poolID"];
                    volType = (int)volsInfoProperty["volType"];

                    // Only volumes whose label matches a failed-over device contribute addresses.
                    // Volume types other than 1 and 3 add nothing.
                    if (lunNames.Contains(volLabel))
                    {
                        switch (volType)
                        {

                            // A type 1 volume adds the addresses of the slot that owns its pool.
                            // iscsiConstant records slots already added, so each slot's addresses
                            // appear once. A poolID missing from poolCenterMapping, or a slot
                            // missing from ips, throws KeyNotFoundException.
                            case 1:    // StoragePort >> Target IP

                                int targetCenter;
                                targetCenter = poolCenterMapping[poolId];
                                if (iscsiConstant.Contains(targetCenter))
                                {
                                    break;
                                }
                                else
                                {
                                    iscsiConstant.Add(targetCenter);
                                    foreach (string ipAdress in ips[targetCenter])
                                    {
                                        iscsiIps.Add(ipAdress);
                                    }
                                }
                                break;
                            // A type 3 volume adds every slot number from 0 to ips.Count-1 not yet
                            // added. For example, with slots 0 and 1 where slot 0 was already
                            // added for a type 1 volume, only slot 1's addresses are added. A
                            // missing slot number in that range throws KeyNotFoundException.
                            case 3:    //NFS
                                int count;
                                for (count = 0; count < ips.Count; count++)
                                {
                                    if (iscsiConstant.Contains(count))
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        iscsiConstant.Add(count);
                                        foreach (string ipAdress in ips[count])
                                        {
                                            iscsiIps.Add(ipAdress);
                                        }
                                    }
                                }
                                break;
                        }
                    }
                }
                // The session is saved only after the failover and all three queries have
                // succeeded.
                SaveSessionId(@"qsra.xml", session_id, checkIpAddress, qapi);

                try
                {
                    _outputString = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n";
                    _outputString = _outputString + "<Response xmlns=\"http://www.vmware.com/srm/sra/v2\">\n";
                    _outputString = _outputString + "<FailoverResults>\n";

                    // An empty result yields FailoverResults with neither TargetDevices nor
                    // StoragePorts, and the address check below is skipped.
                    if (statusTargets.Length != 0)
                    {
                        _outputString = _outputString + "<TargetDevices>\n";
                        // responseFailover
                        foreach (XmlRpcStruct targetDevice in statusTargets)
                        {
                            string tdType;
                            string tdPath;
                            string tdIdentity;
                            string tdState;
                            string recoveryPointId;
                            string recoveryPointTime;

                            // get result
                            tdType = (string)targetDevice["tdType"];
                            tdPath = (string)targetDevice["tdPath"];
                            tdIdentity = (string)targetDevice["tdIdentity"];
                            tdState = (string)targetDevice["tdState"];
                            recoveryPointId = (string)targetDevice["recoveryPointId"];
                            recoveryPointTime = (string)targetDevice["recoveryPointTime"];

                            // The returned tdPath fills both the id and the key attribute, and the
                            // returned tdState fills state.
                            _outputString = _outputString + "<TargetDevice id=\"" + tdPath + "\" key=\"" + tdPath + "\" state=\"" + tdState + "\">\n";
                            _outputString = _outputString + "<Identity>\n";
                            // Identity holds NfsName with the raw identity for NFS devices, or Wwn
                            // produced by splitwwn for iSCSI devices.
                            if (tdType == "NFS")
                            {
                                _outputString = _outputString + "<NfsName>" + tdIdentity + "</NfsName>\n";
                            }
                            else if (tdType == "iSCSI")
                            {
                                string wwn;
                                wwn = splitwwn(tdIdentity);
                                _outputString = _outputString + "<Wwn>" + wwn + "</Wwn>\n";
                            }
                            else
                            {
                                Console.Write("Error!!! put any key to break");
                                Console.Read();
                            }

                            _outputString = _outputString + "</Identity>\n";

                            // Each device reports the recovery point id and time returned by
                            // Failover.
                            _outputString = _outputString + "<RecoveryPoint id=\"" + recoveryPointId + "\">\n";
                            _outputString = _outputString + "<Time>" + recoveryPointTime + "</Time>\n";
                            _outputString = _outputString + "</RecoveryPoint>\n";

                            _outputString = _outputString + "</TargetDevice>\n";

                            Log4Sra("Replica of " + tdIdentity + " with key " + tdPath + " is being promoted from Recovery Point [" + recoveryPointId + "]");
                            // promoted target of iSCSI or NFS
                            Log4Sra("Promoted target " + tdPath + " has attributes: [r/w]");

                            // The access groups logged here come from the request's top-level
                            // AccessGroups, so every device logs every initiator of every group.
                            XmlRpcStruct[] failoverAgParametersArray = (XmlRpcStruct[])failoverParameters["accessGroups"];
                            // expose promoted target to iSCSI or NFS Host
                            foreach (XmlRpcStruct failoverAgParameter in failoverAgParametersArray)
                            {
                                string agId;
                                XmlRpcStruct[] initiatorsArray;

                                agId = (string)failoverAgParameter["agId"];
                                initiatorsArray = (XmlRpcStruct[])failoverAgParameter["initiators"];

                                foreach (XmlRpcStruct initiator in initiatorsArray)
                                {
                                    string id;
                                    id = (string)initiator["id"];
                                    Log4Sra("Promoted target " + tdPath + " is being exposed to host " + id + " with Host Name " + agId);
                                }
                            }
                        }
                        _outputString = _outputString + "</TargetDevices>\n";

                        _outputString = _outputString + "<StoragePorts>\n";

                        // When matching volumes yield no qualifying address, the reply is
                        // NoNetworkConnectionToTheDevice. By then Failover has run and
                        // SaveSessionId has been called.
                        if (iscsiIps.Count == 0)
                        {
                            QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.NoNetworkConnectionToTheDevice).ToString());
                            Log4Sra("Complete : failover completed with errors");
                            Output(_outputString);  // failover
                            qapi.Release();
                            return;
                        }
                        else
                        {
                            foreach (string iscsiip in iscsiIps)
                            {
                                // Every collected address is listed with type NFS, including those
                                // gathered for type 1 volumes, in the order they were collected.
                                _outputString = _outputString + "<StoragePort id=\"" + iscsiip + "\" type=\"NFS\" />\n";
                            }
                        }
                        _outputString = _outputString + "</StoragePorts>\n";
                    }

                    _outputString = _outputString + "</FailoverResults>\n";
                    _outputString = _outputString + "</Response>\n";
                    Output(_outputString);  // failover
                    qapi.Release();
                    return;
                }
                catch (Exception exp)
                {
                    // Failover has already been applied on the array at this point; only building
                    // the reply failed.
                    QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.FailedToCompleteResponseToFailover).ToString());

                    Log4Sra("Complete : failover completed with errors");
                    Output(_outputString);  // failover
                    ExceptionLog(exp.ToString());
                    qapi.Release();
                    return;
                }
            }
            catch (Exception exp)
            {
                // Reached for failures outside the inner handlers, for example a failed cast in
                // the result fields or a missing dictionary key in the port lookup.
                QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.MisicError).ToString());
                Log4Sra("Complete : failover completed with errors");
                Output(_outputString);  // failover
                ExceptionLog(exp.ToString());
            }
        }
    }
}
