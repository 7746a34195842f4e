/*
 * Carries out two replication commands, reverse and prepare-restore, each read from an XML command
 * node and sent to a storage array through an XML-RPC client. Each method parses the connection
 * block and the per-device replication settings into XmlRpcStruct parameters. It then validates
 * and splits the management URL and the optional Opaques URL, and creates a client under
 * _thisLock, trying the management address first and the Opaques address second. After a login
 * that reuses any session id cached in qsra.xml for the connected address, it makes the remote
 * call, saves the session id, and writes an XML response or error code through _outputString and
 * Output. The explicit failure and success returns after the client exists call Release on it.
 */
using CookComputing.XmlRpc;
using ZENRATEC.RemoteAPI.XmlRpcClient;
using System;
using System.Collections.Generic;
using System.Xml;

namespace StorageReplication
{
    internal partial class ReplicationAdapter
    {
        /// <summary>
        /// Results leave only through _outputString and Output, never through a return value. Each
        /// numbered failure writes an error code and logs completion with errors. The outer catch
        /// turns any exception not handled by the two inner blocks into the MisicError code.
        /// </summary>
        private void reverseReplication(XmlNode commandNode, XmlNamespaceManager nsMgr)
        {
            try
            {
                // These values stay empty when the matching child element is absent. An empty
                // Opaques value is not fatal and only queues warning 1004 further down.
                var srmURL = "";
                var datastoreorSS_URL = "";
                var username = "";
                var passwd = "";
                var reversereplicationParams = new XmlRpcStruct();
                // Inner parse block. Any exception raised here is reported as
                // FailedToParseReverseReplication instead of the generic code, for example a
                // missing ArrayId element or a Device without an id attribute.
                try
                {
                    // Only the first Connection element is read. Its children are matched on
                    // node.Name, which includes any prefix, so elements whose names match no case
                    // are ignored.
                    var connectionNode = commandNode.SelectSingleNode("ns:Connections/ns:Connection", nsMgr);
                    foreach (XmlNode node in connectionNode.ChildNodes)
                    {
                        switch (node.Name)
                        {
                            case "Addresses":
                                // If several address children carry id ManagementURL, the last one
                                // wins. A child with no id attribute makes GetNamedItem return
                                // null, and the throw lands in the parse catch.
                                foreach (XmlNode addrnode in node.ChildNodes)
                                {
                                    if (addrnode.Attributes.GetNamedItem("id").Value == "ManagementURL")
                                    {
                                        srmURL = addrnode.InnerText;
                                    }
                                }
                                break;
                            case "Username":
                                username = node.InnerText;
                                break;
                            case "Password":
                                passwd = node.InnerText;
                                break;
                            case "Opaques":
                                // The whole inner text of Opaques is taken as the secondary URL.
                                // That URL is used only when the management address cannot be
                                // reached.
                                datastoreorSS_URL = node.InnerText;
                                break;
                        }
                    }

                    // ArrayId and PeerArrayId are read as the value of their first child. A
                    // missing or empty element has no such child, so the null dereference goes to
                    // the parse catch.
                    var reverseReplicationNode = commandNode.SelectSingleNode("ns:ReverseReplicationParameters", nsMgr);
                    var arrayid = reverseReplicationNode.SelectSingleNode("ns:ArrayId", nsMgr).FirstChild.Value;
                    var peerarrayid = reverseReplicationNode.SelectSingleNode("ns:PeerArrayId", nsMgr).FirstChild.Value;

                    List<XmlRpcStruct> devices = new List<XmlRpcStruct>();
                    // Each Device becomes one struct with keys dPath, taken from its id attribute,
                    // and rpSets. rpSets stays an empty struct when the device has no
                    // ReplicationSetting.
                    XmlNodeList deviceNodeList = reverseReplicationNode.SelectNodes("ns:Devices/ns:Device", nsMgr);
                    foreach (XmlNode node in deviceNodeList)
                    {
                        XmlRpcStruct device = new XmlRpcStruct();
                        XmlRpcStruct repSetting = new XmlRpcStruct();
                        var deviceId = node.Attributes.GetNamedItem("id").Value;
                        var replicationSettingNode = node.SelectSingleNode("ns:ReplicationSettings/ns:ReplicationSetting", nsMgr);

                        if (replicationSettingNode != null)
                        {
                            var nextNode = replicationSettingNode.FirstChild;
                            {
                                // The ns1 prefix is bound to the namespace URI of the setting's
                                // first child. The SnapsyncScheduleInfo lookups therefore resolve
                                // in whichever namespace the request used for that content. A
                                // setting with no child throws here.
                                nsMgr.AddNamespace("ns1", nextNode.NamespaceURI);
                                var ss_schedule_info_node = replicationSettingNode.SelectSingleNode("ns1:SnapsyncScheduleInfo", nsMgr);
                                // ReplicatedDevice and SourceDevice are required. If
                                // SnapsyncScheduleInfo or either child is missing or empty, the
                                // null dereference sends control to the parse catch.
                                var rp_device = ss_schedule_info_node.SelectSingleNode("ns1:ReplicatedDevice", nsMgr).FirstChild.Value;
                                var sr_device = ss_schedule_info_node.SelectSingleNode("ns1:SourceDevice", nsMgr).FirstChild.Value;
                                repSetting["rpDevice"] = rp_device;
                                repSetting["srDevice"] = sr_device;
                                var scheduleRule = ss_schedule_info_node.SelectSingleNode("ns1:Schedule", nsMgr);
                                // Schedule is optional, but when it is present all five attributes
                                // must exist. The values are forwarded as strings with no range or
                                // format checks.
                                if (scheduleRule != null)
                                {
                                    var scheduleType = scheduleRule.Attributes.GetNamedItem("type").Value;
                                    var DperM = scheduleRule.Attributes.GetNamedItem("days_of_month").Value;
                                    var DperW = scheduleRule.Attributes.GetNamedItem("days_of_week").Value;
                                    var hrs = scheduleRule.Attributes.GetNamedItem("hours").Value;
                                    var mins = scheduleRule.Attributes.GetNamedItem("minutes").Value;
                                    repSetting["scheduleType"] = scheduleType;
                                    repSetting["DperM"] = DperM;
                                    repSetting["DperW"] = DperW;
                                    repSetting["hrs"] = hrs;
                                    repSetting["mins"] = mins;
                                }
                            }
                        }
                        device["rpSets"] = repSetting;
                        device["dPath"] = deviceId;
                        devices.Add(device);

                        // The path segment only chooses a log line. A device whose path contains
                        // neither /lun/ nor /share/ is still sent, just not logged.
                        if (deviceId.IndexOf("/lun/") >= 0)
                        {
                            Log4Sra(deviceId + " is an iSCSI lun");
                        }
                        else if (deviceId.IndexOf("/share/") >= 0)
                        {
                            Log4Sra(deviceId + " is a NFS export");
                        }
                    }
                    // With no Device elements, devices is an empty array and the remote call is
                    // still made.
                    reversereplicationParams["array"] = arrayid;
                    reversereplicationParams["peerArray"] = peerarrayid;
                    reversereplicationParams["devices"] = devices.ToArray();
                }
                catch (Exception ex)
                {
                    QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.FailedToParseReverseReplication.ToString("D"));
                    Log4Sra("Complete : reverseReplication completed with errors");
                    Output(_outputString);
                    ExceptionLog(ex.ToString());
                    return;
                }

                // Connection parts default to HTTP and port 0 until splitURL fills them. The
                // datastore parts keep these defaults and an empty address whenever the Opaques
                // URL is empty or invalid.
                var controlurl = "";
                QRemoteApiClient.CONNECTION_TYPE controlstype = QRemoteApiClient.CONNECTION_TYPE.HTTP;
                int controlsport = 0;
                var datastoreurl = "";
                QRemoteApiClient.CONNECTION_TYPE datastoretype = QRemoteApiClient.CONNECTION_TYPE.HTTP;
                int datastoreport = 0;
                string warnings = "";
                //  Check URL valid
                if (isVaildURL(srmURL))
                {
                    // splitURL fills the connection type, address and port through ref parameters.
                    // controlurl is both the address tried first and the dsIP sent to the array
                    // when that connection succeeds.
                    splitURL(srmURL, ref controlstype, ref controlurl, ref controlsport);
                }
                else
                {
                    QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.ManagementUrlNotValid.ToString("D"));
                    Log4Sra("Complete : reverseReplication completed with errors");
                    Output(_outputString);
                    return;
                }

                // Example: with an empty Opaques value, warning 1004 is queued and datastoreurl
                // stays empty. The fallback Init below is then skipped, so a management failure
                // ends the command.
                if (datastoreorSS_URL == "")
                {
                    warnings += @"<Warning code=""1004""/>" + "\n";
                }
                else if (isVaildURL(datastoreorSS_URL))
                {
                    splitURL(datastoreorSS_URL, ref datastoretype, ref datastoreurl, ref datastoreport);
                }
                else
                {
                    warnings += @"<Warning code=""1003""/>" + "\n";
                }

                //  Connect to control url first, if fail, connect to ds url, change to preferred IP for following calls
                var nasIp_connected = true;

                QRemoteApiClient qapic;
                XmlRpcStruct loginResult;
                // The client is created and initialised under _thisLock, the same lock the other
                // method in this file takes. Only the Init calls run inside it; Login and the
                // replication call run without the lock.
                lock (_thisLock)
                {
                    qapic = new QRemoteApiClient();
                    loginResult = qapic.Init(controlurl, controlsport, controlstype, _sraTimeout);
                }
                // A negative clientID marks a failed Init. If datastoreurl is empty, no second
                // Init happens. loginResult then keeps the first failure, and its resultCode picks
                // the error code.
                if ((int)loginResult["clientID"] < 0)
                {
                    //  Connect to control url failed, connect to ds url
                    lock (_thisLock)
                    {
                        if (datastoreurl.Length > 0)
                        {
                            loginResult = qapic.Init(datastoreurl, datastoreport, datastoretype, _sraTimeout);
                        }
                    }
                    // This flag is cleared even when the second Init succeeds. From here on, the
                    // session key, dsIP and warning 1007 follow the datastore address.
                    nasIp_connected = false;
                    if ((int)loginResult["clientID"] < 0)
                    {
                        int resultCode = (int)loginResult["resultCode"];
                        // Only ERROR_MISC_CONNECT_TYPE maps to NasForcedSecureConnection. Every
                        // other failure code is reported as StorageArrayNotReachable.
                        if (resultCode == QRemoteApiClient.ERROR_MISC_CONNECT_TYPE)
                        {
                            QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.NasForcedSecureConnection.ToString("D"));
                        }
                        else
                        {
                            QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.StorageArrayNotReachable.ToString("D"));
                        }
                        Log4Sra("Complete : reverseReplication completed with errors");
                        Output(_outputString);
                        qapic.Release();
                        return;
                    }
                }

                //  Login, using session id if it exists
                string sessionid = "";
                // Session ids are cached per address in qsra.xml, resolved against the working
                // directory. When the file is missing, Login gets an empty id.
                var nasip = nasIp_connected ? controlurl : datastoreurl;
                if (System.IO.File.Exists("qsra.xml"))
                {
                    sessionid = LoadSessionId("qsra.xml", nasip);
                }

                // Login gets both the credentials and any cached session id. A negative resultCode
                // is reported as AuthenticationFailed.
                var loginStruct = qapic.Login(username, passwd, sessionid, _sraTimeout);
                if ((int)loginStruct["resultCode"] < 0)
                {
                    QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.AuthenticationFailed.ToString("D"));
                    Log4Sra("Complete : reverseReplication completed with errors");
                    Output(_outputString);
                    qapic.Release();
                    return;
                }
                // One datastore descriptor is sent, always typed NFS, naming the address that
                // actually connected. Using the fallback address queues warning 1007.
                var paraStruct = new XmlRpcStruct();
                paraStruct["dsType"] = "NFS";
                if (nasIp_connected)
                {
                    paraStruct["dsIP"] = controlurl;
                }
                else
                {
                    paraStruct["dsIP"] = datastoreurl;
                    warnings += @"<Warning code=""1007""/>" + "\n";
                }

                var datastore = new object[] { paraStruct };


                var result = qapic.ReverseReplication(datastore, reversereplicationParams, false, _sraTimeout);
                // Any negative resultCode ends the command before the session is saved.
                // RES_ERR_ALREADY_EXIST becomes warning 1013 rather than an error code, but it is
                // still logged as completed with errors.
                if ((int)result["resultCode"] < 0)
                {
                    int resultCode = (int)result["resultCode"];
                    if (resultCode == (int)ZENRATEC.RemoteAPI.XmlRpcClient.ControlProtocol.nas_result.RES_ERR_ALREADY_EXIST)
                    {
                        QSRAUtil.GenerateOutputWarning(ref _outputString, "1013");
                    }
                    else
                    {
                        QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.ReverseReplicationFailed.ToString("D"));
                    }
                    Log4Sra("Complete : reverseReplication completed with errors");
                    Output(_outputString);
                    qapic.Release();
                    return;
                }

                // The session id is saved only after a successful remote call, keyed by the
                // connected address, so later commands to that address can pass it to Login.
                SaveSessionId("qsra.xml", sessionid, nasip, qapic);
                // Response building has its own catch. A missing devices array, a row that is not
                // an XmlRpcStruct, or a dPath, dType or reverseState of the wrong type throws
                // there and is reported as FailedToCompleteResponseToReverseReplication.
                try
                {
                    _outputString = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n";
                    _outputString += "<Response xmlns=\"http://www.vmware.com/srm/sra/v2\">\n";
                    _outputString += "<ReverseReplicationResults>\n";

                    var resultlist = (object[])result["devices"];
                    // An empty devices array gives a results element with no Devices child, and
                    // that still counts as success.
                    if (resultlist.Length != 0)
                    {
                        _outputString += "<Devices>\n";
                        foreach (XmlRpcStruct row in resultlist)
                        {
                            var dPath = (string)row["dPath"];
                            var dType = (string)row["dType"];
                            var reverseState = (string)row["reverseState"];
                            _outputString += "<Device id=\"" + dPath + "\">\n";
                            // Only reverseState "1" counts as success. Any other value throws away
                            // everything built so far and replaces _outputString with a response
                            // holding just the ReveseSnapsyncFailed error. Earlier successful
                            // devices and queued warnings are then not reported.
                            if (reverseState == "1")
                            {
                                _outputString += "<Success></Success>\n";
                            }
                            else
                            {
                                _outputString = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n";
                                _outputString += "<Response xmlns=\"http://www.vmware.com/srm/sra/v2\">\n";
                                _outputString += "<Error code =\"" + ReplicationAdapter.SraErrorCode.ReveseSnapsyncFailed.ToString("D") + "\"/>";
                                _outputString += "</Response>";
                                Log4Sra("Complete : reverseReplication completed with errors");
                                Output(_outputString);
                                qapic.Release();
                                return;
                            }
                            _outputString += "</Device>\n";
                            Log4Sra("The snapsync job of " + dPath + " is being reversed");
                        }
                        _outputString += "</Devices>\n";
                    }

                    _outputString += "</ReverseReplicationResults>\n";
                    // Queued warnings are written only on full success, as a Warnings element
                    // placed after the results element.
                    if (warnings != "")
                    {
                        _outputString += "\t<Warnings>\n";
                        _outputString += warnings;
                        _outputString += "\t</Warnings>\n";
                    }
                    _outputString += "</Response>\n";
                    Output(_outputString);
                    qapic.Release();
                    return;
                }
                catch (Exception ex)
                {
                    QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.FailedToCompleteResponseToReverseReplication.ToString("D"));
                    Log4Sra("Complete : reverseReplication completed with errors");
                    Output(_outputString);
                    ExceptionLog(ex.ToString());
                    qapic.Release();
                    return;
                }
            }
            catch (Exception ex)
            {
                // This catch is reached by exceptions outside the two inner blocks, for example
                // from splitURL, Init, Login, the remote call or SaveSessionId.
                QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.MisicError.ToString("D"));
                Log4Sra("Complete : reverseReplication completed with errors");
                Output(_outputString);
                ExceptionLog(ex.ToString());
            }
        }

        /// <summary>
        /// Follows the same parse, connect, login, call and save sequence as reverseReplication. It
        /// reads PrepareRestoreReplicationParameters and calls PrepareRestoreReplication on the
        /// client. Parse failures map to FailedToParsePrepareRestoreReplication, and response
        /// failures map to FailedToCompleteResponseToPrepareRestoreReplication.
        /// </summary>
        private void prepareRestoreReplication(XmlNode commandNode, XmlNamespaceManager nsMgr)
        {
            try
            {
                var srmURL = "";
                var datastoreorSS_URL = "";
                var username = "";
                var passwd = "";
                var preparerestorereplicationParams = new XmlRpcStruct();
                try
                {
                    var connectionNode = commandNode.SelectSingleNode("ns:Connections/ns:Connection", nsMgr);
                    foreach (XmlNode node in connectionNode.ChildNodes)
                    {
                        switch (node.Name)
                        {
                            case "Addresses":
                                foreach (XmlNode addrnode in node.ChildNodes)
                                {
                                    if (addrnode.Attributes.GetNamedItem("id").Value == "ManagementURL")
                                    {
                                        srmURL = addrnode.InnerText;
                                    }
                                }
                                break;
                            case "Username":
                                username = node.InnerText;
                                break;
                            case "Password":
                                passwd = node.InnerText;
                                break;
                            case "Opaques":
                                datastoreorSS_URL = node.InnerText;
                                break;
                        }
                    }

                    // The same rules hold as for the reverse command: ArrayId, PeerArrayId and
                    // each Device id are required, and a missing one throws into the parse catch
                    // above.
                    var preparerestoreReplicationNode = commandNode.SelectSingleNode("ns:PrepareRestoreReplicationParameters", nsMgr);
                    var arrayid = preparerestoreReplicationNode.SelectSingleNode("ns:ArrayId", nsMgr).FirstChild.Value;
                    var peerarrayid = preparerestoreReplicationNode.SelectSingleNode("ns:PeerArrayId", nsMgr).FirstChild.Value;

                    List<XmlRpcStruct> devices = new List<XmlRpcStruct>();
                    XmlNodeList deviceNodeList = preparerestoreReplicationNode.SelectNodes("ns:Devices/ns:Device", nsMgr);
                    foreach (XmlNode node in deviceNodeList)
                    {
                        XmlRpcStruct device = new XmlRpcStruct();
                        XmlRpcStruct repSetting = new XmlRpcStruct();
                        var deviceId = node.Attributes.GetNamedItem("id").Value;
                        var replicationSettingNode = node.SelectSingleNode("ns:ReplicationSettings/ns:ReplicationSetting", nsMgr);

                        if (replicationSettingNode != null)
                        {
                            var nextNode = replicationSettingNode.FirstChild;
                            {
                                // The ns1 binding and the SnapsyncScheduleInfo, ReplicatedDevice
                                // and SourceDevice requirements match the reverse command. The
                                // optional Schedule needs all five attributes when present.
                                nsMgr.AddNamespace("ns1", nextNode.NamespaceURI);
                                var ss_schedule_info_node = replicationSettingNode.SelectSingleNode("ns1:SnapsyncScheduleInfo", nsMgr);
                                var rp_device = ss_schedule_info_node.SelectSingleNode("ns1:ReplicatedDevice", nsMgr).FirstChild.Value;
                                var sr_device = ss_schedule_info_node.SelectSingleNode("ns1:SourceDevice", nsMgr).FirstChild.Value;
                                repSetting["rpDevice"] = rp_device;
                                repSetting["srDevice"] = sr_device;
                                var scheduleRule = ss_schedule_info_node.SelectSingleNode("ns1:Schedule", nsMgr);
                                if (scheduleRule != null)
                                {
                                    var scheduleType = scheduleRule.Attributes.GetNamedItem("type").Value;
                                    var DperM = scheduleRule.Attributes.GetNamedItem("days_of_month").Value;
                                    var DperW = scheduleRule.Attributes.GetNamedItem("days_of_week").Value;
                                    var hrs = scheduleRule.Attributes.GetNamedItem("hours").Value;
                                    var mins = scheduleRule.Attributes.GetNamedItem("minutes").Value;
                                    repSetting["scheduleType"] = scheduleType;
                                    repSetting["DperM"] = DperM;
                                    repSetting["DperW"] = DperW;
                                    repSetting["hrs"] = hrs;
                                    repSetting["mins"] = mins;
                                }
                            }
                        }
                        device["rpSets"] = repSetting;
                        device["dPath"] = deviceId;
                        devices.Add(device);

                        if (deviceId.IndexOf("/lun/") >= 0)
                        {
                            Log4Sra(deviceId + " is an iSCSI lun");
                        }
                        else if (deviceId.IndexOf("/share/") >= 0)
                        {
                            Log4Sra(deviceId + " is a NFS export");
                        }
                    }
                    preparerestorereplicationParams["array"] = arrayid;
                    preparerestorereplicationParams["peerArray"] = peerarrayid;
                    preparerestorereplicationParams["devices"] = devices.ToArray();
                }
                catch (Exception ex)
                {
                    QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.FailedToParsePrepareRestoreReplication.ToString("D"));
                    Log4Sra("Complete : prepareRestoreReplication completed with errors");
                    Output(_outputString);
                    ExceptionLog(ex.ToString());
                    return;
                }

                var controlurl = "";
                QRemoteApiClient.CONNECTION_TYPE controlstype = QRemoteApiClient.CONNECTION_TYPE.HTTP;
                int controlsport = 0;
                var datastoreurl = "";
                QRemoteApiClient.CONNECTION_TYPE datastoretype = QRemoteApiClient.CONNECTION_TYPE.HTTP;
                int datastoreport = 0;
                string warnings = "";
                //  Check URL valid
                if (isVaildURL(srmURL))
                {
                    splitURL(srmURL, ref controlstype, ref controlurl, ref controlsport);
                }
                else
                {
                    // An invalid management URL ends the command with ManagementUrlNotValid before
                    // any client is created, so there is nothing to release.
                    QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.ManagementUrlNotValid.ToString("D"));
                    Output(_outputString);
                    return;
                }

                // Warnings 1003 and 1004 are queued as in the reverse command. They also decide
                // whether the fallback Init is possible, because datastoreurl stays empty unless
                // this URL is valid.
                if (datastoreorSS_URL == "")
                {
                    warnings += @"<Warning code=""1004""/>" + "\n";
                }
                else if (isVaildURL(datastoreorSS_URL))
                {
                    splitURL(datastoreorSS_URL, ref datastoretype, ref datastoreurl, ref datastoreport);
                }
                else
                {
                    warnings += @"<Warning code=""1003""/>" + "\n";

                }

                //  Connect to control url first, if fail, connect to ds url, change to preferred IP for following calls
                var nasIp_connected = true;
                QRemoteApiClient qapic;
                XmlRpcStruct loginResult;
                lock (_thisLock)
                {
                    qapic = new QRemoteApiClient();
                    loginResult = qapic.Init(controlurl, controlsport, controlstype, _sraTimeout);
                }
                // If the management Init fails, the Opaques address is tried only when it was
                // parsed. The result code of the last attempt picks between
                // NasForcedSecureConnection and StorageArrayNotReachable.
                if ((int)loginResult["clientID"] < 0)
                {
                    //  Connect to control url failed, connect to ds url
                    lock (_thisLock)
                    {
                        if (datastoreurl.Length > 0)
                        {
                            loginResult = qapic.Init(datastoreurl, datastoreport, datastoretype, _sraTimeout);
                        }
                    }
                    nasIp_connected = false;
                    if ((int)loginResult["clientID"] < 0)
                    {
                        int resultCode = (int)loginResult["resultCode"];
                        if (resultCode == QRemoteApiClient.ERROR_MISC_CONNECT_TYPE)
                        {
                            QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.NasForcedSecureConnection.ToString("D"));
                        }
                        else
                        {
                            QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.StorageArrayNotReachable.ToString("D"));
                        }
                        Log4Sra("Complete : prepareRestoreReplication completed with errors");
                        Output(_outputString);
                        qapic.Release();
                        return;
                    }
                }

                //  Login, using session id if it exists
                string sessionid = "";
                // The session cache key follows whichever address connected, matching the key
                // SaveSessionId uses after success.
                var nasip = nasIp_connected ? controlurl : datastoreurl;
                if (System.IO.File.Exists("qsra.xml"))
                {
                    sessionid = LoadSessionId("qsra.xml", nasip);
                }

                var loginStruct = qapic.Login(username, passwd, sessionid, _sraTimeout);
                if ((int)loginStruct["resultCode"] < 0)
                {
                    QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.AuthenticationFailed.ToString("D"));
                    Log4Sra("Complete : prepareRestoreReplication completed with errors");
                    Output(_outputString);
                    qapic.Release();
                    return;
                }

                var paraStruct = new XmlRpcStruct();
                paraStruct["dsType"] = "NFS";
                if (nasIp_connected)
                {
                    paraStruct["dsIP"] = controlurl;
                }
                else
                {
                    paraStruct["dsIP"] = datastoreurl;
                    warnings += @"<Warning code=""1007""/>" + "\n";
                }

                var datastore = new object[] { paraStruct };
                // Every negative resultCode here maps to PrepareRestoreReplicationFailed. Unlike
                // the reverse command, no result code is downgraded to a warning.
                var result = qapic.PrepareRestoreReplication(datastore, preparerestorereplicationParams, false, _sraTimeout);
                if ((int)result["resultCode"] < 0)
                {
                    QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.PrepareRestoreReplicationFailed.ToString("D"));
                    Log4Sra("Complete : prepareReverseReplication completed with errors");
                    Output(_outputString);
                    qapic.Release();
                    return;
                }

                // The session id is stored only once the call has succeeded, before the response
                // is built, so a later response-building failure still leaves it cached.
                SaveSessionId("qsra.xml", sessionid, nasip, qapic);
                try
                {
                    _outputString = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n";
                    _outputString += "<Response xmlns=\"http://www.vmware.com/srm/sra/v2\">\n";
                    _outputString += "<PrepareRestoreReplicationResults>\n";

                    var resultlist = (object[])result["devices"];
                    if (resultlist.Length != 0)
                    {
                        _outputString += "<Devices>\n";
                        foreach (XmlRpcStruct row in resultlist)
                        {
                            var dPath = (string)row["dPath"];
                            var dType = (string)row["dType"];
                            var reverseState = (string)row["reverseState"];
                            _outputString += "<Device id=\"" + dPath + "\">\n";
                            // Success again means reverseState "1". Any other value stops at the
                            // first such device, and devices after it are not reported.
                            if (reverseState == "1")
                            {
                                _outputString += "<Success></Success>\n";
                            }
                            else
                            {
                                // Here the error is produced by GenerateOutputError on the partly
                                // built _outputString, not by rebuilding the string as the reverse
                                // command does.
                                QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.ReveseSnapsyncFailed.ToString("D"));
                                Output(_outputString);
                                qapic.Release();
                                return;
                            }
                            _outputString += "</Device>\n";
                            Log4Sra("Replica of " + dPath + " is preparing to be retored");
                        }
                        _outputString += "</Devices>\n";
                    }

                    // The success response ends without a Warnings element, so warnings queued
                    // above, such as 1007, do not appear in it.
                    _outputString += "</PrepareRestoreReplicationResults>\n";
                    _outputString += "</Response>\n";

                    Output(_outputString);
                    qapic.Release();
                    return;
                }
                catch (Exception ex)
                {
                    QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.FailedToCompleteResponseToPrepareRestoreReplication.ToString("D"));
                    Log4Sra("Complete : prepareRestoreReplication completed with errors");
                    Output(_outputString);
                    ExceptionLog(ex.ToString());
                    qapic.Release();
                    return;
                }
            }
            catch (Exception ex)
            {
                // Exceptions outside the inner blocks, including those from Init, Login or the
                // remote call, are reported with the generic MisicError code.
                QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.MisicError.ToString("D"));
                Log4Sra("Complete : prepareRestoreReplication completed with errors");
                Output(_outputString);
                ExceptionLog(ex.ToString());
            }
        }
    }
}
