/*
 * Answers two commands for a storage replication adapter: one queries replication schedules for
 * target devices, the other prepares device replication to be reversed. Each reads an XML command
 * node and replies with an XML response through Output. Both methods follow the same path. They
 * parse connection details and command parameters into an XmlRpcStruct, check the management URL
 * and an optional second address, and create a QRemoteApiClient that Inits against the first host
 * and falls back to the second. They then log in with a session id cached in qsra.xml, call the
 * remote operation, save the session id and build the response string. Each failure writes an
 * error code into the shared _outputString field, outputs it and returns early, releasing the
 * client on those paths once it exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZENRATEC.RemoteAPI.XmlRpcClient;
using System.Xml;
using System.IO;

using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using CookComputing.XmlRpc;

namespace StorageReplication
{
    internal partial class ReplicationAdapter
    {
        /// <summary>
        /// Reads the Connection and QueryReplicationSettingsParameters children of commandNode,
        /// asks the storage for the replication settings of the listed target devices and writes a
        /// ReplicationSettings response; nsMgr must map the prefix ns to the command's namespace,
        /// or none of the XPath queries match.
        /// </summary>
        private void queryReplicationSettings(XmlNode commandNode, XmlNamespaceManager nsMgr)
        {
            // The outer try catches anything the inner handlers do not, such as an unexpected
            // value type in a remote reply, and reports the generic MisicError code.
            try
            {
                // These stay empty when the matching element is absent; an empty management URL
                // then fails the URL check below, while an empty second address only produces a
                // warning.
                string zenratec_address = "";
                string zenratec_address_2 = "";
                string zenratec_username = "";
                string zenratec_password = "";

                // Holds array, peerArray and targetDevices for GetReplicationSettings; it is
                // filled only after the whole parse has succeeded.
                XmlRpcStruct connectParam = new XmlRpcStruct();

                // Declared outside the parse block because its Count later decides whether the
                // remote query is made at all.
                System.Xml.XmlNodeList items;

                // A missing element or attribute in the command surfaces here as a null
                // dereference and is reported as FailedToParseQueryReplicationSettings.
                try
                {
                    XmlNode connectionNode;
                    // SelectSingleNode returns null when there is no Connection element, so the
                    // loop below throws and parsing fails.
                    connectionNode = commandNode.SelectSingleNode("ns:Connections/ns:Connection", nsMgr);

                    foreach (XmlNode node in connectionNode.ChildNodes)
                    {
                        // Matches on node.Name, the qualified name, so an element written with a
                        // prefix hits no case; a later duplicate element overwrites an earlier
                        // value.
                        switch (node.Name)
                        {
                            case "Addresses":
                                foreach (XmlNode n in node.ChildNodes)
                                {
                                    // Every Addresses child must carry an id attribute, or
                                    // GetNamedItem returns null and parsing fails; of several
                                    // ManagementURL entries the last one wins.
                                    if (n.Attributes.GetNamedItem("id").Value == "ManagementURL")
                                    {
                                        zenratec_address = n.InnerText;
                                    }
                                }
                                break;
                            case "Username":
                                zenratec_username = node.InnerText;
                                break;
                            case "Password":
                                zenratec_password = node.InnerText;
                                break;
                            case "Opaques":
                                // The Opaques text becomes the second address, which is used only
                                // when Init against the management URL fails.
                                zenratec_address_2 = node.InnerText;
                                break;
                        }
                    }

                    XmlNode queryReplicationSettingsParameters;
                    queryReplicationSettingsParameters = commandNode.SelectSingleNode("ns:QueryReplicationSettingsParameters", nsMgr);

                    string array;
                    // FirstChild.Value needs the element to contain text; an empty ArrayId element
                    // has no child node and makes parsing fail.
                    array = queryReplicationSettingsParameters.SelectSingleNode("ns:ArrayId", nsMgr).FirstChild.Value;

                    string peerArray;
                    peerArray = queryReplicationSettingsParameters.SelectSingleNode("ns:PeerArrayId", nsMgr).FirstChild.Value;

                    List<XmlRpcStruct> targetDevices;
                    targetDevices = new List<XmlRpcStruct>();

                    // Zero TargetDevice elements is accepted; Init and Login still happen, but
                    // GetReplicationSettings is skipped.
                    items = queryReplicationSettingsParameters.SelectNodes("ns:TargetDevices/ns:TargetDevice", nsMgr);
                    foreach (XmlNode node in items)
                    {
                        string tdPath;
                        XmlRpcStruct item;

                        // The key attribute is the device path sent to the storage and echoed back
                        // as the key of each response entry.
                        tdPath = node.Attributes.GetNamedItem("key").Value;

                        item = new XmlRpcStruct();
                        item["tdPath"] = tdPath;

                        targetDevices.Add(item);
                        // Only logging depends on the path form; "/lun/" is checked first, so
                        // "/v/lun/share/x" is logged as an iSCSI lun, and a path with neither
                        // segment is still sent but not logged.
                        if (tdPath.IndexOf("/lun/") >= 0)
                        {
                            Log4Sra(tdPath + " is an iSCSI lun");
                        }
                        else if (tdPath.IndexOf("/share/") >= 0)
                        {
                            Log4Sra(tdPath + " is a NFS export");
                        }

                    }

                    connectParam["array"] = array;
                    connectParam["peerArray"] = peerArray;
                    // Stored as an array of structs so the XML-RPC call receives a plain array
                    // rather than a List.
                    connectParam["targetDevices"] = targetDevices.ToArray();
                }
                catch (Exception e)
                {
                    // Parse errors return before any client is created, so there is nothing to
                    // release here.
                    QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.FailedToParseQueryReplicationSettings).ToString("D"));

                    Log4Sra("Complete : queryReplicationSettings completed with errors");

                    Output(_outputString);

                    ExceptionLog(e.ToString());

                    return;
                }


                // type, port and serverIp describe the primary host taken from the management URL;
                // regtype, regport and registIp describe the fallback host taken from the second
                // address.
                QRemoteApiClient.CONNECTION_TYPE type;
                int port;

                QRemoteApiClient.CONNECTION_TYPE regtype;
                int regport;

                string serverIp;
                string registIp;
                string extendedAddress_operation;

                // Starting values matter: a missing or invalid second address leaves registIp
                // empty, which later disables the Init fallback.
                serverIp = "";
                type = 0;
                port = 0;
                registIp = "";
                regtype = 0;
                regport = 0;
                extendedAddress_operation = "";
                // check url
                if (isVaildURL(zenratec_address))
                {
                    // split url
                    splitURL(zenratec_address, ref type, ref serverIp, ref port);
                }
                else
                {
                    // An invalid management URL is fatal even when a valid second address exists.
                    QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.ManagementUrlNotValid).ToString("D"));

                    Log4Sra("Complete : queryReplicationSettings completed with errors");

                    Output(_outputString);

                    return;
                }

                // A missing or invalid second address is not fatal; it only adds a warning entry
                // to extendedAddress_operation and leaves registIp empty.
                if (zenratec_address_2 == "")
                {
                    extendedAddress_operation = extendedAddress_operation + "<Warning code=\"1004\"/>\n";
                }
                else
                {
                    if (isVaildURL(zenratec_address_2))
                    {
                        // split url
                        splitURL(zenratec_address_2, ref regtype, ref registIp, ref regport);
                    }
                    else
                    {
                        extendedAddress_operation = extendedAddress_operation + "<Warning code=\"1003\"/>\n";
                    }
                }


                // Stays true while the primary host serves the request; false means the fallback
                // host is in use, which decides the session cache key and dsIP below.
                bool isInit = true;


                XmlRpcStruct result;
                QRemoteApiClient myZENRATEC;
                // login to nas
                lock (_thisLock)
                {
                    // Client construction and Init are serialized with other code holding
                    // _thisLock; Login and the remote operation run outside the lock.
                    myZENRATEC = new QRemoteApiClient();
                    result = myZENRATEC.Init(serverIp, port, type, _sraTimeout);
                }

                // A negative clientID signals Init failure; the fallback is tried only when a
                // second address was parsed, otherwise result keeps the primary's failure and the
                // error path below runs.
                if ((int)result["clientID"] < 0)
                {
                    lock (_thisLock)
                    {
                        if (registIp.Length > 0)
                        {
                            result = myZENRATEC.Init(registIp, regport, regtype, _sraTimeout);
                        }
                    }

                    // Set before knowing whether the fallback worked; if it failed the method
                    // returns, so isInit is false afterwards only on a successful fallback.
                    isInit = false;
                    if ((int)result["clientID"] < 0)
                    {
                        int rc = (int)result["resultCode"];
                        // A connect-type mismatch is reported separately from plain
                        // unreachability, using the resultCode of the last Init attempted.
                        if (rc == QRemoteApiClient.ERROR_MISC_CONNECT_TYPE)
                        {
                            QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.NasForcedSecureConnection).ToString("D"));
                        }
                        else
                        {
                            QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.StorageArrayNotReachable).ToString("D"));
                        }
                        Log4Sra("Complete : queryReplicationSettings completed with errors");

                        Output(_outputString);

                        // Release runs on the return paths after the client was created, including
                        // this one.
                        myZENRATEC.Release();
                        return;
                    }
                }

                string sessionId = "";
                string filepath;
                // The session cache is keyed by the host that accepted Init, so sessions for the
                // primary and the fallback host are kept apart.
                filepath = isInit == true ? serverIp : registIp;
                if (File.Exists("qsra.xml"))
                {
                    // Without qsra.xml, sessionId stays empty and Login is given an empty id.
                    sessionId = LoadSessionId("qsra.xml", filepath);
                }

                result = myZENRATEC.Login(zenratec_username, zenratec_password, sessionId, _sraTimeout);

                // Only a negative resultCode counts as a failure; this path returns before
                // SaveSessionId, so the cache file is not written.
                if ((int)result["resultCode"] < 0)
                {
                    QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.AuthenticationFailed).ToString("D"));

                    Log4Sra("Complete : queryReplicationSettings completed with errors");

                    Output(_outputString);

                    myZENRATEC.Release();
                    return;
                }


                XmlRpcStruct dataset = new XmlRpcStruct();
                // The dataset always reports type NFS and the IP of the host in use, and is sent
                // as the single element of an array.
                dataset["dsType"] = "NFS";
                if (isInit == true)
                {
                    dataset["dsIP"] = serverIp;
                }
                else
                {
                    dataset["dsIP"] = registIp;
                    // Records in the warnings that the fallback host served the request.
                    extendedAddress_operation = extendedAddress_operation + "<Warning code=\"1007\"/>\n";
                }

                object[] dataset_array = new object[] { dataset };

                XmlRpcStruct replicationSettings = new XmlRpcStruct();
                // With no target devices the struct stays empty; XmlRpcStruct is a Hashtable, so
                // reading the missing targetDevices key below yields null.
                if (items.Count > 0)
                {
                    replicationSettings = myZENRATEC.GetReplicationSettings(dataset_array, connectParam, false, _sraTimeout);
                    if ((int)replicationSettings["resultCode"] < 0)
                    {
                        QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.QueryReplicationSettingsFailed).ToString("D"));

                        Log4Sra("Complete : queryReplicationSettings completed with errors");

                        Output(_outputString);

                        myZENRATEC.Release();
                        return;
                    }
                }

                // Reached only after every remote step succeeded, and stores under the same host
                // key used when loading.
                SaveSessionId("qsra.xml", sessionId, filepath, myZENRATEC);
                try
                {
                    // The response replaces whatever _outputString held and is built by
                    // concatenation, with reply values inserted as received.
                    _outputString = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n";
                    _outputString += "<Response xmlns=\"http://www.vmware.com/srm/sra/v2\">\n";
                    _outputString += "<ReplicationSettings>\n";

                    Object[] targetDevices = (Object[])replicationSettings["targetDevices"];
                    // A null or empty device list yields a ReplicationSettings element with no
                    // TargetDevices child.
                    if (targetDevices != null && targetDevices.Length != 0)
                    {
                        _outputString += "<TargetDevices>\n";
                        foreach (XmlRpcStruct item in targetDevices)
                        {
                            string tdType;
                            tdType = (string)item["tdType"];
                            string tdPath = (string)item["tdPath"];

                            _outputString += "<TargetDevice key=\"" + tdPath + "\">\n";
                            _outputString += "<ReplicationSettings>\n";

                            // Each returned device must carry an rpSets struct; without one the
                            // lookups below throw and the catch reports
                            // FailedToCompleteResponseToQueryReplicationSettings.
                            XmlRpcStruct rpSets = (XmlRpcStruct)item["rpSets"];
                            string scheduleType = (string)rpSets["scheduleType"];
                            string srDevice = (string)rpSets["srDevice"];
                            string rpDevice = (string)rpSets["rpDevice"];
                            string DperM = (string)rpSets["DperM"];
                            string DperW = (string)rpSets["DperW"];
                            string hrs = (string)rpSets["hrs"];
                            string mins = (string)rpSets["mins"];

                            // Without a scheduleType the device gets an empty inner
                            // ReplicationSettings element; other fields that are null concatenate
                            // as empty strings, so a null hrs gives hours="".
                            if (null != scheduleType)
                            {
                                _outputString += "<ReplicationSetting>\n";
                                _outputString += "<SnapsyncScheduleInfo xmlns=\"http://www.zenratec.com/sra/v1\">\n";

                                _outputString += "<ReplicatedDevice>" + rpDevice + "</ReplicatedDevice>\n";
                                _outputString += "<SourceDevice>" + srDevice + "</SourceDevice>\n";
                                _outputString += "<Schedule type=\"" + scheduleType + "\" days_of_month=\"" + DperM + "\" days_of_week=\"" + DperW + "\" hours=\"" + hrs + "\" minutes=\"" + mins + "\" />\n";

                                _outputString += "</SnapsyncScheduleInfo>\n";
                                _outputString += "</ReplicationSetting>\n";
                            }
                            _outputString += "</ReplicationSettings>\n";
                            _outputString += "</TargetDevice>\n";
                        }
                        _outputString += "</TargetDevices>\n";
                    }
                    _outputString += "</ReplicationSettings>\n";
                    _outputString += "</Response>\n";

                    // The finished response goes out before the client is released.
                    Output(_outputString);

                    myZENRATEC.Release();
                    return;
                }
                catch (Exception e)
                {
                    // Any cast or lookup failure while building the response lands here, after the
                    // session id has already been saved.
                    QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.FailedToCompleteResponseToQueryReplicationSettings).ToString("D"));

                    Log4Sra("Complete : queryReplicationSettings completed with errors");

                    Output(_outputString);

                    ExceptionLog(e.ToString());

                    myZENRATEC.Release();
                    return;
                }
            }
            catch (Exception e)
            {
                // Reports the generic error code for exceptions that none of the inner handlers
                // caught.
                QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.MisicError).ToString("D"));

                Log4Sra("Complete : queryReplicationSettings completed with errors");

                Output(_outputString);

                ExceptionLog(e.ToString());
            }
        }

        /// <summary>
        /// Reads the Connection and PrepareReverseReplicationParameters children, sends each device
        /// with its schedule settings to the storage's reverse-preparation call and writes a
        /// PrepareReverseReplicationResults response, using the same URL checks, Init fallback and
        /// session caching as queryReplicationSettings.
        /// </summary>
        private void prepareReverseReplication(XmlNode commandNode, XmlNamespaceManager nsMgr)
        {
            try
            {
                string zenratec_address;
                string zenratec_address_2;
                string zenratec_username, zenratec_password;

                // Same defaults as in the query: an empty management URL is fatal later, an empty
                // second address only adds a warning.
                zenratec_address = "";
                zenratec_address_2 = "";
                zenratec_username = "";
                zenratec_password = "";

                XmlRpcStruct connectParam;
                // Holds array, peerArray and devices; the key here is devices, where the query
                // uses targetDevices.
                connectParam = new XmlRpcStruct();

                // Any missing element, attribute or text in the command is reported as
                // FailedToParsePrepareReverseReplication.
                try
                {
                    XmlNode connectionNode;
                    connectionNode = commandNode.SelectSingleNode("ns:Connections/ns:Connection", nsMgr);

                    foreach (XmlNode node in connectionNode.ChildNodes)
                    {
                        switch (node.Name)
                        {
                            case "Addresses":
                                foreach (XmlNode n in node.ChildNodes)
                                {
                                    if (n.Attributes.GetNamedItem("id").Value == "ManagementURL")
                                    {
                                        zenratec_address = n.InnerText;
                                    }
                                }
                                break;
                            case "Username":
                                zenratec_username = node.InnerText;
                                break;
                            case "Password":
                                zenratec_password = node.InnerText;
                                break;
                            // As in the query, the Opaques text serves as the fallback address.
                            case "Opaques":
                                zenratec_address_2 = node.InnerText;
                                break;

                        }
                    }

                    XmlNode prepareReverseReplicationParameters;
                    prepareReverseReplicationParameters = commandNode.SelectSingleNode("ns:PrepareReverseReplicationParameters", nsMgr);

                    string array;
                    array = prepareReverseReplicationParameters.SelectSingleNode("ns:ArrayId", nsMgr).FirstChild.Value;

                    string peerArray;
                    peerArray = prepareReverseReplicationParameters.SelectSingleNode("ns:PeerArrayId", nsMgr).FirstChild.Value;

                    List<XmlRpcStruct> devices;
                    devices = new List<XmlRpcStruct>();

                    XmlNodeList items;
                    // Unlike the query, the remote call below is made even when this list is
                    // empty.
                    items = prepareReverseReplicationParameters.SelectNodes("ns:Devices/ns:Device", nsMgr);
                    foreach (XmlNode node in items)
                    {
                        string dPath;

                        XmlRpcStruct item;
                        XmlRpcStruct item_rpSets;

                        item = new XmlRpcStruct();
                        item_rpSets = new XmlRpcStruct();

                        // Devices are identified by their id attribute, whereas target devices in
                        // the query use key.
                        dPath = node.Attributes.GetNamedItem("id").Value;

                        XmlNode ReplicationSetting;
                        // A device may omit ReplicationSettings; it is then sent with an empty
                        // rpSets struct.
                        ReplicationSetting = node.SelectSingleNode("ns:ReplicationSettings/ns:ReplicationSetting", nsMgr);

                        if (null != ReplicationSetting)
                        {
                            XmlNode info;
                            info = ReplicationSetting.FirstChild;
                            // Binds ns1 to whatever namespace the first child of
                            // ReplicationSetting uses, so the schedule info is found in any
                            // namespace; the binding is added to the caller's nsMgr, and an empty
                            // ReplicationSetting leaves info null and fails parsing.
                            nsMgr.AddNamespace("ns1", info.NamespaceURI);

                            XmlNode SnapsyncScheduleInfo;
                            SnapsyncScheduleInfo = ReplicationSetting.SelectSingleNode("ns1:SnapsyncScheduleInfo", nsMgr);

                            string rpDevice;
                            // Once a ReplicationSetting is present, SnapsyncScheduleInfo and
                            // non-empty ReplicatedDevice and SourceDevice elements are required.
                            rpDevice = SnapsyncScheduleInfo.SelectSingleNode("ns1:ReplicatedDevice", nsMgr).FirstChild.Value;
                            string srDevice;
                            srDevice = SnapsyncScheduleInfo.SelectSingleNode("ns1:SourceDevice", nsMgr).FirstChild.Value;

                            item_rpSets["rpDevice"] = rpDevice;
                            item_rpSets["srDevice"] = srDevice;


                            XmlNode Schedule;
                            Schedule = SnapsyncScheduleInfo.SelectSingleNode("ns1:Schedule", nsMgr);

                            // Schedule is optional, but when it is present all five attributes
                            // must exist, since a missing one makes GetNamedItem return null.
                            if (null != Schedule)
                            {
                                string DperM;
                                DperM = Schedule.Attributes.GetNamedItem("days_of_month").Value;

                                string DperW;
                                DperW = Schedule.Attributes.GetNamedItem("days_of_week").Value;

                                string hrs;
                                hrs = Schedule.Attributes.GetNamedItem("hours").Value;

                                string mins;
                                mins = Schedule.Attributes.GetNamedItem("minutes").Value;

                                string scheduleType;
                                scheduleType = Schedule.Attributes.GetNamedItem("type").Value;

                                // These key names match the ones queryReplicationSettings reads
                                // from rpSets in its reply.
                                item_rpSets["scheduleType"] = scheduleType;
                                item_rpSets["DperM"] = DperM;
                                item_rpSets["DperW"] = DperW;
                                item_rpSets["hrs"] = hrs;
                                item_rpSets["mins"] = mins;
                            }
                        }
                        item["rpSets"] = item_rpSets;
                        item["dPath"] = dPath;

                        devices.Add(item);
                        // Logging only; "/lun/" is checked before "/share/" and other paths are
                        // sent unlogged.
                        if (dPath.IndexOf("/lun/") >= 0)
                        {
                            Log4Sra(dPath + " is an iSCSI lun");
                        }
                        else if (dPath.IndexOf("/share/") >= 0)
                        {
                            Log4Sra(dPath + " is a NFS export");
                        }

                    }

                    connectParam["array"] = array;
                    connectParam["peerArray"] = peerArray;
                    connectParam["devices"] = devices.ToArray();
                }
                catch (Exception e)
                {
                    // As in the query, this return happens before any client exists.
                    QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.FailedToParsePrepareReverseReplication).ToString("D"));

                    Log4Sra("Complete : prepareReverseReplication completed with errors");

                    Output(_outputString);

                    ExceptionLog(e.ToString());

                    return;
                }

                QRemoteApiClient.CONNECTION_TYPE type;
                int port;

                QRemoteApiClient.CONNECTION_TYPE regtype;
                int regport;

                string serverIp;
                string registIp;
                string extendedAddress_operation;

                serverIp = "";
                type = 0;
                port = 0;
                registIp = "";
                regtype = 0;
                regport = 0;
                extendedAddress_operation = "";
                // check url
                if (isVaildURL(zenratec_address))
                {
                    // split url
                    splitURL(zenratec_address, ref type, ref serverIp, ref port);
                }
                else
                {
                    QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.ManagementUrlNotValid).ToString("D"));

                    Log4Sra("Complete : prepareReverseReplication completed with errors");

                    Output(_outputString);

                    return;
                }

                // A missing or invalid second address only adds a warning and leaves registIp
                // empty, disabling the fallback.
                if (zenratec_address_2 == "")
                {
                    extendedAddress_operation = extendedAddress_operation + "<Warning code=\"1004\"/>\n";
                }
                else
                {
                    if (isVaildURL(zenratec_address_2))
                    {
                        // split url
                        splitURL(zenratec_address_2, ref regtype, ref registIp, ref regport);
                    }
                    else
                    {
                        extendedAddress_operation = extendedAddress_operation + "<Warning code=\"1003\"/>\n";
                    }
                }

                bool isInit = true;

                XmlRpcStruct result;
                QRemoteApiClient myZENRATEC;
                // login to nas
                lock (_thisLock)
                {
                    // Client creation and Init share _thisLock with other code that takes it.
                    myZENRATEC = new QRemoteApiClient();
                    result = myZENRATEC.Init(serverIp, port, type, _sraTimeout);
                }

                // On a negative clientID the second address is tried only if one was parsed.
                if ((int)result["clientID"] < 0)
                {
                    lock (_thisLock)
                    {
                        if (registIp.Length > 0)
                        {
                            result = myZENRATEC.Init(registIp, regport, regtype, _sraTimeout);
                        }
                    }

                    isInit = false;
                    if ((int)result["clientID"] < 0)
                    {
                        int rc = (int)result["resultCode"];
                        // The resultCode checked is the one from the last Init attempted.
                        if (rc == QRemoteApiClient.ERROR_MISC_CONNECT_TYPE)
                        {
                            QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.NasForcedSecureConnection).ToString("D"));
                        }
                        else
                        {
                            QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.StorageArrayNotReachable).ToString("D"));
                        }

                        Output(_outputString);

                        myZENRATEC.Release();
                        return;
                    }
                }

                string sessionId = "";
                string filepath;
                // Loads and later saves the session under the host that actually accepted Init.
                filepath = isInit == true ? serverIp : registIp;
                if (File.Exists("qsra.xml"))
                {
                    sessionId = LoadSessionId("qsra.xml", filepath);
                }

                // Login failure returns before SaveSessionId, leaving qsra.xml untouched.
                result = myZENRATEC.Login(zenratec_username, zenratec_password, sessionId, _sraTimeout);

                if ((int)result["resultCode"] < 0)
                {
                    QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.AuthenticationFailed).ToString("D"));

                    Log4Sra("Complete : prepareReverseReplication completed with errors");

                    Output(_outputString);

                    myZENRATEC.Release();
                    return;
                }

                XmlRpcStruct dataset = new XmlRpcStruct();
                // The dataset always reports NFS and the IP of the host in use.
                dataset["dsType"] = "NFS";
                if (isInit == true)
                {
                    dataset["dsIP"] = serverIp;
                }
                else
                {
                    dataset["dsIP"] = registIp;
                    extendedAddress_operation = extendedAddress_operation + "<Warning code=\"1007\"/>\n";
                }
                object[] dataset_array = new object[] { dataset };

                XmlRpcStruct prepareReverseReplicationResult;
                // Called even with no devices, unlike GetReplicationSettings in the query.
                prepareReverseReplicationResult = myZENRATEC.PrepareReverseReplication(dataset_array, connectParam, false, _sraTimeout);
                // A negative resultCode fails the whole command; per-device outcomes are checked
                // while building the response.
                if ((int)prepareReverseReplicationResult["resultCode"] < 0)
                {
                    QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.PrepareReverseReplicationFailed).ToString("D"));
                    Log4Sra("Complete : prepareReverseReplication completed with errors");

                    Output(_outputString);

                    myZENRATEC.Release();
                    return;
                }

                SaveSessionId("qsra.xml", sessionId, filepath, myZENRATEC);
                try
                {
                    //write output

                    _outputString = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n";
                    _outputString += "<Response xmlns=\"http://www.vmware.com/srm/sra/v2\">\n";
                    _outputString += "<PrepareReverseReplicationResults>\n";

                    // The reply must contain a devices array; if it is absent, devices is null,
                    // Length throws, and the catch below reports its error code.
                    Object[] devices = (Object[])prepareReverseReplicationResult["devices"];

                    if (devices.Length != 0)
                    {
                        _outputString += "<Devices>\n";

                        foreach (XmlRpcStruct item in devices)
                        {
                            string dPath;
                            string dType;
                            string reverseState;

                            dPath = (string)item["dPath"];
                            dType = (string)item["dType"];
                            reverseState = (string)item["reverseState"];
                            _outputString += "<Device id=\"" + dPath + "\">\n";

                            // Only reverseState "1" counts as success; any other value, for
                            // example "0" or null, writes an error into _outputString, outputs it
                            // and returns, so the remaining devices are not reported.
                            if (reverseState == "1")
                            {
                                _outputString += "<Success></Success>\n";
                            }
                            else
                            {
                                QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.ReveseSnapsyncFailed).ToString("D"));

                                Output(_outputString);

                                myZENRATEC.Release();
                                return;
                            }

                            _outputString += "</Device>\n";
                            // Logged only for a device that succeeded, after its element is
                            // closed.
                            Log4Sra("The snapsync job of " + dPath + " is preparing to be reversed");
                        }

                        _outputString += "</Devices>\n";
                    }
                    _outputString += "</PrepareReverseReplicationResults>\n";
                    _outputString += "</Response>\n";

                    Output(_outputString);

                    myZENRATEC.Release();
                    return;
                }
                catch (Exception e)
                {
                    // The error code here is a literal string rather than an SraErrorCode member.
                    QSRAUtil.GenerateOutputError(ref _outputString, "1066");
                    Log4Sra("Complete : prepareReverseReplication completed with errors");

                    Output(_outputString);

                    ExceptionLog(e.ToString());

                    myZENRATEC.Release();
                    return;
                }
            }
            catch (Exception e)
            {
                // Catches exceptions outside the inner handlers and reports the generic error
                // code.
                QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.MisicError).ToString("D"));

                Log4Sra("Complete : prepareReverseReplication completed with errors");

                Output(_outputString);

                ExceptionLog(e.ToString());
            }
        }
    }
}
