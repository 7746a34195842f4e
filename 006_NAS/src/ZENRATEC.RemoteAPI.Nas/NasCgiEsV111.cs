/*
 * Client for the NAS's CGI interface covering login, a fixed feature set, block-based LUN
 * creation, LUN snapshots and storage replication queries (peer arrays, replicated devices,
 * one-off sync and sync status). Each call sends an HTTP request, reads the XML reply with a
 * forward-only XmlReader, records the outcome in _resultCode and _resultMsg, and on success stores
 * the result on the shared _nas object so a later call with cacheUsed can return it without a
 * request. When a reply reports that authentication did not pass, the method calls Login with the
 * credentials held in _nas.LoginInfo and then calls itself again. Login itself retries up to five
 * times, ten seconds apart, using a counter kept on the instance. The replication methods write
 * each raw reply to an XML file before parsing it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Net;
using System.IO;
using System.Threading;
using System.Text;
using System.Security;
using CookComputing.XmlRpc;

using log4net;


namespace ZENRATEC.RemoteAPI.Nas
{
	partial class NasCgiEsV111 : NasCgiTsSmbV420
    {

        private String[] serviceArray = new String[] { "Mircosoft Networking", "NFS Service", "FTP Service" ,
                                                      "iSCSI Service", "TFTP Service", "NAS Web Management Interface", 
                                                      "SSH Service", "SNMP", "Rsync Server", "Snapsync Server", "System Server" };
        private int haRetryCount=0;
        /// <summary>
        /// Counts Login retries across its recursive calls; every retry path that checks it
        /// increments it before recursing, and retries stop once it reaches 5. It is reset to 0
        /// when a login succeeds or ends in an authentication failure, so one call's retries can
        /// use up the budget of a later call if it ends any other way.
        /// </summary>
        private int haConnectionFailRetry = 0;
        /// <summary>
        /// True only while CreateLunSnapshot is making its single retry after a re-login, so a
        /// second authentication failure inside that retry returns an error instead of logging in
        /// again.
        /// </summary>
        private bool _snapshotRelogin = false;
        
        /* Create CGI interface and Set the source NAS connection information. */
		public NasCgiEsV111(NAS nas)
            : base(nas)
		{
		}

        /// <summary>
        /// Starts the object with a given result code and message; the first operation that
        /// completes overwrites both.
        /// </summary>
        public NasCgiEsV111(NAS nas, int resultCode, String resultMsg)
            : base(nas)
        {
            this._resultCode = resultCode;
            this._resultMsg = resultMsg;
        }
		#region Create LUN

        /// <summary>
        /// The sectorSize argument is ignored: every LUN is created through the base implementation
        /// with a sector size of "512", whatever the caller passes.
        /// </summary>
        public override NAS.StructCreateLun CreateBlockBasedLun(int lunAllocatedType, String lunName, int lunCapacity, String poolID, string sectorSize,int timeout = DEFAULT_TIMEOUT)
        {
            return base.CreateBlockBasedLun(lunAllocatedType, lunName, lunCapacity, poolID, "512", timeout);
        }
        #endregion

        #region Login, GetFeatureSet

        /* Method: Login */
        /* Description: Login the NAS. */
        /* Parameters: username(login username), password(login password), sid(login session id) */
        /* Return: NAS.StructLoginInfo(the login information includes: username, password, sessionID and isAdmin) */
        public override NAS.StructLoginInfo Login(String username, String password, String sid = null, int timeout = DEFAULT_TIMEOUT)
        {
            // Writes a timestamped marker to standard output on every call, each recursive retry
            // included.
            System.Console.WriteLine(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "Login");
            HttpWebResponse response = null;
            XmlReader reader = null;
            NAS.StructLoginInfo loginInfo = new NAS.StructLoginInfo();
            // The password goes out Base64-encoded from its ASCII bytes, so "abc" is sent as
            // "YWJj"; any non-ASCII character is turned into '?' by the ASCII encoder before
            // encoding.
            String pwd = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(password));

            try
            {
                // If the sid is specific, the login arguments user/pwd will be neglected.
                if (sid == null || sid.Length == 0)
                {
                    // Only taken when no session ID was supplied. A null username is sent as an
                    // empty string, and both values are URI-escaped so characters such as '+' and
                    // '=' from Base64 survive the query string.
                    response = GetResponseByGetWithoutSessionID("/cgi-bin/authLogin.cgi", "user=" + Uri.EscapeDataString(username ?? "") + "&pwd=" + Uri.EscapeDataString(pwd) + "&serviceKey=1", timeout);
                    // Compares the scheme of the final response URI, after any redirect, with the
                    // configured protocol. For example, a connection configured as HTTP that ends
                    // on an https URI parses to HTTPS, differs, and the login returns null with
                    // ERROR_MISC_CONNECT_TYPE. A scheme that is not a CONNECTION_TYPE member makes
                    // Enum.Parse throw, which ends in the general catch.
                    var type = (NasCGI.CONNECTION_TYPE)Enum.Parse(typeof(NasCGI.CONNECTION_TYPE), response.ResponseUri.Scheme.ToUpper());
                    if (type != this._nas.ConnectionInfo.protocolType)
                    {
                        this._resultCode = NasCGI.ERROR_MISC_CONNECT_TYPE;
                        this._resultMsg = "NAS forced secure connection";
                        _log.Error("NAS forced secure connection");
                        return null;
                    }

                    // A null response ends the login with ERROR_MISC_CGI_NULL_RESPONSE.
                    if (response == null)
                    {
                        this._resultCode = NasCGI.ERROR_MISC_CGI_NULL_RESPONSE;
                        this._resultMsg = "null response of request.";
                        _log.Error("null response of request.");
                        return null;
                    }

                    reader = XmlReader.Create(response.GetResponseStream());

                    // Defaults used when the reply lacks an element: isAdmin counts as "1",
                    // errorValue as ERROR_MISC and systemReady as false, so a reply without
                    // system_ready is treated as not ready.
                    string sessionID = "";
                    string authPass = "", isAdmin = "1";
                    string serverIP = "";
                    int errorValue = NasCGI.ERROR_MISC;
					bool systemReady = false;

                    // Scans every element of the reply; a name that appears twice keeps its last
                    // value. A non-numeric errorValue or system_ready makes int.Parse throw, which
                    // the general catch turns into ERROR_MISC_UNKNOWN.
                    while (reader.Read())
                    {
                        if (reader.NodeType != XmlNodeType.Element)
                            continue;
                        switch (reader.Name)
                        {
                            case "authPassed":
                                authPass = reader.ReadString();
                                break;
                            case "errorValue":
                                errorValue = int.Parse(reader.ReadString());
                                break;
							case "system_ready":
								systemReady = int.Parse(reader.ReadString())==1;
								break;
                            case "authSid":
                                sessionID = reader.ReadString();
                                break;
                            case "remote_ip":
                                serverIP = reader.ReadString();
                                break;
                            case "isAdmin":
                                isAdmin = reader.ReadString();
                                break;
                        }
                    }

					// The loop body returns on its first pass, so each call makes at most one
					// retry: it waits 10 seconds and logs in again from scratch with no session ID
					// and DEFAULT_TIMEOUT instead of the caller's timeout. Because the counter is
					// shared across the nested calls, at most five such retries happen, about 50
					// seconds of waiting, after which the reply is judged on authPassed as usual.
					if (systemReady == false)
					{
						while(haConnectionFailRetry < 5)
						{
							_log.Error("System is not ready and retry again...");
							System.Threading.Thread.Sleep(10000);
							haConnectionFailRetry++;
							return this.Login(username, password, null, DEFAULT_TIMEOUT);
						}
					}

                    if (authPass != "1")
                    {
                        // Only the combination authPassed "0" with errorValue -2 is retried. It
                        // first uses the remaining retries of the shared counter, again one per
                        // nested call.
                        if (authPass == "0" && errorValue == -2)
                        {
                            while (haConnectionFailRetry < 5)
                            {
                                _log.Error("Authentication failed and retry again...");
                                System.Threading.Thread.Sleep(10000);
                                haConnectionFailRetry++;
                                return this.Login(username, password, null, DEFAULT_TIMEOUT);
                            }

                            // Once retries are used up, a remote_ip that differs from the
                            // configured server replaces the server in the shared connection info,
                            // so every later request goes to that address too, and the login is
                            // tried once more there. This branch does not advance the retry
                            // counter.
                            if (serverIP != "" && serverIP != this._nas.ConnectionInfo.server)
                            {
                                _log.Error(String.Format("Authentication failed so login to {0} and retry again...", serverIP));
                                this._nas.ConnectionInfo.server = serverIP;
                                System.Threading.Thread.Sleep(10000);
                                return this.Login(username, password, null, DEFAULT_TIMEOUT);
                            }
                        }

                        // Reached for any other authPassed value, or when the -2 retries are
                        // exhausted and no new address was given. The counter is reset so the next
                        // Login call gets a full set of retries.
                        this._resultCode = NasCGI.ERROR_MISC_AUTHENTICATION;
                        this._resultMsg = "authentication failed!!";
                        _log.Error("authentication failed!!");
                        this.haConnectionFailRetry = 0;
                        return null;
                    }

                    // Authentication passed but no authSid came back, so there is no session for
                    // later requests to use.
                    if (sessionID == "")
                    {
                        this._resultCode = NasCGI.ERROR_MISC_AUTHENTICATION;
                        this._resultMsg = "authentication failed with empty sessionID.";
                        _log.Error("authentication failed with empty sessionID.");
                        return null;
                    }

                    // The stored password is the caller's plain value, not the Base64 form,
                    // because the re-login paths in the other methods pass it back into Login.
                    loginInfo.sessionID = sessionID;
                    loginInfo.username = username;
                    loginInfo.password = password;
                    loginInfo.isAdmin = isAdmin;
                }
                else
                {
                    loginInfo.username = username;
                    loginInfo.password = password;
                    loginInfo.sessionID = sid;
                    loginInfo.isAdmin = "";
                }

                this._resultCode = 0;
                this._resultMsg = "n/a";

                // Publishes the login on the shared NAS object; the re-login paths read username
                // and password from here.
                this._nas.LoginInfo = loginInfo;
                this.haConnectionFailRetry = 0;
                return this._nas.LoginInfo;
            }
            catch (WebException we)
            {
                _log.Error(we.ToString());
                _log.Error(we.StackTrace);                

                // Closed connections, failed keep-alives and refused connections are treated as a
                // high-availability takeover or giveback: each one waits 10 seconds and retries,
                // up to the shared limit of five.
                if (we.Status == WebExceptionStatus.ConnectionClosed || we.Status == WebExceptionStatus.KeepAliveFailure)
                {
                    while (haConnectionFailRetry < 5)
                    {
                        _log.Error("NAS is HA takeover/giveback");
                        haConnectionFailRetry++;
                        System.Threading.Thread.Sleep(10000);
                        return this.Login(username, password, null, DEFAULT_TIMEOUT);
                    }
                }
                else if (we.Status == WebExceptionStatus.ConnectFailure)
                {
                    while (haConnectionFailRetry < 5)
                    {
                        _log.Error("NAS is HA takeover/giveback");
                        haConnectionFailRetry++;
                        System.Threading.Thread.Sleep(10000);
                        return this.Login(username, password, null, DEFAULT_TIMEOUT);
                    }
                }
                
                // Any other status, or a takeover that is still failing after five retries,
                // reaches the caller as an exception, whereas every other failure in Login returns
                // null.
                throw we;
            }
            catch (Exception e)
            {
                // Parse errors, an unknown scheme and any other non-web exception become
                // ERROR_MISC_UNKNOWN with the exception text, and null is returned.
                _log.Error(e.ToString());
                _log.Error(e.StackTrace);
                this._resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                this._resultMsg = e.ToString();
                return null;
            }
            finally
            {
                // Runs on every exit, including the early returns and the paths that recurse; each
                // nested Login opens and closes its own reader and response.
                if (reader != null)
                {
                    reader.Close();
                }

                if (response != null)
                {
                    response.Close();
                }
            }
        }

        /// <summary>
        /// Builds the capabilities from fixed values without contacting the NAS: block-based LUNs
        /// but not file-based ones, storage pools up to 256, up to 1023 LUNs and 1023 volumes, with
        /// ALUA, dedup and compression on and QoS off. The set is also stored on the shared NAS
        /// object.
        /// </summary>
        override public NAS.StructFeatureSet GetFeatureSet()
        {
            NAS.StructFeatureSet fset = new NAS.StructFeatureSet();
            fset.hal = 1;
            fset.lvm = 1;

            fset.fileBasedIscsiLun = 0;
            fset.blockBasedIscsiLun =1;
            fset.storagePool = 1;
            fset.maxStoragePool = 256;
            fset.maxIscsiLun = 1023;
            fset.maxVolume = 1023;
            fset.alua = 1;
            fset.dedupLun = 1;
            fset.compressLun = 1;
            fset.adminGroupAllow = 0;
            fset.ipv6ForSnapshotAgent = 0;
            fset.isSupportQoS = 0;

            this._nas.FeatureSet = fset;
            this._resultCode = 0;
            this._resultMsg = "n/a";
            return this._nas.FeatureSet;
        }
        #endregion

        #region Snapshot

        /* Method: CreateLunSnapshot */
        /* Description: Creating the lun snapshot. */
        /* Parameters: lunIndex(the lun index), snapshotName(the snapshot name) */
        /* Return: NAS._structSnapshotInfo(the snapshot information) */
        override public NAS.StructSnapshotInfo CreateLunSnapshot(int lunIndex, String snapshotName, int timeout = DEFAULT_TIMEOUT)
        {
            NAS.StructSnapshotInfo snapshotInfo = new NAS.StructSnapshotInfo();
            try
            {
                // Progress and failures of snapshot creation go to the commit-snapshots log rather
                // than to _log.
                WriteCommitSnapshotsLog(String.Format("func=create_snapshot lunIndex = {0} snapshotName = {1} begin.....", lunIndex.ToString(), snapshotName));

                string arg = "func=create_snapshot";
                // Sends the LUN index and name with expire_min, vital and snapshot_type fixed at
                // 0.
                String Content = String.Format("lunID={0}&snapshot_name={1}&expire_min=0&vital=0&snapshot_type=0", lunIndex, snapshotName);
                // Both using blocks dispose the response and reader before the re-login path below
                // runs, so no connection stays open across the retry.
                using (HttpWebResponse response = GetResponseByPost("/cgi-bin/disk/snapshot.cgi", arg, Content, timeout))
                {
                    using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
                    {
                        WriteCommitSnapshotsLog(String.Format("Get snapshot.cgi?func=create_snapshot&{0} CGI response", Content));

                        // If authPassed is absent, ReadToFollowing runs to the end and ReadString
                        // yields an empty string, which is handled like a failed authentication.
                        reader.ReadToFollowing("authPassed");
                        if (reader.ReadString() == "1")
                        {
                            // The fields are read in this fixed order because ReadToFollowing only
                            // moves forward. A missing expire_min or vital gives an empty string,
                            // Int32.Parse then throws, and the catch below reports
                            // ERROR_MISC_UNKNOWN.
                            reader.ReadToFollowing("SnapshotInfo");
                            using (XmlReader subreader = reader.ReadSubtree())
                            {
                                subreader.ReadToFollowing("snapshot_id");
                                snapshotInfo.snapshotID = subreader.ReadString();

                                subreader.ReadToFollowing("snapshot_name");
                                snapshotInfo.snapshotName = subreader.ReadString();

                                subreader.ReadToFollowing("snapshot_size");
                                snapshotInfo.snapshotSize = subreader.ReadString();

                                subreader.ReadToFollowing("create_time");
                                snapshotInfo.createTime = subreader.ReadString();

                                subreader.ReadToFollowing("expire_min");
                                snapshotInfo.expireMin = Int32.Parse(subreader.ReadString());

                                subreader.ReadToFollowing("snapshot_owner");
                                snapshotInfo.owner = subreader.ReadString();

                                subreader.ReadToFollowing("mount_path");
                                snapshotInfo.mountPath = subreader.ReadString();

                                subreader.ReadToFollowing("vital");
                                snapshotInfo.vital = Int32.Parse(subreader.ReadString());
                            }

                            // The result element follows SnapshotInfo; any value other than "0"
                            // discards the parsed details and returns null.
                            reader.ReadToFollowing("result");
                            if (reader.ReadString() != "0")
                            {
                                this._resultCode = NasCGI.ERROR_ISCSI_SNAPSHOT_LUN_CREATING;
                                this._resultMsg = "Failed Create Snapshot";
                                WriteCommitSnapshotsLog(String.Format("snapshot.cgi?func=create_snapshot failed with lunIndex = {0} snapshotName = {1} begin.....", lunIndex.ToString(), snapshotName));
                                return null;
                            }

                            this._resultCode = 0;
                            this._resultMsg = "n/a";
                            return snapshotInfo;
                        }
                    }
                }

                // Reached only when authPassed was not "1". Outside a retry it logs in again with
                // the stored credentials and, if that works, makes exactly one more attempt. A
                // failed re-login, or a second failure during that retry, ends with
                // ERROR_MISC_AUTHENTICATION, overwriting whatever code Login set.
                if (!_snapshotRelogin && Login(this._nas.LoginInfo.username, this._nas.LoginInfo.password, null, DEFAULT_TIMEOUT) != null)
                {
                    WriteCommitSnapshotsLog(String.Format("CreateLunSnapshot re-login and taking snapshot again with lunIndex = {0} snapshotName = {1} begin.....", lunIndex.ToString(), snapshotName));
                    _snapshotRelogin = true;
                    try
                    {
                        return CreateLunSnapshot(lunIndex, snapshotName, timeout);
                    }
                    finally
                    {
                        // Clearing the flag after the retry lets the next independent call perform
                        // its own re-login.
                        _snapshotRelogin = false;
                    }
                }
                else
                {
                    WriteCommitSnapshotsLog(String.Format("CreateLunSnapshot re-login failed again when taking snapshot with snapshotName = {0} and LUN index= {1}.", snapshotName, lunIndex.ToString()));
                    this._resultCode = NasCGI.ERROR_MISC_AUTHENTICATION;
                    this._resultMsg = "create_snapshot authentication failed!!";
                    return null;
                }
            }
            catch (System.Exception e)
            {
                // Every exception, including a WebException rethrown by Login during the re-login,
                // ends here as ERROR_MISC_UNKNOWN and null.
                this._resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                this._resultMsg = e.ToString();
                WriteCommitSnapshotsLog(e.StackTrace);
                WriteCommitSnapshotsLog(e.ToString());
                return null;
            }
        }


        /* Save the source xml file*/
        public MemoryStream SaveCgiResponse(Stream response, String xmlpath)
        {
        	// Reads the whole response as text and writes it to xmlpath, replacing any existing
        	// file. A missing folder makes the StreamWriter constructor throw, which the callers'
        	// catch blocks report as ERROR_MISC_UNKNOWN.
        	StreamReader sr = new StreamReader(response);
		    StreamWriter sw = new StreamWriter(xmlpath);
        	
	        String content = sr.ReadToEnd();
	        sw.Write(content);	        
	        sw.Close();	        
	        // The caller parses this in-memory copy because the network stream has already been
	        // read to its end. It is rebuilt from ASCII bytes, so a non-ASCII character reaches
	        // the parser as '?', while the saved file keeps it.
	        return new MemoryStream(Encoding.ASCII.GetBytes(content));
        }
        #endregion

        #region SyncFlow

        /* Method: GetPeerArrays */
        /* Description: Get the peering relation between two boxes. */
        /* Parameters: datastoreIPs(Array, datastore servers), cacheUsed(Boolean, if use the cache) */
        /* Return: NAS._structPeerArraysInfo(the information of peer array.) */
        public override NAS.StructPeerArraysInfo GetPeerArrays(Object[] datastoreIPs, bool cacheUsed = false, int timeout = DEFAULT_TIMEOUT)
        {
            // The cached value is the last successful result, whatever datastoreIPs it was built
            // from; it is returned only when the caller asks for the cache and one exists.
            if (cacheUsed && this._nas.PeerArraysInfo != null)
            {
                return this._nas.PeerArraysInfo;
            }

            HttpWebResponse response = null;
            XmlReader sra = null;
            NAS.StructPeerArraysInfo sraInfo = new NAS.StructPeerArraysInfo();
            
            try
            {
                // Request the sra multileveled, arrays peer info CGI.
                StringBuilder request = new StringBuilder();
                // The request body lists one DatastoreIP element per entry, with the type as an
                // attribute and the address as text.
                request.AppendLine("<Request xmlns=\"http://www.zenratec.com/sra/v1\">");
                request.AppendLine("<DatastoreIPs>");

                foreach (Object dsIP in datastoreIPs)
                {
                    // Each entry must be an XML-RPC struct with string members dsType and dsIP;
                    // any other type throws InvalidCastException, which ends in the catch.
                    // SecurityElement.Escape turns characters such as '&' and '<' into entities,
                    // so "a&b" is sent as "a&amp;b".
                    Hashtable ip = (XmlRpcStruct)dsIP;
                    string type = ((string)ip["dsType"]);
                    string ipAddr = ((string)ip["dsIP"]);
                    request.AppendFormat("<DatastoreIP type=\"{0}\">{1}</DatastoreIP>\n", SecurityElement.Escape(type), SecurityElement.Escape(ipAddr));
                }

                request.AppendLine("</DatastoreIPs>");
                request.AppendLine("</Request>");

                // The function to run is chosen by the func query argument; the XML goes in the
                // POST body.
                response = GetResponseByPostXml("/cgi-bin/sra/sraRequest.cgi", "func=getPeerArrays", request.ToString(), timeout);
                if (response == null)
                {
                    this._resultCode = NasCGI.ERROR_MISC_CGI_NULL_RESPONSE;
                    this._resultMsg = "null response of request.";
                    return null;
                }

                Stream data = response.GetResponseStream();
                // The file name is a time-of-day stamp plus the function name: at 14:03:07.1234 it
                // is "1403071234getPeerArrays.xml" under QAgent in the common application data
                // folder. Because the stamp has no date, the same time on a later day writes over
                // the earlier file.
                string xmlpath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\QAgent\\" + DateTime.Now.ToString("HHmmssffff") + "getPeerArrays.xml";
                sra = XmlReader.Create(SaveCgiResponse(data, xmlpath));
                
                // A reply without a QDocRoot element is rejected as not coming from the expected
                // CGI.
                if (sra.ReadToFollowing("QDocRoot") == false)
                {
                    this._resultCode = NasCGI.ERROR_MISC_CGI_RESPONSE_NOT_SPECIFIC;
                    this._resultMsg = "Fail to get the ZENRATEC specific response.";
                    return null;
                }
                sra.ReadToFollowing("authPassed");
                // The response is closed and cleared first so the finally block does not close it
                // twice. The method then logs in again and repeats the whole request with the
                // cache off and DEFAULT_TIMEOUT. Each successful re-login leads to another
                // attempt; if Login returns null, the result code Login set is left in place.
                if (sra.ReadString() != "1")
                {
                    response.Close();
                    response = null;

                    if (Login(this._nas.LoginInfo.username, this._nas.LoginInfo.password, null, DEFAULT_TIMEOUT) != null)
                    {
                        return GetPeerArrays(datastoreIPs, false, DEFAULT_TIMEOUT);
                    }
                    return null;
                }

                // Reads in document order: model name, vendor, array ID, peer arrays, then
                // replication software. The second search for Name comes after
                // ReplicationSoftware, so it picks up the software name and not the model name.
                sra.ReadToFollowing("Model");
                sra.ReadToFollowing("Name");
                sraInfo.modelName = sra.ReadString();
                sra.ReadToFollowing("Vendor");
                sraInfo.vender = sra.ReadString();

                // The array ID comes from the id attribute of the first Array element after
                // Vendor.
                sra.ReadToFollowing("Array");
                sraInfo.array = sra.GetAttribute("id");

                sra.ReadToFollowing("PeerArrays");
                // The subtree reader stays inside PeerArrays and collects the id of every
                // PeerArray in it; with none the list is empty rather than null.
                XmlReader peerArrays = sra.ReadSubtree();

                sraInfo.peerArrays = new List<string>();
                while (peerArrays.ReadToFollowing("PeerArray"))
                {
                    String peerArray = peerArrays.GetAttribute("id");
                    sraInfo.peerArrays.Add(peerArray);
                }
                sra.ReadToFollowing("ReplicationSoftware");
                sra.ReadToFollowing("Name");
                sraInfo.replicationName = sra.ReadString();
                sra.ReadToFollowing("Version");
                sraInfo.replicationVersion = sra.ReadString();

                this._resultCode = 0;
                this._resultMsg = "n/a";

                // Stored so a later call with cacheUsed returns it without a request.
                this._nas.PeerArraysInfo = sraInfo;
                return this._nas.PeerArraysInfo;
            }
            catch (System.Exception e)
            {
                // Any exception, such as a bad cast of an entry or a failure to save the reply
                // file, becomes ERROR_MISC_UNKNOWN.
                this._resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                this._resultMsg = e.ToString();
                return null;
            }
            finally
            {
                // Closes the reader and any response still held; the authentication retry has
                // already closed and cleared its own.
                if (sra != null)
                {
                    sra.Close();
                }

                if (response != null)
                {
                    response.Close();
                }
            }
        }

        /* Method: GetReplicatedDevices */
        /* Description: Get the replication describing relations. */
        /* Parameters: datastoreIPs(Array, datastore servers) parameters(XmlRpcStruct, query array and peer array)
         *             cacheUsed(Boolean, if use the cache) */
        /* Return: NAS._structReplicatedDevicesInfo(the information of devices replication describing relations.) */
        override public NAS.StructReplicatedDevicesInfo GetReplicatedDevices(Object[] datastoreIPs, XmlRpcStruct parameters, bool cacheUsed = false, int timeout = DEFAULT_TIMEOUT)
        {
            // The cache works as in GetPeerArrays: the last success is returned regardless of the
            // arguments when cacheUsed is set.
            if (this._nas.ReplicatedDevicesInfo != null && cacheUsed)
            {
                return this._nas.ReplicatedDevicesInfo;
            }

            HttpWebResponse response = null;
            XmlReader sra = null;
            NAS.StructReplicatedDevicesInfo sraInfo = new NAS.StructReplicatedDevicesInfo();

            try
            {
                // Request the query devices CGI.
                StringBuilder request = new StringBuilder();
                request.AppendLine("<Request xmlns=\"http://www.zenratec.com/sra/v1\">");
                request.AppendLine("<DatastoreIPs>");

                foreach (Object dsIP in datastoreIPs)
                {
                    Hashtable ip = (XmlRpcStruct)dsIP;
                    string type = ((string)ip["dsType"]);
                    string ipAddr = ((string)ip["dsIP"]);
                    request.AppendFormat("<DatastoreIP type=\"{0}\">{1}</DatastoreIP>\n", SecurityElement.Escape(type), SecurityElement.Escape(ipAddr));
                }

                request.AppendLine("</DatastoreIPs>");
                request.AppendLine("<Parameters>");

                // parameters must hold string members array and peerArray; they are escaped and
                // sent under Parameters after the datastore list.
                String arrayID = (String)parameters["array"];
                request.AppendFormat("<Array>{0}</Array>\n", SecurityElement.Escape(arrayID));

                String peerArrayID = (String)parameters["peerArray"];
                request.AppendFormat("<PeerArray>{0}</PeerArray>\n", SecurityElement.Escape(peerArrayID));

                request.AppendLine("</Parameters>");
                request.AppendLine("</Request>");

                // Uses the same CGI endpoint as GetPeerArrays with func=getReplicatedDevices; the
                // reply is saved, validated and re-authenticated in the same way.
                response = GetResponseByPostXml("/cgi-bin/sra/sraRequest.cgi", "func=getReplicatedDevices", request.ToString(), timeout);
                if (response == null)
                {
                    this._resultCode = NasCGI.ERROR_MISC_CGI_NULL_RESPONSE;
                    this._resultMsg = "null response of request.";
                    return null;
                }

                Stream data = response.GetResponseStream();
                string xmlpath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\QAgent\\" + DateTime.Now.ToString("HHmmssffff") + "getReplicatedDevices.xml";
                sra = XmlReader.Create(SaveCgiResponse(data, xmlpath));
                
                if (sra.ReadToFollowing("QDocRoot") == false)
                {
                    this._resultCode = NasCGI.ERROR_MISC_CGI_RESPONSE_NOT_SPECIFIC;
                    this._resultMsg = "Fail to get the ZENRATEC specific response.";
                    return null;
                }
                sra.ReadToFollowing("authPassed");
                // On a failed authentication the request is repeated after a re-login, as in
                // GetPeerArrays.
                if (sra.ReadString() != "1")
                {
                    response.Close();
                    response = null;

                    if (Login(this._nas.LoginInfo.username, this._nas.LoginInfo.password, null, DEFAULT_TIMEOUT) != null)
                    {
                        return GetReplicatedDevices(datastoreIPs, parameters, false, DEFAULT_TIMEOUT);
                    }
                    return null;
                }                

                // Store the source and target device relations.
                sraInfo.sourcedevices = new List<NAS.StructSourceDevice>();
                // Both lists start empty, so present but empty sections give empty lists, while a
                // missing section gives null.
                sraInfo.targetdevices = new List<NAS.StructTargetDevice>();

                // If SourceDevices is missing, ReadToFollowing leaves the reader at the end of the
                // document, so TargetDevices cannot be found either and both lists end up null.
                if (sra.ReadToFollowing("SourceDevices") == true)
                {
                    XmlReader sourceDevices = sra.ReadSubtree();
                    while (sourceDevices.ReadToFollowing("SourceDevice"))
                    {
                        NAS.StructSourceDevice sourceDevice = new NAS.StructSourceDevice();
                        sourceDevice.sdPath = sourceDevices.GetAttribute("path");
                        sourceDevice.sdType = sourceDevices.GetAttribute("type");
                        sourceDevice.sdIdentity = sourceDevices.GetAttribute("identity");
                        sourceDevice.sdState = sourceDevices.GetAttribute("state");

                        // The source's target path is the path of the next TargetDevice element
                        // found inside the SourceDevices section.
                        sourceDevices.ReadToFollowing("TargetDevice");
                        sourceDevice.sdTargetPath = sourceDevices.GetAttribute("path");
                        sraInfo.sourcedevices.Add(sourceDevice);
                    }
                }
                else
                {
                    sraInfo.sourcedevices = null;
                }

                // TargetDevices is only found if it follows SourceDevices, since the reader never
                // moves back.
                if (sra.ReadToFollowing("TargetDevices") == true)
                {
                    XmlReader targetDevices = sra.ReadSubtree();
                    while (targetDevices.ReadToFollowing("TargetDevice"))
                    {
                        NAS.StructTargetDevice targetDevice = new NAS.StructTargetDevice();
                        targetDevice.tdPath = targetDevices.GetAttribute("path");
                        targetDevice.tdType = targetDevices.GetAttribute("type");
                        targetDevice.tdIdentity = targetDevices.GetAttribute("identity");
                        targetDevice.tdState = targetDevices.GetAttribute("state");
                        targetDevice.deviceState = targetDevices.GetAttribute("deviceState");

                        // A fresh subtree reader per TargetDevice keeps the Snapshot and
                        // RecoveryPoint searches inside that device. Snapshot is searched first;
                        // if it is missing the search consumes the subtree, so the RecoveryPoint
                        // fields are also left null.
                        XmlReader deviceInfo = targetDevices.ReadSubtree();
                        if (deviceInfo.ReadToFollowing("Snapshot"))
                        {
                            targetDevice.snapshotPath = deviceInfo.GetAttribute("path");
                            targetDevice.snapshotIdentity = deviceInfo.GetAttribute("identity");
                        }
                        else
                        {
                            targetDevice.snapshotPath = null;
                            targetDevice.snapshotIdentity = null;
                        }
                        
                        // The recovery point ID comes from the id attribute and its time from the
                        // text of the following Time element.
                        if (deviceInfo.ReadToFollowing("RecoveryPoint"))
                        {
                            targetDevice.recoveryPointId = deviceInfo.GetAttribute("id");
                            deviceInfo.ReadToFollowing("Time");
                            targetDevice.recoveryPointTime = deviceInfo.ReadString();
                        }
                        else
                        {
                            targetDevice.recoveryPointId = null;
                            targetDevice.recoveryPointTime = null;
                        }
                        
                        sraInfo.targetdevices.Add(targetDevice);
                    }
                }
                else
                {
                    sraInfo.targetdevices = null;
                }
                

                this._resultCode = 0;
                this._resultMsg = "n/a";

                // Stored for later calls with cacheUsed.
                this._nas.ReplicatedDevicesInfo = sraInfo;
                return this._nas.ReplicatedDevicesInfo;
            }
            catch (System.Exception e)
            {
                this._resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                this._resultMsg = e.ToString();
                return null;
            }
            finally
            {
                if (sra != null)
                {
                    sra.Close();
                }

                if (response != null)
                {
                    response.Close();
                }
            }
        }

        /* Method: SyncOnce */
        /* Description: Sync and replicate data immediately from source device to target device. */
        /* Parameters: datastoreIPs(Array, datastore servers) parameters(XmlRpcStruct, query array and peer array and target devices)
         *             cacheUsed(Boolean, if use the cache) */
        /* Return: NAS._structSyncOnceInfo(the information of once-time synchronization.) */
        override public NAS.StructSyncOnceInfo SyncOnce(Object[] datastoreIPs, XmlRpcStruct parameters, bool cacheUsed = false, int timeout = DEFAULT_TIMEOUT)
        {
            // The last successful sync is returned, whatever devices it was for, when the caller
            // asks for the cache.
            if (this._nas.SyncOnceInfo != null && cacheUsed)
            {
                return this._nas.SyncOnceInfo;
            }

            HttpWebResponse response = null;
            XmlReader sra = null;
            NAS.StructSyncOnceInfo sraInfo = new NAS.StructSyncOnceInfo();

            try
            {
                // Request the query devices CGI.
                StringBuilder request = new StringBuilder();
                request.AppendLine("<Request xmlns=\"http://www.zenratec.com/sra/v1\">");
                request.AppendLine("<DatastoreIPs>");

                foreach (Object dsIP in datastoreIPs)
                {
                    Hashtable ip = (XmlRpcStruct)dsIP;
                    string type = ((string)ip["dsType"]);
                    string ipAddr = ((string)ip["dsIP"]);
                    request.AppendFormat("<DatastoreIP type=\"{0}\">{1}</DatastoreIP>\n", SecurityElement.Escape(type), SecurityElement.Escape(ipAddr));
                }

                request.AppendLine("</DatastoreIPs>");
                request.AppendLine("<Parameters>");
                String arrayID = (String)parameters["array"];
                String peerArrayID = (String)parameters["peerArray"];
                request.AppendFormat("<Array>{0}</Array>\n", SecurityElement.Escape(arrayID));
                request.AppendFormat("<PeerArray>{0}</PeerArray>\n", SecurityElement.Escape(peerArrayID));

                request.AppendLine("<TargetDevices>");
                // targetDevices must be an object array of hashtables with string members tdPath
                // and tdType; each becomes an empty TargetDevice element carrying both as
                // attributes.
                foreach (Hashtable item in (Object[])parameters["targetDevices"])
                {
                    string path = (string)(item["tdPath"]);
                    string type = (string)(item["tdType"]);
                    request.AppendFormat("<TargetDevice type=\"{0}\" path=\"{1}\" />", SecurityElement.Escape(type), SecurityElement.Escape(path));
                }

                request.AppendLine("</TargetDevices>");
                request.AppendLine("</Parameters>");
                request.AppendLine("</Request>");

                // Asks the NAS to sync the listed target devices once; the reply is validated and
                // re-authenticated as in GetPeerArrays.
                response = GetResponseByPostXml("/cgi-bin/sra/sraRequest.cgi", "func=syncOnce", request.ToString(), timeout);
                if (response == null)
                {
                    this._resultCode = NasCGI.ERROR_MISC_CGI_NULL_RESPONSE;
                    this._resultMsg = "null response of request.";
                    return null;
                }

                Stream data = response.GetResponseStream();
                string xmlpath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\QAgent\\" + DateTime.Now.ToString("HHmmssffff") + "syncOnce.xml";
                sra = XmlReader.Create(SaveCgiResponse(data, xmlpath));
                if (sra.ReadToFollowing("QDocRoot") == false)
                {
                    this._resultCode = NasCGI.ERROR_MISC_CGI_RESPONSE_NOT_SPECIFIC;
                    this._resultMsg = "Fail to get the ZENRATEC specific response.";
                    return null;
                }
                sra.ReadToFollowing("authPassed");
                if (sra.ReadString() != "1")
                {
                    response.Close();
                    response = null;

                    if (Login(this._nas.LoginInfo.username, this._nas.LoginInfo.password, null, DEFAULT_TIMEOUT) != null)
                    {
                        return SyncOnce(datastoreIPs, parameters, false, DEFAULT_TIMEOUT);
                    }
                    return null;
                }

                // Stays 0 unless a TargetDevice contains an Error element; any non-zero code
                // returns at once, so the method never reads a later device with an earlier code.
                int errorCode = 0;
                sra.ReadToFollowing("TargetDevices");
                sraInfo.targetDevices = new List<NAS.StructSnapSync>();

                // Each TargetDevice in the reply gives its type and path, then a nested reader
                // scans all of its child elements.
                XmlReader syncOnce = sra.ReadSubtree();
                while (syncOnce.ReadToFollowing("TargetDevice"))
                {
                    NAS.StructSnapSync deviceSync = new NAS.StructSnapSync();
                    deviceSync.tdType = syncOnce.GetAttribute("type");
                    deviceSync.tdPath = syncOnce.GetAttribute("path");

                    // Inside one device, an Error element sets the code and a DeviceSync element
                    // sets the sync ID and status; if either appears twice, the later one wins. A
                    // non-numeric code makes Int32.Parse throw, which ends in the catch.
                    XmlReader targetDevice = syncOnce.ReadSubtree();
                    while (targetDevice.Read())
                    {
                        if (targetDevice.NodeType != XmlNodeType.Element)
                            continue;
                        switch (targetDevice.Name)
                        {
                            case "Error":
                                errorCode = Int32.Parse(targetDevice.GetAttribute("code"));
                                break;
                            case "DeviceSync":
                                deviceSync.syncId = targetDevice.GetAttribute("id");
                                deviceSync.syncStatus = targetDevice.GetAttribute("status");
                                break;
                        }
                    }

                    // The first device with an error ends the whole call. Devices already
                    // collected are discarded and nothing is cached. Three codes map to their own
                    // results: -603501 to ERROR_SNAPSYNC_JOB_RUNNING, -601103 to
                    // ERROR_SNAPSYNC_SOURCE_DISCONNECT and -601020 to
                    // ERROR_SNAPSYNC_NO_JOB_FOR_DEVICE. Any other code maps to ERROR_MISC_UNKNOWN.
                    if (errorCode != 0)
                    {
                        if (errorCode == -603501)
                        {
                            this._resultCode = NasCGI.ERROR_SNAPSYNC_JOB_RUNNING;
                            this._resultMsg = "The job is running";
                            return null;
                        }
                        else if (errorCode == -601103)
                        {
                            this._resultCode = NasCGI.ERROR_SNAPSYNC_SOURCE_DISCONNECT;
                            this._resultMsg = "Failed to connect source server";
                            return null;
                        }
                        else if (errorCode == -601020)
                        {
                            this._resultCode = NasCGI.ERROR_SNAPSYNC_NO_JOB_FOR_DEVICE;
                            this._resultMsg = "Cannot find snapsync job for device";
                            return null;
                        }
                        this._resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                        this._resultMsg = "Unknown error!";
                        return null;
                    }

                    // Only devices without an error are added, so a full list means every device
                    // reported a sync ID and status.
                    sraInfo.targetDevices.Add(deviceSync);
                }

                this._resultCode = 0;
                this._resultMsg = "n/a";

                // Stored for later calls with cacheUsed.
                this._nas.SyncOnceInfo = sraInfo;
                return this._nas.SyncOnceInfo;
            }
            catch (System.Exception e)
            {
                this._resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                this._resultMsg = e.ToString();
                return null;
            }
            finally
            {
                if (sra != null)
                {
                    sra.Close();
                }

                if (response != null)
                {
                    response.Close();
                }
            }
        }

        /* Method: GetSyncStatus */
        /* Description: Get the synchronous status. */
        /* Parameters: datastoreIPs(Array, datastore servers) parameters(XmlRpcStruct, query array and peer array and target devices with sync ids)
         *             cacheUsed(Boolean, if use the cache) */
        /* Return: NAS._structSyncStatusInfo(the information of synchronous status.) */
        override public NAS.StructSyncStatusInfo GetSyncStatus(Object[] datastoreIPs, XmlRpcStruct parameters, bool cacheUsed = false, int timeout = DEFAULT_TIMEOUT)
        {
            // Returns the last stored status, whatever devices it was for, when cacheUsed is set.
            if(this._nas.SyncStatusInfo != null && cacheUsed)
            {
                return this._nas.SyncStatusInfo;
            }

            HttpWebResponse response = null;
            XmlReader sra = null;
            NAS.StructSyncStatusInfo sraInfo = new NAS.StructSyncStatusInfo();

            try
            {
                // Request the query devices CGI.
                StringBuilder request = new StringBuilder();
                request.AppendLine("<Request xmlns=\"http://www.zenratec.com/sra/v1\">");
                request.AppendLine("<DatastoreIPs>");

                foreach (Object dsIP in datastoreIPs)
                {
                    Hashtable ip = (XmlRpcStruct)dsIP;
                    string type = ((string)ip["dsType"]);
                    string ipAddr = ((string)ip["dsIP"]);
                    request.AppendFormat("<DatastoreIP type=\"{0}\">{1}</DatastoreIP>\n", SecurityElement.Escape(type), SecurityElement.Escape(ipAddr));
                }

                request.AppendLine("</DatastoreIPs>");
                request.AppendLine("<Parameters>");

                String arrayID = (String)parameters["array"];
                String peerArrayID = (String)parameters["peerArray"];
                request.AppendFormat("<Array>{0}</Array>\n", SecurityElement.Escape(arrayID));
                request.AppendFormat("<PeerArray>{0}</PeerArray>\n", SecurityElement.Escape(peerArrayID));

                request.AppendLine("<TargetDevices>");
                // Each target device must also carry a syncId, normally one returned earlier by
                // SyncOnce; it is sent as a third attribute so the NAS can report on that sync.
                foreach (Hashtable item in (Object[])parameters["targetDevices"])
                {
                    string path = (string)(item["tdPath"]);
                    string type = (string)(item["tdType"]);
                    string syncId = (string)(item["syncId"]);
                    request.AppendFormat("<TargetDevice type=\"{0}\" path=\"{1}\" syncId=\"{2}\" />", SecurityElement.Escape(type), SecurityElement.Escape(path), SecurityElement.Escape(syncId));
                }

                request.AppendLine("</TargetDevices>");
                request.AppendLine("</Parameters>");
                request.AppendLine("</Request>");

                // The request is posted to the same endpoint with func=getSyncStatus; saving,
                // validation and re-login follow GetPeerArrays.
                response = GetResponseByPostXml("/cgi-bin/sra/sraRequest.cgi", "func=getSyncStatus", request.ToString(), timeout);
                if (response == null)
                {
                    this._resultCode = NasCGI.ERROR_MISC_CGI_NULL_RESPONSE;
                    this._resultMsg = "null response of request.";
                    return null;
                }

                Stream data = response.GetResponseStream();
                string xmlpath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\QAgent\\" + DateTime.Now.ToString("HHmmssffff") + "getSyncStatus.xml";
                sra = XmlReader.Create(SaveCgiResponse(data, xmlpath));
                if (sra.ReadToFollowing("QDocRoot") == false)
                {
                    this._resultCode = NasCGI.ERROR_MISC_CGI_RESPONSE_NOT_SPECIFIC;
                    this._resultMsg = "Fail to get the ZENRATEC specific response.";
                    return null;
                }
                sra.ReadToFollowing("authPassed");
                if (sra.ReadString() != "1")
                {
                    response.Close();
                    response = null;

                    if (Login(this._nas.LoginInfo.username, this._nas.LoginInfo.password, null, DEFAULT_TIMEOUT) != null)
                    {
                        return GetSyncStatus(datastoreIPs, parameters, false, DEFAULT_TIMEOUT);
                    }
                    return null;
                }

                // Unlike SyncOnce, no Error elements are examined here; each device's status is
                // taken as reported.
                sra.ReadToFollowing("TargetDevices");
                sraInfo.targetDevices = new List<NAS.StructSnapSync>();
                XmlReader syncOnce = sra.ReadSubtree();
                while (syncOnce.ReadToFollowing("TargetDevice"))
                {
                    NAS.StructSnapSync deviceSync = new NAS.StructSnapSync();
                    deviceSync.tdType = syncOnce.GetAttribute("type");
                    deviceSync.tdPath = syncOnce.GetAttribute("path");

                    // The sync ID and status come from the next DeviceSync element after the
                    // device's opening tag.
                    syncOnce.ReadToFollowing("DeviceSync");
                    deviceSync.syncId = syncOnce.GetAttribute("id");
                    deviceSync.syncStatus = syncOnce.GetAttribute("status");
                    sraInfo.targetDevices.Add(deviceSync);
                }

                this._resultCode = 0;
                this._resultMsg = "n/a";

                // Stored for later calls with cacheUsed.
                this._nas.SyncStatusInfo = sraInfo;
                return this._nas.SyncStatusInfo;
            }
            catch (System.Exception e)
            {
                this._resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                this._resultMsg = e.ToString();
                return null;
            }
            finally
            {
                if (sra != null)
                {
                    sra.Close();
                }

                if (response != null)
                {
                    response.Close();
                }
            }
        }

		#endregion
    }
}
