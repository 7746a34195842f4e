/*
 * Handles two storage-replication commands, a one-off sync and a sync-status query, by reading an
 * XML command node, calling a remote array over XML-RPC and writing an XML response through
 * Output. Both methods follow the same path: they parse connection details and target devices into
 * an XmlRpcStruct, check the management URL, and open a client that falls back to the Opaques URL
 * if the first Init fails. Then they log in with a session id cached in qsra.xml, send the
 * request, save the session id again and build the response text in the shared _outputString
 * field. Every failure writes an error code into _outputString, logs completion with errors,
 * outputs the result and returns. Client construction and Init run under _thisLock.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using CookComputing.XmlRpc;
using ZENRATEC.RemoteAPI.XmlRpcClient;

namespace StorageReplication
{
    partial class ReplicationAdapter
    {
        /// <summary>
        /// Runs a single sync of the listed target devices and outputs either per-device sync ids
        /// and statuses or one error code. Each stage returns early on failure, so at most one
        /// response is produced per call.
        /// </summary>
        private void syncOnce(XmlNode commandNode, XmlNamespaceManager nsMgr)
        {
            // Catches anything the inner handlers do not, such as a failed cast on a reply value,
            // and reports it with the generic MisicError code.
            try
            {
                String srcUrl = "";
                String srcSecureUrl = "";
                String srcID = "";
                String srcPW = "";
                XmlRpcStruct args = new XmlRpcStruct();
                XmlNode nodeConnections, nodeConnection, nodeAddr;
                String arrayID, peerArrayID;
                XmlNode nodeTargetDevices;
                XmlNodeList tdList;
                List<XmlRpcStruct> tdStructList;
                XmlNode nodeParameters;
                // Parse errors get their own code, FailedToParseSyncOnce, so a malformed command
                // can be told apart from failures while talking to the array.
                try
                {
                    // Only the first Connection element is read. If it is absent, nodeConnections
                    // is null, and the foreach throws into the parse catch below.
                    nodeConnections = commandNode.SelectSingleNode("ns:Connections/ns:Connection", nsMgr);
                    foreach (XmlNode nodeConnection_ in nodeConnections.ChildNodes)
                    {
                        nodeConnection = nodeConnection_;
                        // Children are matched by their exact Name, prefix included, and any other
                        // child is ignored. Fields that are never seen keep their empty-string
                        // defaults.
                        switch (nodeConnection.Name)
                        {
                            // If several addresses carry id ManagementURL, each overwrites the
                            // last, so the final one wins. An address without an id attribute
                            // makes GetNamedItem return null and throws.
                            case "Addresses":
                                foreach (XmlNode nodeAddrs_ in nodeConnection.ChildNodes)
                                {
                                    nodeAddr = nodeAddrs_;
                                    if (nodeAddr.Attributes.GetNamedItem("id").Value == "ManagementURL")
                                    {
                                        srcUrl = nodeAddr.InnerText;
                                    }
                                }
                                break;
                            case "Username":
                                srcID = nodeConnection.InnerText;
                                break;
                            case "Password":
                                srcPW = nodeConnection.InnerText;
                                break;
                            // The Opaques text is treated as a second URL, used only when
                            // connecting through the management URL fails.
                            case "Opaques":
                                srcSecureUrl = nodeConnection.InnerText;
                                break;
                        }
                    }
                    nodeParameters = commandNode.SelectSingleNode("ns:SyncOnceParameters", nsMgr);
                    // FirstChild.Value requires the element to contain a text node. An empty
                    // ArrayId or PeerArrayId element leaves FirstChild null and ends in the parse
                    // error.
                    arrayID = nodeParameters.SelectSingleNode("ns:ArrayId", nsMgr).FirstChild.Value;
                    peerArrayID = nodeParameters.SelectSingleNode("ns:PeerArrayId", nsMgr).FirstChild.Value;
                    nodeTargetDevices = nodeParameters.SelectSingleNode("ns:TargetDevices", nsMgr);
                    tdList = nodeTargetDevices.SelectNodes("ns:TargetDevice", nsMgr);
                    tdStructList = new List<XmlRpcStruct>();
                    // Each TargetDevice becomes a struct with only its key as tdPath. With no
                    // TargetDevice elements the array sent is empty rather than missing.
                    foreach (XmlNode tdXml in tdList)
                    {
                        var tdPath = tdXml.Attributes.GetNamedItem("key").Value;
                        // The path checks only choose a log line. Paths with neither "/lun/" nor
                        // "/share/" are still sent unchanged.
                        if (tdPath.IndexOf("/lun/") >= 0)
                        {
                            Log4Sra(tdPath + " is an iSCSI lun");
                        }
                        else if (tdPath.IndexOf("/share/") >= 0)
                        {
                            Log4Sra(tdPath + " is a NFS export");
                        }
                        XmlRpcStruct tdStruct = new XmlRpcStruct();
                        tdStruct["tdPath"] = tdPath;
                        tdStructList.Add(tdStruct);
                    }
                    // These three keys make up the request body that SyncOnce receives together
                    // with the datastore info built later.
                    args["array"] = arrayID;
                    args["peerArray"] = peerArrayID;
                    args["targetDevices"] = tdStructList.ToArray();
                }
                catch (Exception e)
                {
                    QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.FailedToParseSyncOnce.ToString("D"));
                    Log4Sra("Complete : syncOnce completed with errors");
                    Output(_outputString);
                    ExceptionLog(e.ToString());
                    return;
                }

                // Defaults hold if the secondary URL is empty or invalid. In that case
                // m_strSrcSecureIP stays "" and the fallback connect below is skipped.
                String m_strSrcIP = "";
                var m_iSrcType = QRemoteApiClient.CONNECTION_TYPE.HTTP;
                int m_iSrcPort = 0;
                String m_strSrcSecureIP = "";
                var m_iSrcSecureType = QRemoteApiClient.CONNECTION_TYPE.HTTP;
                int m_iSrcSecurePort = 0;
                String m_strSrcAddress = "";
                // An invalid management URL is fatal here. The Opaques URL is not tried as a
                // replacement, because it is only consulted after Init fails.
                if (isVaildURL(srcUrl))
                {
                    splitURL(srcUrl, ref m_iSrcType, ref m_strSrcIP, ref m_iSrcPort);
                }
                else
                {
                    QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.ManagementUrlNotValid.ToString("D"));
                    Log4Sra("Complete : syncOnce completed with errors");
                    Output(_outputString);
                    return;
                }

                // A missing or invalid secondary URL is only recorded as a warning in
                // m_strSrcAddress, so the command can still proceed over the management URL.
                if (srcSecureUrl == "")
                {
                    m_strSrcAddress += "<Warning code=\"1004\"/>\n";
                }
                else if (isVaildURL(srcSecureUrl))
                {
                    splitURL(srcSecureUrl, ref m_iSrcSecureType, ref m_strSrcSecureIP, ref m_iSrcSecurePort);
                }
                else
                {
                    m_strSrcAddress += "<Warning code=\"1003\"/>\n";
                }

                // True means the client is connected through the management URL. It is set false
                // once the fallback branch is taken, whether or not the fallback succeeds.
                Boolean usingSecurePath = true;

                QRemoteApiClient xmlrpcClient;
                XmlRpcStruct connectionInit;
                // The client is created and initialised under _thisLock, which is shared with the
                // retry below and with other code holding the same lock.
                lock (_thisLock)
                {
                    xmlrpcClient = new QRemoteApiClient();
                    connectionInit = xmlrpcClient.Init(m_strSrcIP, m_iSrcPort, m_iSrcType, _sraTimeout);
                }
                // A negative clientID marks a failed Init. For example, if the management host is
                // unreachable but an Opaques URL was parsed, Init is retried against that host and
                // port.
                if ((int)connectionInit["clientID"] < 0)
                {
                    lock (_thisLock)
                    {
                        // When no secondary host was parsed, connectionInit still holds the first
                        // failure, so the check below reports that failure's resultCode.
                        if (m_strSrcSecureIP.Length > 0)
                        {
                            connectionInit = xmlrpcClient.Init(m_strSrcSecureIP, m_iSrcSecurePort, m_iSrcSecureType, _sraTimeout);
                        }
                    }
                    usingSecurePath = false;
                    if ((int)connectionInit["clientID"] < 0)
                    {
                        int resultCode = (int)connectionInit["resultCode"];
                        // Only the connect-type result gets its own code,
                        // NasForcedSecureConnection. Every other negative result is reported as
                        // StorageArrayNotReachable.
                        if (resultCode == QRemoteApiClient.ERROR_MISC_CONNECT_TYPE)
                        {
                            QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.NasForcedSecureConnection.ToString("D"));
                        }
                        else
                        {
                            QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.StorageArrayNotReachable.ToString("D"));
                        }
                        Log4Sra("Complete : syncOnce completed with errors");
                        Output(_outputString);
                        // The client is released on this and every later exit, since it was
                        // created before the failure.
                        xmlrpcClient.Release();
                        return;
                    }
                }

                string sessionId = "";
                // The host that actually answered Init keys the session-id cache, so each host
                // keeps its own saved session.
                string ipAddr = usingSecurePath ? m_strSrcIP : m_strSrcSecureIP;

                // qsra.xml is resolved against the current working directory. With no file, login
                // proceeds with an empty session id.
                if (System.IO.File.Exists("qsra.xml"))
                {
                    sessionId = LoadSessionId("qsra.xml", ipAddr);
                }

                // Credentials go along with the cached session id. Any negative resultCode is
                // reported as AuthenticationFailed, whatever the cause.
                var loginResult = xmlrpcClient.Login(srcID, srcPW, sessionId, _sraTimeout);
                if ((int)loginResult["resultCode"] < 0)
                {
                    QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.AuthenticationFailed.ToString("D"));
                    Log4Sra("Complete : syncOnce completed with errors");
                    Output(_outputString);
                    xmlrpcClient.Release();
                    return;
                }

                XmlRpcStruct dsInfoStruct = new XmlRpcStruct();
                // The datastore type is always sent as "NFS", even when target paths were logged
                // as iSCSI luns. dsIP is the host the client connected to.
                dsInfoStruct["dsType"] = "NFS";
                if (usingSecurePath)
                {
                    dsInfoStruct["dsIP"] = m_strSrcIP;
                }
                else
                {
                    dsInfoStruct["dsIP"] = m_strSrcSecureIP;
                    // Running over the fallback host appends a warning to m_strSrcAddress
                    // alongside the IP choice.
                    m_strSrcAddress += "<Warning code=\"1007\"/>\n";
                }

                object[] dsInfoArray = new object[] { dsInfoStruct };

                // The reply is a struct whose resultCode is checked first. On success its
                // targetDevices entry holds one struct per synced device.
                var sRet = xmlrpcClient.SyncOnce(dsInfoArray, args, false, _sraTimeout);
                if ((int)sRet["resultCode"] < 0)
                {
                    var resultCode = (int)sRet["resultCode"];
                    // Known client error constants and two literal result codes each map to a
                    // specific SRA error code. Any other negative result becomes MisicError.
                    switch (resultCode)
                    {
                        case QRemoteApiClient.ERROR_MISC_AUTHENTICATION:
                            QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.AuthenticationFailed.ToString("D"));
                            break;
                        case -2147482623:
                            QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.SnapsyncFailToConnectSourceServer.ToString("D"));
                            break;
                        case -2147482622:
                            QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.ReplicationInProgress.ToString("D"));
                            break;
                        case QRemoteApiClient.ERROR_MISC_CGI_RESPONSE_NOT_SPECIFIC:
                            QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.CGINotGetZENRATECSpecificResponse.ToString("D"));
                            break;
                        case QRemoteApiClient.ERROR_MISC_CGI_NULL_RESPONSE:
                            QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.SnapsyncFailed.ToString("D"));
                            break;
                        default:
                            QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.MisicError.ToString("D"));
                            break;
                    }
                    Log4Sra("Complete : syncOnce completed with errors");
                    Output(_outputString);
                    xmlrpcClient.Release();
                    return;
                }
                // The session id is saved only after a successful call. Every earlier failure
                // returns before this line and leaves qsra.xml as it was.
                SaveSessionId("qsra.xml", sessionId, ipAddr, xmlrpcClient);

                try
                {
                    // Assigning here, rather than appending, drops anything earlier left in
                    // _outputString before the success response is built.
                    _outputString = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n";
                    _outputString += "<Response xmlns=\"http://www.vmware.com/srm/sra/v2\">\n";
                    _outputString += "<SyncOnceResults>\n";
                    // The cast throws if targetDevices is missing or is not an array. That sends
                    // control to the catch with FailedToCompleteResponseToSyncOnce.
                    var syncTargetStructArray = (object[])sRet["targetDevices"];
                    // An empty result array yields SyncOnceResults with no TargetDevices element
                    // at all.
                    if (syncTargetStructArray.Length > 0)
                    {
                        _outputString += "<TargetDevices>\n";
                        foreach (XmlRpcStruct syncTarget in syncTargetStructArray)
                        {
                            // Each element must be an XmlRpcStruct whose fields cast to string.
                            // Otherwise the foreach or a cast throws into the catch below.
                            String tdType = (string)syncTarget["tdType"];
                            String tdPath = (string)syncTarget["tdPath"];
                            String syncId = (string)syncTarget["syncId"];
                            String syncStatus = (string)syncTarget["syncStatus"];
                            // Each device is keyed by the tdPath the array returned, which is not
                            // necessarily one of the paths sent.
                            _outputString += "<TargetDevice key=\"" + tdPath + "\">\n";
                            _outputString += "<DeviceSync id=\"" + syncId + "\" status=\"" + syncStatus + "\"/>\n";
                            _outputString += "</TargetDevice>\n";
                            Log4Sra("TargetDevice : " + tdPath + " snapsync status : " + syncStatus);
                        }
                        _outputString += "</TargetDevices>\n";
                    }
                    _outputString += "</SyncOnceResults>\n";
                    _outputString += "</Response>\n";
                    Output(_outputString);
                    xmlrpcClient.Release();
                    return;
                }
                catch (Exception e)
                {
                    // This error replaces the partial response, so no half-built XML is output.
                    QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.FailedToCompleteResponseToSyncOnce.ToString("D"));
                    Log4Sra("Complete : syncOnce completed with errors");
                    Output(_outputString);
                    ExceptionLog(e.ToString());
                    xmlrpcClient.Release();
                    return;
                }
            }
            catch (Exception e)
            {
                // The client may not exist when this runs, so nothing is released here.
                QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.MisicError.ToString("D"));
                Log4Sra("Complete : syncOnce completed with errors");
                Output(_outputString);
                ExceptionLog(e.ToString());
                return;
            }
        }

        /// <summary>
        /// Asks the array for the state of earlier syncs, identified by each target device's key
        /// and syncId. It outputs a status or an error per device. Connection, fallback, login and
        /// session-cache handling match syncOnce step for step.
        /// </summary>
        private void querySyncStatus(XmlNode commandNode, XmlNamespaceManager nsMgr)
        {
            try
            {
                String srcUrl = "";
                String srcSecureUrl = "";
                String srcID = "";
                String srcPW = "";
                XmlRpcStruct args = new XmlRpcStruct();
                XmlNode nodeConnections, nodeConnection, nodeAddr;
                String arrayID, peerArrayID;
                XmlNode nodeTargetDevices;
                XmlNodeList tdList;
                List<XmlRpcStruct> tdStructList;
                XmlNode nodeParameters;
                try
                {
                    // The connection details are parsed exactly as in syncOnce, with the same null
                    // and duplicate behaviour.
                    nodeConnections = commandNode.SelectSingleNode("ns:Connections/ns:Connection", nsMgr);
                    foreach (XmlNode nodeConnection_ in nodeConnections.ChildNodes)
                    {
                        nodeConnection = nodeConnection_;
                        switch (nodeConnection.Name)
                        {
                            case "Addresses":
                                foreach (XmlNode nodeAddrs_ in nodeConnection.ChildNodes)
                                {
                                    nodeAddr = nodeAddrs_;
                                    if (nodeAddr.Attributes.GetNamedItem("id").Value == "ManagementURL")
                                    {
                                        srcUrl = nodeAddr.InnerText;
                                    }
                                }
                                break;
                            case "Username":
                                srcID = nodeConnection.InnerText;
                                break;
                            case "Password":
                                srcPW = nodeConnection.InnerText;
                                break;
                            case "Opaques":
                                srcSecureUrl = nodeConnection.InnerText;
                                break;
                        }
                    }
                    // Parameters come from QuerySyncStatusParameters, and a missing element fails
                    // into the FailedToParseQuerySyncStatus catch.
                    nodeParameters = commandNode.SelectSingleNode("ns:QuerySyncStatusParameters", nsMgr);
                    arrayID = nodeParameters.SelectSingleNode("ns:ArrayId", nsMgr).FirstChild.Value;
                    peerArrayID = nodeParameters.SelectSingleNode("ns:PeerArrayId", nsMgr).FirstChild.Value;
                    nodeTargetDevices = nodeParameters.SelectSingleNode("ns:TargetDevices", nsMgr);
                    tdList = nodeTargetDevices.SelectNodes("ns:TargetDevice", nsMgr);
                    tdStructList = new List<XmlRpcStruct>();
                    foreach (XmlNode tdXml in tdList)
                    {
                        var tdPath = tdXml.Attributes.GetNamedItem("key").Value;
                        // Each TargetDevice must carry a syncId attribute. Without it GetNamedItem
                        // returns null and parsing fails.
                        var syncId = tdXml.Attributes.GetNamedItem("syncId").Value;
                        XmlRpcStruct tdStruct = new XmlRpcStruct();
                        if (tdPath.IndexOf("/lun/") >= 0)
                        {
                            Log4Sra(tdPath + " is an iSCSI lun");
                        }
                        else if (tdPath.IndexOf("/share/") >= 0)
                        {
                            Log4Sra(tdPath + " is a NFS export");
                        }
                        tdStruct["tdPath"] = tdPath;
                        // Each request struct pairs the device path with the sync id that
                        // identifies which sync to report on.
                        tdStruct["syncId"] = syncId;
                        tdStructList.Add(tdStruct);
                    }
                    args["array"] = arrayID;
                    args["peerArray"] = peerArrayID;
                    args["targetDevices"] = tdStructList.ToArray();
                }
                catch (Exception e)
                {
                    QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.FailedToParseQuerySyncStatus.ToString("D"));
                    Log4Sra("Complete : querySyncStatus completed with errors");
                    Output(_outputString);
                    ExceptionLog(e.ToString());
                    return;
                }

                String m_strSrcIP = "";
                var m_iSrcType = QRemoteApiClient.CONNECTION_TYPE.HTTP;
                int m_iSrcPort = 0;
                String m_strSrcSecureIP = "";
                var m_iSrcSecureType = QRemoteApiClient.CONNECTION_TYPE.HTTP;
                int m_iSrcSecurePort = 0;
                String m_strSrcAddress = "";
                if (isVaildURL(srcUrl))
                {
                    splitURL(srcUrl, ref m_iSrcType, ref m_strSrcIP, ref m_iSrcPort);
                }
                else
                {
                    QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.ManagementUrlNotValid.ToString("D"));
                    Log4Sra("Complete : querySyncStatus completed with errors");
                    Output(_outputString);
                    return;
                }

                if (srcSecureUrl == "")
                {
                    m_strSrcAddress += "<Warning code=\"1004\"/>\n";
                }
                else if (isVaildURL(srcSecureUrl))
                {
                    splitURL(srcSecureUrl, ref m_iSrcSecureType, ref m_strSrcSecureIP, ref m_iSrcSecurePort);
                }
                else
                {
                    m_strSrcAddress += "<Warning code=\"1003\"/>\n";
                }

                Boolean usingSecurePath = true;

                QRemoteApiClient xmlrpcClient;
                XmlRpcStruct connectionInit;
                lock (_thisLock)
                {
                    xmlrpcClient = new QRemoteApiClient();
                    connectionInit = xmlrpcClient.Init(m_strSrcIP, m_iSrcPort, m_iSrcType, _sraTimeout);
                }
                // The same primary-then-fallback connect as syncOnce, with the same error mapping
                // when both attempts fail.
                if ((int)connectionInit["clientID"] < 0)
                {
                    lock (_thisLock)
                    {
                        if (m_strSrcSecureIP.Length > 0)
                        {
                            connectionInit = xmlrpcClient.Init(m_strSrcSecureIP, m_iSrcSecurePort, m_iSrcSecureType, _sraTimeout);
                        }
                    }
                    usingSecurePath = false;
                    if ((int)connectionInit["clientID"] < 0)
                    {
                        int resultCode = (int)connectionInit["resultCode"];
                        if (resultCode == QRemoteApiClient.ERROR_MISC_CONNECT_TYPE)
                        {
                            QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.NasForcedSecureConnection.ToString("D"));
                        }
                        else
                        {
                            QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.StorageArrayNotReachable.ToString("D"));
                        }
                        Log4Sra("Complete : querySyncStatus completed with errors");
                        Output(_outputString);
                        xmlrpcClient.Release();
                        return;
                    }
                }

                string sessionId = "";
                // Picks the cache key the same way as syncOnce, so both commands share sessions
                // per host in qsra.xml.
                string ipAddr = usingSecurePath ? m_strSrcIP : m_strSrcSecureIP;

                if (System.IO.File.Exists("qsra.xml"))
                {
                    sessionId = LoadSessionId("qsra.xml", ipAddr);
                }

                var loginResult = xmlrpcClient.Login(srcID, srcPW, sessionId, _sraTimeout);
                if ((int)loginResult["resultCode"] < 0)
                {
                    QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.AuthenticationFailed.ToString("D"));
                    Log4Sra("Complete : querySyncStatus completed with errors");
                    Output(_outputString);
                    xmlrpcClient.Release();
                    return;
                }

                XmlRpcStruct dsInfoStruct = new XmlRpcStruct();
                dsInfoStruct["dsType"] = "NFS";
                if (usingSecurePath)
                {
                    dsInfoStruct["dsIP"] = m_strSrcIP;
                }
                else
                {
                    dsInfoStruct["dsIP"] = m_strSrcSecureIP;
                    m_strSrcAddress += "<Warning code=\"1007\"/>\n";
                }

                object[] dsInfoArray = new object[] { dsInfoStruct };

                // The request has the same layout as SyncOnce, but each target device struct also
                // carries syncId.
                var sRet = xmlrpcClient.GetSyncStatus(dsInfoArray, args, false, _sraTimeout);
                // Unlike syncOnce, every negative resultCode is reported as one code,
                // QuerySnapsyncStatusFailed.
                if ((int)sRet["resultCode"] < 0)
                {
                    QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.QuerySnapsyncStatusFailed.ToString("D"));
                    Log4Sra("Complete : querySyncStatus completed with errors");
                    Output(_outputString);
                    xmlrpcClient.Release();
                    return;
                }

                // This is reached only after a successful status call, and it refreshes the cached
                // session for ipAddr.
                SaveSessionId("qsra.xml", sessionId, ipAddr, xmlrpcClient);

                try
                {
                    _outputString += "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n";
                    _outputString += "<Response xmlns=\"http://www.vmware.com/srm/sra/v2\">\n";
                    _outputString += "<QuerySyncStatusResults>\n";
                    // A missing or non-array targetDevices throws into the
                    // FailedToCompleteResponseToQuerySyncStatus catch.
                    var syncTargetStructArray = (object[])sRet["targetDevices"];
                    if (syncTargetStructArray.Length > 0)
                    {
                        _outputString += "<TargetDevices>\n";
                        foreach (XmlRpcStruct syncTarget in syncTargetStructArray)
                        {
                            String tdType = (string)syncTarget["tdType"];
                            String tdPath = (string)syncTarget["tdPath"];
                            String syncId = (string)syncTarget["syncId"];
                            String syncStatus = (string)syncTarget["syncStatus"];
                            _outputString += "<TargetDevice key=\"" + tdPath + "\">\n";
                            // A status of exactly "broken-off" emits an Error element for that
                            // device instead of DeviceSync. Other devices in the same reply are
                            // unaffected.
                            if (syncStatus == "broken-off")
                            {
                                _outputString += "<Error code=\"" + ReplicationAdapter.SraErrorCode.SnapsyncFailedBecauseBrokenOff.ToString("D") + "\" />\n";
                            }
                            else
                            {
                                _outputString += "<DeviceSync id=\"" + syncId + "\" status=\"" + syncStatus + "\"/>\n";
                            }
                            _outputString += "</TargetDevice>\n";
                            // The raw status is logged for every device, including broken-off
                            // ones.
                            Log4Sra("TargetDevice : " + tdPath + " snapsync status : " + syncStatus);
                        }
                        _outputString += "</TargetDevices>\n";
                    }
                    _outputString += "</QuerySyncStatusResults>\n";
                    _outputString += "</Response>\n";
                    Output(_outputString);
                    xmlrpcClient.Release();
                    return;
                }
                catch (Exception e)
                {
                    // Any failure while reading the reply or building the XML is reported with
                    // this single code, and the client is still released.
                    QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.FailedToCompleteResponseToQuerySyncStatus.ToString("D"));
                    Log4Sra("Complete : querySyncStatus completed with errors");
                    Output(_outputString);
                    ExceptionLog(e.ToString());
                    xmlrpcClient.Release();
                    return;
                }
            }
            catch (Exception e)
            {
                // Catches anything outside the inner handlers, such as a failed cast on
                // connectionInit or loginResult, and reports it as MisicError.
                QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.MisicError.ToString("D"));
                Log4Sra("Complete : querySyncStatus completed with errors");
                Output(_outputString);
                ExceptionLog(e.ToString());
                return;
            }
        }
    }
}
