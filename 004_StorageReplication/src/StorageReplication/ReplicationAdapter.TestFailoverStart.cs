/*
 * Runs one test-failover-start request against a storage array and writes the XML reply through
 * Output. The command XML is parsed into an XML-RPC struct of the array id, access groups with
 * their initiators, and target devices. A client is then connected through the management URL,
 * falling back to the URL in Opaques, and logged in with a session cached in qsra.xml before the
 * test failover is started. Network, pool and volume queries then pick the storage port IPs to
 * report, and the session is saved back. _outputString is the shared result buffer, and every
 * failure writes an error code into it and returns early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using CookComputing.XmlRpc;
using StorageReplication;
using System.IO;
using System.Security.Cryptography;
using ZENRATEC.RemoteAPI.XmlRpcClient;

namespace StorageReplication
{
    partial class ReplicationAdapter
    {
        /// <summary>
        /// Expects commandNode to hold Connections/Connection and TestFailoverStartParameters
        /// children, with the "ns" prefix bound in nsMgr; the result is never returned but sent
        /// through Output.
        /// </summary>
        private void testFailoverStart(XmlNode commandNode, XmlNamespaceManager nsMgr)
        {

            // Filled only if parsing finishes; it is later passed to StartTestFailover and read
            // again when logging initiators.
            XmlRpcStruct testFailoverStartParameters = new XmlRpcStruct();
            string managementUrl = "";
            string managementUrl2 = "";
            string userName = "";
            string passWord = "";
            try
            {
                try
                {
                    // A missing Connection element makes connectionNode null, and the resulting
                    // exception is handled by the parse catch below as a parse failure.
                    XmlNode connectionNode = commandNode.SelectSingleNode("ns:Connections/ns:Connection", nsMgr);
                    foreach (XmlNode childNode in connectionNode.ChildNodes)
                    {
                        switch (childNode.Name)
                        {
                            case "Addresses":
                                foreach (XmlNode secondChildNode in childNode.ChildNodes)
                                {
                                    // Only address children whose id attribute is ManagementURL
                                    // are kept; if several match, the last one wins, and a child
                                    // with no id attribute throws and ends as a parse failure.
                                    if (secondChildNode.Attributes.GetNamedItem("id").Value == "ManagementURL")
                                    {
                                        managementUrl = secondChildNode.InnerText;
                                    }
                                }
                                break;
                            case "Username":
                                userName = childNode.InnerText;
                                break;
                            case "Password":
                                passWord = childNode.InnerText;
                                break;
                            case "Opaques":
                                // The whole inner text of Opaques is treated as the secondary
                                // management URL used for fallback.
                                managementUrl2 = childNode.InnerText;
                                break;
                        }
                    }



                    XmlNode testFailoverStartParametersNode = commandNode.SelectSingleNode("ns:TestFailoverStartParameters", nsMgr);
                    // FirstChild.Value reads the text node of ArrayId, so an empty ArrayId element
                    // throws and is reported as a parse failure.
                    string arrayId = testFailoverStartParametersNode.SelectSingleNode("ns:ArrayId", nsMgr).FirstChild.Value;
                    XmlNode accessGroupsNode = testFailoverStartParametersNode.SelectSingleNode("ns:AccessGroups", nsMgr);
                    XmlNodeList accessGroupsNodeList = accessGroupsNode.SelectNodes("ns:AccessGroup", nsMgr);
                    List<XmlRpcStruct> accessGroups = new List<XmlRpcStruct>();

                    // Each access group becomes a struct with agId and an array of {type, id}
                    // initiator structs; a group with no initiators gets an empty array.
                    foreach (XmlNode accessGroupNode in accessGroupsNodeList)
                    {
                        string agId = accessGroupNode.Attributes.GetNamedItem("id").Value;
                        XmlNodeList initiatorsNodeList = accessGroupNode.SelectNodes("ns:Initiator", nsMgr);
                        List<XmlRpcStruct> initiators = new List<XmlRpcStruct>();
                        foreach (XmlNode initiatorNode in initiatorsNodeList)
                        {
                            XmlRpcStruct initiator = new XmlRpcStruct();
                            string type = initiatorNode.Attributes.GetNamedItem("type").Value;
                            string id = initiatorNode.Attributes.GetNamedItem("id").Value;
                            initiator["type"] = type;
                            initiator["id"] = id;
                            initiators.Add(initiator);
                        }
                        XmlRpcStruct accessGroup = new XmlRpcStruct();
                        accessGroup["agId"] = agId;
                        accessGroup["initiators"] = initiators.ToArray();
                        accessGroups.Add(accessGroup);
                    }

                    List<XmlRpcStruct> targetDevicesList = new List<XmlRpcStruct>();
                    XmlNode targetDevicesNode = testFailoverStartParametersNode.SelectSingleNode("ns:TargetDevices", nsMgr);
                    XmlNodeList targetDevicesNodeList = targetDevicesNode.SelectNodes("ns:TargetDevice", nsMgr);


                    // Each target device becomes a struct with tdPath, taken from the key
                    // attribute, and the ids of the access groups it lists.
                    foreach (XmlNode targetDeviceNode in targetDevicesNodeList)
                    {
                        string tdPath = targetDeviceNode.Attributes.GetNamedItem("key").Value;
                        XmlNode accessGroupsNode2 = targetDeviceNode.SelectSingleNode("ns:AccessGroups", nsMgr);
                        XmlNodeList accessGroupsNodeList2 = accessGroupsNode2.SelectNodes("ns:AccessGroup", nsMgr);
                        List<string> accessGroupsStr = new List<string>();

                        foreach (XmlNode accessGroupNode2 in accessGroupsNodeList2)
                        {
                            string agId = accessGroupNode2.Attributes.GetNamedItem("id").Value;
                            accessGroupsStr.Add(agId);
                        }

                        XmlRpcStruct targetDevice = new XmlRpcStruct();
                        targetDevice["tdPath"] = tdPath;
                        targetDevice["accessGroups"] = accessGroupsStr.ToArray();
                        targetDevicesList.Add(targetDevice);

                        // The path check only picks a log message; the struct sent to the array is
                        // the same whatever the path holds.
                        if (tdPath.IndexOf("/lun/") >= 0)
                        {
                            Log4Sra(tdPath + " is an iSCSI lun");
                        }
                        else if (tdPath.IndexOf("/share/") >= 0)
                        {
                            Log4Sra(tdPath + " is a NFS export");
                        }

                    }
                    testFailoverStartParameters["array"] = arrayId;
                    testFailoverStartParameters["accessGroups"] = accessGroups.ToArray();
                    testFailoverStartParameters["targetDevices"] = targetDevicesList.ToArray();
                }
                catch (Exception exception)
                {
                    // Any exception while reading the command, such as a missing element or
                    // attribute, ends the call with FailedToParseTestFailoverStart before any
                    // connection is made.
                    QSRAUtil.GenerateOutputError(ref _outputString, SraErrorCode.FailedToParseTestFailoverStart.ToString("D"));
                    Log4Sra("Complete : testFailoverStart completed with errors");
                    Output(_outputString);
                    ExceptionLog(exception.ToString());
                    return;
                }


                //Test failover start
                string newUrl = "";
                QRemoteApiClient.CONNECTION_TYPE connType;
                connType = default(QRemoteApiClient.CONNECTION_TYPE);
                int port = 0;
                string newUrl2 = "";
                QRemoteApiClient.CONNECTION_TYPE connType2;
                connType2 = default(QRemoteApiClient.CONNECTION_TYPE);
                int port2 = 0;
                bool usePrimaryUrl = true;
                string warningCodeStr = "";
                // An invalid primary URL stops the call, since no client exists yet and there is
                // nothing to release; a valid one is split into connection type, host and port.
                if (isVaildURL(managementUrl))
                {
                    splitURL(managementUrl, ref connType, ref newUrl, ref port);
                }
                else
                {

                    QSRAUtil.GenerateOutputError(ref _outputString, SraErrorCode.ManagementUrlNotValid.ToString("D"));
                    Log4Sra("Complete : testFailoverStart completed with errors");
                    Output(_outputString);
                    return;
                }

                // An empty or invalid secondary URL leaves newUrl2 empty, which turns off the
                // fallback attempt below.
                if (managementUrl2 == "")
                {
                    warningCodeStr += "<Warning code=\"1004\"/>\n";
                }
                else if (isVaildURL(managementUrl2))
                {
                    splitURL(managementUrl2, ref connType2, ref newUrl2, ref port2);
                }
                else
                {
                    warningCodeStr += "<Warning code=\"1003\"/>\n";
                }



                QRemoteApiClient client;
                XmlRpcStruct ret;
                // Client construction and Init run under _thisLock, so they never overlap with
                // other code that takes the same lock.
                lock (_thisLock)
                {
                    client = new QRemoteApiClient();
                    ret = client.Init(newUrl, port, connType, _sraTimeout);
                }

                // A negative clientID from Init means the connection failed.
                if ((int)ret["clientID"] < 0)
                {
                    lock (_thisLock)
                    {
                        // The retry only happens when a secondary host was parsed; otherwise ret
                        // keeps the primary failure and the check below reports it.
                        if (newUrl2.Length > 0)
                        {
                            ret = client.Init(newUrl2, port2, connType2, _sraTimeout);
                        }
                    }

                    // Set before the retry result is known; if the retry fails, the method
                    // returns, so usePrimaryUrl stays false only on the path where the secondary
                    // connection succeeded.
                    usePrimaryUrl = false;

                    if ((int)ret["clientID"] < 0)
                    {
                        int nasResultCode = (int)ret["resultCode"];

                        // Only ERROR_MISC_CONNECT_TYPE is reported as NasForcedSecureConnection;
                        // every other connect failure becomes StorageArrayNotReachable.
                        if (nasResultCode == QRemoteApiClient.ERROR_MISC_CONNECT_TYPE)
                        {
                            QSRAUtil.GenerateOutputError(ref _outputString, SraErrorCode.NasForcedSecureConnection.ToString("D"));
                        }
                        else
                        {
                            QSRAUtil.GenerateOutputError(ref _outputString, SraErrorCode.StorageArrayNotReachable.ToString("D"));
                        }
                        Log4Sra("Complete : testFailoverStart completed with errors");
                        Output(_outputString);
                        client.Release();
                        return;

                    }
                }




                String session = "";
                // The session cache is keyed by the URL actually connected, so sessions for the
                // primary and secondary hosts are stored separately.
                String connectUrl = usePrimaryUrl ? newUrl : newUrl2;
                if (File.Exists("qsra.xml"))
                {
                    // Without qsra.xml, the empty session string is passed to Login.
                    session = LoadSessionId("qsra.xml", connectUrl);
                }
                XmlRpcStruct login_response = client.Login(userName, passWord, session, _sraTimeout);
                // A negative resultCode from Login ends the call with AuthenticationFailed after
                // releasing the client.
                if ((int)login_response["resultCode"] < 0)
                {
                    QSRAUtil.GenerateOutputError(ref _outputString, SraErrorCode.AuthenticationFailed.ToString("D"));
                    Log4Sra("Complete : testFailoverStart completed with errors");
                    Output(_outputString);
                    client.Release();
                    return;
                }
                XmlRpcStruct dsTypeAndIP = new XmlRpcStruct();
                // The datastore type is always NFS here, and dsIP is the host part produced by
                // splitURL for whichever URL connected.
                dsTypeAndIP["dsType"] = "NFS";
                if (usePrimaryUrl)
                {
                    dsTypeAndIP["dsIP"] = newUrl;
                }
                else
                {
                    dsTypeAndIP["dsIP"] = newUrl2;
                    warningCodeStr += "<Warning code=\"1007\"/>\n";
                }
                XmlRpcStruct retStart = client.StartTestFailover(new XmlRpcStruct[] { dsTypeAndIP }, testFailoverStartParameters, false, _sraTimeout);
                if ((int)retStart["resultCode"] < 0)
                {
                    int nasResultCode = (int)retStart["resultCode"];
                    // Known negative result codes map to specific SRA errors; any other negative
                    // code becomes MisicError.
                    switch (nasResultCode)
                    {
                        case QRemoteApiClient.ERROR_MISC_AUTHENTICATION:
                            QSRAUtil.GenerateOutputError(ref _outputString, SraErrorCode.AuthenticationFailed.ToString("D"));
                            break;
                        case QRemoteApiClient.ERROR_MISC_CGI_NULL_RESPONSE:
                            QSRAUtil.GenerateOutputError(ref _outputString, SraErrorCode.TestFailoverStartFailed.ToString("D"));
                            break;
                        case QRemoteApiClient.ERROR_MISC_CGI_RESPONSE_NOT_SPECIFIC:
                            QSRAUtil.GenerateOutputError(ref _outputString, SraErrorCode.CGINotGetZENRATECSpecificResponse.ToString("D"));
                            break;
                        case Int32.MinValue + 781:
                            QSRAUtil.GenerateOutputError(ref _outputString, SraErrorCode.FailToCloneSnapshot.ToString("D"));
                            break;
                        case Int32.MinValue + 1280:
                            QSRAUtil.GenerateOutputError(ref _outputString, SraErrorCode.FailoverTestAlreadyExecuted.ToString("D"));
                            break;
                        case Int32.MinValue + 1281:
                            QSRAUtil.GenerateOutputError(ref _outputString, SraErrorCode.TargetDeviceNotExist.ToString("D"));
                            break;
                        default:
                            QSRAUtil.GenerateOutputError(ref _outputString, SraErrorCode.MisicError.ToString("D"));
                            break;
                    }
                    Log4Sra("Complete : testFailoverStart completed with errors");
                    Output(_outputString);
                    client.Release();
                    return;
                }


                // Maps an interface slot id to its usable IPv4 addresses; every slot gets an entry
                // even when none of its addresses pass the filter, so later lookups of seen slots
                // find an empty list rather than failing.
                Dictionary<int, List<string>> intToIpDic = new Dictionary<int, List<string>>();
                XmlRpcStruct retNetwork = client.GetNetworkInfo(false, _sraTimeout);
                object[] portConfig = (object[])retNetwork["nasIPv4Ports"];
                foreach (XmlRpcStruct port4 in portConfig)
                {
                    int nasNicSlotId = (int)port4["interfaceSoltID"];
                    string nicStatus = (string)port4["status"];
                    string nicIp = (string)port4["ip"];
                    string nicName = (string)port4["interfaceName"];
                    if (!intToIpDic.ContainsKey(nasNicSlotId))
                    {
                        List<string> ipList = new List<string>();
                        intToIpDic.Add(nasNicSlotId, ipList);
                    }
                    if (nicIp != "0.0.0.0" && nicStatus == "1" && nicName != "em0")
                    {
                        intToIpDic[nasNicSlotId].Add(nicIp);
                    }
                }


                // Pool owner SCA maps to 0 and SCB to 1, and these numbers are then used as slot
                // keys into intToIpDic; pools with any other owner are left out, and a repeated
                // pool name makes Add throw into the outer catch.
                Dictionary<string, int> poolIdAndSpcDic = new Dictionary<string, int>();
                XmlRpcStruct retPool = client.GetPoolList(false, _sraTimeout);
                object[] poolList = (object[])retPool["poolList"];
                foreach (XmlRpcStruct pool in poolList)
                {
                    string nasPoolName = (string)pool["poolName"];
                    string nasPoolOwner = (string)pool["poolOwner"];
                    switch (nasPoolOwner)
                    {
                        case "SCA":
                            poolIdAndSpcDic.Add(nasPoolName, 0);
                            break;
                        case "SCB":
                            poolIdAndSpcDic.Add(nasPoolName, 1);
                            break;
                    }
                }


                List<string> targetDeviceIdList = new List<string>();
                object[] tds = (object[])retStart["targetDevices"];
                foreach (XmlRpcStruct td in tds)
                {
                    // For example, a snapshotPath of "/a/b/c" splits into "", "a", "b", "c", so
                    // index 2 yields "b", which is later compared with volume labels.
                    string snapShotName = (string)td["snapshotPath"];
                    string[] snapShotArr = snapShotName.Split(new Char[] { '/' });
                    targetDeviceIdList.Add(snapShotArr[2]);
                }



                List<int> spcList = new List<int>();
                List<string> ipList2 = new List<string>();

                // volsInfo is read as a struct keyed by index strings, and its Keys are walked by
                // position to reach each volume.
                XmlRpcStruct retVol = client.GetVolsInfo(new object[] { 0 }, false, _sraTimeout);
                XmlRpcStruct volList = (XmlRpcStruct)retVol["volsInfo"];
                ArrayList keys = (ArrayList)volList.Keys;
                for (int i = 0; i < volList.Count; i++)
                {
                    string nasIndex = (string)keys[i];
                    XmlRpcStruct vol = (XmlRpcStruct)volList[nasIndex];

                    string nasVolLabel = (string)vol["volLabel"];
                    string nasPoolID = (string)vol["poolID"];
                    int nasVolType = (int)vol["volType"];

                    // Only volumes whose label matches an id taken from a started snapshot add
                    // storage ports.
                    if (targetDeviceIdList.Contains(nasVolLabel))
                    {
                        switch (nasVolType)
                        {
                            // For volume type 1, the pool owner picks a single slot. Two volumes
                            // in an SCA pool add slot 0's IPs once, because spcList records slots
                            // already added and continue skips to the next volume. An unknown
                            // poolID throws KeyNotFoundException into the outer catch.
                            case 1:
                                int spc = poolIdAndSpcDic[nasPoolID];
                                if (spcList.Contains(spc))
                                    continue;
                                spcList.Add(spc);
                                foreach (string ip in intToIpDic[spc])
                                {
                                    ipList2.Add(ip);
                                }
                                break;
                            // For volume type 3, slots 0 through Count-1 of intToIpDic are all
                            // added unless already present; other volume types add nothing.
                            case 3:
                                for (int spc2 = 0; spc2 < intToIpDic.Count; spc2++)
                                {
                                    if (spcList.Contains(spc2))
                                        continue;
                                    spcList.Add(spc2);
                                    foreach (string ip in intToIpDic[spc2])
                                    {
                                        ipList2.Add(ip);
                                    }
                                }
                                break;
                        }
                    }
                }



                // Saved only after every array query has succeeded, keyed by the same connectUrl
                // used when loading.
                SaveSessionId("qsra.xml", session, connectUrl, client);

                try
                {
                    // Starting from a fresh string means the reply contains only this response,
                    // whatever _outputString held before.
                    _outputString = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n";
                    _outputString += "<Response xmlns=\"http://www.vmware.com/srm/sra/v2\">\n";
                    _outputString += "<TestFailoverStartResults>\n";
                    // With no target devices returned, the reply is an empty
                    // TestFailoverStartResults and the storage port check is skipped.
                    if (tds.Length != 0)
                    {
                        _outputString += "<TargetDevices>\n";
                        foreach (XmlRpcStruct td in tds)
                        {
                            string snapShotType = (string)td["tdType"];
                            string snapShotTdPath = (string)td["tdPath"];
                            string snapShotIdentity = (string)td["snapshotPath"];
                            string snapShotIdentityFullString = (string)td["snapshotIdentity"];
                            string snapShotRecoveryPointID = (string)td["recoveryPointId"];
                            string snapShotRecoveryPointTime = (string)td["recoveryPointTime"];
                            _outputString += "<TargetDevice key=\"" + snapShotTdPath + "\">\n";
                            _outputString += "<Snapshot id=\"" + snapShotIdentity + "\">\n";
                            _outputString += "<Identity>\n";
                            // NFS snapshots report NfsName, iSCSI snapshots report a Wwn built by
                            // splitwwn, and any other type leaves Identity empty.
                            if (snapShotType == "NFS")
                            {
                                _outputString += "<NfsName>" + snapShotIdentityFullString + "</NfsName>\n";
                            }
                            else if (snapShotType == "iSCSI")
                            {
                                string wwnStr = splitwwn(snapShotIdentityFullString);
                                _outputString += "<Wwn>" + wwnStr + "</Wwn>\n";
                            }


                            _outputString += "</Identity>\n";
                            _outputString += "<RecoveryPoint id=\"" + snapShotRecoveryPointID + "\">\n";
                            _outputString += "<Time>" + snapShotRecoveryPointTime + "</Time>\n";
                            _outputString += "</RecoveryPoint>\n";
                            _outputString += "</Snapshot>\n";
                            _outputString += "</TargetDevice>\n";
                            Log4Sra("Replica of " + snapShotTdPath + " with Snapshot id : " + snapShotIdentity + " is being cloned from Recovery Point : [" + snapShotRecoveryPointID + "]");
                            Log4Sra("Snapshot copy " + snapShotIdentityFullString + " has attributes: [r/w]");


                            // Every initiator of every requested access group is logged once for
                            // each target device, so the number of log lines is devices times
                            // initiators.
                            object[] ags = (object[])testFailoverStartParameters["accessGroups"];
                            foreach (XmlRpcStruct ag in ags)
                            {
                                string agId = (string)ag["agId"];
                                object[] initiators = (object[])ag["initiators"];
                                foreach (XmlRpcStruct initiator in initiators)
                                {
                                    string initiatorID = (string)initiator["id"];
                                    Log4Sra("Snapshot copy " + snapShotIdentityFullString + " is being exposed to host " + initiatorID + " with Host Name " + agId);
                                }
                            }

                        }
                        _outputString += "</TargetDevices>\n";
                        _outputString += "<StoragePorts>\n";
                        // When no storage IPs were collected, the target device XML already built
                        // is thrown away and replaced by a NoNetworkConnectionToTheDevice error
                        // response.
                        if (ipList2.Count == 0)
                        {
                            _outputString = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n";
                            _outputString += "<Response xmlns=\"http://www.vmware.com/srm/sra/v2\">\n";
                            _outputString += "<Error code =\"" + SraErrorCode.NoNetworkConnectionToTheDevice.ToString("D") + "\"/>";
                            _outputString += "</Response>";
                            Output(_outputString);
                            client.Release();
                            return;
                        }

                        foreach (string ip in ipList2)
                        {
                            // Every collected IP is reported as an NFS storage port, in the order
                            // slots were added.
                            _outputString += "<StoragePort id=\"" + ip + "\" type=\"NFS\" />\n";
                        }
                        _outputString += "</StoragePorts>\n";
                    }

                    _outputString += "</TestFailoverStartResults>\n";
                    _outputString += "</Response>\n";

                    Output(_outputString);
                    client.Release();
                    return;
                }
                catch (Exception exception)
                {
                    // Exceptions while building the reply, such as a failed cast of a field in the
                    // returned structs, report FailedToCompleteResponseToTestFailoverStart.
                    QSRAUtil.GenerateOutputError(ref _outputString, SraErrorCode.FailedToCompleteResponseToTestFailoverStart.ToString("D"));
                    Log4Sra("Complete : testFailoverStart completed with errors");
                    Output(_outputString);
                    ExceptionLog(exception.ToString());
                    client.Release();
                    return;
                }
            }
            catch (Exception exception)
            {
                // Handles exceptions not caught earlier, including failures in the network, pool
                // and volume queries, and reports MisicError.
                QSRAUtil.GenerateOutputError(ref _outputString, SraErrorCode.MisicError.ToString("D"));
                Log4Sra("Complete : testFailoverStart completed with errors");
                Output(_outputString);
                ExceptionLog(exception.ToString());
            }

        }
    }
}
