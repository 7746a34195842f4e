/*
 * Answers a discover-arrays request given as XML command input. discoverArrays reads the
 * connection details, checks and splits the management and replica URLs, connects and logs in
 * through the remote API client, then asks for peer arrays and writes either an XML response or an
 * error document. Every result goes through Output, which copies each byte to both the output file
 * and the log file opened by InitOutputStream, so that method must run first. A session id for
 * each IP is read from and written back to qsra.xml so later logins can reuse it, and the two
 * methods that touch that file are synchronized on the instance. Progress lines go to the console
 * with a timestamp, and exception text is written to separate files named by the time of day.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace StorageReplication
{
    internal partial class ReplicationAdapter
    {
        /// <summary>
        /// Written to the console by LogSraSignature through Log4Sra.
        /// </summary>
        private string _sraBuildInfo = "ZENRATEC Storage Replication Adapter 5.5.0 Build Date 2016-06-15";
        private Stream _debugStream;
        private Stream _ouputStream;
        private Stream _logStream;
        private Stream _exceptionStream;
        private string _outputString;
        private string _log4SrmString;

        /// <summary>
        /// Passed as the timeout argument to each client call in discoverArrays: both Init calls,
        /// Login and GetPeerArrays.
        /// </summary>
        private int _sraTimeout = 100000;

        /// <summary>
        /// Private, so instances are made only from within the class; the response buffer starts as
        /// an empty string rather than null.
        /// </summary>
        private ReplicationAdapter()
        {
            _outputString = "";
        }

        /// <summary>
        /// Closing the FileStream flushes any bytes still buffered by Output.
        /// </summary>
        ~ReplicationAdapter()
        {
            _ouputStream.Close();
        }

        /// <summary>
        /// Must run before any Output call, since both Output overloads write to these streams. The
        /// output file is truncated on each call (FileMode.Create), while the log file keeps its
        /// earlier content and is appended to.
        /// </summary>
        private void InitOutputStream(string outputFilePath, string logFilePath)
        {
            _ouputStream = new FileStream(outputFilePath, FileMode.Create, FileAccess.Write);
            _logStream = new FileStream(logFilePath, FileMode.Append);
        }

        private void Log(string msg)
        {
        }

        /// <summary>
        /// Each byte goes to both the output and log streams, so the log file mirrors the full
        /// response.
        /// </summary>
        private void Output(byte c)
        {
            _ouputStream.WriteByte(c);
            _logStream.WriteByte(c);
        }

        /// <summary>
        /// Encodes with Encoding.Default and writes the same bytes to both streams, as the byte
        /// overload does.
        /// </summary>
        private void Output(string msg)
        {
            Byte[] c = System.Text.Encoding.Default.GetBytes(msg);
            _ouputStream.Write(c, 0, c.Length);
            _logStream.Write(c, 0, c.Length);
        }

        /// <summary>
        /// Prefixes the message with the local time in the shown format and two spaces, and writes
        /// the line to standard output rather than to the log file.
        /// </summary>
        private void Log4Sra(string msg)
        {
            String time = System.DateTime.Now.ToString("yyyy-MM-dd-THH:mm:ss");
            System.Console.Out.WriteLine(time + "  " + msg);
        }

        private void LogSraSignature()
        {
            Log4Sra(_sraBuildInfo);
        }

        /// <summary>
        /// Serializes the whole document, including any declaration node, through an XmlTextWriter
        /// into a StringWriter and returns the collected text.
        /// </summary>
        private string XmlToString(XmlDocument xmlDoc)
        {
            StringWriter sw = new StringWriter();
            XmlTextWriter xtw = new XmlTextWriter(sw);
            xmlDoc.WriteTo(xtw);
            return sw.ToString();
        }

        /// <summary>
        /// Writes msg to a new file in a QSRA subfolder of the common application data folder,
        /// creating the folder on first use. The name is the time of day down to ten-thousandths of
        /// a second followed by QSRAException.xml, so a later call with the same stamp, even on
        /// another day, replaces the earlier file because of FileMode.Create.
        /// </summary>
        private void ExceptionLog(string msg)
        {
            Stream fs;
            string cash = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\QSRA\\";
            if (!System.IO.Directory.Exists(cash))
            {
                System.IO.Directory.CreateDirectory(cash);
            }
            String fileName = cash + System.DateTime.Now.ToString("HHmmssffff") + "QSRAException.xml";
            fs = new FileStream(fileName , FileMode.Create, FileAccess.Write);

            byte[] c = System.Text.Encoding.Default.GetBytes(msg);
            fs.Write(c, 0, c.Length);
            fs.Flush();
            fs.Close();
        }

        /// <summary>
        /// Copies the file named commandName plus Response.xml, resolved against the current
        /// directory, byte by byte through Output, so it lands in both the output and log files. A
        /// missing file makes the FileStream constructor throw.
        /// </summary>
        private void ExeQueryInfo(string commandName)
        {
            Stream fs = new FileStream(commandName + "Response.xml", FileMode.Open, FileAccess.Read);

            int ch;
            // ReadByte returns -1 at end of stream, which ends the loop; every other value is 0 to
            // 255 and fits the byte cast.
            while ((ch = fs.ReadByte()) >= 0)
            {
                Output((byte)ch);
            }
            fs.Close();
        }

        /// <summary>
        /// Inserts a colon between each pair of characters, so 2100a0b8 becomes 21:00:a0:b8. The
        /// input must have an even length of at least two, or a Substring call throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private string splitwwn(string iSCSIwwn)
        {
            string handleOut = iSCSIwwn.Substring(0, 2);
            for (int i = 2; i < iSCSIwwn.Length; i = i + 2)
            {
                String subs = iSCSIwwn.Substring(i, 2);
                handleOut = handleOut + ":" + subs;
            }

            return handleOut;
        }

        /// <summary>
        /// Synchronized takes a lock on this instance, so this cannot run at the same time as
        /// SaveSessionId on the same object.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private String LoadSessionId(String xmlpath, String nasIP)
        {
            FileStream fs = new FileStream(xmlpath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(xmlpath);

            // The root element must be SessionIds, or root is null and the attribute read throws.
            // Enable set to false turns reuse off by returning an empty id; a missing attribute
            // counts as enabled.
            XmlNode root = xmlDoc.SelectSingleNode("SessionIds");
            if (root.Attributes["Enable"] != null && root.Attributes["Enable"].Value == "false")
            {
                return "";
            }

            // Returns the text of the first SessionId whose IP attribute exactly equals nasIP, and
            // each entry must carry an IP attribute. No match gives an empty string, which
            // discoverArrays then passes to Login as the session id.
            XmlNodeList xnl = xmlDoc.SelectNodes("SessionIds/SessionId");
            if (xnl != null)
            {
                foreach (XmlNode xn in xnl)
                {
                    String ip = xn.Attributes["IP"].Value;
                    if (nasIP.Equals(ip))
                    {
                        return xn.InnerText;
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Shares the instance lock with LoadSessionId.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void SaveSessionId(String xmlpath, String sid, String nasIP, ZENRATEC.RemoteAPI.XmlRpcClient.QRemoteApiClient client)
        {
            // The sid argument is overwritten with the session id the client now reports, so the
            // stored value reflects the login just made.
            sid = (string)client.GetSessionId()["sessionId"];
            XmlDocument xmlDoc = new XmlDocument();
            // An existing file with an entry for nasIP is updated in place and saved. An existing
            // file without such an entry falls through and gets a new one appended. A missing file
            // first gets a SessionIds root with Enable set to true.
            if (System.IO.File.Exists(xmlpath))
            {
                FileStream fs = new FileStream(xmlpath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                xmlDoc.Load(fs);

                XmlNodeList xnl = xmlDoc.SelectNodes("SessionIds/SessionId");
                if (xnl.Count > 0)
                {
                    foreach (XmlNode xn in xnl)
                    {
                        String ip = xn.Attributes["IP"].Value;
                        if (nasIP.Equals(ip))
                        {
                            xn.InnerText = sid;
                            xmlDoc.Save(xmlpath);
                            return;
                        }
                    }
                }
            }
            else
            {
                XmlElement root = xmlDoc.CreateElement("SessionIds");
                root.SetAttribute("Enable", "true");
                xmlDoc.AppendChild(root);
                }

            {
                // Appends a new SessionId for nasIP under the root and saves; this runs whenever
                // no existing entry matched.
                XmlElement xe = xmlDoc.CreateElement("SessionId");
                xe.SetAttribute("IP", nasIP);
                XmlNode root = xmlDoc.SelectSingleNode("SessionIds");

                root.AppendChild(xe);
                xe.InnerText = sid;
                xmlDoc.Save(xmlpath);
            }
        }

        private bool isVaildURL(String url)
        {
            Regex regex = new Regex("^[a-zA-Z]+://[0-9.]+:[0-9]+");
            MatchCollection matches = regex.Matches(url);
            if (matches.Count <= 0)
            {
                return false;
            }
            return true;
        }

        private void splitURL(String url, ref ZENRATEC.RemoteAPI.XmlRpcClient.QRemoteApiClient.CONNECTION_TYPE connectType, ref String nasIP, ref int portNumber)
        {
            string pattern = @"(:)|(\\)";
            string[] result = Regex.Split(url, pattern);
            // Any scheme other than exactly http, https included, selects HTTPS.
            if (result[0] == "http")
            {
                connectType = ZENRATEC.RemoteAPI.XmlRpcClient.QRemoteApiClient.CONNECTION_TYPE.HTTP;
            }
            else
            {
                connectType = ZENRATEC.RemoteAPI.XmlRpcClient.QRemoteApiClient.CONNECTION_TYPE.HTTPS;
            }
            nasIP = result[2].Substring(2);
            portNumber = int.Parse(result[4]);
        }

        /// <summary>
        /// Every return path writes an error or response document through Output. Known failures
        /// map to specific error codes, and anything else thrown reaches the outer catch as the
        /// general error, with the exception text saved by ExceptionLog.
        /// </summary>
        private void discoverArrays(XmlNode commandNode, XmlNamespaceManager nsMgr)
        {
            try
            {
                string managementURL = "", replicaURL = "", username = "", password = "";

                //1.1 read the input information

                try
                {
                    // Reads the first Connection node. Addresses contributes the child whose id
                    // attribute is ManagementURL, Opaques is taken whole as the replica URL, and
                    // Username and Password are copied as text. Other children are ignored, and
                    // any exception here, such as a missing Connection node, gives the parse error
                    // code.
                    XmlNode connectionNode = commandNode.SelectSingleNode("ns:Connections/ns:Connection", nsMgr);
                    foreach (XmlNode item in connectionNode.ChildNodes)
                    {
                        switch (item.Name)
                        {
                            case "Addresses":
                                foreach (XmlNode addr in item.ChildNodes)
                                {
                                    if (addr.Attributes.GetNamedItem("id").Value == "ManagementURL")
                                    {
                                        managementURL = addr.InnerText;
                                    }
                                }
                                break;
                            case "Opaques":
                                replicaURL = item.InnerText;
                                break;
                            case "Username":
                                username = item.InnerText;
                                break;
                            case "Password":
                                password = item.InnerText;
                                break;
                        }
                    }
                }
                catch (Exception e)
                {
                    QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.FailedToParseDiscoverArrays.ToString("D"));
                    Log4Sra("Complete : discoverArrays completed with errors");

                    Output(_outputString);
                    ExceptionLog(e.ToString());
                    return;
                }

                {
                    // login
                    string nasIP = "";
                    ZENRATEC.RemoteAPI.XmlRpcClient.QRemoteApiClient.CONNECTION_TYPE connectType = ZENRATEC.RemoteAPI.XmlRpcClient.QRemoteApiClient.CONNECTION_TYPE.HTTP;
                    int portNumber = 0;
                    string nasIP2 = "";
                    ZENRATEC.RemoteAPI.XmlRpcClient.QRemoteApiClient.CONNECTION_TYPE connectType2 = ZENRATEC.RemoteAPI.XmlRpcClient.QRemoteApiClient.CONNECTION_TYPE.HTTP;
                    int portNumber2 = 0;
                    String Warnings = "";

                    // An invalid management URL ends the request, while a missing or invalid
                    // replica URL only adds warning 1004 or 1003 and leaves nasIP2 empty.
                    if (isVaildURL(managementURL))
                    {
                        splitURL(managementURL, ref connectType, ref nasIP, ref portNumber);
                    }
                    else
                    {
                        QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.ManagementUrlNotValid.ToString("D"));
                        Log4Sra("Complete : discoverArrays completed with errors");
                        Output(_outputString);
                        return;
                    }

                    if (replicaURL == "")
                    {
                        Warnings += "<Warning code=\"1004\"/>\n";
                    }
                    else
                    {
                        if (isVaildURL(replicaURL))
                        {
                            splitURL(replicaURL, ref connectType2, ref nasIP2, ref portNumber2);
                        }
                        else
                        {
                            Warnings += "<Warning code=\"1003\"/>\n";
                        }
                    }
                    // Records which address ended up connected; it selects both the session id
                    // lookup and the dsIP sent to GetPeerArrays.
                    var usePrimaryIP = true;
                    ZENRATEC.RemoteAPI.XmlRpcClient.QRemoteApiClient client;
                    CookComputing.XmlRpc.XmlRpcStruct ret;

                    // Client creation and Init run under _thisLock.
                    lock (_thisLock)
                    {
                        client = new ZENRATEC.RemoteAPI.XmlRpcClient.QRemoteApiClient();
                        ret = client.Init(nasIP, portNumber, connectType, _sraTimeout);
                    }
                    // A negative clientID means the primary connection failed. The replica address
                    // is tried only if one was parsed; otherwise ret still holds the primary
                    // failure, so its resultCode picks the error. usePrimaryIP becomes false
                    // either way.
                    if ((int)((Hashtable)ret)["clientID"] < 0)
                    {
                        lock (_thisLock)
                        {
                            if (nasIP2.Length > 0)
                            {
                                ret = client.Init (nasIP2, portNumber2, connectType2, _sraTimeout);
                            }
                        }
                        usePrimaryIP = false;
                        if ((int)((Hashtable)ret)["clientID"] < 0)
                        {
                            // ERROR_MISC_CONNECT_TYPE maps to the forced-secure-connection error,
                            // and every other failure reports the array as unreachable.
                            int errorCode = (int)((Hashtable)ret)["resultCode"];
                            if (errorCode == ZENRATEC.RemoteAPI.XmlRpcClient.QRemoteApiClient.ERROR_MISC_CONNECT_TYPE)
                            {
                                QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.NasForcedSecureConnection.ToString("D"));
                            }
                            else
                            {
                                QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.StorageArrayNotReachable.ToString("D"));
                            }

                            Log4Sra("Complete : discoverArrays completed with errors");
                            Output(_outputString);
                            client.Release();
                            return;
                        }
                    }


                    string sid = "";
                    // The session id is looked up for whichever address connected, and the same
                    // address keys the entry saved after discovery.
                    var ip = (usePrimaryIP == true) ? nasIP : nasIP2;
                    if (File.Exists("qsra.xml"))
                    {
                        sid = LoadSessionId("qsra.xml", ip);
                    }

                    // Passes the stored id from qsra.xml, or an empty one when the file is absent
                    // or has no entry for this address.
                    ret = client.Login(username, password, sid, _sraTimeout);

                    if ((int)((Hashtable)ret)["resultCode"] < 0)
                    {
                        QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.AuthenticationFailed.ToString("D"));
                        Log4Sra("Complete : discoverArrays completed with errors");
                        Output(_outputString);
                        client.Release();
                        return;
                    }

                    {
                        // The query names an NFS datastore at the connected address; using the
                        // replica address adds warning 1007 to the response.
                        CookComputing.XmlRpc.XmlRpcStruct syncTarget = new CookComputing.XmlRpc.XmlRpcStruct();
                        syncTarget["dsType"] = "NFS";
                        if (usePrimaryIP)
                        {
                            syncTarget["dsIP"] = nasIP;
                        }
                        else
                        {
                            syncTarget["dsIP"] = nasIP2;
                            Warnings += "<Warning code=\"1007\"/>\n";
                        }
                        Object[] pars = { syncTarget };
                        var discoverData = client.GetPeerArrays(pars, false, _sraTimeout);
                        if ((int)((Hashtable)discoverData)["resultCode"] < 0)
                        {
                            // Shifts negative codes so that int.MinValue + 1 maps to 0. For
                            // example, a resultCode of int.MinValue + 4 gives 3 and the
                            // peer-discovery error. Codes that land outside 1, 3 and 6, including
                            // ordinary negatives such as -1 (which gives 2147483646), fall to the
                            // general error.
                            switch ((int)((Hashtable)discoverData)["resultCode"] - (int.MinValue + 1))
                            {
                                case 1:
                                    QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.AuthenticationFailed.ToString("D"));
                                    break;
                                case 6:
                                    QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.CGINotGetZENRATECSpecificResponse.ToString("D"));
                                    break;
                                case 3:
                                    QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.DiscoverArrayPFailed.ToString("D"));
                                    break;
                                case 0:
                                default:
                                    QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.MisicError.ToString("D"));
                                    break;
                            }
                            Output(_outputString);
                            Log4Sra("Complete : discoverArrays completed with errors");
                            client.Release();
                            return;
                        }

                        // Values are read by key and cast, so a missing string key gives null. The
                        // vendor comes from the key spelled vender.
                        String array = (String)((Hashtable)discoverData)["array"];
                        String vendor = (String)((Hashtable)discoverData)["vender"];
                        String modelName = (String)((Hashtable)discoverData)["modelName"];
                        String replicationName = (String)((Hashtable)discoverData)["replicationName"];
                        String replicationVersion = (String)((Hashtable)discoverData)["replicationVersion"];

                        Object[] peerArrays = (Object[])((Hashtable)discoverData)["peerArrays"];

                        Log4Sra("System-model : " + modelName);
                        Log4Sra("Vendor Name : " + vendor);

                        Log4Sra("Collecting replication software information ");
                        Log4Sra("Replication software license present");
                        Log4Sra("ReplicationSoftware : " + replicationName + " version : " + replicationVersion);
                        Log4Sra("Collecting peer information ");

                        // Peers are logged before the empty check, so an empty list logs nothing
                        // here and then ends with the no-sync-job error.
                        foreach (Object peerArray in peerArrays)
                        {
                            String peer = (String)peerArray;
                            Log4Sra("Array of peers : " + peer);
                        }

                        if (peerArrays.Length == 0)
                        {
                            QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.NoSnapsyncJobWithOtherNas.ToString("D"));
                            Log4Sra("Complete : discoverArrays completed with errors");
                            Output(_outputString);
                            client.Release();
                            return;
                        }

                        // Saved only after a successful discovery with at least one peer, keyed by
                        // the connected address.
                        SaveSessionId("qsra.xml", sid, ip, client);

                        try
                        {
                            //output the response    
                            _outputString = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n";
                            // The success path restarts the buffer with the XML declaration,
                            // discarding any earlier content. It then adds one Array with its
                            // model, each peer as a PeerArray, and the replication software.
                            _outputString += "<Response xmlns=\"http://www.vmware.com/srm/sra/v2\">\n";
                            _outputString += "    <Arrays>\n";
                            _outputString += "        <Array id=\"" + array + "\">\n";
                            _outputString += "            <Model>\n";
                            _outputString += "                <Name>" + modelName + "</Name>\n";
                            _outputString += "                <Vendor stringId=\"AdapterVendor\">" + vendor + "</Vendor>\n";
                            _outputString += "            </Model>\n";
                            _outputString += "            <PeerArrays>\n";

                            foreach (Object peerArray in peerArrays)
                            {
                                String peer = (String)peerArray;
                                _outputString += "                <PeerArray id=\"" + peer + "\" />\n";
                            }

                            _outputString += "            </PeerArrays>\n";

                            _outputString += "            <ReplicationSoftware>\n";
                            _outputString += "                <Name>" + replicationName + "</Name>\n";
                            _outputString += "                <Version>" + replicationVersion + "</Version>\n";
                            _outputString += "            </ReplicationSoftware>\n";

                            _outputString += "        </Array>\n";
                            _outputString += "    </Arrays>\n";

                            // The Warnings block is emitted only when at least one warning was
                            // collected, with each warning on its own line.
                            if (Warnings != "")
                            {
                                _outputString += "\t<Warnings>\n";
                                _outputString += Warnings;
                                _outputString += "\t</Warnings>\n";
                            }

                            _outputString += "</Response>\n";
                            Output(_outputString);
                            client.Release();
                        }
                        catch (Exception e)        //catch serious error
                        {
                            // An exception while building or writing the response gives its own
                            // error code, and the exception text goes to a separate file.
                            QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.FailedToCompleteResponseToDiscoverArrays.ToString("D"));
                            Log4Sra("Complete : discoverArrays completed with errors");
                            Output(_outputString);
                            ExceptionLog(e.ToString());
                            client.Release();
                        }


                    }
                }
            }
            catch (Exception e)
            {
                // Anything thrown outside the inner handlers ends here as the general error, for
                // example a client result whose expected numeric key is missing.
                QSRAUtil.GenerateOutputError(ref _outputString, ReplicationAdapter.SraErrorCode.MisicError.ToString("D"));
                Log4Sra("Complete : discoverArrays completed with errors");
                Output(_outputString);
                ExceptionLog(e.ToString());
            }
        }

    }
}
