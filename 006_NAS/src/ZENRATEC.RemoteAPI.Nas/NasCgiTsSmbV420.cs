/*
 * Wraps a NAS's HTTP CGI endpoints, which answer in XML, and turns the replies into the NAS
 * structures and result codes this library uses. Almost every method follows one path: it sends a
 * GET or POST, checks that the reply's authPassed element is "1", reads the wanted elements in
 * document order with a forward-only XmlReader, and records the outcome in the inherited
 * _resultCode and _resultMsg fields. When authPassed is not "1", it calls Login with the stored
 * credentials and, if that returns non-null, retries by calling itself with the same arguments.
 * Query results are cached on the shared _nas object and served from there while cacheUsed is
 * true. GetNasStatus builds one overall severity from the basic, pool, volume and network queries.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Text;
using log4net;

namespace ZENRATEC.RemoteAPI.Nas
{
    /// <summary>
    /// Every public method here overrides a base member, so callers that hold a base-class
    /// reference reach these bodies. Login, the GetResponseBy helpers, and the status-mapping
    /// helpers this class calls are not declared in this class, so they come from the base chain.
    /// </summary>
    class NasCgiTsSmbV420: NasCgiTsSmbV412
    {
        /// <summary>
        /// One logger shared by all instances and keyed by this type, so its entries can be
        /// filtered apart from the base class's logging.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(typeof(NasCgiTsSmbV420));
        /// <summary>
        /// Limits GetSystemInfo to one re-login retry per outer call. It is set just before the
        /// recursive call and cleared in that call's finally. It is an instance field, so
        /// concurrent GetSystemInfo calls on the same object see each other's value.
        /// </summary>
        private bool _systemInfoRelogin = false;

        /// <summary>
        /// Only forwards the NAS to the base constructor, so _resultCode and _resultMsg start with
        /// whatever values the base gives them.
        /// </summary>
        public NasCgiTsSmbV420(NAS nas) : base(nas)
        { }
        /// <summary>
        /// Lets a caller build an instance that already reports a given outcome before any request
        /// is sent, for example one that carries a failure code from an earlier step.
        /// </summary>
        public NasCgiTsSmbV420(NAS nas, int resultCode, string resultMsg) : base(nas)
        {
            _resultCode = resultCode;
            _resultMsg = resultMsg;
        }

        /// <summary>
        /// When cacheUsed is true and _nas.BasicInfo is already set, the cached object is returned
        /// with no request and no change to _resultCode or _resultMsg, so those still describe the
        /// previous call. This method does not check authPassed, unlike the other queries.
        /// authLogin.cgi is read through the ForBasicInfo request variant instead of
        /// GetResponseByGet.
        /// </summary>
        public override NAS.StructBasicInfo GetBasicInfo(bool cacheUsed=true, int timeout=NasCGI.DEFAULT_TIMEOUT)
        {
            HttpWebResponse response = null;
            XmlReader reader = null;

            if (cacheUsed && _nas.BasicInfo != null)
            {
                return _nas.BasicInfo;
            }

            NAS.StructBasicInfo structBasicInfo = new NAS.StructBasicInfo();
            try
            {
                response = GetResponseByGetForBasicInfo("/cgi-bin/authLogin.cgi", "",timeout);

                if (response == null)
                {
                    _resultCode = NasCGI.ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return null;
                }

                // The reader moves forward only, so the reply must list model, firmware, hostname
                // and SUID in that order. If one is missing, ReadToFollowing runs to the end of
                // the stream and every later ReadString returns an empty string instead of
                // throwing.
                reader = XmlReader.Create(response.GetResponseStream());

                reader.ReadToFollowing("model");
                // ReadSubtree keeps the following sibling searches inside the model element.
                // Closing the subtree reader afterwards moves the outer reader past model's end
                // tag, so the firmware search starts after it.
                XmlReader reader_model = reader.ReadSubtree();
                reader_model.ReadToDescendant("internalModelName");
                structBasicInfo.internalModelName = reader_model.ReadString();
                reader_model.ReadToNextSibling("displayModelName");
                structBasicInfo.modelName = reader_model.ReadString();
                structBasicInfo.IsStorageV2 = false;
                // If storage_v2 is absent, the sibling search fails and ReadString yields an empty
                // string, which is passed to ConvertBoolString as it is.
                reader_model.ReadToNextSibling("storage_v2");
                string storageV2 = reader_model.ReadString();
                structBasicInfo.IsStorageV2 = NasCGI.ConvertBoolString(storageV2);
                reader_model.Close();

                reader.ReadToFollowing("firmware");
                // Limiting the search to the firmware subtree means the version read here belongs
                // to firmware and not to a later element that also has a version child.
                XmlReader reader_firmware = reader.ReadSubtree();
                reader_firmware.ReadToFollowing("version");
                structBasicInfo.fwVersion = reader_firmware.ReadString();
                reader_firmware.Close();

                // hostname and SUID are read with the outer reader, so each value comes from the
                // first element of that name after firmware, at any depth.
                reader.ReadToFollowing("hostname");
                structBasicInfo.hostname = reader.ReadString();

                reader.ReadToFollowing("SUID");
                structBasicInfo.suid = reader.ReadString();


                // Checks every is_standby element, not only the first. The first exact,
                // case-sensitive "YES" makes the method return null with the standby code, and the
                // basic info is not cached.
                while (reader.ReadToFollowing("is_standby"))
                {
                    if (reader.ReadString() == "YES")
                    {
                        _resultCode = NasCGI.ERROR_MISC_STANDBY_CONCTROLLER;
                        _resultMsg = "The NAS is in standby mode";
                        return null;
                    }
                }

                _resultCode = 0;
                _resultMsg = "n/a";
                // The cache is filled before the scheme check. A scheme mismatch therefore still
                // returns the info and caches it, and only _resultCode shows
                // ERROR_MISC_CONNECT_TYPE. Callers must look at the code even when the return
                // value is non-null.
                _nas.BasicInfo = structBasicInfo;
                // ResponseUri is the URI that finally answered, after any redirects. A request
                // sent as http and redirected to https gives "https", upper-cased to "HTTPS",
                // which differs from an HTTP protocolType. If the upper-cased scheme is not a
                // CONNECTION_TYPE name, Enum.Parse throws, and the general catch returns null even
                // though BasicInfo was already cached.
                if((NasCGI.CONNECTION_TYPE)Enum.Parse(typeof(NasCGI.CONNECTION_TYPE),response.ResponseUri.Scheme.ToUpper()) != _nas.ConnectionInfo.protocolType)
                {
                    _resultCode = NasCGI.ERROR_MISC_CONNECT_TYPE;
                    _resultMsg = "NAS forced secure connection";
                }
                return _nas.BasicInfo;
            }
            catch (WebException webex)
            {
                _resultCode = NasCGI.ERROR_MISC_SERVER_PROTOCOL_VIOLATION;
                _resultMsg = webex.ToString();
                _log.Error(webex.ToString());
                _log.Error(webex.StackTrace);
                return null;
            }
            catch (Exception ex)
            {
                _resultCode = NasCGI.ERROR_MISC_CONNECTION;
                _resultMsg = ex.ToString();
                _log.Error(ex.ToString());
                _log.Error(ex.StackTrace);
                return null;
            }
            finally
            {
                // Runs on every exit, including the early null returns, and closes the reader
                // before the response stream it reads from.
                if (reader != null)
                    reader.Close();

                if (response != null)
                    response.Close();
            }
        }

        /// <summary>
        /// Uses the same cache rule as GetBasicInfo but needs an authenticated session:
        /// manaRequest.cgi replies with an authPassed flag, which is checked before any field is
        /// read.
        /// </summary>
        public override NAS.StructSystemInfo GetSystemInfo(bool cacheUsed = true, int timeout = NasCGI.DEFAULT_TIMEOUT)
        {
            if (cacheUsed && _nas.SystemInfo != null)
            {
                return _nas.SystemInfo;
            }

            HttpWebResponse response = null;
            XmlReader reader = null;

            NAS.StructSystemInfo structSystemInfo = new NAS.StructSystemInfo();
            try
            {
                response = GetResponseByGet("/cgi-bin/management/manaRequest.cgi", "subfunc=sysinfo",timeout);

                if (response == null)
                {
                    _resultCode = NasCGI.ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return null;
                }

                reader = XmlReader.Create(response.GetResponseStream());

                reader.ReadToFollowing("authPassed");
                string authPassed = reader.ReadString();

                if (authPassed != "1")
                {
                    // The response is closed before Login so its connection is released before
                    // Login sends its own request. Setting it to null keeps the finally block from
                    // closing it twice.
                    response.Close();
                    response = null;
                    //re-login and resend request
                    if (!_systemInfoRelogin && Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT) != null)
                    {
                        _systemInfoRelogin = true;
                        try
                        {
                            // The nested call's own finally closes its response. This outer
                            // frame's finally then closes only the still-open reader, because
                            // response is already null.
                            return GetSystemInfo(cacheUsed, timeout);
                        }
                        finally
                        {
                            // Cleared in finally so an exception in the retry cannot leave the
                            // flag set and block retries in later calls.
                            _systemInfoRelogin = false;
                        }
                    }
                    return null;
                }


                // From here the elements are read in a fixed order: internalModelName,
                // displayModelName, storage_v2, firmware/version, build, hostname, eth_mac1,
                // serial_number. An element placed earlier than expected is skipped and its field
                // stays empty.
                reader.ReadToFollowing("internalModelName");
                structSystemInfo.internalModelName = reader.ReadString();
                reader.ReadToFollowing("displayModelName");
                structSystemInfo.modelName = reader.ReadString();
                //isStorageV2
                reader.ReadToFollowing("storage_v2");
                structSystemInfo.isStorageV2 = NasCGI.ConvertBoolString(reader.ReadString());
                //Node Count
                structSystemInfo.nodeCount = 1;


                //firmware version
                reader.ReadToFollowing("firmware");
                reader.ReadToFollowing("version");
                structSystemInfo.fwVersion = reader.ReadString();



                //firmware type
                structSystemInfo.fwType = GetModelType(structSystemInfo.internalModelName.ToUpper(), NasCGI.DEFAULT_TIMEOUT);


                //firmware build
                reader.ReadToFollowing("build");
                structSystemInfo.fwBuild = reader.ReadString();

                //create controllers list
                structSystemInfo.controllers = new List<NAS.StructController>();
                NAS.StructController controller = new NAS.StructController();

                //controller hostname
                reader.ReadToFollowing("hostname");
                structSystemInfo.hostName = reader.ReadString();
                controller.ctlName = structSystemInfo.hostName;

                //controller mac address
                reader.ReadToFollowing("eth_mac1");
                string ctlMacAddress = reader.ReadString();

                //get controller serial number
                reader.ReadToFollowing("serial_number");
                structSystemInfo.serialNumber = reader.ReadString();
                controller.ctlSerialNumber = structSystemInfo.serialNumber;

                // An empty or "--" serial is replaced by the MAC for the controller only. With
                // serial "--", both ctlSerialNumber and controllerId become the eth_mac1 text,
                // while structSystemInfo.serialNumber keeps "--".
                if (controller.ctlSerialNumber.Length == 0 || controller.ctlSerialNumber == "--")
                    controller.ctlSerialNumber = ctlMacAddress;

                controller.controllerId = controller.ctlSerialNumber;

                structSystemInfo.controllers.Add(controller);

                //sharePathPrefix
                structSystemInfo.sharePathPrefix = "/";

                // GetBasicInfo(false) always sends a fresh request and re-caches BasicInfo. If it
                // returns null, reading suid throws and this inner catch swallows it: the digest
                // stays unset, but the system info is still cached and returned as a success.
                try
                {
                    NAS.StructBasicInfo basicInfo = GetBasicInfo(false);

                    string asiSerialNumber = structSystemInfo.serialNumber;
                    // Example: suid "S1" and serial "Q7" give "S1Q7". Its bytes under
                    // Encoding.Default hash to 16 MD5 bytes, which Base64 encodes as 24 characters
                    // ending in "==". The byte form depends on the process's default encoding when
                    // the text is not ASCII.
                    string asiPrefix = basicInfo.suid + asiSerialNumber;
                    byte[] asiPrefixBytes = Encoding.Default.GetBytes(asiPrefix);
                    byte[] md5Bytes = System.Security.Cryptography.MD5.Create().ComputeHash(asiPrefixBytes);
                    structSystemInfo.digest = Convert.ToBase64String(md5Bytes);
                }
                catch (Exception ex)
                {
                    _resultMsg = ex.ToString();
                }
                // Reached whether or not the digest step failed. The success code and "n/a"
                // replace anything the nested GetBasicInfo or the inner catch wrote.
                _resultCode = 0;
                _resultMsg = "n/a";
                _nas.SystemInfo = structSystemInfo;
                return _nas.SystemInfo;
            }
            catch (Exception ex)
            {
                // Any failure in the request or parsing ends here with ERROR_MISC_UNKNOWN and
                // null, and SystemInfo is not cached.
                Console.Write(ex);
                _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();
                return null;
            }
            finally
            {
                if (reader != null)
                    reader.Close();

                if (response != null)
                    response.Close();
            }
        }

        /// <summary>
        /// Uses the same cache rule as the other queries. The using blocks dispose the reader and
        /// response on every return path; during a retry this frame's response stays open until the
        /// nested call returns.
        /// </summary>
        public override NAS.StructNetwork GetNetworkInfo(bool cacheUsed = true, int timeout = NasCGI.DEFAULT_TIMEOUT)
        {
            if (cacheUsed && _nas.NetworkInfo != null)
            {
                return _nas.NetworkInfo;
            }

            try
            {
                String requestApi = "/cgi-bin/sys/sysRequest.cgi";
                String parameterString = "subfunc=net_setting";

                using (HttpWebResponse response = GetResponseByGet(requestApi, parameterString, timeout))
                {
                    if (response == null)
                    {
                        _resultCode = NasCGI.ERROR_MISC_CGI_NULL_RESPONSE;
                        _resultMsg = "null response of request.";
                        return null;
                    }

                    using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
                    {
                        reader.ReadToFollowing("authPassed");
                        // On an authentication failure, the same arguments are retried after each
                        // Login that returns non-null, without the flag GetSystemInfo uses.
                        if (reader.ReadString() != "1")
                        {
                            //re-login and resend request
                            if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT) != null)
                            {
                                return GetNetworkInfo(cacheUsed, timeout);
                            }
                            return null;
                        }

                        // The reader is handed over just after authPassed, and StructNetwork's
                        // constructor parses the rest of the reply. The cache changes only if that
                        // constructor finishes without throwing.
                        _nas.NetworkInfo = new NAS.StructNetwork(reader); 
                        _resultCode = 0;
                        _resultMsg = "n/a";
                        return _nas.NetworkInfo;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception here falls through to the final return null with
                // ERROR_MISC_UNKNOWN, and the cached NetworkInfo is left as it was.
                Console.Write(ex);
                _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();
            }

            return null;
        }

        /// <summary>
        /// Severity is combined with "&gt;", so NAS_STATUS values are ordered from least to most
        /// severe and the worst one seen wins. The result is the enum's integer as a string. A
        /// failed prerequisite query returns the Error value's string, with
        /// ERROR_MISC_GET_NAS_STATUS in _resultCode.
        /// </summary>
        public override string GetNasStatus(int timeout = NasCGI.DEFAULT_TIMEOUT)
        {
            NAS.NAS_STATUS nasStatus = NAS.NAS_STATUS.Unknow;
            // Forces a fresh basic-info request, which also catches a NAS in standby. A scheme
            // mismatch still returns non-null info, so the status check goes on.
            if (GetBasicInfo(false, NasCGI.DEFAULT_TIMEOUT) == null)
            {
                _resultCode = NasCGI.ERROR_MISC_GET_NAS_STATUS;
                _resultMsg = "Get basic info error";
                return ((int)NAS.NAS_STATUS.Error).ToString();
            }

            // Pools, volumes and network may come from cache here. Only basic info is always
            // fetched fresh.
            IList<NAS.StructPoolInfo> poolList = GetPoolList(true, NasCGI.DEFAULT_TIMEOUT);
            if (poolList == null)
            {
                _resultCode = NasCGI.ERROR_MISC_GET_NAS_STATUS;
                _resultMsg = "Get pool list error";
                return ((int)NAS.NAS_STATUS.Error).ToString();
            }

            // A pool whose Used or Threshold does not parse, or whose status mapping throws, is
            // skipped and adds nothing to the severity.
            foreach (NAS.StructPoolInfo poolInfo in poolList)
            {
                try
                {
                    NAS.NAS_STATUS poolStatus = _getPoolStatus(poolInfo.Status.ToString());
                    double poolUsedSize = double.Parse(poolInfo.Used);
                    double poolThresholdSize = double.Parse(poolInfo.Threshold);
                    // A threshold of 0 or less turns the size check off. Otherwise Used at or
                    // above it flags Warning; for example Used "800" with Threshold "800" counts,
                    // while "799" does not.
                    if (poolThresholdSize > 0 && poolUsedSize >= poolThresholdSize)
                    {
                        nasStatus = NAS.NAS_STATUS.Warning;
                    }
                    if (poolStatus > nasStatus)
                    {
                        nasStatus = poolStatus;
                    }
                    NAS.NAS_STATUS raidStatus = _getRaidStatus(poolInfo.RaidStatus);
                    if (raidStatus > nasStatus)
                    {
                        nasStatus = raidStatus;
                    }
                }
                catch (Exception)
                {
                    continue;
                }
            }

            // If the volume query returns null, the whole status becomes Error, even though pool
            // results were already gathered.
            Dictionary<int, NAS.StructVolSummary> structVolSummaryDic = GetVolsInfo(new object[] { 0 }, true, NasCGI.DEFAULT_TIMEOUT);
            if (structVolSummaryDic == null)
            {
                _resultCode = NasCGI.ERROR_MISC_GET_NAS_STATUS;
                _resultMsg = "Get volumes Info error";
                return ((int)NAS.NAS_STATUS.Error).ToString();
            }
            foreach (KeyValuePair<int, NAS.StructVolSummary> kvp in structVolSummaryDic)
            {
                try
                {
                    NAS.NAS_STATUS volStatus = _getVolumeStatus(kvp.Value.Status.ToString(), kvp.Value.EncryptedFs);
                    double volUsedSize, volThresholdSize;
                    bool isLegacy = kvp.Value.IsLegacy;
                    // Volumes of Type 3 skip the size parse. Only legacy volumes with a positive
                    // threshold get a size-based Warning, and that Warning only replaces this
                    // volume's own status before the ">" merge, so it cannot lower nasStatus.
                    if (kvp.Value.Type != 3)
                    {
                        volUsedSize = double.Parse(kvp.Value.Used);
                        volThresholdSize = double.Parse(kvp.Value.Threshold);
                        if (isLegacy && volThresholdSize > 0 && volUsedSize >= volThresholdSize)
                        {
                            volStatus = NAS.NAS_STATUS.Warning;
                        }
                    }
                    if (volStatus > nasStatus)
                    {
                        nasStatus = volStatus;
                    }
                    NAS.NAS_STATUS raidStatus = _getRaidStatus(kvp.Value.RaidStatus);
                    if (raidStatus > nasStatus)
                    {
                        nasStatus = raidStatus;
                    }
                }
                catch (Exception)
                {
                    continue;
                }
            }
            // Both loops did nothing here, so nasStatus is still Unknow. An empty system is
            // reported as Warning instead.
            if (poolList.Count == 0 && structVolSummaryDic.Count == 0)
            {
                nasStatus = NAS.NAS_STATUS.Warning;
            }

            NAS.NAS_STATUS networkInterfaceStatus = NAS.NAS_STATUS.Unknow;
            NAS.StructNetwork networkInfo = GetNetworkInfo(true, NasCGI.DEFAULT_TIMEOUT);
            if (networkInfo == null)
            {
                _resultCode = NasCGI.ERROR_MISC_GET_NAS_STATUS;
                _resultMsg = "Get networkInfo error";
                return ((int)NAS.NAS_STATUS.Error).ToString();
            }
            foreach (NAS.StructIpV4Interface ipV4Interface in networkInfo.IpV4Interfaces)
            {
                // A single interface with BondingType 1 and TrunkPortStatus 0 is enough to raise
                // the network part to Warning, and the other interfaces cannot clear it.
                if ((ipV4Interface.BondingType == 1) && (ipV4Interface.TrunkPortStatus == 0))
                {
                    networkInterfaceStatus = NAS.NAS_STATUS.Warning;
                }
            }
            if (networkInterfaceStatus > nasStatus)
            {
                nasStatus = networkInterfaceStatus;
            }

            // Success refers to the status query itself. A Warning or Error severity is carried
            // only by the returned string, not by _resultCode.
            _resultCode = 0;
            _resultMsg = "n/a";
            return ((int)nasStatus).ToString();
        }

        /// <summary>
        /// Returns the given IQN unchanged and ignores the slot ID, always reporting success.
        /// </summary>
        public override string GetTargetIqnByOtherTargetIqn(string targetIqn, int interfaceSlotID)
        {
            _resultCode = 0;
            _resultMsg = "n/a";
            return targetIqn;
        }
        /// <summary>
        /// Authentication is checked inside the using blocks. A failure there falls out of them, so
        /// both are disposed before the re-login at the bottom. A null response is not tested:
        /// using it throws, and the catch reports ERROR_MISC_UNKNOWN.
        /// </summary>
        public override NAS.StructSnapshotInfo CreateLunSnapshot(int lunIndex, string snapshotName, int timeout = NasCGI.DEFAULT_TIMEOUT)
        {
            NAS.StructSnapshotInfo snapshotInfo = new NAS.StructSnapshotInfo();
            try
            {
                WriteCommitSnapshotsLog(string.Format("func=create_snapshot lunIndex = {0} snapshotName = {1} begin.....", lunIndex.ToString(), snapshotName));
                String requestApi = "/cgi-bin/disk/snapshot.cgi";
                String route = "func=create_snapshot";
                // lunIndex and snapshotName go in the POST body, while the CGI function name goes
                // in the route. The three fixed zero fields are sent the same way on every call.
                string parameterString = string.Format("lunID={0}&snapshot_name={1}&expire_min=0&vital=0&snapshot_type=0", lunIndex, snapshotName);

                using (HttpWebResponse response = GetResponseByPost(requestApi, route, parameterString, timeout))
                {
                    using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
                    {
                        WriteCommitSnapshotsLog(string.Format("Get snapshot.cgi?func=create_snapshot&{0} CGI response", parameterString));
                        reader.ReadToFollowing("authPassed");
                        if (reader.ReadString() == "1")
                        {
                            reader.ReadToFollowing("SnapshotInfo");

                            // Fields are read in order inside SnapshotInfo. An empty or
                            // non-numeric expire_min or vital makes int.Parse throw, which turns
                            // the whole call into ERROR_MISC_UNKNOWN.
                            using (XmlReader snapshotSubtree = reader.ReadSubtree())
                            {
                                snapshotSubtree.ReadToFollowing("snapshot_id");
                                snapshotInfo.snapshotID = snapshotSubtree.ReadString();

                                snapshotSubtree.ReadToFollowing("snapshot_name");
                                snapshotInfo.snapshotName = snapshotSubtree.ReadString();

                                snapshotSubtree.ReadToFollowing("snapshot_size");
                                snapshotInfo.snapshotSize = snapshotSubtree.ReadString();

                                snapshotSubtree.ReadToFollowing("expire_min");
                                snapshotInfo.expireMin = int.Parse(snapshotSubtree.ReadString());

                                snapshotSubtree.ReadToFollowing("create_time");
                                snapshotInfo.createTime = snapshotSubtree.ReadString();

                                snapshotSubtree.ReadToFollowing("vital");
                                snapshotInfo.vital = int.Parse(snapshotSubtree.ReadString());

                                snapshotSubtree.ReadToFollowing("snapshot_owner");
                                snapshotInfo.owner = snapshotSubtree.ReadString();

                                snapshotSubtree.ReadToFollowing("mount_path");
                                snapshotInfo.mountPath = snapshotSubtree.ReadString();
                            }
                            // Disposing the subtree reader moved the outer reader past
                            // SnapshotInfo, so result is looked for after it. The snapshot counts
                            // as created only when result matches snapshot_id exactly; for example
                            // "12" and "12" pass, while "0" and "12" fail.
                            reader.ReadToFollowing("result");  
                            if (reader.ReadString() != snapshotInfo.snapshotID)
                            {
                                _resultCode = NasCGI.ERROR_ISCSI_SNAPSHOT_LUN_CREATING;
                                _resultMsg = "Failed Create Snapshot";
                                WriteCommitSnapshotsLog(string.Format("snapshot.cgi?func=create_snapshot failed with lunIndex = {0} snapshotName = {1} begin.....", lunIndex.ToString(), snapshotName));
                                return null;
                            }
                            else
                            {
                                _resultCode = 0;
                                _resultMsg = "n/a";
                                return snapshotInfo;
                            }
                        }
                    }
                }
                // Reached only when authPassed was not "1". A Login returning non-null leads to a
                // full retry with the same name; otherwise ERROR_MISC_AUTHENTICATION is set.
                if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT) != null)
                {
                    WriteCommitSnapshotsLog(string.Format("CreateLunSnapshot re-login and taking snapshot again with lunIndex = {0} snapshotName = {1} begin.....", lunIndex.ToString(), snapshotName));
                    return CreateLunSnapshot(lunIndex, snapshotName, timeout);
                }
                WriteCommitSnapshotsLog(string.Format("CreateLunSnapshot re-login failed again when taking snapshot with snapshotName = {0} and LUN index= {1}.", snapshotName, lunIndex.ToString()));
                _resultCode = NasCGI.ERROR_MISC_AUTHENTICATION;
                _resultMsg = "create_snapshot authentication failed!!";
                return null;
            }
            catch (Exception ex)
            {
                _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();
                WriteCommitSnapshotsLog(ex.StackTrace);
                WriteCommitSnapshotsLog(ex.ToString());
                return null;
                
            }
        }

        /// <summary>
        /// All arguments travel in the route's query string and the POST body is empty. result must
        /// parse to 0; for example "0" returns true, "3" returns false with
        /// ERROR_ISCSI_CLONE_SNAPSHOT, and text that is not a number throws into the catch.
        /// </summary>
        public override bool CloneLunFromSnapshot(string snapshotID, string clonedLunName, int mappedTargetIndex, int timeout = NasCGI.DEFAULT_TIMEOUT)
        {
            try
            {
                String requestApi = "/cgi-bin/disk/snapshot.cgi";
                String route = string.Format("func=clone_qsnapshot&by_lun=1&snapshotID={0}&new_name={1}&targetIndex={2}",
                            snapshotID, clonedLunName, mappedTargetIndex);
                string parameterString = "";

                using (HttpWebResponse response = GetResponseByPost(requestApi, route, parameterString,timeout))
                {
                    using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
                    {
                        reader.ReadToFollowing("authPassed");
                        if (reader.ReadString() == "1")
                        {
                            reader.ReadToFollowing("result"); 
                            if (int.Parse(reader.ReadString()) == 0)  
                            {
                                _resultCode = 0;
                                _resultMsg = "n/a";
                                return true;
                            }
                            else
                            {
                                _resultCode = NasCGI.ERROR_ISCSI_CLONE_SNAPSHOT;
                                _resultMsg = "Failed to clone LUN from Snapshot";
                                return false;
                            }
                        }
                    }
                }
                if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT) != null)
                {
                    return CloneLunFromSnapshot(snapshotID, clonedLunName, mappedTargetIndex, timeout);
                }
                // When Login returns null, false is returned without setting _resultCode, so it
                // still holds whatever Login left there.
                return false;
            }
            catch (Exception ex)
            {
                _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();
                return false;
            }            
        }

        /// <summary>
        /// Unlike the other methods, this one loads the whole reply into an XmlDocument. The
        /// relative XPath names match only direct children of the root. A missing element or an
        /// empty one (FirstChild null) throws, and the catch reports ERROR_MISC_UNKNOWN.
        /// </summary>
        public override NAS.StructSnapshotTask VssCreateSnapshotTask(string vssID, string lunNaa, int timeout = NasCGI.DEFAULT_TIMEOUT)
        {
            HttpWebResponse response = null;
            XmlDocument doc = new XmlDocument();
            NAS.StructSnapshotTask snapshotTask = new NAS.StructSnapshotTask();
            try
            {
                String requestApi = "/cgi-bin/disk/snapshot.cgi";
                string parameterString = "";
                string route = string.Format("func=vss_create_snapshot&vssID={0}&LUNNAA={1}", vssID, lunNaa);

                response = GetResponseByPost(requestApi, route, parameterString, timeout);

                if (response == null)
                {
                    _resultCode = NasCGI.ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return null;
                }

                doc.Load(response.GetResponseStream());
                XmlNode rootNode = doc.DocumentElement;

                if (rootNode.SelectSingleNode("authPassed").FirstChild.Value != "1")
                {
                    response.Close();
                    response = null;
                    if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT) != null)
                    {
                        // The retry uses DEFAULT_TIMEOUT instead of the caller's timeout argument.
                        return VssCreateSnapshotTask(vssID, lunNaa, NasCGI.DEFAULT_TIMEOUT);
                    }
                    return null;
                }
                if (rootNode.SelectSingleNode("result").FirstChild.Value != "0")
                {
                    _resultCode = NasCGI.ERROR_ISCSI_CREATE_SNAPSHOT;
                    _resultMsg = "CreateSnapshot failed!";
                    return null;
                }

                // The task ID is returned as text. On success the method exits through the finally
                // and returns snapshotTask after it.
                string taskID = rootNode.SelectSingleNode("taskID").FirstChild.Value;
                snapshotTask.taskID = taskID;
                _resultCode = 0;
                _resultMsg = "n/a";
            }
            catch (Exception ex)
            {
                _log.Error("VssCreateSnapshot Error: " + ex.ToString());
                _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();
                return null;
            }
            finally
            {
                if (response != null)
                    response.Close();
            }

            return snapshotTask;
        }

         /// <summary>
         /// Meant to be polled with the task ID from VssCreateSnapshotTask. Status "2" sets
         /// _resultCode to 0 and only the message shows failure, so callers must read
         /// structSnapshot.status, where -1 means failed, 0 creating and 1 done.
         /// </summary>
         public override NAS.StructSnapshot VssGetSnapshotTaskStatus(string taskID, int snapAgent, int timeout)
         {
             try
             {
                 NAS.StructSnapshot structSnapshot = new NAS.StructSnapshot();
                 // Console timestamps before and after the request show how long the NAS took to
                 // answer.
                 Console.WriteLine(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "sent CGI to NAS");
                 String requestApi = "/cgi-bin/disk/snapshot.cgi";
                 string parameterString = string.Format("taskID={0}&snapAgent={1}", taskID, snapAgent);
                 string route = "func=vss_get_task_info";
                 using (HttpWebResponse response = GetResponseByPost(requestApi, route, parameterString,timeout))
                 {
                     Console.WriteLine(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "Get CGI response");
                     using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
                     {
                        reader.ReadToFollowing("authPassed");
                        if (reader.ReadString() == "1")
                        {
                            reader.ReadToFollowing("status");
                            string status = reader.ReadString();
                            switch (status)
                            {
                                case "0":  //creating snapshot
                                    _resultCode = 0;
                                    _resultMsg = "Snapshot is creating...";
                                    structSnapshot.status = 0;
                                    return structSnapshot;
                                case "1":  //completed
                                    // Only a completed task carries snapshot_NAA. That snapshot
                                    // also becomes the cached _nas.SnapshotInfo, replacing any
                                    // earlier one.
                                    reader.ReadToFollowing("snapshot_NAA");
                                    structSnapshot.snapshotNaa = reader.ReadString();
                                    structSnapshot.status = 1;
                                    _resultCode = 0;
                                    _resultMsg = "n/a";
                                    _nas.SnapshotInfo = structSnapshot;
                                    return _nas.SnapshotInfo;
                                case "2":     //error
                                    structSnapshot.status = -1;
                                    _resultCode = 0;
                                    _resultMsg = "Failed to create NAS LUN snapshot.";
                                    return structSnapshot;
                            }

                            _log.Error("vss_get_task_info CGI get response result = " + status);
                            _log.Error("query task ID: " + taskID);

                            // An unexpected status is passed on as a number, so "7" gives status
                            // 7. An empty status becomes NasCGI.ERROR_MISC. Text that is not a
                            // number makes int.Parse throw, and the catch returns null.
                            if (status == "")
                                structSnapshot.status = NasCGI.ERROR_MISC;
                            else
                                structSnapshot.status = int.Parse(status);

                            _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                            _resultMsg = "Unknown Error";
                            return structSnapshot;
                        }
                    }
                }
                // Authentication failure with a successful Login retries the same query. A failed
                // Login returns null and leaves _resultCode unchanged.
                if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT) != null)
                {
                    return VssGetSnapshotTaskStatus(taskID, snapAgent, timeout);
                }
                return null;
             }
             catch (Exception ex)
             {
                 _log.Error(ex.ToString());
                 _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                 _resultMsg = ex.ToString();
                 return null;
             }
         }

        /// <summary>
        /// The outcome is reported only through _resultCode and _resultMsg. After a re-login, the
        /// nested call sets them, and this frame returns without touching them again.
        /// </summary>
        public override void VssDeleteSanpshot(string vssID, string snapshotNaa, int timeout = NasCGI.DEFAULT_TIMEOUT)
        {
            HttpWebResponse response = null;
            XmlReader reader = null;

            try
            {
                String requestApi = "/cgi-bin/disk/snapshot.cgi";
                string parameterString = "";
                string route = string.Format("func=vss_del_snapshot&vssID={0}&snapshot_lun_NAA={1}", vssID, snapshotNaa);

                response = GetResponseByPost(requestApi, route, parameterString,timeout);

                if (response == null)
                {
                    _resultCode = NasCGI.ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return;
                }
                reader = XmlReader.Create(response.GetResponseStream());

                reader.ReadToFollowing("authPassed");
                // The reader stays open while the response is closed. The finally block closes the
                // reader afterwards and skips the now-null response.
                if (reader.ReadString() != "1")
                {
                    response.Close();
                    response = null;
                    if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT) != null)
                    {
                        VssDeleteSanpshot(vssID, snapshotNaa, timeout);
                    }
                    return;
                }
                reader.ReadToFollowing("result");
                if (reader.ReadString() != "0")
                {
                    _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                    _resultMsg = "Delete Snapshot failed ...";
                    return;
                }

                _resultCode = 0;
                _resultMsg = "n/a";
            }
            catch (Exception ex)
            {
                _log.Error("VssDeleteSanpshot Error: " + ex.ToString());
                _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();
            }
            finally
            {
                if (reader != null)
                    reader.Close();

                if (response != null)
                    response.Close();
            }
            return;
        }

        /// <summary>
        /// Uses the same request, re-login and cleanup flow as VssDeleteSanpshot, adding the
        /// initiator IQN to the route. A non-zero result sets ERROR_ISCSI_MAP_SNAPSHOT.
        /// </summary>
        public override void VssMapSnapshot(string vssID, string snapshotNaa, string initiatorIqn, int timeout = NasCGI.DEFAULT_TIMEOUT)
        {
            HttpWebResponse response = null;
            XmlReader reader = null;

            try
            {
                String requestApi = "/cgi-bin/disk/snapshot.cgi";
                string parameterString = "";
                string route = string.Format("func=vss_map_snapshot&vssID={0}&snapshot_lun_NAA={1}&initiatorIQN={2}", vssID, snapshotNaa, initiatorIqn);

                response = GetResponseByPost(requestApi, route, parameterString,timeout);

                if (response == null)
                {
                    _resultCode = NasCGI.ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return;
                }

                reader = XmlReader.Create(response.GetResponseStream());

                reader.ReadToFollowing("authPassed");
                if (reader.ReadString() != "1")
                {
                    response.Close();
                    response = null;
                    if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT) != null)
                    {
                        VssMapSnapshot(vssID, snapshotNaa, initiatorIqn, timeout);
                    }
                    return;
                }
                reader.ReadToFollowing("result");
                if (reader.ReadString() != "0")
                {
                    _resultCode = NasCGI.ERROR_ISCSI_MAP_SNAPSHOT;
                    _resultMsg = "Map Snapshot failed ...";
                    return;
                }

                _resultCode = 0;
                _resultMsg = "n/a";
            }
            catch (Exception ex)
            {
                _log.Error("VssMapSnapshot Error: " + ex.ToString());
                _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();
            }
            finally
            {
                if (reader != null)
                    reader.Close();

                if (response != null)
                    response.Close();
            }
            return;
        }

        /// <summary>
        /// Same flow again, with the original LUN NAA as a fourth route parameter. A non-zero
        /// result sets ERROR_ISCSI_RECOVER_SNAPSHOT.
        /// </summary>
        public override void VssRecoverSnapshot(string vssID, string snapshotNaa, string initiatorIqn, string lunNaa, int timeout = NasCGI.DEFAULT_TIMEOUT)
        {
            HttpWebResponse response = null;
            XmlReader reader = null;

            try
            {
                String requestApi = "/cgi-bin/disk/snapshot.cgi";
                string parameterString = "";
                string route = string.Format("func=vss_recover_snapshot&vssID={0}&snapshot_lun_NAA={1}&initiatorIQN={2}&LUNNAA={3}",
                    vssID, snapshotNaa, initiatorIqn, lunNaa);

                response = GetResponseByPost(requestApi, route, parameterString,timeout);

                if (response == null)
                {
                    _resultCode = NasCGI.ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return;
                }

                reader = XmlReader.Create(response.GetResponseStream());

                reader.ReadToFollowing("authPassed");
                if (reader.ReadString() != "1")
                {
                    response.Close();
                    response = null;
                    if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT) != null)
                    {
                        VssRecoverSnapshot(vssID, snapshotNaa, initiatorIqn, lunNaa, timeout);
                    }
                    return;
                }
                reader.ReadToFollowing("result");
                if (reader.ReadString() != "0")
                {
                    _resultCode = NasCGI.ERROR_ISCSI_RECOVER_SNAPSHOT;
                    _resultMsg = "Recover Snapshot failed ...";
                    return; 
                }

                _resultCode = 0;
                _resultMsg = "n/a";
            }
            catch (Exception ex)
            {
                _log.Error("VssRecoverSnapshot Error: " + ex.ToString());
                _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();
            }
            finally
            {
                if (reader != null)
                    reader.Close();

                if (response != null)
                    response.Close();
            }
            return;
        }

        /// <summary>
        /// Looks up the cache by exact string match on lunNaa. A hit returns a new object that
        /// copies only lunType. Errors behave differently: a null response, a failed Login or a
        /// non-zero result return null, but an exception leaves lunType unset and still returns
        /// info, so callers must check _resultCode.
        /// </summary>
        public override NAS.StructLunType VssGetLunType(string vssID, string lunNaa, bool cacheUsed = true, int timeout = NasCGI.DEFAULT_TIMEOUT)
        {
            HttpWebResponse response = null;
            XmlReader reader = null;
            NAS.StructLunType info = new NAS.StructLunType();
            info.lunNaa = lunNaa;
            NAS.StructLunType lunInfo = _nas.lunTypeInfoList.Find(lun => lun.lunNaa.Equals(lunNaa));

            if (cacheUsed && lunInfo != null)
            {
                info.lunType = lunInfo.lunType;
                _resultCode = 0;
                _resultMsg = "n/a";
            }
            else
            {
                try
                {
                    String requestApi = "/cgi-bin/disk/snapshot.cgi";
                    string parameterString = "";
                    string route = string.Format("func=vss_get_luninfo&vssID={0}&original_lun_NAA={1}", vssID, lunNaa);

                    response = GetResponseByPost(requestApi, route, parameterString,timeout);

                    if (response == null)
                    {
                        _resultCode = NasCGI.ERROR_MISC_CGI_NULL_RESPONSE;
                        _resultMsg = "null response of request.";
                        return null;
                    }

                    reader = XmlReader.Create(response.GetResponseStream());

                    reader.ReadToFollowing("authPassed");
                    if (reader.ReadString() != "1")
                    {
                        response.Close();
                        response = null;
                        //re-login and resend request
                        if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT) != null)
                        {
                            return VssGetLunType(vssID, lunNaa, cacheUsed, timeout);
                        }
                        return null;
                    }
                    // lun_type must come before result in the reply. It is parsed before result is
                    // checked, so a non-numeric lun_type throws even when result would report a
                    // failure.
                    reader.ReadToFollowing("lun_type");
                    info.lunType = int.Parse(reader.ReadString());

                    reader.ReadToFollowing("result");
                    if (reader.ReadString() != "0")
                    {
                        _resultCode = NasCGI.ERROR_ISCSI_GET_LUN_INFO;
                        _resultMsg = "Recover Snapshot failed ...";
                        return null;
                    }

                    _resultCode = 0;
                    _resultMsg = "n/a";

                    // Added only after a successful query. With cacheUsed false, every call
                    // appends another entry for the same NAA, and Find keeps returning the first
                    // one.
                    _nas.lunTypeInfoList.Add(info);
                }
                catch (Exception ex)
                {
                    _log.Error("VssGetLunType Error: " + ex.ToString());
                    _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                    _resultMsg = ex.ToString();
                }
                finally
                {
                    if (reader != null)
                        reader.Close();

                    if (response != null)
                        response.Close();
                }
            }
            return info;
        }

        /// <summary>
        /// The message is filtered before it is formatted into the POST body. The retry passes the
        /// already-filtered text, and filtering it again changes nothing.
        /// </summary>
        public override void VssSentEventLogMessage(string type, string severity, string message, int timeout = NasCGI.DEFAULT_TIMEOUT)
        {
            HttpWebResponse response = null;
            XmlReader reader = null;

            try
            {
                message = _vssSentEventLogMessageFilter(message);
                String requestApi = "/cgi-bin/disk/snapshot.cgi";
                string parameterString = string.Format("type={0}&severity={1}&msg={2}", type, severity, message);
                string route = "func=log_message";

                response = GetResponseByPost(requestApi, route, parameterString,timeout);

                if (response == null)
                {
                    _resultCode = NasCGI.ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return;
                }

                reader = XmlReader.Create(response.GetResponseStream());

                reader.ReadToFollowing("authPassed");
                if (reader.ReadString() != "1")
                {
                    response.Close();
                    response = null;
                    if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT) != null)
                    {
                        VssSentEventLogMessage(type, severity, message, timeout);
                    }
                    return;
                }
                reader.ReadToFollowing("result");
                if (reader.ReadString() != "0")
                {
                    _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                    _resultMsg = "Sent event log message failed ...";
                    return;
                }

                _resultCode = 0;
                _resultMsg = "n/a";
            }
            catch (Exception ex)
            {
                _log.Error("VssSentEventLogMessage Error: " + ex.ToString());
                _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();
            }
            finally
            {
                if (reader != null)
                    reader.Close();

                if (response != null)
                    response.Close();
            }
            return;
        }

        /// <summary>
        /// Always returns a status object, never null. status.status holds the NAS result even when
        /// it is negative; for example -2 is stored and ERROR_CACHE_SUSPEND is set. isAsync is sent
        /// as 1 or 0.
        /// </summary>
        public override NAS.StructPrepareSnapshotStatus VssBeginPrepareSnapshot(string vssID, string lunNaa, bool isAsync, int timeout = NasCGI.DEFAULT_TIMEOUT)
        {
            NAS.StructPrepareSnapshotStatus status = new NAS.StructPrepareSnapshotStatus(); 

            try
            {
                string parameterString = string.Format("vssID={0}&LUNNAA={1}&async={2}", vssID, lunNaa, isAsync? 1: 0);

                using (HttpWebResponse response = GetResponseByPost("/cgi-bin/disk/snapshot.cgi", "func=vss_cache_suspend", parameterString, timeout))
                {
                    using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
                    {
                        reader.ReadToFollowing("authPassed");

                        if (reader.ReadString() == "1")
                        {
                            reader.ReadToFollowing("result");
                            int tmpResult = int.Parse(reader.ReadString());
                            status.status = tmpResult;
                            if (tmpResult < 0)
                            {
                                _resultCode = NasCGI.ERROR_CACHE_SUSPEND;
                                _resultMsg = "Fail to suspend cache";
                                return status;
                            }
                            _resultCode = 0;
                            _resultMsg = "n/a";
                            return status;
                        }
                        else
                        {
                            if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT) != null)
                            {
                                // The retry runs inside the using blocks, so the first response
                                // stays open until the nested call returns.
                                return VssBeginPrepareSnapshot(vssID, lunNaa, isAsync, timeout);
                            }
                        }
                        _resultCode = NasCGI.ERROR_MISC_AUTHENTICATION;
                        _resultMsg = "Failed to login";
                        return status;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                // Any exception maps to the generic ERROR_MISC with a fixed message. The detail
                // goes only to the log.
                _resultCode = NasCGI.ERROR_MISC;
                _resultMsg = "Unknown error";
                return status;
            }
        }

        /// <summary>
        /// Sends vss_cache_resume with the same vssID and LUNNAA pair that VssBeginPrepareSnapshot
        /// sends with vss_cache_suspend. Only a result of exactly "0" counts as resumed.
        /// </summary>
        public override void VssEndSnapshot(string vssID, string lunNaa, int timeout = NasCGI.DEFAULT_TIMEOUT)
        {
            try
            {
                string parameterString = string.Format("vssID={0}&LUNNAA={1}", vssID, lunNaa);

                using (HttpWebResponse response = GetResponseByPost("/cgi-bin/disk/snapshot.cgi", "func=vss_cache_resume", parameterString, timeout))
                {
                    using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
                    {
                        reader.ReadToFollowing("authPassed");

                        if (reader.ReadString() == "1")
                        {
                            reader.ReadToFollowing("result");
                            if (reader.ReadString() != "0")
                            {
                                _resultCode = NasCGI.ERROR_CACHE_RESUME;
                                _resultMsg = "Failed to resume cache";
                                return;
                            }
                            _resultCode = 0;
                            _resultMsg = "n/a";
                            return;
                        }
                        else
                        {
                            if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT) != null)
                            {
                                VssEndSnapshot(vssID, lunNaa, timeout);
                                return;
                            }
                        }
                        _resultCode = NasCGI.ERROR_MISC_AUTHENTICATION;
                        _resultMsg = "Failed to login";
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = NasCGI.ERROR_MISC;
                _resultMsg = "Unknown error";
                return;
            }
        }

        /// <summary>
        /// A negative result sets ERROR_CACHE_FLUSH and leaves status.status at its default; a
        /// result of 2 is stored as 2. When authentication fails and Login also fails, the default
        /// status is returned without changing _resultCode.
        /// </summary>
        public override NAS.StructPrepareSnapshotStatus VssGetPrepareStatus(string lunNaa, int timeout = NasCGI.DEFAULT_TIMEOUT)
        {
            NAS.StructPrepareSnapshotStatus status = new NAS.StructPrepareSnapshotStatus();

            try
            {
                string parameterString = string.Format("LUNNAA={0}",lunNaa);

                using (HttpWebResponse response = GetResponseByPost("/cgi-bin/disk/snapshot.cgi", "func=vss_cache_get_suspend_status", parameterString, timeout))
                {
                    using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
                    {
                        reader.ReadToFollowing("authPassed");

                        if (reader.ReadString() == "1")
                        {
                            reader.ReadToFollowing("result");
                            int tmpResult = int.Parse(reader.ReadString());
                            if(tmpResult < 0)
                            {
                                _resultCode = NasCGI.ERROR_CACHE_FLUSH;
                                _resultMsg = "Failed to flush cache";
                                return status;
                            }
                            status.status = tmpResult;
                            _resultCode = 0;
                            _resultMsg = "n/a";
                            return status;
                        }
                        else
                        {
                            if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT) != null)
                            {
                                return VssGetPrepareStatus(lunNaa, timeout);
                            }
                        }
                        return status;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = NasCGI.ERROR_MISC;
                _resultMsg = "Unknown error";
                return status;
            }
        }

        /// <summary>
        /// The NAS's numeric result becomes _resultCode directly, so 0 means success and any other
        /// number passes through as the error code. A non-numeric result throws into the catch.
        /// securityKey is formatted into the POST body as given.
        /// </summary>
        public override void RegisterSnapAgent(string agentId, string securityKey, int agentPort = NasCGI.DEFAULT_AGENTPORT, int timeout = NasCGI.DEFAULT_TIMEOUT)
        {
            try
            {
                string parameterString = string.Format("agentId={0}&securityKey={1}&agentPort={2}", agentId, securityKey, agentPort);

                using (HttpWebResponse response = GetResponseByPost("/cgi-bin/disk/snapshot.cgi", "func=agentRegister", parameterString, timeout))
                {
                    using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
                    {
                        reader.ReadToFollowing("authPassed");
                        if (reader.ReadString() == "1")
                        {
                            reader.ReadToFollowing("result");
                            _resultCode = int.Parse(reader.ReadString());
                            _resultMsg = "n/a";
                            return;
                        }
                    }
                }
                // Reached only on an authentication failure. If Login returns null, nothing is
                // set, so _resultCode keeps its earlier value.
                if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT) != null)
                {
                    RegisterSnapAgent(agentId, securityKey, agentPort, timeout);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Register SnapAgent Error: " + ex.ToString());
                _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();
            }
        }

        /// <summary>
        /// Works like RegisterSnapAgent with only the agent ID: the NAS result number becomes
        /// _resultCode.
        /// </summary>
        public override void UnregisterSnapAgent(string agentId, int timeout = NasCGI.DEFAULT_TIMEOUT)
        {
            try
            {
                string parameterString = string.Format("agentId={0}", agentId);

                using (HttpWebResponse response = GetResponseByPost("/cgi-bin/disk/snapshot.cgi", "func=agentUnregister", parameterString, timeout))
                {
                    using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
                    {
                        reader.ReadToFollowing("authPassed");
                        if (reader.ReadString() == "1")
                        {
                            reader.ReadToFollowing("result");
                            _resultCode = int.Parse(reader.ReadString());
                            _resultMsg = "n/a";
                            return;
                        }
                    }
                }
                if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT) != null)
                {
                    UnregisterSnapAgent(agentId, timeout);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Unregister SnapAgent Error: " + ex.ToString());
                _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();
            }
        }

        /// <summary>
        /// Returns a task whose ID is the text of result, which is not checked further. An empty
        /// result still comes back as a success with an empty taskID.
        /// </summary>
        public override NAS.StructSnapshotTask TakeNasSnapshot(string taskId, string lunNaa, string groupId = "", int timeout = NasCGI.DEFAULT_TIMEOUT)
        {
            NAS.StructSnapshotTask snapshotTask = new NAS.StructSnapshotTask();

            try
            {
                WriteCommitSnapshotsLog(string.Format("func=agentTakeSnapshot taskId {0} begin.....", taskId));
                string parameterString = string.Format("taskId={0}&lunNaa={1}", taskId, lunNaa);
                // groupId is appended only when it is not the empty string. For example, taskId
                // "t1", lunNaa "n1" and groupId "g1" give "taskId=t1&lunNaa=n1&groupId=g1". A null
                // groupId passes the test and adds "&groupId=" with nothing after it.
                if(groupId != "")
                {
                    parameterString = string.Format("{0}&groupId={1}", parameterString, groupId);
                }

                using (HttpWebResponse response = GetResponseByPost("/cgi-bin/disk/snapshot.cgi", "func=agentTakeSnapshot", parameterString, timeout))
                {
                    WriteCommitSnapshotsLog(string.Format("Get snapshot.cgi?func=agentTakeSnapshot&{0} CGI response", parameterString));
                    using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
                    {
                        reader.ReadToFollowing("authPassed");
                        if (reader.ReadString() == "1")
                        {
                            reader.ReadToFollowing("result");
                            snapshotTask.taskID = reader.ReadString();
                            WriteCommitSnapshotsLog(String.Format("taskID: " + snapshotTask.taskID));
                            _resultCode = 0;
                            _resultMsg = "n/a";
                            return snapshotTask;
                            
                        }
                    }
                }
                // An authentication failure with a successful Login repeats the whole request with
                // the same task ID. A failed Login returns null and leaves _resultCode as it was.
                if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT) != null)
                {
                    WriteCommitSnapshotsLog(string.Format("VSS re-login and taking snapshot again with agent task id = {0}.", taskId));
                    return TakeNasSnapshot(taskId, lunNaa, groupId, timeout);
                }
                return null;
            }
            catch (Exception ex)
            {
                _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();
                WriteCommitSnapshotsLog(ex.StackTrace);
                WriteCommitSnapshotsLog(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Sends the agent version and stores the NAS's numeric result as _resultCode, the same way
        /// RegisterSnapAgent does. The retry uses DEFAULT_TIMEOUT instead of the caller's timeout.
        /// </summary>
        public override void UpdateSnapAgentInfo(string agentId, string agentVersion, int timeout = NasCGI.DEFAULT_TIMEOUT)
        {
            try
            {
                string parameterString = string.Format("agentId={0}&agentVersion={1}", agentId, agentVersion);

                using (HttpWebResponse response = GetResponseByPost("/cgi-bin/disk/snapshot.cgi", "func=agentUpdate", parameterString, timeout))
                {
                    using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
                    {
                        reader.ReadToFollowing("authPassed");
                        if (reader.ReadString() == "1")
                        {
                            reader.ReadToFollowing("result");
                            _resultCode = int.Parse(reader.ReadString());
                            _resultMsg = "n/a";
                            return;
                        }
                    }
                }
                if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT) != null)
                {
                    UpdateSnapAgentInfo(agentId, agentVersion, NasCGI.DEFAULT_TIMEOUT);
                }
            }
            catch (Exception ex)
            {
                _log.Error("UpdateSnapAgentInfo Error: " + ex.ToString());
                _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();
            }
        }

        /// <summary>
        /// Same result handling as UpdateSnapAgentInfo, and the retry also uses DEFAULT_TIMEOUT.
        /// The console timestamp marks when the reply arrived.
        /// </summary>
        public override void RevertNasSnapshot(string taskId, string lunNaa, int timeout = NasCGI.DEFAULT_TIMEOUT)
        {
            try
            {
                string parameterString = string.Format("taskId={0}&lunNaa={1}", taskId, lunNaa);

                using (HttpWebResponse response = GetResponseByPost("/cgi-bin/disk/snapshot.cgi", "func=agentRevertSnapshot", parameterString,timeout))
                {
                    Console.WriteLine(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "Get revert NAS Snapshot CGI response");
                    using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
                    {
                        reader.ReadToFollowing("authPassed");
                        if (reader.ReadString() == "1")
                        {
                            reader.ReadToFollowing("result");
                            _resultCode = int.Parse(reader.ReadString());
                            _resultMsg = "n/a";
                            return;
                        }
                    }
                }
                if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT) != null)
                {
                    RevertNasSnapshot(taskId, lunNaa, NasCGI.DEFAULT_TIMEOUT);
                }
            }
            catch (Exception ex)
            {
                _log.Error("RevertNasSnapshot Error: " + ex.ToString());
                _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();
            }
        }

        /// <summary>
        /// Returns 1 for OK and 0 for warning, the same encoding GetNasStatus tests on
        /// TrunkPortStatus, where 0 counts as a warning. For bondingType 1 only ipStatus decides.
        /// Otherwise every comma-separated index must name a "1" entry: "0,2" with ["1","0","1"]
        /// gives 1, while "0,1" gives 0. An index out of range, or an empty member string, throws.
        /// </summary>
        private int _getTrunkPortStatus(int bondingType, string interfaceMemberStr, List<string> nicStatusStrList, string ipStatus)
        {
            int okStatus = 1;
            int warningStatus = 0;

            if (bondingType == 1)
            {
                if (!ipStatus.Equals("1"))
                {
                    return warningStatus;
                }
                return okStatus;
            }
            else
            {
                List<bool> nicStatusList = new List<bool>();

                foreach (string nicStatus in nicStatusStrList)
                {
                    bool status = (nicStatus.Equals("1")) ? true : false;
                    nicStatusList.Add(status);
                }
                foreach (string interfaceMember in interfaceMemberStr.Split(','))
                {
                    if (!nicStatusList[int.Parse(interfaceMember)])
                    {
                        return warningStatus;
                    }
                }
                return okStatus;
            }
        }

        /// <summary>
        /// Any reply with authPassed "1" counts as success; no result element is read. The boolean
        /// parameters do not appear in the fixed request, which always asks for the NFS server to
        /// be applied and enabled.
        /// </summary>
        public override bool EnableNfs(bool nfsService, bool nfs4Service, int timeout = NasCGI.DEFAULT_TIMEOUT)
        {
            HttpWebResponse response = null;
            XmlReader reader = null;

            try
            {
                response = GetResponseByPost("/cgi-bin/net/networkRequest.cgi", "subfunc=nfs_srv&apply=1&chk_nfsserver=1", timeout);

                if (response == null)
                {
                    _resultCode = NasCGI.ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return false;
                }

                reader = XmlReader.Create(response.GetResponseStream());

                reader.ReadToFollowing("authPassed");
                if (reader.ReadString() != "1")
                {
                    response.Close();
                    response = null;
                    if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT) != null)
                    {
                        return EnableNfs(nfsService, nfs4Service, timeout);
                    }
                    return false;
                }
                _resultCode = 0;
                _resultMsg = "success to enable NFS service!";
                return true;
            }
            catch (Exception ex)
            {
                // Unlike most methods here, the exception text is written only to the console, and
                // _resultMsg gets a fixed message.
                Console.Write(ex);
                _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                _resultMsg = "unknow error";
                return false;
            }
            finally
            {
                if (reader != null)
                    reader.Close();

                if (response != null)
                    response.Close();
            }
        }
        /// <summary>
        /// Replaces each slash, backslash, single quote and double quote with a space, so the
        /// length stays the same. For example, a/b becomes "a b". A null message throws, and the
        /// calling method's catch reports it.
        /// </summary>
        private string _vssSentEventLogMessageFilter(string msg)
        {
            char[] charFilter = new char[] { '/', '\\', '\'', '"' };

            foreach (char filterElement in charFilter)
            {
                msg = msg.Replace(filterElement, ' ');
            }
            return msg;
        }
    }
}
