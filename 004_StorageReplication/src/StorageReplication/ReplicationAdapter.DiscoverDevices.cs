/*
 * Runs the discover-devices command. It reads credentials and array IDs from the request XML,
 * connects to the NAS at the management URL (falling back to the URL given in Opaques), and logs
 * in, reusing a session ID kept in qsra.xml. It then asks the device for replicated source and
 * target devices. Pool, network and volume queries work out which storage IPs serve the replicated
 * volumes. The Response XML is built by string concatenation in _outputString and sent with
 * Output; each failure path writes an error code through QSRAUtil.GenerateOutputError, logs,
 * outputs and returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.IO;

using CookComputing.XmlRpc;
using ZENRATEC.RemoteAPI.XmlRpcClient;

namespace StorageReplication
{
    internal partial class ReplicationAdapter
    {
        /// <summary>
        /// commandNode must hold ns:Connections/ns:Connection and ns:DiscoverDevicesParameters with
        /// ArrayId and PeerArrayId children, and nsMgr must map the ns prefix. Nothing is returned:
        /// success or error is reported only by passing _outputString to Output.
        /// </summary>
        private void discoverDevices(XmlNode commandNode, XmlNamespaceManager nsMgr)
        {
            // These start empty so that elements missing from the request leave them empty;
            // secondaryURL is later compared with "" to decide whether a warning is added.
            String managementURL = "";
            String secondaryURL = "";
            String username = "";
            String password = "";
            // Declared outside the first try because it is filled while parsing and read later by
            // GetReplicatedDevices and the storage-IP log line.
            XmlRpcStruct inputParam = new XmlRpcStruct();

            // Parsing has its own try so that malformed request XML is reported as MisicError
            // before any connection is attempted. For example, SelectSingleNode returns null for a
            // missing node, and the next dereference throws.
            try
            {
                // Step1 : Parse Connection data
                XmlNode connectionNode = commandNode.SelectSingleNode("ns:Connections/ns:Connection", nsMgr);
                // Only the direct children of the first Connection element are inspected; children
                // with other names fall to the default case and are ignored.
                foreach (XmlNode connection in connectionNode.ChildNodes)
                {
                    switch (connection.Name)
                    {
                        case "Addresses":
                            foreach (XmlNode addressNode in connection.ChildNodes)
                            {
                                // Each address child must carry an id attribute, or GetNamedItem
                                // returns null and the dereference throws into the catch; if
                                // several are ManagementURL, the last one wins.
                                if (addressNode.Attributes.GetNamedItem("id").Value == "ManagementURL")
                                {
                                    managementURL = addressNode.InnerText;
                                }
                            }
                            break;
                        case "Username":
                            username = connection.InnerText;
                            break;
                        case "Password":
                            password = connection.InnerText;
                            break;
                        // The whole inner text of Opaques is taken as the secondary URL, with no
                        // further parsing here.
                        case "Opaques":
                            secondaryURL = connection.InnerText;
                            break;
                        default:
                            break;
                    }
                }

                /* Step2: Create parameter for discover op4 ReplicationAdapter*/
                XmlNode parametersNode = commandNode.SelectSingleNode("ns:DiscoverDevicesParameters", nsMgr);
                // FirstChild.Value reads the element's text node, so an empty ArrayId or
                // PeerArrayId element has no child and throws into the catch.
                string arrayPairId = parametersNode.SelectSingleNode("ns:ArrayId", nsMgr).FirstChild.Value;
                string peerArrayPairId = parametersNode.SelectSingleNode("ns:PeerArrayId", nsMgr).FirstChild.Value;
                // The keys array and peerArray are what GetReplicatedDevices receives as its
                // parameter struct.
                inputParam["array"] = arrayPairId;
                inputParam["peerArray"] = peerArrayPairId;

            }
            catch (Exception e)
            {
                /**
                 * Return Error when exception occurs
                 */
                QSRAUtil.GenerateOutputError(ref _outputString, SraErrorCode.MisicError.ToString("D"));
                // No client has been created yet, so this path has nothing to release.
                Log4Sra("Complete : discoverDevices completed with errors");
                Output(_outputString);
                ExceptionLog(e.ToString());
                return;
            }


            // This try covers connecting, login, the device queries and response building;
            // exceptions not handled by the inner try end in the outer catch, which reports
            // MisicError and logs both message and stack trace.
            try
            {
                /* Start of Step3 : Establish connection with NAS Device */

                // Step3-1: Define which URL is Primary and which URL is Secondary
                String primaryIP = "";

                // These defaults are placeholders until splitURL fills them through ref.
                QRemoteApiClient.CONNECTION_TYPE primaryType = default(QRemoteApiClient.CONNECTION_TYPE);
                int primaryPort = 0;
                QRemoteApiClient.CONNECTION_TYPE secondaryType = default(QRemoteApiClient.CONNECTION_TYPE);
                int secondaryPort = 0;
                // Receives the host part of the secondary URL; it stays empty when there is no
                // valid secondary URL, and that empty value later skips the second Init.
                String secondaryPath = "";
                // Collects Warning elements as raw XML lines, emitted in a Warnings block just
                // before </Response> on success.
                String warning = "";


                // An invalid management URL ends the command with ManagementUrlNotValid before any
                // client is created.
                if (isVaildURL(managementURL))
                    splitURL(managementURL, ref primaryType, ref primaryIP,ref primaryPort);
                else
                {
                    QSRAUtil.GenerateOutputError(ref _outputString, SraErrorCode.ManagementUrlNotValid.ToString("D"));
                    Log4Sra("Complete : discoverDevices completed with errors");
                    Output(_outputString);
                    return;
                }

                // A missing secondary URL adds warning 1004 and an invalid one adds 1003; in both
                // cases the command continues with the primary host only.
                if (secondaryURL == "")
                    warning += "<Warning code=\"1004\"/>\n";
                else if (isVaildURL(secondaryURL))
                    splitURL(secondaryURL, ref secondaryType, ref secondaryPath,ref secondaryPort);
                else
                    warning += "<Warning code=\"1003\"/>\n";


                Boolean usePrimaryIP = true; //表示在第一個IP上做 login以及後續動作
                
                // Declared outside the lock because both are used after it is released.
                QRemoteApiClient ApiClient;
                XmlRpcStruct inputResult;
 
                // Client creation and the first Init run while holding _thisLock, so no two
                // holders of that lock object run Init at the same time.
                lock(_thisLock)
                {

                    ApiClient = new QRemoteApiClient();

                    // Step3.2: Try first IP to init.
                    inputResult = ApiClient.Init(primaryIP, primaryPort, primaryType, _sraTimeout);

                }  //End of lock

                // A negative clientID means Init failed. Example: the primary returns clientID -1,
                // so the secondary host is tried on the same ApiClient. The (int) cast unboxes
                // directly and throws if the field has another type.
                if ((int)inputResult["clientID"] < 0)
                {
                    //Step3.3: Try second IP to init.

                    lock(_thisLock)
                    {

                        // With no secondary path, inputResult keeps the failed primary result, so
                        // the check below fails again and the primary's resultCode picks the
                        // error.
                        if (secondaryPath.Length > 0)
                            inputResult = ApiClient.Init(secondaryPath, secondaryPort, secondaryType, _sraTimeout);

                    } // End of lock

                    // From here on the secondary host is the one in use; this choice selects the
                    // session key, the dsIP option and warning 1007.
                    usePrimaryIP = false;

                    if ((int)inputResult["clientID"] < 0)
                    {
                        //Both of two try with error then go ending.

                        int resultCode = (int)inputResult["resultCode"];
                        // ERROR_MISC_CONNECT_TYPE maps to NasForcedSecureConnection; any other
                        // failure code maps to StorageArrayNotReachable.
                        if (resultCode == QRemoteApiClient.ERROR_MISC_CONNECT_TYPE)
                            QSRAUtil.GenerateOutputError(ref _outputString, SraErrorCode.NasForcedSecureConnection.ToString("D"));
                        else
                            QSRAUtil.GenerateOutputError(ref _outputString, SraErrorCode.StorageArrayNotReachable.ToString("D"));
                        
                        
                        Log4Sra("Complete : discoverDevices completed with errors");
                        Output(_outputString);
                        // Each explicit return after the client is created calls Release before
                        // leaving.
                        ApiClient.Release();
                        return;

                    }

                }

                //success to connect to NAS

                /* End of Step3 : Establish connection with NAS Device */
                /* Start of Step4 : Login to NAS Device */
     
                /*
                 * Check .xml file if there has record that client ID.
                 * */
                string sessionId = "";
                // The session cache is keyed by the host actually connected, so the primary and
                // secondary hosts keep separate session IDs.
                string key = usePrimaryIP ? primaryIP : secondaryPath;

                // The file name is relative, so it resolves against the process's current
                // directory; when the file is absent, Login gets an empty session ID.
                if (File.Exists("qsra.xml"))
                {
                    sessionId = LoadSessionId("qsra.xml", key);
                }

                // Step4: Request to verify password.
                XmlRpcStruct value = ApiClient.Login(username,password,sessionId,_sraTimeout);

                // A negative resultCode from Login ends the command with AuthenticationFailed.
                if ((int)value["resultCode"] < 0)
                {
                    QSRAUtil.GenerateOutputError(ref _outputString, SraErrorCode.AuthenticationFailed.ToString("D"));
                    Log4Sra("Complete : discoverDevices completed with errors");
                    Output(_outputString);
                    ApiClient.Release();
                    return;
                }
                
                /* End of Step4 : Login to NAS Device */
                /* Start of Step5 : Process Response of Discover Devices */

                // Step5: Request to retrieve source and target device
                XmlRpcStruct option = new XmlRpcStruct();
                // dsType is always NFS here, and dsIP names whichever host Init succeeded on.
                option["dsType"] = "NFS"; //Default is NFS
                if (usePrimaryIP) //success to Init to first IP.
                    option["dsIP"] = primaryIP;
                else
                {
                    option["dsIP"] = secondaryPath;
                    // Warning 1007 is added whenever the secondary host is serving the request.
                    warning += "<Warning code=\"1007\"/>\n";
                }
                // GetReplicatedDevices takes the option struct wrapped in a one-element object
                // array.
                Object[] inputOption = { option };
               
                value = ApiClient.GetReplicatedDevices(inputOption, inputParam, false, _sraTimeout);


                if ((int)value["resultCode"] < 0)
                {
                    int resultCode = (int)value["resultCode"];

                    // Three known failure codes map to specific SRA errors; any other negative
                    // code becomes MisicError.
                    switch (resultCode)
                    {
                        case QRemoteApiClient.ERROR_MISC_AUTHENTICATION:
                            QSRAUtil.GenerateOutputError(ref _outputString, SraErrorCode.AuthenticationFailed.ToString("D"));
                            break;
                        case QRemoteApiClient.ERROR_MISC_CGI_RESPONSE_NOT_SPECIFIC:
                            QSRAUtil.GenerateOutputError(ref _outputString, SraErrorCode.CGINotGetZENRATECSpecificResponse.ToString("D"));
                            break;
                        case QRemoteApiClient.ERROR_MISC_CGI_NULL_RESPONSE:
                            QSRAUtil.GenerateOutputError(ref _outputString, SraErrorCode.DiscoverDevicesFailed.ToString("D"));
                            break;
                        default:
                            QSRAUtil.GenerateOutputError(ref _outputString, SraErrorCode.MisicError.ToString("D"));
                            break;
                    }


                    Log4Sra("Complete : discoverDevices completed with errors");
                    Output(_outputString);
                    ApiClient.Release();
                    return;
                }

                /* Start of Prework: Identifiy key elements where recovery process involve */

                // Prework-1 : collect source device
                List<String> recoveryNamelist = new List<string>();
                // Object[] -> struct[] -> sdPath ex. /eSataDisk/data15566 , eSataDisk/data15566(using)
                //                       -> other value ... etc.
                Object[] sourceDevuces = (Object[])value["sourceDevices"];
                // sdPath is split on '/', so with a leading slash element 2 is the second segment:
                // /eSataDisk/data15566 gives "", "eSataDisk", "data15566", and data15566 is
                // collected. A path with fewer than two slashes throws IndexOutOfRangeException
                // into the outer catch.
                foreach (XmlRpcStruct sourceDevice in sourceDevuces)
                {
                    //find which device that has recovery 
                    String sdPath = (String)sourceDevice["sdPath"];
                    String[] devicesNames = sdPath.Split('/');
                    recoveryNamelist.Add(devicesNames[2]);
                }

                // Prework-2 : collect target device
                Object[] targetDevuces = (Object[])value["targetDevices"];
                // Target names go into the same list as source names, so a name may appear twice;
                // the Contains check below is unaffected by duplicates.
                foreach (XmlRpcStruct targetDevice in targetDevuces)
                {
                    //find which device that has recovery 
                    String tdPath = (String)targetDevice["tdPath"];
                    String[] devicesNames = tdPath.Split('/');
                    recoveryNamelist.Add(devicesNames[2]);
                }

                // Prework-3 : collect pool list
                Dictionary<string, int> recoveryVolMappingPoolId = new Dictionary<string, int>();
                // Pools owned by SCA map to 0 and pools owned by SCB map to 1; other owners are
                // left out. Dictionary.Add throws on a repeated pool name.
                XmlRpcStruct resultPoolList = ApiClient.GetPoolList(false, _sraTimeout);
                Object[] recvPoolList = (Object[])resultPoolList["poolList"];
                foreach (XmlRpcStruct poolInfo in recvPoolList)
                {
                    string poolName = (string)poolInfo["poolName"];
                    string poolOwner = (string)poolInfo["poolOwner"];
                    switch (poolOwner)
                    {
                        case "SCA":
                            recoveryVolMappingPoolId.Add(poolName, 0);
                            break;
                        case "SCB":
                            recoveryVolMappingPoolId.Add(poolName, 1);
                            break;
                        default:
                            //just skip it
                            break;
                    }
                }

                // Prework-4 : collect Network info
                Dictionary<int, List<string>> recoveryVolMapping = new Dictionary<int, List<string>>();
                // recoveryVolMapping maps each interfaceSoltID to its usable IPs; later lookups
                // use the 0 or 1 from the pool map as the slot key.
                XmlRpcStruct resultNetInfo = ApiClient.GetNetworkInfo(false, _sraTimeout);
                Object[] nasIPv4Ports_array = (Object[])resultNetInfo["nasIPv4Ports"];
                foreach (XmlRpcStruct nasIPv4Ports in nasIPv4Ports_array)
                {
                    // These casts unbox directly, so a field returned with another type throws
                    // InvalidCastException into the outer catch.
                    int slot = (int)nasIPv4Ports["interfaceSoltID"];
                    String status = (string)nasIPv4Ports["status"];
                    String nicIp = (string)nasIPv4Ports["ip"];
                    String interfaceName = (string)nasIPv4Ports["interfaceName"];

                    // Every slot gets an entry even when none of its IPs qualify, so a later
                    // lookup by that slot finds an empty list instead of throwing.
                    if (!recoveryVolMapping.ContainsKey(slot))
                    {
                        List<string> temp = new List<string>();
                        recoveryVolMapping.Add(slot, temp);
                    }

                    if (nicIp != "0.0.0.0" && status == "1" && interfaceName != "em0")
                    {
                        recoveryVolMapping[slot].Add(nicIp);
                    }

                }

                // Preword-5 : collect Volumn information
                List<int> recoveryPoolList = new List<int>();
                List<String> IPlist = new List<String>();
                Object[] inputpoolId = { 0 };
                // Volume info is requested for pool ID 0, passed wrapped in an object array.
                XmlRpcStruct value_volsInfo = ApiClient.GetVolsInfo(inputpoolId, false, _sraTimeout);
                XmlRpcStruct volsInfo = (XmlRpcStruct)value_volsInfo["volsInfo"];
                // Keys is cast to ArrayList and indexed alongside volsInfo.Count, so each key is
                // visited once.
                ArrayList devlist = (ArrayList)volsInfo.Keys;

                for (int i = 0; i < volsInfo.Count; i++)
                {
                    String vol_id_tmp = (String)devlist[i];
                    XmlRpcStruct vol_elem_tmp = (XmlRpcStruct)volsInfo[vol_id_tmp];

                    String volLabel_tmp = (String)vol_elem_tmp["volLabel"];
                    // Despite its name, volName_tmp holds the volume's poolID field, and that
                    // value is looked up in the pool-name map.
                    String volName_tmp = (String)vol_elem_tmp["poolID"];
                    int volType = (int)vol_elem_tmp["volType"];

                    // Only volumes whose label matches a collected device name contribute storage
                    // IPs.
                    if (recoveryNamelist.Contains(volLabel_tmp))
                    {
                        switch (volType)
                        {
                            // volType 1 takes the owner number of its pool; a poolID missing from
                            // the pool map, or an owner number with no slot entry, throws
                            // KeyNotFoundException into the outer catch. recoveryPoolList stops
                            // one pool's IPs being added twice.
                            case 1:
                                int poolId = recoveryVolMappingPoolId[volName_tmp];

                                if (!recoveryPoolList.Contains(poolId))
                                {
                                    recoveryPoolList.Add(poolId);

                                    foreach (string ip in recoveryVolMapping[poolId])
                                    {
                                        IPlist.Add(ip);
                                    }

                                }

                                break;
                            case 3:
                                // volType 3 walks j from 0 to Count-1 and adds each slot not yet
                                // added. Example: with slots 0 and 1, Count is 2 and both slots'
                                // IPs are appended; a j with no slot entry throws into the outer
                                // catch.
                                for (int j = 0; j < recoveryVolMapping.Count; j++)
                                {
                                    if (!recoveryPoolList.Contains(j))
                                    {
                                        recoveryPoolList.Add(j);

                                        foreach (string ip in recoveryVolMapping[j])
                                        {
                                            IPlist.Add(ip);
                                        }
                                    }
                                }
                                break;
                            default:
                                //do nothing
                                break;

                        }
                    }

                }


                //Change IPlist to string and use ", " to connect
                string IPinfo = "";
                // Joins the IPs with ", " for the log, so two IPs A and B give "A, B"; an empty
                // list logs an empty string.
                foreach (string gbeIP in IPlist)
                {
                    if(IPinfo == "")
                    {
                        IPinfo = gbeIP;
                    }
                    else
                    {
                        IPinfo = IPinfo + ", " + gbeIP;
                    }
                }
                Log4Sra("storage IP address for " + inputParam["array"] + " : " + IPinfo); // IPs related
 

                // The session ID is saved under the connected host's key before the response is
                // built, so it is stored even if building the response fails.
                SaveSessionId("qsra.xml", sessionId, key, ApiClient);

                /* End of Prework: Identifiy key elements where recovery process involve */


                try
                {
                    /* Start of Step5: Process Response of Discover Devices */

                    _outputString = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n";
                    // _outputString was reset on the line above, so everything below appends to a
                    // fresh document.
                    _outputString += "<Response xmlns=\"http://www.vmware.com/srm/sra/v2\">\n";
                    _outputString += "<ReplicatedDevices>\n";

                    //Start of Step5-1 : Process sourceDevices

                    if(sourceDevuces.Length != 0) //It means has source devices
                    {
                        // SourceDevices is written only when the device returned at least one
                        // source device.
                        _outputString += "<SourceDevices>\n";

                        foreach (XmlRpcStruct sourceDevice in sourceDevuces)
                        {
                            String sdType = (String)sourceDevice["sdType"];
                            String sdPath = (String)sourceDevice["sdPath"];
                            String sdIdentity = (String)sourceDevice["sdIdentity"];
                            String sdState = (String)sourceDevice["sdState"];
                            String sdTargetPath = (String)sourceDevice["sdTargetPath"];

                            _outputString += "<SourceDevice id=\"" + sdPath + "\" state=\"" + sdState + "\">\n";

                            _outputString += "<Identity>\n";
                            // NFS devices report their identity as NfsName; any other type is
                            // passed through splitwwn and written as Wwn.
                            if (sdType == "NFS")
                            {
                                _outputString += "<NfsName>" + sdIdentity + "</NfsName>\n";
                            }
                            else
                            {
                                String wwn = splitwwn(sdIdentity);
                                _outputString += "<Wwn>" + wwn + "</Wwn>";
                            }
                            _outputString += "</Identity>\n";

                            // Each source device points to its target through sdTargetPath, which
                            // corresponds to the key attribute written on target devices.
                            _outputString += "<TargetDevice key=\"" + sdTargetPath + "\" />\n";

                            _outputString += "</SourceDevice>\n";

                            Log4Sra("SourceDevices id : " + sdPath + " with TargetDevice key : " + sdTargetPath);
                        }

                        _outputString += "</SourceDevices>\n";
                    }

                    // Start of Step5-1: Process targetDevices
                    if ( targetDevuces.Length != 0)
                    {
                        _outputString += "<TargetDevices>\n";
                        foreach (XmlRpcStruct targetDevice in targetDevuces)
                        {
                            String tdType = (String)targetDevice["tdType"];
                            String tdPath = (String)targetDevice["tdPath"];
                            String tdState = (String)targetDevice["tdState"];
                            String tdIdentity = (String)targetDevice["tdIdentity"];
                            String snapshotPath = (String)targetDevice["snapshotPath"];
                            String snapshotIdentity = (String)targetDevice["snapshotIdentity"];
                            String recoverPointId = (String)targetDevice["recoverPointId"];
                            String recoverPointTime = (String)targetDevice["recoverPointTime"];
                            String deviceState = (String)targetDevice["deviceState"];

                            Log4Sra("TargetDevices key : " + tdPath);
                            Log4Sra("Checking if device " + tdPath + " is in test failover state ");
                            // deviceState selects the form. "0" and "4" write a bare key. "1" adds
                            // the snapshot and its recovery point. "2" adds identity and state.
                            // Any other value writes nothing for that device.
                            switch (deviceState)
                            {
                                case "0":
                                case "4":
                                    _outputString += "<TargetDevice key=\"" + tdPath + "\"/>\n";
                                    break;
                                case "1":
                                    // In state "1" the snapshot's identity is reported, not the
                                    // target's own identity.
                                    _outputString += "<TargetDevice key=\"" + tdPath + "\">\n";
                                    _outputString += "<Snapshot id=\"" + snapshotPath + "\">\n";

                                    _outputString += "<Identity>\n";
                                    if (tdType == "NFS")
                                    {
                                        _outputString += "<NfsName>" + snapshotIdentity + "</NfsName>\n";
                                    }
                                    else
                                    {
                                        String wwn = splitwwn(snapshotIdentity);
                                        _outputString += "<Wwn>" + wwn + "</Wwn>\n";
                                    }
                                    _outputString += "</Identity>\n";

                                    _outputString += "<RecoveryPoint id=\"" + recoverPointId + "\">\n";
                                    _outputString += "<Time>" + recoverPointTime + "</Time>\n";
                                    _outputString += "</RecoveryPoint>\n";

                                    _outputString += "</Snapshot>\n";
                                    _outputString += "</TargetDevice>\n";

                                    Log4Sra(tdPath + " is in test failover state ");
                                    Log4Sra("Replica of " + tdPath + " with Snapshot id : " + snapshotPath + " is being cloned from Recovery Point : [" + recoverPointId + "]");

                                    Log4Sra("Snapshot copy " + snapshotIdentity + " has attributes: [r/w]");

                                    break;
                                case "2":
                                    // State "2" writes tdPath as both id and key, together with
                                    // tdState.
                                    _outputString += "<TargetDevice id=\"" + tdPath + "\" key=\"" + tdPath + "\" state=\"" + tdState + "\">\n";

                                    _outputString += "<Identity>\n";
                                    if (tdType == "NFS")
                                    {
                                        _outputString += "<NfsName>" + tdIdentity + "</NfsName>\n";
                                    }
                                    else
                                    {
                                        String wwn = splitwwn(tdIdentity);
                                        _outputString += "<Wwn>" + wwn + "</Wwn>\n";
                                    }
                                    _outputString += "</Identity>\n";
                                    _outputString += "</TargetDevice>\n";


                                    Log4Sra(tdPath + " is in failover state ");
                                    Log4Sra("Replica of " + tdIdentity + " with key " + tdPath + " is being promoted");

                                    Log4Sra("Promoted target " + tdPath + " has attributes: [r/w]");
                                    break;
                                default:
                                    //DO nothing
                                    break;
                            }

                        }

                        _outputString += "</TargetDevices>\n";
                    }



                    //End of Step5 : Process Response of Discover Devices
                    /* End of Step5: Process Response of Discover Devices */

                    /* Start of Step6: Send Out Nework */

                    _outputString += "<StoragePorts>\n";

                    // An empty IP list ends the command with NoNetworkConnectionToTheDevice, even
                    // when devices were found.
                    if (IPlist.Count == 0)
                    {
                        QSRAUtil.GenerateOutputError(ref _outputString, SraErrorCode.NoNetworkConnectionToTheDevice.ToString("D"));
                        Log4Sra("Complete : discoverDevices completed with errors");
                        Output(_outputString);
                        ApiClient.Release();
                        return; //If not found, return error
                    }

                    foreach (String ips in IPlist)
                    {
                        // Each collected IP becomes an NFS StoragePort, in the order it was
                        // collected.
                        _outputString += "<StoragePort id=\"" + ips + "\" type=\"NFS\" />\n";
                    }

                    _outputString += "</StoragePorts>\n";

                    //End of Step6 : Send Out Nework
                    /* End of Step6: Send Out Nework */

                    _outputString += "</ReplicatedDevices>\n";

                    // The Warnings block is added only when at least one warning was recorded.
                    if (warning != "")
                    {
                        _outputString += "\t<Warnings>\n";
                        _outputString += warning;
                        _outputString += "\t</Warnings>\n";
                    }


                    _outputString += "</Response>\n";

                    // On the success path the complete response is output first, then the client
                    // is released.
                    Output(_outputString);
                    ApiClient.Release();
                    return;

                }
                catch (Exception e)
                {
                    // Exceptions while building the response are reported as
                    // FailedToCompleteResponseToDiscoverDevices instead of the generic error, and
                    // the client is released before the exception is logged.
                    QSRAUtil.GenerateOutputError(ref _outputString, SraErrorCode.FailedToCompleteResponseToDiscoverDevices.ToString("D"));

                    Log4Sra("Complete : discoverDevices completed with errors");
                    Output(_outputString);
                    ApiClient.Release();
                    ExceptionLog(e.ToString());

                    return;
                }

                /* End of Step6 : Process Response of Discover Devices */

                
                /* End of Step4 : Login to NAS Device */
           
            }
            catch (Exception e)
            {
                /**
                 * Return Error when exception occurs
                 */
                QSRAUtil.GenerateOutputError(ref _outputString, SraErrorCode.MisicError.ToString("D"));
                // Handles failures from Init through the pool, network and volume queries, such as
                // missing keys, bad casts or short paths, and logs both the exception text and its
                // stack trace.
                Log4Sra("Complete : discoverDevices completed with errors");
                Output(_outputString);
                ExceptionLog(e.ToString());
                ExceptionLog(e.StackTrace);
            }
            

        }




        
    }
}
