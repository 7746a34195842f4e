/*
 * Reads one replication-adapter request as XML from standard input, records it with passwords
 * masked, and hands the root element to the handler named by its Name element. The
 * restoreReplication handler shown here parses connection and device settings and connects to the
 * storage device over XML-RPC. It tries the management URL first and the Opaques URL second, then
 * logs in, restores replication and writes an XML response listing each device. Every failure path
 * writes a single error response through QSRAUtil, whose code comes from SraErrorCode, and returns
 * early. Output and logging go through the shared _outputString and the streams set up by
 * InitOutputStream.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using CookComputing.XmlRpc;
using ZENRATEC;
using ZENRATEC.RemoteAPI.XmlRpcClient;

namespace StorageReplication
{
    partial class ReplicationAdapter
    {
        /// <summary>
        /// Static lock shared by every ReplicationAdapter instance. It guards creation and Init of
        /// the remote client, but Login and the later remote calls run outside it.
        /// </summary>
        private static Object _thisLock = new Object();

        /// <summary>
        /// Codes written as decimal strings into the Error element, so for example
        /// RestoreReplicationFailed becomes "1076". The codes 1003, 1004 and 1007 are not here;
        /// restoreReplication writes them directly as warning strings.
        /// </summary>
        public enum SraErrorCode : int
        {
            CommandNotSupport = 1001,
            ManagementUrlNotValid = 1002,
            StorageArrayNotReachable = 1005,
            AuthenticationFailed = 1006,
            NoSnapsyncJobWithOtherNas = 1008,
            ReplicationInProgress = 1015,
            SnapsyncFailedBecauseBrokenOff = 1030,
            SnapsyncFailed = 1031,
            NoNetworkConnectionToTheDevice = 1032,
            ReveseSnapsyncFailed = 1033,
            DiscoverArrayPFailed = 1034,
            DiscoverDevicesFailed = 1035,
            QuerySnapsyncStatusFailed = 1036,
            QueryReplicationSettingsFailed = 1037,
            TestFailoverStartFailed = 1038,
            TestFailoverStopFailed = 1039,
            FailoverFailed = 1040,
            PrepareReverseReplicationFailed = 1041,
            ReverseReplicationFailed = 1042,
            CGINotGetZENRATECSpecificResponse = 1043,
            FailToCloneSnapshot = 1044,
            MisicError = 1045,
            SnapsyncFailToConnectSourceServer = 1046,
            FailoverTestAlreadyExecuted = 1047,
            TargetDeviceNotExist = 1048,
            FailedToParseDiscoverArrays = 1049,
            FailedToCompleteResponseToDiscoverArrays = 1050,
            FailedToCompleteResponseToDiscoverDevices = 1052,
            FailedToParseSyncOnce = 1053,
            FailedToCompleteResponseToSyncOnce = 1054,
            FailedToParseQuerySyncStatus = 1055,
            FailedToCompleteResponseToQuerySyncStatus = 1056,
            FailedToParseTestFailoverStart = 1057,
            FailedToCompleteResponseToTestFailoverStart = 1058,
            FailedToParseTestFailoverStop = 1059,
            FailedToCompleteResponseToTestFailoverStop = 1060,
            FailedToParseFailover = 1061,
            FailedToCompleteResponseToFailover = 1062,
            FailedToParseQueryReplicationSettings = 1063,
            FailedToCompleteResponseToQueryReplicationSettings = 1064,
            FailedToParsePrepareReverseReplication = 1065,
            FailedToParseReverseReplication = 1067,
            FailedToCompleteResponseToReverseReplication = 1068,
            FailoverTestNotExecuted = 1069,
            NasForcedSecureConnection = 1070,
            FailedToParseRestoreReplication = 1071,
            FailedToCompleteResponseToRestoreReplication = 1072,
            FailedToParsePrepareRestoreReplication = 1073,
            FailedToCompleteResponseToPrepareRestoreReplication= 1074,
            PrepareRestoreReplicationFailed = 1075,
            RestoreReplicationFailed= 1076,
        }

        /// <summary>
        /// Restore proceeds in stages, each with its own error code: parse the request, validate
        /// the URLs, Init, Login, call RestoreReplication, then build the response. Only a
        /// successful run reaches SaveSessionId and the per-device Success output.
        /// </summary>
        private void restoreReplication(XmlNode commandNode, XmlNamespaceManager nsMgr)
        {
            // Anything thrown outside the two inner try blocks, such as a bad cast of a result
            // field or a failure inside Login, ends up in the MisicError handler at the bottom.
            try
            {
                string txtCIP = "";
                string txtCIPPath = "";
                string txtCIPUsername = "";
                string txtCIPPassword = "";

                XmlRpcStruct RestoreReplicationParameters = new XmlRpcStruct();
                // Every lookup in this block dereferences nodes without null checks. A missing
                // Connection, ArrayId, PeerArrayId, device id attribute or schedule attribute
                // therefore throws, and the catch below reports it as
                // FailedToParseRestoreReplication.
                try
                {

                    //Parse Paramters
                    foreach (XmlNode commandChildNode in commandNode.SelectSingleNode("ns:Connections/ns:Connection", nsMgr).ChildNodes)
                    {
                        // Matches on the element's qualified Name, so these cases only fire when
                        // the connection children carry no prefix.
                        switch (commandChildNode.Name)
                        {
                            case "Addresses":
                                foreach (XmlNode childNode in commandChildNode.ChildNodes)
                                {
                                    // Only the address whose id attribute is ManagementURL is
                                    // kept; if several match, the last one wins. An address child
                                    // without an id attribute throws here.
                                    if (childNode.Attributes.GetNamedItem("id").Value == "ManagementURL")
                                    {
                                        txtCIP = childNode.InnerText;
                                    }
                                }
                                break;
                            case "Opaques":
                                // Opaques holds a second URL, used later as the fallback ("NAT")
                                // address when the management URL cannot be reached.
                                txtCIPPath = commandChildNode.InnerText;
                                break;
                            case "Username":
                                txtCIPUsername = commandChildNode.InnerText;
                                break;
                            case "Password":
                                txtCIPPassword = commandChildNode.InnerText;
                                break;
                            default:
                                break;
                        }

                    }
                    XmlNode parameterNode = commandNode.SelectSingleNode("ns:RestoreReplicationParameters", nsMgr);
                    // FirstChild.Value is the text node of the element, so an empty ArrayId
                    // element has no child and throws.
                    string array = parameterNode.SelectSingleNode("ns:ArrayId", nsMgr).FirstChild.Value;
                    string peerArray = parameterNode.SelectSingleNode("ns:PeerArrayId", nsMgr).FirstChild.Value;

                    List<XmlRpcStruct> deviceNodes = new List<XmlRpcStruct>();
                    XmlNodeList deviceNodeList = parameterNode.SelectNodes("ns:Devices/ns:Device", nsMgr);
                    foreach (XmlNode deviceNode in deviceNodeList)
                    {
                        XmlRpcStruct device = new XmlRpcStruct();
                        XmlRpcStruct replicationSetting = new XmlRpcStruct();
                        // The device id becomes dPath, which is sent to the remote side and echoed
                        // back as the id of each output Device element.
                        string dPath = deviceNode.Attributes.GetNamedItem("id").Value;
                        XmlNode rsNode = deviceNode.SelectSingleNode("ns:ReplicationSettings/ns:ReplicationSetting", nsMgr);
                        // A device without a ReplicationSetting still gets sent, with an empty
                        // rpSets struct.
                        if (rsNode != null)
                        {
                            XmlNode rsTypeNode = rsNode.FirstChild;
                            // Binds prefix ns1 to whatever namespace the setting's first child
                            // uses, so the lookups below work in that namespace. The binding is
                            // replaced for each device, and it stays on the shared nsMgr.
                            nsMgr.AddNamespace("ns1", rsTypeNode.NamespaceURI);

                            XmlNode snapsyncScheduleNode = rsNode.SelectSingleNode("ns1:SnapsyncScheduleInfo", nsMgr);
                            string rpDevice = snapsyncScheduleNode.SelectSingleNode("ns1:ReplicatedDevice", nsMgr).FirstChild.Value;
                            string srDevice = snapsyncScheduleNode.SelectSingleNode("ns1:SourceDevice", nsMgr).FirstChild.Value;
                            replicationSetting["rpDevice"] = rpDevice;
                            replicationSetting["srDevice"] = srDevice;

                            XmlNode scheduleNode = snapsyncScheduleNode.SelectSingleNode("ns1:Schedule", nsMgr);
                            // Without a Schedule element only rpDevice and srDevice are sent. With
                            // one, all five attributes must be present or GetNamedItem returns
                            // null and the parse fails.
                            if (scheduleNode != null)
                            {
                                string scheduleType = scheduleNode.Attributes.GetNamedItem("type").Value;
                                string daysOfMonth = scheduleNode.Attributes.GetNamedItem("days_of_month").Value;
                                string daysOfWeek = scheduleNode.Attributes.GetNamedItem("days_of_week").Value;
                                string hours = scheduleNode.Attributes.GetNamedItem("hours").Value;
                                string minutes = scheduleNode.Attributes.GetNamedItem("minutes").Value;

                                // The keys scheduleType, DperM, DperW, hrs and mins are the field
                                // names the remote call expects inside rpSets.
                                replicationSetting["scheduleType"] = scheduleType;
                                replicationSetting["DperM"] = daysOfMonth;
                                replicationSetting["DperW"] = daysOfWeek;
                                replicationSetting["hrs"] = hours;
                                replicationSetting["mins"] = minutes;
                            }
                        }
                        device["rpSets"] = replicationSetting;
                        device["dPath"] = dPath;

                        deviceNodes.Add(device);
                        // The path is checked only to log the device kind; it does not change what
                        // is sent.
                        if (dPath.IndexOf("/lun/") >= 0)
                        {
                            Log4Sra(dPath + " is an iSCSI lun");
                        }
                        else if (dPath.IndexOf("/share/") >= 0)
                        {
                            Log4Sra(dPath + " is a NFS export");
                        }
                    }

                    RestoreReplicationParameters["array"] = array;
                    RestoreReplicationParameters["peerArray"] = peerArray;
                    // Devices go out as an array of structs, one per Device element in document
                    // order. An empty list sends an empty array.
                    RestoreReplicationParameters["devices"] = deviceNodes.ToArray();

                }
                catch (Exception e)
                {

                    QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.FailedToParseRestoreReplication).ToString("D"));
                    Log4Sra("Complete : restoreReplication completed with errors");
                    Output(_outputString);
                    ExceptionLog(e.ToString());
                    return;
                }


                //Connect to SRM servere
                string SRMIP = "";
                // Protocol, host and port stay at their defaults unless splitURL fills them from a
                // URL that passed isVaildURL.
                QRemoteApiClient.CONNECTION_TYPE SRMProtocol = default(QRemoteApiClient.CONNECTION_TYPE);
                int SRMPort = 0;
                
                string NATIP = "";
                QRemoteApiClient.CONNECTION_TYPE NATProtocol = default(QRemoteApiClient.CONNECTION_TYPE);
                int NATPort = 0;

                string warningString = "";


                //txtCIP validation
                if (isVaildURL(txtCIP))
                {
                    splitURL(txtCIP, ref SRMProtocol, ref SRMIP, ref SRMPort);
                }
                else
                {
                    QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.ManagementUrlNotValid).ToString("D"));
                    Log4Sra("Complete : restoreReplication completed with errors");
                    Output(_outputString);
                    return;
                }

                //txtCIPPath validation
                if (txtCIPPath == "")
                {
                    warningString += "<Warning code=\"1004\"/>\n";
                }
                else if (isVaildURL(txtCIPPath))
                {
                    splitURL(txtCIPPath, ref NATProtocol, ref NATIP, ref NATPort);
                }
                else
                {
                    warningString += "<Warning code=\"1003\"/>\n";
                }


                
                //Connect to NAS
                bool isUseNATConnectNasFirst = true;

                QRemoteApiClient remoteClient;

                XmlRpcStruct initStruct;
                // Client construction and Init run under the static lock, so concurrent adapters
                // in one process never run Init at the same time.
                lock (_thisLock)
                {
                    remoteClient = new QRemoteApiClient();
                    initStruct = remoteClient.Init(SRMIP, SRMPort, SRMProtocol, _sraTimeout);
                }
                // A negative clientID means Init failed. The code then retries with the Opaques
                // address if one was parsed. If NATIP is empty, initStruct is still the first
                // failed result, so the check below reports that first resultCode.
                if ((int)initStruct["clientID"] < 0)
                {
                    // NAT Init connection
                    lock (_thisLock)
                    {
                        if (NATIP.Length > 0) //NAT Url is available
                        {
                            initStruct = remoteClient.Init(NATIP, NATPort, NATProtocol, _sraTimeout);
                        }
                    }

                    // Set to false as soon as the first Init fails, even if no fallback was tried.
                    // From here on the flag decides which address is used for login and for the
                    // data store.
                    isUseNATConnectNasFirst = false;

                    if ((int)initStruct["clientID"] < 0)
                    {
                        //Init failedd
                        int resultCode = (int)initStruct["resultCode"];
                        // ERROR_MISC_CONNECT_TYPE maps to NasForcedSecureConnection. Every other
                        // Init failure is reported as StorageArrayNotReachable.
                        if (resultCode == QRemoteApiClient.ERROR_MISC_CONNECT_TYPE)
                        {
                            QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.NasForcedSecureConnection).ToString("D"));
                        }
                        else
                        {
                            QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.StorageArrayNotReachable).ToString("D"));
                        }

                        Log4Sra("Complete : restoreReplication completed with errors");
                        Output(_outputString);
                        remoteClient.Release();
                        return;
                    }
                }
                
                //LogIn
                string sid = "";
                // The address that answered Init is the key for the cached session. For example,
                // if the management URL failed and Opaques succeeded, the key is NATIP.
                string loginUrl = isUseNATConnectNasFirst ? SRMIP : NATIP;

                // qsra.xml is resolved against the current working directory. When the file is
                // absent, sid stays "" and Login runs without a cached session.
                if (File.Exists("qsra.xml"))
                {
                    sid = LoadSessionId("qsra.xml", loginUrl);
                }


                XmlRpcStruct loginStruct = remoteClient.Login(txtCIPUsername, txtCIPPassword, sid, _sraTimeout);

                // Only a negative resultCode counts as a failed login. The client is released
                // before returning, as on every exit after it was created.
                if ((int)loginStruct["resultCode"] < 0)
                {
                    QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.AuthenticationFailed).ToString("D"));
                    Log4Sra("Complete : restoreReplication completed with errors");
                    Output(_outputString);
                    remoteClient.Release();
                    return;
                }

                // A single NFS data store is described, using the IP that connected. When the
                // fallback address was used, warning 1007 is also added.
                XmlRpcStruct dataStorage = new XmlRpcStruct();
                dataStorage["dsType"] = "NFS";
                if (isUseNATConnectNasFirst)
                {
                    dataStorage["dsIP"] = SRMIP;
                }
                else
                {
                    dataStorage["dsIP"] = NATIP;
                    warningString += "<Warning code=\"1007\"/>\n";
                }

                object[] dataStorageArr = { dataStorage };

                XmlRpcStruct restoreReplicationStruct = remoteClient.RestoreReplication(dataStorageArr,RestoreReplicationParameters, false,_sraTimeout);

                // Negative resultCode means the remote restore failed. No response is built, and
                // the session id is not saved.
                if ((int)restoreReplicationStruct["resultCode"] < 0)
                {
                    QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.RestoreReplicationFailed).ToString("D"));
                    Log4Sra("Complete : restoreReplication completed with errors");
                    Output(_outputString);

                    remoteClient.Release();
                    return;
                }

                // The session is cached only after a successful restore, keyed by the same
                // loginUrl used for lookup.
                SaveSessionId("qsra.xml",sid,loginUrl,remoteClient);
                

                try
                {
                    // The success response is rebuilt from scratch, replacing any earlier content
                    // of _outputString.
                    _outputString = @"<?xml version=""1.0"" encoding=""UTF-8""?>" + "\n";
                    _outputString += @"<Response xmlns=""http://www.vmware.com/srm/sra/v2"">" + "\n";
                    _outputString += @"<RestoreReplicationResults>" + "\n";

                    // The result must contain a devices array. If devices is empty, the response
                    // has no Devices element.
                    object[] devices = (object[])restoreReplicationStruct["devices"];
                    if (devices.Length > 0)
                    {
                        _outputString += @"<Devices>" + "\n";
                        foreach (XmlRpcStruct deviceNode in devices)
                        {
                            string dPath = (string)deviceNode["dPath"];
                            string dType = (string)deviceNode["dType"];
                            string reverseState = (string)deviceNode["reverseState"];


                            _outputString += @"<Device id=""" + dPath + @""">" + "\n";

                            // A reverseState of "1" is the only success value. Any other value on
                            // any device replaces the whole response with a ReveseSnapsyncFailed
                            // error and returns. Devices already written are discarded, and
                            // Release is called.
                            if (reverseState == "1") //Reverse Sucess
                            {
                                _outputString += @"<Success></Success>" + "\n";
                            }
                            else 
                            {
                                QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.ReveseSnapsyncFailed).ToString("D"));
                                Output(_outputString);
                                remoteClient.Release();
                                return;
                            }

                            _outputString += @"</Device>" + "\n";

                            //Log Action
                            Log4Sra("Replica of " + dPath + " is being cloned");
                            Log4Sra("Replica of " + dPath + " has attributes: [r/o]");



                        }
                        _outputString += @"</Devices>" + "\n";
                    }




                    _outputString += @"</RestoreReplicationResults>" + "\n";
                    _outputString += @"</Response>" + "\n";

                    Output(_outputString);
                    remoteClient.Release();
                }
                catch (Exception e)
                {
                    // Missing or mistyped fields in the result struct, such as a non-array devices
                    // value, land here as FailedToCompleteResponseToRestoreReplication.
                    QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.FailedToCompleteResponseToRestoreReplication).ToString("D"));
                    Log4Sra("Complete : restoreReplication completed with errors");
                    Output(_outputString);
                    ExceptionLog(e.ToString());
                    remoteClient.Release();
                    return;
                }
            }
            catch (Exception ex)
            {
                // Outer fallback for exceptions not caught by the inner handlers. Because
                // remoteClient is declared inside the try, it is not released on this path.
                QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.MisicError).ToString("D"));
                Log4Sra("Complete : restoreReplication completed with errors");
                Output(_outputString);
                ExceptionLog(ex.ToString());
            }


        }

        /// <summary>
        /// Reads the request, prepares output and log files, logs the masked request, dispatches on
        /// the Name element, then flushes both streams. Every handler receives the same root
        /// element and namespace manager.
        /// </summary>
        private void ParseCommand()
        {

            XmlDocument doc = new XmlDocument();
            // With XmlResolver set to null, the document load does not resolve external DTDs or
            // entities referenced by the request.
            doc.XmlResolver = null;
            doc.Load(Console.OpenStandardInput());

            XmlNode documentRoot = doc.DocumentElement;
            XmlNamespaceManager nsMgr = new XmlNamespaceManager(doc.NameTable);
            // The request's default namespace is bound to the prefix ns, because XPath cannot
            // match namespaced elements without a prefix.
            nsMgr.AddNamespace("ns", documentRoot.NamespaceURI);

            string CMD = documentRoot.SelectSingleNode("ns:Name", nsMgr).FirstChild.Value;

            string OutputFile = documentRoot.SelectSingleNode("ns:OutputFile", nsMgr).FirstChild.Value;
            string LogDirectory = documentRoot.SelectSingleNode("ns:LogDirectory", nsMgr).FirstChild.Value;

            if (!Directory.Exists(LogDirectory))
                Directory.CreateDirectory(LogDirectory);

            // The log file name is the output file's name plus ".xml" inside LogDirectory. For
            // example, OutputFile C:\o\result.xml and LogDirectory C:\logs give
            // C:\logs\result.xml.xml.
            string LogFile = LogDirectory + "\\" + Path.GetFileName(OutputFile) + ".xml";
            // Opening and closing a StreamWriter creates the log file, or truncates an existing
            // one, before InitOutputStream uses it.
            StreamWriter logStreamWriter = new StreamWriter(LogFile);
            logStreamWriter.Close();

            InitOutputStream(OutputFile, LogFile);

            // Passwords are masked on a deep copy, so the logged text hides them while the
            // original document, still used for dispatch, keeps the real values.
            XmlDocument logDoc = (XmlDocument)doc.CloneNode(true);
            foreach (XmlNode passwordNode in logDoc.SelectNodes("//ns:Password", nsMgr))
            {
                passwordNode.InnerText = "********";
            }
            Log(XmlToString(logDoc));
            LogSraSignature();
            Log4Sra("Commence: " + CMD + " start");


            // The five query commands share ExeQueryInfo, which receives the command name. An
            // unknown name writes a CommandNotSupport error response.
            switch (CMD)
            {
                case "queryInfo":
                case "queryCapabilities":
                case "queryConnectionParameters":
                case "queryStrings":
                case "queryErrorDefinitions":
                    ExeQueryInfo(CMD);
                    break;
                case "discoverArrays":
                    discoverArrays(documentRoot, nsMgr);
                    break;
                case "discoverDevices":
                    discoverDevices(documentRoot, nsMgr);
                    break;
                case "syncOnce":
                    syncOnce(documentRoot, nsMgr);
                    break;
                case "querySyncStatus":
                    querySyncStatus(documentRoot, nsMgr);
                    break;
                case "testFailoverStart":
                    testFailoverStart(documentRoot, nsMgr);
                    break;
                case "testFailoverStop":
                    testFailoverStop(documentRoot, nsMgr);
                    break;
                case "failover":
                    failover(documentRoot, nsMgr);
                    break;
                case "queryReplicationSettings":
                    queryReplicationSettings(documentRoot, nsMgr);
                    break;
                case "prepareReverseReplication":
                    prepareReverseReplication(documentRoot, nsMgr);
                    break;
                case "reverseReplication":
                    reverseReplication(documentRoot, nsMgr);
                    break;
                case "prepareRestoreReplication":
                    prepareRestoreReplication(documentRoot, nsMgr);
                    break;
                case "restoreReplication":
                    restoreReplication(documentRoot, nsMgr);
                    break;
                default:
                    QSRAUtil.GenerateOutputError(ref _outputString, ((int)SraErrorCode.CommandNotSupport).ToString("D"));
                    Output(_outputString);
                    break;
            }
            // This line runs after whichever handler returned, whether that handler produced a
            // success or an error response.
            Log4Sra("Complete: " + CMD + " completed successfully");
            _ouputStream.Flush();
            _logStream.Flush();

        }

        /// <summary>
        /// Each process run handles exactly one request from standard input.
        /// </summary>
        static void Main(string[] args)
        {
            
            ReplicationAdapter qsra = new ReplicationAdapter();
           
            qsra.ParseCommand();
        }



    }//End ReplicationAdapter


    class QSRAUtil
    {
        /// <summary>
        /// Replaces outputString entirely with a minimal response holding one Error element, so any
        /// partial output built earlier is lost. The caller still has to call Output to write it.
        /// </summary>
        public static void GenerateOutputError(ref string outputString, string errorCode)
        {
            outputString = @"<?xml version=""1.0"" encoding=""UTF-8""?>" + "\n";
            outputString = outputString + @"<Response xmlns=""http://www.vmware.com/srm/sra/v2"">" + "\n";
            outputString = outputString + "\t" + @"<Error code =""" + errorCode + @"""/>";
            outputString = outputString + @"</Response>";
        }

        /// <summary>
        /// Builds the same minimal response shape but with a single Warning element. It also
        /// replaces outputString entirely.
        /// </summary>
        public static void GenerateOutputWarning(ref string outputString, string warningCode)
        {
            outputString = @"<?xml version=""1.0"" encoding=""UTF-8""?>" + "\n";
            outputString = outputString + @"<Response xmlns=""http://www.vmware.com/srm/sra/v2"">" + "\n";
            outputString = outputString + "\t" + @"<Warning code =""" + warningCode + @"""/>";
            outputString = outputString + @"</Response>";
        }
    }


}//End StorageReplication
