/*
 * Talks to a NAS over its CGI web interface. The request methods send one HTTP request, parse the
 * XML reply with a forward-only XmlReader, and record the outcome in the _resultCode and
 * _resultMsg fields inherited from NasCGI; where a method returns a value, failure shows as null,
 * false or -1. Many methods first check the authPassed element and, when it is not "1", log in
 * again with the credentials in _nas.LoginInfo and repeat themselves recursively. Parsed results
 * are stored on the shared _nas object (BasicInfo, PoolList, EnclosureInfo, DiskHealth,
 * DriveInfo), and some getters return those stored values when cacheUsed is true. Some methods
 * build on others: GetPoolList reads through GetEnclosure, the NFS ACL writers first read the
 * current list through GetNfsAllowIp, and WaitLunMapped polls GetLunInfo.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Security.Cryptography;

using log4net;

using CookComputing.XmlRpc;  //For .\\Libs\XmlRpcCs.dll;


namespace ZENRATEC.RemoteAPI.Nas
{
    /// <summary>
    /// NasCGI implementation that reads and writes all its cached data and login details through
    /// the shared _nas object rather than keeping state of its own.
    /// </summary>
    class NasCgiBasic : NasCGI
    {
        public NasCgiBasic(NAS nas)
            : base(nas)
        {
        }

        /// <summary>
        /// check by ZCloudPortal
        /// </summary>
        /// <param name="cacheUsed"></param>
        /// <param name="timeout"></param>
        /// <returns>basic information</returns>
        public override NAS.StructBasicInfo GetBasicInfo(bool cacheUsed = true, int timeout = NasCGI.DEFAULT_TIMEOUT)
        {
            HttpWebResponse httpWebResponse = null;
            XmlReader reader = null;
            // With cacheUsed true, a stored _nas.BasicInfo is returned without any request and
            // without touching _resultCode, so the codes from the last real call remain.
            if (cacheUsed && _nas.BasicInfo != null)
                return _nas.BasicInfo;
            NAS.StructBasicInfo basicInfo = new NAS.StructBasicInfo();
            try
            {
                // authLogin.cgi is fetched with an empty query through the basic-info GET helper,
                // and its XML reply is read strictly in document order below.
                httpWebResponse = GetResponseByGetForBasicInfo("/cgi-bin/authLogin.cgi", "", timeout);
                if (httpWebResponse == null)
                {
                    // A null response from the helper gets its own error code, separate from the
                    // exception paths handled by the catch blocks.
                    _resultCode = NasCGI.ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return null;
                }
                reader = XmlReader.Create(httpWebResponse.GetResponseStream());
                reader.ReadToFollowing("model");
                // Each ReadToNextSibling only moves forward inside the model subtree, so
                // internalModelName, displayModelName, storage_v2 and is_zfs must appear in that
                // order for their values to be picked up.
                XmlReader subReader = reader.ReadSubtree();
                subReader.ReadToDescendant("internalModelName");
                basicInfo.internalModelName = subReader.ReadString();
                subReader.ReadToNextSibling("displayModelName");
                basicInfo.modelName = subReader.ReadString();
                basicInfo.IsStorageV2 = false;
                subReader.ReadToNextSibling("storage_v2");
                string storage_v2 = subReader.ReadString();
                basicInfo.IsStorageV2 = NasCGI.ConvertBoolString(storage_v2);
                basicInfo.isZfs = false;
                // is_zfs is optional: when no such sibling follows, ReadToNextSibling returns
                // false and isZfs keeps its false default.
                if (subReader.ReadToNextSibling("is_zfs"))
                {
                    string isZfs = subReader.ReadString();
                    basicInfo.isZfs = NasCGI.ConvertBoolString(isZfs);
                }
                // Closing the sub-reader leaves the outer reader on the end of the model element,
                // so the firmware search starts after it.
                subReader.Close();
                reader.ReadToFollowing("firmware");
                XmlReader subReaderForFw = reader.ReadSubtree();
                subReaderForFw.ReadToFollowing("version");
                basicInfo.fwVersion = subReaderForFw.ReadString();
                subReaderForFw.Close();
                // hostname is searched with the outer reader after the firmware subtree, so it is
                // found only if it follows firmware in the reply.
                reader.ReadToFollowing("hostname");
                basicInfo.hostname = reader.ReadString();
                // Every remaining is_standby element is checked; any one holding "YES" ends the
                // call with the standby code before the info is cached, so this call does not fill
                // _nas.BasicInfo for a standby controller.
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
                // The info is cached before the scheme check, so even when the check below reports
                // ERROR_MISC_CONNECT_TYPE the parsed info is stored and returned.
                _nas.BasicInfo = basicInfo;
                // The scheme of the final response URI is upper-cased (for example "https" becomes
                // "HTTPS"), parsed into CONNECTION_TYPE and compared with the configured
                // protocolType. A scheme that is not a CONNECTION_TYPE member makes Enum.Parse
                // throw, which the general catch reports as ERROR_MISC_CONNECTION.
                if ((NasCGI.CONNECTION_TYPE)System.Enum.Parse(typeof(NasCGI.CONNECTION_TYPE), httpWebResponse.ResponseUri.Scheme.ToUpper()) != this._nas.ConnectionInfo.protocolType)
                {
                    _resultCode = NasCGI.ERROR_MISC_CONNECT_TYPE;
                    _resultMsg = "NAS forced secure connection";
                }
                return this._nas.BasicInfo;
            }
            catch (WebException e)
            {
                // WebException is caught before Exception, so HTTP-level failures map to
                // ERROR_MISC_SERVER_PROTOCOL_VIOLATION while anything else, including XML parse
                // errors, maps to ERROR_MISC_CONNECTION.
                _resultCode = NasCGI.ERROR_MISC_SERVER_PROTOCOL_VIOLATION;
                _resultMsg = e.ToString();
                _log.Error(e.ToString());
                _log.Error(e.StackTrace);
                return null;
            }
            catch (Exception e)
            {
                _resultCode = NasCGI.ERROR_MISC_CONNECTION;
                _resultMsg = e.ToString();
                _log.Error(e.ToString());
                _log.Error(e.StackTrace);
                return null;
            }
            finally
            {
                // The finally block closes reader and response on every exit path, including the
                // early returns for standby and for a null response.
                if (reader != null)
                    reader.Close();
                if (httpWebResponse != null)
                    httpWebResponse.Close();
            }
        }

        /// <summary>
        /// Checks reachability with the same authLogin.cgi request as GetBasicInfo but parses
        /// nothing. It returns true only when a response arrives and its scheme matches the
        /// configured protocol; unlike GetBasicInfo, a scheme mismatch returns false.
        /// </summary>
        public override bool GetNasConnection(int timeout = NasCGI.DEFAULT_TIMEOUT)
        {
            HttpWebResponse httpWebResponse = null;
            XmlReader reader = null;
            NAS.StructBasicInfo basicInfo = new NAS.StructBasicInfo();
            try
            {
                httpWebResponse = GetResponseByGetForBasicInfo("/cgi-bin/authLogin.cgi", "", timeout);
                if (httpWebResponse == null)
                {
                    _resultCode = NasCGI.ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return false;
                }
                _resultCode = 0;
                _resultMsg = "n/a";
                if ((NasCGI.CONNECTION_TYPE)System.Enum.Parse(typeof(NasCGI.CONNECTION_TYPE), httpWebResponse.ResponseUri.Scheme.ToUpper()) != this._nas.ConnectionInfo.protocolType)
                {
                    _resultCode = NasCGI.ERROR_MISC_CONNECT_TYPE;
                    _resultMsg = "NAS forced secure connection";
                    return false;
                }
                return true;
            }
            catch (WebException e)
            {
                _resultCode = NasCGI.ERROR_MISC_SERVER_PROTOCOL_VIOLATION;
                _resultMsg = e.ToString();
                _log.Error(e.ToString());
                _log.Error(e.StackTrace);
                return false;
            }
            catch (Exception e)
            {
                _resultCode = NasCGI.ERROR_MISC_CONNECTION;
                _resultMsg = e.ToString();
                _log.Error(e.ToString());
                _log.Error(e.StackTrace);
                return false;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
                if (httpWebResponse != null)
                    httpWebResponse.Close();
            }
        }

        public override string GetModelType(string modelName, int timeout = NasCGI.DEFAULT_TIMEOUT)
        {
            string modelType = "";

            // Takes the leading run of capital letters when it is followed by a non-capital and at
            // least one more character. "TS-453" and "TS-4" both give "TS", while "TS1" or
            // "ts-453" give "". No request is made and _resultCode is untouched; a null modelName
            // makes Matches throw.
            Regex regex = new Regex("^([A-Z]+)[^A-Z].+$");
            MatchCollection matcher = regex.Matches(modelName);

            if (matcher.Count > 0)
            {
                modelType = matcher[0].Groups[1].Value;
            }
            return modelType;
        }

        public override IList<NAS.StructPoolInfo> GetPoolList(bool cacheUsed = true, int timeout = NasCGI.DEFAULT_TIMEOUT)
        {
            // Returns _nas.PoolList when cacheUsed is true; otherwise the pools come from a fresh
            // GetEnclosure call, which also replaces _nas.EnclosureInfo. On failure null is
            // returned and the result code set by GetEnclosure is kept.
            if (cacheUsed && _nas.PoolList != null)
                return _nas.PoolList;
            NAS.StructEnclosureInfo enclosureInfo = GetEnclosure(timeout);
            if (enclosureInfo != null)
            {
                _nas.PoolList = enclosureInfo.poolInfoList;
                _resultCode = 0;
                _resultMsg = "n/a";
                return _nas.PoolList;
            }
            return null;
        }

        /// <summary>
        /// Adds hosts to a share's NFS allow list by reading the current list, merging allowIP into
        /// it and posting the whole list back together with the access flag.
        /// </summary>
        public override void SetNfsAcl(string shareName, string access, string[] allowIP, string[] permission = null, string[] squashOption = null, string[] anonymousGroup = null, string[] anonymousUser = null, int timeout = DEFAULT_TIMEOUT)
        {
            HttpWebResponse response = null;
            XmlReader reader = null;
            try
            {
                // The current list is read with DEFAULT_TIMEOUT. A null means that read failed,
                // and its message is kept as the detail text.
                string existedIp = GetNfsAllowIp(shareName, DEFAULT_TIMEOUT);
                if (existedIp == null)
                {
                    _resultCode = NasCGI.ERROR_VOLUME_GET_NFS_ALLOW_IP;
                    _resultMsg = "Fail to get NFS allow IPs. Details: " + _resultMsg;
                    return;
                }
                // An empty list or "*" is replaced by allowIP alone, so ["a", "b"] becomes "a, b";
                // an empty allowIP gives an empty list.
                if (existedIp == "" || existedIp == "*")
                {
                    existedIp = string.Join(", ", allowIP);
                }
                else
                {
                    // Otherwise the existing string is split on commas and spaces, and each
                    // allowIP entry not already present is appended with ", ": "a, b" plus ["b",
                    // "c"] becomes "a, b, c". Membership is checked against the list as first
                    // read, so an entry repeated within allowIP is appended once per repeat.
                    string[] existedIps = existedIp.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string hostIp in allowIP)
                    {
                        if (Array.Exists(existedIps, element => { return element.Equals(hostIp); }) == false)
                        {
                            existedIp = existedIp + ", " + hostIp;
                        }
                    }
                }

                string accessFlag = "1";
                // Only the exact strings "FALSE" and "false" send "0"; any other value, including
                // "False" or null, sends "1".
                if (access == "FALSE" || access == "false")
                {
                    accessFlag = "0";
                }
                string requestBody = string.Format("sharename={0}&access={1}&allow_ip={2}",
                    shareName, accessFlag, existedIp);
                response = GetResponseByPost("/cgi-bin/priv/privWizard.cgi", "wiz_func=share_nfs_control&action=share_nfs_control", requestBody, timeout);
                if (response == null)
                {
                    _resultCode = NasCGI.ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return;
                }
                reader = XmlReader.Create(response.GetResponseStream());
                reader.ReadToFollowing("authPassed");
                // An authPassed value other than "1" means the session is not accepted. The
                // response is closed and set to null so finally does not close it again, Login is
                // tried with the stored credentials, and if it returns non-null the call is
                // repeated. The retry passes null for the four optional arrays and resets the
                // timeout to DEFAULT_TIMEOUT, and its result code is the one the caller sees.
                if (reader.ReadString() != "1")
                {
                    response.Close();
                    response = null;
                    if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT) != null)
                    {
                        SetNfsAcl(shareName, access, allowIP, null, null, null,null,DEFAULT_TIMEOUT);
                    }
                    return;
                }
                _resultCode = 0;
                _resultMsg = "n/a";
                return;
            }
            catch (Exception e)
            {
                // Any exception is written to standard output instead of the log and reported only
                // as ERROR_MISC_UNKNOWN with a fixed message.
                System.Console.Write(e);
                _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                _resultMsg = "unknow error";
                return;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
                if (response != null)
                    response.Close();
            }
        }

        public override void DeleteNfsAcl(string sharePath, string[] allowIP, int timeout = DEFAULT_TIMEOUT)
        {
            // The share path may start with "/share" or not: "/share/Public" and "/Public" both
            // yield folder "Public", and a bare "/share" yields "share" because the optional group
            // backs off. A path without a leading slash fails the match.
            Match matcher = Regex.Match(sharePath, @"^(?<fullName>(?<share>/share)?/(?<folderName>.+))$");
            if (!matcher.Success)
            {
                _resultCode = NasCGI.ERROR_VOLUME_GET_NFS_SHARE_NAME;
                _resultMsg = "Fail to get the shareName";
                return;
            }
            string shareName = matcher.Groups["folderName"].Value;
            HttpWebResponse response = null;
            XmlReader reader = null;
            try
            {
                string existedIp = GetNfsAllowIp(shareName, NasCGI.DEFAULT_TIMEOUT);
                if (existedIp == null)
                {
                    _resultCode = NasCGI.ERROR_VOLUME_GET_NFS_ALLOW_IP;
                    _resultMsg = "Fail to get NFS allow IPs. Details: " + _resultMsg;
                    return;
                }
                // An empty or "*" list has nothing to remove, so the call reports success without
                // sending a request.
                if (existedIp == "" || existedIp == "*")
                {
                    _resultCode = 0;
                    _resultMsg = "n/a";
                    return;
                }
                else
                {
                    // The list is rebuilt from the existing entries not named in allowIP, joined
                    // with ", ": "a, b, c" minus ["b"] gives "a, c". Removing every entry sends an
                    // empty allow_ip.
                    string[] existedIps = existedIp.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    existedIp = "";
                    foreach (string hostIp in existedIps)
                    {
                        if (Array.Exists(allowIP, element => { return element.Equals(hostIp); }) == false)
                        {
                            if (existedIp.Equals(""))
                            {
                                existedIp += hostIp;
                            }
                            else
                            {
                                existedIp = existedIp + ", " + hostIp;
                            }
                        }
                    }
                }
                // The access flag is always "1" here, so removing hosts also leaves share access
                // on.
                string accessFlag = "1";
                string requestBody = string.Format("sharename={0}&access={1}&allow_ip={2}",
                    shareName, accessFlag, existedIp);
                response = GetResponseByPost("/cgi-bin/priv/privWizard.cgi", "wiz_func=share_nfs_control&action=share_nfs_control", requestBody, timeout);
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
                        // The retry after re-login repeats the whole read-filter-post sequence, so
                        // it starts again from the list as the NAS holds it at that moment.
                        DeleteNfsAcl(sharePath, allowIP, timeout);
                    }
                    return;
                }
                _resultCode = 0;
                _resultMsg = "n/a";
                return;
            }
            catch (Exception e)
            {
                System.Console.Write(e);
                _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                _resultMsg = "unknow error";
                return;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
                if (response != null)
                    response.Close();
            }
        }

        public override bool EnableIscsiAndFc(int timeout = DEFAULT_TIMEOUT)
        {
            HttpWebResponse response = null;
            XmlReader reader = null;

            try
            {
                // The port and iSNS values are taken from _nas.IscsiPortalInfo after
                // GetIscsiPortalInfo, so the post sends back the current settings and changes only
                // the service-enable flag.
                GetIscsiPortalInfo(true, DEFAULT_TIMEOUT);
                string servicePort = Convert.ToString(this._nas.IscsiPortalInfo.servicePort);
                // The iSNS flag is sent as "1" or "0".
                string bISNSEnable = "0";
                if (this._nas.IscsiPortalInfo.bISNSEnable)
                {
                    bISNSEnable = "1";
                }
                string iSNSIP = this._nas.IscsiPortalInfo.ISNSIP;
                string getBody = string.Format("servicePort={0}&biSNSEnable={1}&ISNSIP={2}", servicePort, bISNSEnable, iSNSIP);
                // All fields travel in the second argument here, with the getBody fields appended
                // after func=set&bServiceEnable=1.
                response = GetResponseByPost("/cgi-bin/disk/iscsi_portal_setting.cgi", "func=set&bServiceEnable=1&" + getBody, timeout);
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
                        return EnableIscsiAndFc(timeout);
                    }
                    return false;
                }
                _resultCode = 0;
                _resultMsg = "success to enable service!";
                return true;
            }
            catch (Exception e)
            {
                System.Console.Write(e);
                _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                // An exception whose message contains "No Http Response" is reported as a timeout;
                // every other exception gets the generic message, and both use ERROR_MISC_UNKNOWN.
                if (e.Message.IndexOf("No Http Response") >= 0)
                {
                    _resultMsg = "Request timeout";
                }
                else
                {
                    _resultMsg = "unknow error";
                }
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
        /// clear check
        /// </summary>
        /// <param name="shareName"></param>
        /// <param name="timeout"></param>
        /// <returns>null or "ip1,ip2,ip3..."</returns>
        protected string GetNfsAllowIp(string shareName, int timeout = DEFAULT_TIMEOUT)
        {
            HttpWebResponse response = null;
            XmlReader reader = null;
            try
            {
                // Returns the raw allowIp text for the share, which callers treat as "", "*" or a
                // list separated by commas and spaces. Null signals failure, with _resultCode set
                // here or by the retried call.
                string requestBody = string.Format("sharename={0}", shareName);
                response = GetResponseByPost("/cgi-bin/priv/privWizard.cgi", "wiz_func=share_nfs_control", requestBody, timeout);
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
                    if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT) != null)
                    {
                        // After a successful re-login, the query is repeated with the caller's
                        // timeout, and that call's return value is passed straight back.
                        return GetNfsAllowIp(shareName, timeout);
                    }
                    return null;
                }
                reader.ReadToFollowing("allowIp");
                string allowIp = reader.ReadString();
                reader.ReadToFollowing("access");
                string access = reader.ReadString();

                _resultCode = 0;
                _resultMsg = "n/a";
                return allowIp;
            }
            catch (Exception e)
            {
                System.Console.Write(e);
                _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                _resultMsg = "unknow error";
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
        /// Folds several RAID status codes into one NAS_STATUS by keeping the greatest enum value
        /// seen. "6" and "-7" map to Warning and every other code maps to OK; an empty list leaves
        /// Unknow. For ["0", "6"] the result is whichever of OK and Warning is greater in the
        /// enum's order.
        /// </summary>
        protected NAS.NAS_STATUS _getRaidStatus(List<string> poolRaidStatusList)
        {
            var returnStatus = NAS.NAS_STATUS.Unknow;
            foreach (var raidStatus in poolRaidStatusList)
            {
                var statusValue = NAS.NAS_STATUS.Unknow;
                switch (raidStatus)
                {
                    case "6":
                    case "-7":
                        statusValue = NAS.NAS_STATUS.Warning;
                        break;
                    case "0":
                        statusValue = NAS.NAS_STATUS.OK;
                        break;
                    default:
                        statusValue = NAS.NAS_STATUS.OK;
                        break;
                }
                if (statusValue > returnStatus) returnStatus = statusValue;
            }

            return returnStatus;
        }

        /// <summary>
        /// Maps a pool status code: null gives Unknow, "-1" and "-5" give Warning, "-2" and "-3"
        /// give Error, and "0" gives OK. Any other code is compared with "0" as a string by
        /// CompareTo, giving Error when it sorts before "0" and Unknow otherwise, so "1" gives
        /// Unknow.
        /// </summary>
        protected NAS.NAS_STATUS _getPoolStatus(string poolStatus)
        {
            if (poolStatus == null)
            {
                return NAS.NAS_STATUS.Unknow;
            }
            switch (poolStatus)
            {
                case "-1":
                case "-5":
                    return NAS.NAS_STATUS.Warning;
                case "-2":
                case "-3":
                    return NAS.NAS_STATUS.Error;
                case "0":
                    return NAS.NAS_STATUS.OK;
                default:
                    if (poolStatus.CompareTo("0") < 0)
                    {
                        return NAS.NAS_STATUS.Error;
                    }
                    else
                    {
                        return NAS.NAS_STATUS.Unknow;
                    }
            }
        }

        /// <summary>
        /// Uses the same scheme for volume codes with a longer list. "-3" is the one code that
        /// depends on bEncryptfs: OK when it is true, Error otherwise. Examples: "15" gives
        /// Warning, "-4" gives Error, and "7" reaches the default and, sorting after "0", gives
        /// Unknow.
        /// </summary>
        protected NAS.NAS_STATUS _getVolumeStatus(string volumeStatus, bool bEncryptfs)
        {
            if (volumeStatus == null)
            {
                return NAS.NAS_STATUS.Unknow;
            }
            switch (volumeStatus)
            {
                case "-1":
                case "-7":
                case "1":
                case "2":
                case "3":
                case "4":
                case "5":
                case "6":
                case "15":
                    return NAS.NAS_STATUS.Warning;
                case "-9":
                case "-6":
                case "-5":
                case "-4":
                case "-2":
                    return NAS.NAS_STATUS.Error;
                case "-3":
                    if (bEncryptfs) return NAS.NAS_STATUS.OK;
                    return NAS.NAS_STATUS.Error;
                case "0":
                    return NAS.NAS_STATUS.OK;
                default:
                    if (volumeStatus.CompareTo("0") < 0)
                    {
                        return NAS.NAS_STATUS.Error;
                    }
                    else
                    {
                        return NAS.NAS_STATUS.Unknow;
                    }
            }
        }

        /// <summary>
        /// Single-code counterpart of the list overload: null gives Unknow, "6" and "-7" give
        /// Warning, and every other value, "0" included, gives OK.
        /// </summary>
        protected NAS.NAS_STATUS _getRaidStatus(string volumeRaidStatusList)
        {
            if (volumeRaidStatusList == null)
            {
                return NAS.NAS_STATUS.Unknow;
            }
            switch (volumeRaidStatusList)
            {
                case "6":
                case "-7":
                    return NAS.NAS_STATUS.Warning;
                case "0":
                    return NAS.NAS_STATUS.OK;
                default:
                    return NAS.NAS_STATUS.OK;
            }
        }

        //start QSnap
        public override NAS.StructDiskHealth GetDiskHelth(string diskId, int timeout = DEFAULT_TIMEOUT)
        {
            try
            {
                // FormatDiskId converts the caller's id into the dev_id form; a null result ends
                // the call with null and no result code set here.
                string devId = FormatDiskId(diskId);
                if (devId == null)
                {
                    return null;
                }
                string requestPath = "/cgi-bin/disk/qsmart.cgi";
                string requestBodyOne = "func=summary";
                string requestBodyTwo = "dev_id=" + devId;
                // Response and reader sit in using blocks, so a recursive retry after re-login
                // runs while both are still open, and they are disposed when it returns.
                using (HttpWebResponse response = GetResponseByPost(requestPath, requestBodyOne, requestBodyTwo, timeout))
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
                        if (reader.ReadString() != "1")
                        {
                            if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT) != null)
                            {
                                return GetDiskHelth(diskId, timeout);
                            }
                            return null;
                        }
                        // A disk counts as found only when a Summary element exists and the
                        // StructDiskHealth built from it has a non-null Id. The parsed value
                        // replaces _nas.DiskHealth even when Id is null, and either miss gives
                        // ERROR_DISK_NOT_EXIST.
                        if (reader.ReadToFollowing("Summary"))
                        {
                            _nas.DiskHealth = new NAS.StructDiskHealth(reader.ReadSubtree());
                            if (_nas.DiskHealth.Id != null)
                            {
                                _resultCode = 0;
                                _resultMsg = "n/a";
                                return _nas.DiskHealth;
                            }
                        }
                        _resultCode = NasCGI.ERROR_DISK_NOT_EXIST;
                        _resultMsg = "Disk " + diskId + " is not existed";
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and end in the shared null return after the try block.
                _log.Error(ex.ToString());
                _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                _resultMsg = "Unknown Error";
            }
            return null;
        }
        //end QSnap

        private static readonly ILog _log = LogManager.GetLogger(typeof(NasCgiBasic));

        public override int AddTarget(string targetName, string controllerName, int clusterEnabled, int timeout = DEFAULT_TIMEOUT)
        {


            HttpWebResponse response = null;
            XmlReader reader = null;

            try
            {
                // targetName is used as both name and alias, the data digest, header digest and
                // enableInterface fields are fixed at 0, and clusterEnabled is sent as its integer
                // value.
                string targetFormData =
                    string.Format("targetName={0}&targetAlias={0}&bTargetDataDigest=0&bTargetHeaderDigest=0&bTargetClusterEnable={1}&enableInterface=0&controller_name={2}",
                    targetName, clusterEnabled, controllerName);
                response = GetResponseByPost("/cgi-bin/disk/iscsi_target_setting.cgi", "func=add_target", targetFormData, timeout);
                if (response == null)
                {
                    _resultCode = NasCGI.ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return -1;
                }
                reader = XmlReader.Create(response.GetResponseStream());
                reader.ReadToFollowing("authPassed");
                if (reader.ReadString() != "1")
                {
                    response.Close();
                    response = null;
                    if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT) != null)
                    {
                        return AddTarget(targetName, controllerName, clusterEnabled, timeout);
                    }
                    return -1;
                }
                reader.ReadToFollowing("result");
                // The result element must hold an integer target index. A non-numeric or empty
                // value makes Int32.Parse throw, and the catch returns -1, the same value used for
                // every failure.
                int targetIndex = Int32.Parse(reader.ReadString());
                _resultCode = 0;
                _resultMsg = "n/a";
                return targetIndex;
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                _resultMsg = "unknow error";
                return -1;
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
        /// Polls the LUN list until lunIndex no longer appears, sleeping 10 seconds after each
        /// sighting. After MAX_RETRY_COUNT sightings it gives up with false, so the wait lasts
        /// about MAX_RETRY_COUNT times 10 seconds plus request time.
        /// </summary>
        public override bool ComfirmToDelete(string lunIndex)
        {
            HttpWebResponse response = null;
            XmlReader reader = null;
            int count = 0;
            while (true)
            {
                try
                {
                    bool hasSame = false;
                    // The query asks for extra LUN info on lunIndex with run_background=1 and uses
                    // DEFAULT_TIMEOUT, since the method takes no timeout.
                    response = GetResponseByPost("/cgi-bin/disk/iscsi_portal_setting.cgi", "func=extra_get&extra_lun_index=1&lunID=" + lunIndex + "&run_background=1", NasCGI.DEFAULT_TIMEOUT);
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
                            // A retry after re-login starts its own loop with the counter back at
                            // zero.
                            return ComfirmToDelete(lunIndex);
                        }
                        return false;
                    }
                    // Each row's LUNIndex text is compared as a string with lunIndex, so "01"
                    // would not match "1"; the first match stops the scan.
                    reader.ReadToFollowing("LUNInfo");
                    XmlReader subReader = reader.ReadSubtree();
                    while (subReader.ReadToFollowing("row"))
                    {
                        subReader.ReadToDescendant("LUNIndex");
                        if (subReader.ReadString() == lunIndex)
                        {
                            hasSame = true;
                            break;
                        }
                    }
                    if (hasSame)
                    {
                        Thread.Sleep(10000);
                        count++;
                        // The giving-up path returns false without updating _resultCode or
                        // _resultMsg.
                        if (count >= NasCGI.MAX_RETRY_COUNT)
                        {
                            return false;
                        }
                        continue;
                    }
                    else
                    {
                        _resultCode = 0;
                        _resultMsg = "confirm to delete the LUN!";
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    _log.Error(ex.ToString());
                    _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                    _resultMsg = "unknow error";
                    return false;
                }
                finally
                {
                    // The finally block runs on every loop pass, including after continue, so each
                    // polled response is closed before the next request.
                    if (reader != null)
                        reader.Close();
                    if (response != null)
                        response.Close();
                }
            }
        }

        public override bool WaitLunMapped(int lunIndex, int timeout = DEFAULT_TIMEOUT)
        {
            DateTime startDateTime = new DateTime();
            try
            {
                // Waits for the LUN to reach status 2. After a first 3-second pause it calls
                // GetLunInfo every 3 seconds and succeeds as soon as the status is 2. It fails
                // with ERROR_ISCSI_CREATING_LUN once more than 600 seconds have passed since the
                // start, so a status other than 2 at a read about 603 seconds in ends the wait.
                startDateTime = DateTime.Now;
                // A negative index is reported as a LUN-info failure, with the current _resultMsg
                // appended as its detail.
                if (lunIndex < 0)
                {
                    _resultCode = NasCGI.ERROR_ISCSI_GET_LUN_INFO;
                    _resultMsg = "Fail to get LUN information. Details: " + _resultMsg;
                    return false;
                }
                Thread.Sleep(3000);
                while (true)
                {
                    NAS.StructLunInfo lInfo = GetLunInfo(lunIndex, false, NasCGI.DEFAULT_TIMEOUT);
                    if (lInfo == null)
                    {
                        _resultCode = NasCGI.ERROR_ISCSI_GET_LUN_INFO;
                        _resultMsg = "Fail to get LUN information. Details: " + _resultMsg;
                        return false;
                    }
                    DateTime now = DateTime.Now;
                    int status = lInfo.Status;
                    if (status == 2)
                    {
                        // Success returns true without setting _resultCode here.
                        return true;
                    }
                    else if (now.Subtract(startDateTime).TotalSeconds > 600.00)
                    {
                        _resultCode = NasCGI.ERROR_ISCSI_CREATING_LUN;
                        _resultMsg = "Fail to create iSCSI lun due to taking too long: " + _resultMsg;
                        return false;
                    }
                    Thread.Sleep(3000);
                }
            }
            catch (Exception ex)
            {
                _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                // _resultCode is assigned before the message is built, so the message always shows
                // the value of ERROR_MISC_UNKNOWN.
                _resultMsg = string.Format("Unknow error: Result code: {0}, Exception: {1}", _resultCode, ex.ToString());
                return false;
            }
        }

        public override NAS.StructEnclosureInfo GetEnclosure(int timeout = DEFAULT_TIMEOUT)
        {
            try
            {
                string requestPath = "/cgi-bin/disk/disk_manage.cgi";
                string requestBodyOne = "func=get_enclosure";
                string requestBodyTwo = "enclosureID=0";
                using (HttpWebResponse response = GetResponseByPost(requestPath, requestBodyOne, requestBodyTwo, timeout))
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
                        if (reader.ReadString() != "1")
                        {
                            if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT) != null)
                            {
                                return GetEnclosure(timeout);
                            }
                            return null;
                        }

                        // The reader only moves forward, so Pool_Info must come before Raid_Info
                        // in the reply for both to be read. A self-closing element of either kind
                        // is skipped, and its list is left untouched.
                        NAS.StructEnclosureInfo enclosureInfo = new NAS.StructEnclosureInfo();

                        //get pools
                        if (reader.ReadToFollowing("Pool_Info") && reader.IsEmptyElement == false)
                        {
                            XmlReader poolReader = reader.ReadSubtree();
                            while (poolReader.ReadToFollowing("row"))
                            {
                                NAS.StructPoolInfo pool = new NAS.StructPoolInfo(poolReader.ReadSubtree());
                                enclosureInfo.poolInfoList.Add(pool);
                            }
                        }

                        //get raids
                        if (reader.ReadToFollowing("Raid_Info") && reader.IsEmptyElement == false)
                        {
                            XmlReader raidReader = reader.ReadSubtree();
                            while (raidReader.ReadToFollowing("row"))
                            {
                                NAS.RaidInfo raid = new NAS.RaidInfo(raidReader.ReadSubtree());
                                enclosureInfo.raidInfoList.Add(raid);
                            }
                        }

                        // Pool RAID levels are corrected only after both lists are complete,
                        // because CorrectPoolRaidLevel is given the full RAID list.
                        foreach (NAS.StructPoolInfo pool in enclosureInfo.poolInfoList)
                            pool.CorrectPoolRaidLevel(enclosureInfo.raidInfoList);

                        reader.ReadToFollowing("result");
                        // The new info replaces _nas.EnclosureInfo, which GetDeviceInfo also
                        // writes, so that cache holds whichever of the two ran last.
                        _nas.EnclosureInfo = enclosureInfo;
                        _resultCode = 0;
                        _resultMsg = "n/a";
                        return _nas.EnclosureInfo;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                _resultMsg = "Unknow Error";
            }
            return null;
        }

        public override NAS.StructEnclosureInfo GetDeviceInfo(int timeout = DEFAULT_TIMEOUT)
        {
            try
            {
                string requestPath = "/cgi-bin/disk/disk_manage.cgi";
                string requestBodyOne = "func=get_all";
                string requestBodyTwo = "";
                using (HttpWebResponse response = GetResponseByPost(requestPath, requestBodyOne, requestBodyTwo, timeout))
                {
                    if (response == null)
                    {
                        _resultCode = NasCGI.ERROR_MISC_CGI_NULL_RESPONSE;
                        _resultMsg = "null response of request.";
                        return null;
                    }

                    using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
                    {
                        // Walks every element of the get_all reply once and dispatches on its
                        // name. Only RAID and disk rows are collected here; pool rows are not
                        // parsed.
                        NAS.StructEnclosureInfo enclosureInfo = new NAS.StructEnclosureInfo();
                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.Element)
                            {
                                switch (reader.Name)
                                {
                                    case "authPassed":
                                        if (reader.ReadString() != "1")
                                        {
                                            if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT) != null)
                                            {
                                                return GetDeviceInfo(timeout);
                                            }
                                            return null;
                                        }
                                        break;
                                    case "Raid_Info":
                                        // A self-closing Raid_Info holds no rows and is skipped.
                                        if (reader.IsEmptyElement == false)
                                        {
                                            XmlReader raidReader = reader.ReadSubtree();
                                            while (raidReader.ReadToFollowing("row"))
                                            {
                                                NAS.RaidInfo raid = new NAS.RaidInfo(raidReader.ReadSubtree());
                                                enclosureInfo.raidInfoList.Add(raid);
                                            }
                                        }
                                        break;
                                    case "Disk_Info":
                                        if (reader.IsEmptyElement == false)
                                        {
                                            XmlReader diskReader = reader.ReadSubtree();
                                            while (diskReader.ReadToFollowing("row"))
                                            {
                                                NAS.DiskInfo disk = new NAS.DiskInfo(diskReader.ReadSubtree());
                                                //QuControl.exe shows n-a if the Disk_Info contains both disk and empty-slot. It should not show disk info of empty-slot.
                                                if ((disk.HdStatus != -5) && disk.HdType.Length > 0)
                                                {
                                                    enclosureInfo.diskInfoList.Add(disk);
                                                }
                                            }
                                        }
                                        break;
                                    // Only a result element stores the collected info in
                                    // _nas.EnclosureInfo. Without one, the method returns whatever
                                    // that cache held before, possibly null, still with
                                    // _resultCode 0.
                                    case "result":
                                        _nas.EnclosureInfo = enclosureInfo;
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                        _resultCode = 0;
                        _resultMsg = "n/a";
                        return _nas.EnclosureInfo;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                _resultMsg = "Unknow Error";
            }
            return null;
        }

        //<raidLevel>0:Raid 0</raidLevel>
        //<raidLevel>1:Raid 1</raidLevel>
        //<raidLevel>5:Raid 5</raidLevel>
        //<raidLevel>6:Raid 6</raidLevel>
        public override string CreatePool(string poolName, string diskIds, string raidLevel, int timeout = DEFAULT_TIMEOUT)
        {
            try
            {
                string requestPath = "/cgi-bin/disk/disk_manage.cgi";
                string requestBodyOne = "func=pool_mgmt_set";
                // poolName is sent as poolID, diskIds is sent unchanged as dataDisks, and
                // raidLevel takes the numbers listed in the comment above.
                string requestBodyTwo = string.Format("pool_create=1&poolID={0}&raidLevel={1}&dataDisks={2}", poolName, raidLevel, diskIds);
                using (HttpWebResponse response = GetResponseByPost(requestPath, requestBodyOne, requestBodyTwo, timeout))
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
                        if (reader.ReadString() != "1")
                        {
                            if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT) != null)
                            {
                                return CreatePool(poolName, diskIds, raidLevel, timeout);
                            }
                            return null;
                        }
                        reader.ReadToFollowing("result");
                        string poolResult = reader.ReadString();
                        // A result not starting with "-" is treated as success and returned as it
                        // is. A result such as "-1" sets ERROR_POOL_CREATE and falls through to
                        // the null return.
                        if (poolResult.StartsWith("-") == false)
                        {
                            _resultCode = 0;
                            _resultMsg = "n/a";
                            return poolResult;
                        }
                        else
                        {
                            _resultCode = NasCGI.ERROR_POOL_CREATE;
                            _resultMsg = "Fail to create storage pool.";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                _resultMsg = "Unknow Error";
            }
            return null;
        }

        public override void RemovePool(string poolId, int timeout)
        {
            try
            {
                string requestPath = "/cgi-bin/disk/disk_manage.cgi";
                string requestBodyOne = "func=pool_mgmt_set";
                string requestBodyTwo = "pool_remove=1&poolID=" + poolId;
                using (HttpWebResponse response = GetResponseByPost(requestPath, requestBodyOne, requestBodyTwo, timeout))
                {
                    if (response == null)
                    {
                        _resultCode = NasCGI.ERROR_MISC_CGI_NULL_RESPONSE;
                        _resultMsg = "null response of request.";
                        return;
                    }

                    using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
                    {
                        reader.ReadToFollowing("authPassed");
                        if (reader.ReadString() != "1")
                        {
                            // After re-login the removal is sent again, and the retry's result
                            // code is the one the caller sees.
                            if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT) != null)
                            {
                                RemovePool(poolId, timeout);
                            }
                            return;
                        }
                        reader.ReadToFollowing("result");
                        string poolResult = reader.ReadString();
                        // Only a result of exactly "0" counts as removed; any other text,
                        // including an empty one, sets ERROR_POOL_REMOVE.
                        if (poolResult.Equals("0"))
                        {
                            _resultCode = 0;
                            _resultMsg = "n/a";
                            return;
                        }
                        else
                        {
                            _resultCode = NasCGI.ERROR_POOL_REMOVE;
                            _resultMsg = "Fail to remove storage pool.";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                _resultMsg = "Unknow Error";
            }
        }

        public override NAS.StructDriveInfo GetDriveInfo(string deviceId, int timeout)
        {
            try
            {
                // Follows the same pattern as GetDiskHelth with func=driveinfo: a null from
                // FormatDiskId returns null without setting a code here.
                string devId = FormatDiskId(deviceId);
                if (devId == null)
                {
                    return null;
                }
                string requestPath = "/cgi-bin/disk/qsmart.cgi";
                string requestBodyOne = "func=driveinfo";
                string requestBodyTwo = "dev_id=" + devId;
                using (HttpWebResponse response = GetResponseByPost(requestPath, requestBodyOne, requestBodyTwo, timeout))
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
                        if (reader.ReadString() != "1")
                        {
                            if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT) != null)
                            {
                                return GetDriveInfo(deviceId, timeout);
                            }
                            return null;
                        }
                        // The drive is reported only when a DriveInfo element exists and the
                        // parsed StructDriveInfo has IsExist true. Once the element is found,
                        // _nas.DriveInfo is replaced either way.
                        if (reader.ReadToFollowing("DriveInfo"))
                        {
                            _nas.DriveInfo = new NAS.StructDriveInfo(reader.ReadSubtree());
                            if (_nas.DriveInfo.IsExist)
                            {
                                _resultCode = 0;
                                _resultMsg = "n/a";
                                return _nas.DriveInfo;
                            }
                        }
                        _resultCode = NasCGI.ERROR_DISK_NOT_EXIST;
                        _resultMsg = "Disk " + deviceId + " is not existed";
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                _resultMsg = "Unknow Error";
            }
            return null;
        }

        public override bool IsFibreChannelSupported(int timeout = DEFAULT_TIMEOUT)
        {
            try
            {
                // Support is judged only by the HTTP status. A response with status 200 counts as
                // supported and its body is not read, while a missing response or an exception
                // returns false with an error code.
                string requestPath = "/cgi-bin/disk/fc_target.cgi";
                string requestBodyOne = "store=adapterList";
                string requestBodyTwo = "func=get_fc_adapter_info";
                using (HttpWebResponse response = GetResponseByPost(requestPath, requestBodyOne, requestBodyTwo, timeout))
                {
                    if (response == null)
                    {
                        _resultCode = NasCGI.ERROR_MISC_CGI_NULL_RESPONSE;
                        _resultMsg = "null response of request.";
                        return false;
                    }
                    // _resultCode is 0 whenever a response arrived, even when the status is not OK
                    // and false is returned.
                    _resultCode = 0;
                    _resultMsg = "N/A";
                    return (response.StatusCode == HttpStatusCode.OK);
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                _resultMsg = "Unknown Error";
            }
            return false;
        }
    }
}
