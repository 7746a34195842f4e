/*
 * Edits storage on the NAS through its CGI endpoints: removing a volume, creating an NFS share on
 * a pool, adding or removing NFS host access, and changing iSCSI target and LUN settings. Most
 * methods post form arguments with GetResponseByPost, read the XML reply with an XmlReader, check
 * authPassed and then result, and report the outcome through the shared _resultCode and _resultMsg
 * fields. When authPassed is not "1", a method logs in again with the stored credentials and calls
 * itself again if Login returns non-null. The NFS ACL methods first read the share's current ACL
 * and the host list, so the posted host_name list can merge in or subtract entries. The three VSS
 * snapshot methods answer locally with a status of 0 and send no request.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections.Generic;
using log4net;
using System.Linq;

namespace ZENRATEC.RemoteAPI.Nas
{
    partial class NasCgiEsV111 : NasCgiTsSmbV420
    {
        public override bool RemoveVolume(string remotePath, int timeout = DEFAULT_TIMEOUT)
        {
            // Volume numbers are needed for the removal request, so the volume summary is fetched
            // first and the target is looked up by mount path. This runs before the try block, so
            // an exception here goes to the caller.
            Dictionary<int, NAS.StructVolSummary> volsInfo = GetVolsInfo(new object[] { 0 }, false, DEFAULT_TIMEOUT);

            if (volsInfo == null)
            {
                _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                _resultMsg = "null response of request.";
                return false;
            }

            int volID = -1;
            bool isFind = false;
            // Takes the first volume whose MountPath equals remotePath exactly, using a
            // case-sensitive string comparison.
            foreach (KeyValuePair<int, NAS.StructVolSummary> element in volsInfo)
            {
                int volNo = element.Key;
                NAS.StructVolSummary volInfo = element.Value;
                if (volInfo.MountPath.Equals(remotePath))
                {
                    volID = volNo;
                    isFind = true;
                    break;
                }
            }

            // When no volume matches, the method returns false without changing _resultCode or
            // _resultMsg, so they still hold whatever the volume query left there.
            if (isFind == false)
            {
                return false;
            }

            HttpWebResponse response = null;
            XmlReader reader = null;

            try
            {
                string cgiApiArg1 = "func=volume_mgmt";
                // stop_service=no is sent as a fixed value. volID is the dictionary key found
                // above. For example, volume 3 gives "vol_remove=1&volumeID=3&stop_service=no".
                string cgiApiArg2 = string.Format("vol_remove=1&volumeID={0}&stop_service=no", volID);
                response = GetResponseByPost("/cgi-bin/disk/disk_manage.cgi", cgiApiArg1, cgiApiArg2, timeout);
                if (response == null)
                {
                    _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return false;
                }

                reader = XmlReader.Create(response.GetResponseStream());

                // The reply is read in document order. authPassed has to be read before result,
                // because ReadToFollowing only moves forward.
                reader.ReadToFollowing("authPassed");
                if (reader.ReadString() != "1")
                {
                    // Closing the response and setting it to null keeps the finally block from
                    // closing it a second time before the retry opens a new one.
                    response.Close();
                    response = null;

                    // After a fresh login, the whole lookup and removal runs again with
                    // DEFAULT_TIMEOUT. A null Login result ends with false and leaves the result
                    // fields as Login set them.
                    if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT) != null)
                    {
                        return RemoveVolume(remotePath, DEFAULT_TIMEOUT);
                    }
                    else
                    {
                        return false;
                    }
                }

                reader.ReadToFollowing("result");
                // Any result text other than "0" counts as a failed removal.
                if (!reader.ReadString().Equals("0"))
                {
                    _resultCode = ERROR_VOLUME_REMOVE;
                    _resultMsg = "remove volume failed!!";
                    return false;
                }

                _resultCode = 0;
                _resultMsg = "n/a";
                return true;
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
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

        public override void CreateNfsShareOnPool(string shareName, string volcapacity, string poolname, int allocatedType, int ssdCache, int compress, int dedup, int timeout = DEFAULT_TIMEOUT)
        {
            HttpWebResponse response = null;
            XmlReader reader = null;

            try
            {
                // An allocatedType of 2 is treated the same as 0 before it is sent as thin_pro.
                // Any other value passes through unchanged.
                if (allocatedType == 2)
                    allocatedType = 0;

                // With thin_pro 0, dedup 1 is rejected before any request is sent. The throw is
                // caught below and reported as ERROR_MISC_UNKNOWN.
                if (allocatedType == 0 && dedup == 1)
                    throw new Exception("Thick provision volumn is not allowed with dedup option");

                // The placeholders follow a different order from the parameters: dedup fills {4},
                // compress fills {5} and ssdCache fills {6}. The share is created with NFS enabled
                // and every other protocol disabled, plus a fixed threshold of 80 and the recycle
                // bin on.
                string cgiApiArg2 = string.Format("vol_name={0}&vol_size={1}&pool_name={2}&thin_pro={3}&hidden=1&threshold=80&dedup={4}&compression={5}&cache={6}&nfs_enable=1&cifs_enable=0&afp_enable=0&ftp_enable=0&encryption=0&password=&password_save=0&comment=&oplocks=1&sync=always&wizard_filter=&user_wizard_filter=&userd_len=0&userw_len=0&useno_len=0&access_r=setup_users&img_file_path=&path_type=auto&recycle_bin=1&recycle_bin_administrators_only=0",
                    shareName, volcapacity, poolname, allocatedType, dedup, compress, ssdCache);

                response = GetResponseByPost("/cgi-bin/wizReq.cgi", "wiz_func=share_create&action=add_share", cgiApiArg2, timeout);
                if (response == null)
                {
                    _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return;
                }

                reader = XmlReader.Create(response.GetResponseStream());

                reader.ReadToFollowing("authPassed");
                if (reader.ReadString() != "1")
                {
                    response.Close();
                    response = null;

                    if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT) != null)
                    {
                        // The retry passes the already adjusted allocatedType, so a 2 arrives as
                        // 0.
                        CreateNfsShareOnPool(shareName, volcapacity, poolname, allocatedType, ssdCache, compress, dedup, DEFAULT_TIMEOUT);
                    }
                    return;
                }

                reader.ReadToFollowing("result");
                // A non-negative result is treated as success. int.Parse throws on non-numeric
                // text, and that lands in the catch as ERROR_MISC_UNKNOWN.
                if (int.Parse(reader.ReadString()) < 0) // the new volume's number
                {
                    _resultCode = ERROR_MISC;
                    _resultMsg = "create nfs share failed!!";
                    return;
                }

                _resultCode = 0;
                _resultMsg = "n/a";
                return;
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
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

        public override void SetNfsAcl(string shareName, string access, string[] allowIP, string[] permission, string[] squashOption, string[] anonymousGroup, string[] anonymousUser, int timeout = DEFAULT_TIMEOUT)
        {
            HttpWebResponse response = null;
            XmlReader reader = null;

            try
            {
                // The share's current NFS ACL is read first, so the hosts that already have access
                // are kept in the posted list.
                NAS.StructShareAclInfo retInfo = GetNfsAcl(shareName, DEFAULT_TIMEOUT);

                if (retInfo == null)
                {
                    _resultCode = ERROR_VOLUME_CREATE_NFS_SHARE_ACL;
                    // The message from the failed lookup is kept as the "Details" part of the new
                    // message.
                    _resultMsg = "Fail to get NFS ACL Info. Details: " + _resultMsg;
                    return;
                }

                // The names of hosts already defined on the NAS are collected, so CreateHost is
                // only called for host names that are not yet present.
                List<NAS.StructHostInfo> hostInfo = GetHostList(false, DEFAULT_TIMEOUT);

                if (hostInfo == null)
                {
                    _resultCode = ERROR_VOLUME_CREATE_NFS_SHARE_ACL;
                    _resultMsg = "Fail to get Host Info. Details: " + _resultMsg;
                    return;
                }

                List<string> hostNameList = new List<string>();
                foreach (NAS.StructHostInfo tmpInfo in hostInfo)
                {
                    hostNameList.Add(tmpInfo.name);
                }

                string allowIp = "";
                if (!retInfo.allowIps.Equals("none"))
                {
                    string[] strArray = retInfo.allowIps.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    allowIp = string.Join("&host_name=", strArray);
                }

                // With no existing hosts, every requested address is appended with its own
                // "&host_name=" prefix. For example, {"fe80::1"} gives the host name "fe80--1" and
                // the parameter tail "host_name=&host_name=fe80--1".
                if (allowIp == "")
                {
                    foreach (string ip in allowIP)
                    {
                        // Colons are replaced with dashes to form the host name. The original
                        // address is still passed to CreateHost.
                        string hostName = ip.Replace(":", "-");
                        allowIp += "&host_name=" + hostName;

                        if (!hostNameList.Contains(hostName))
                        {
                            CreateHost(hostName, hostName, ip, timeout);
                        }
                    }
                }
                else
                {
                    // Each requested address is checked against the pieces of the current list,
                    // and only addresses not found there are appended.
                    string[] strArray = allowIp.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (string ip in allowIP)
                    {
                        // A "*" entry replaces the whole list with "all" and stops the loop, so
                        // entries after it are ignored.
                        if (ip == "*")
                        {
                            allowIp = "all";
                            break;
                        }

                        if (Array.Exists(strArray, element => element.Equals(ip)) == false)
                        {
                            string hostName = ip.Replace(":", "-");
                            allowIp += "&host_name=" + hostName;

                            if (!hostNameList.Contains(hostName))
                            {
                                CreateHost(hostName, hostName, ip, timeout);
                            }
                        }
                    }
                }

                // access "TRUE" is sent as 0. Any other value, including "true" in a different
                // case, is sent as 1.
                string access_query = "1";
                if (access.Equals("TRUE"))
                    access_query = "0";

                string cgiApiArg2 = string.Format("sharename={0}&access={1}&host_name={2}", shareName, access_query, allowIp);
                response = GetResponseByPost("/cgi-bin/priv/privWizard.cgi", "wiz_func=share_nfs_control&action=share_nfs_control", cgiApiArg2, timeout);

                if (response == null)
                {
                    _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return;
                }

                reader = XmlReader.Create(response.GetResponseStream());

                reader.ReadToFollowing("authPassed");
                // Only authPassed is checked for this request. No result element is read, so a
                // successful authentication is reported as success.
                if (reader.ReadString() != "1")
                {
                    response.Close();
                    response = null;

                    if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT) != null)
                    {
                        SetNfsAcl(shareName, access, allowIP, permission, squashOption, anonymousGroup, anonymousUser, DEFAULT_TIMEOUT);
                    }
                    return;
                }

                _resultCode = 0;
                _resultMsg = "n/a";
                return;
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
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
            // Takes the part after an optional leading "/share" as the share name. "/share/Data"
            // gives "Data" and "/Data" gives "Data". For "/share" alone the optional group
            // backtracks, so the share name is "share". Paths that do not start with "/" fail the
            // match.
            string regex = @"^(?<fullName>(?<share>/share)?/(?<folderName>.+))$";
            Match m = Regex.Match(sharePath, regex);

            if (!m.Success)
            {
                _resultCode = ERROR_VOLUME_GET_NFS_SHARE_NAME;
                _resultMsg = "Fail to get the shareName";
                return;
            }

            string shareName = m.Groups["folderName"].Value;
            HttpWebResponse response = null;
            XmlReader reader = null;

            try
            {
                NAS.StructShareAclInfo retInfo = GetNfsAcl(shareName, DEFAULT_TIMEOUT);

                if (retInfo == null)
                {
                    _resultCode = ERROR_VOLUME_CREATE_NFS_SHARE_ACL;
                    _resultMsg = "Fail to get NFS ACL Info. Details: " + _resultMsg;
                    return;
                }

                List<NAS.StructHostInfo> hostInfo = GetHostList(false, DEFAULT_TIMEOUT);

                if (hostInfo == null)
                {
                    _resultCode = ERROR_VOLUME_CREATE_NFS_SHARE_ACL;
                    _resultMsg = "Fail to get Host Info. Details: " + _resultMsg;
                    return;
                }

                List<string> hostNameList = new List<string>();
                foreach (NAS.StructHostInfo tmpInfo in hostInfo)
                {
                    hostNameList.Add(tmpInfo.name);
                }
  
                string allowIp = "";
                if (!retInfo.allowIps.Equals("none"))
                {
                    string[] strArray = retInfo.allowIps.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    allowIp = string.Join("&host_name=", strArray);
                }

                // When the share currently lists no hosts, nothing needs removing. The method
                // reports success without sending a request.
                if (allowIp == "")
                {
                    _resultCode = 0;
                    _resultMsg = "n/a";
                    return;
                }

                // The list is rebuilt from the raw ACL string, keeping only entries that are not
                // in allowIP. Here the first kept entry has no prefix. For example, existing
                // "a,b,c" with allowIP {"b"} gives "a&host_name=c". Matching is exact string
                // equality, so host names with dashes do not match addresses given with colons.
                allowIp = "";
                string[] tmpArray = retInfo.allowIps.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                for(int i = 0; i < tmpArray.Length; i++)
                {
                    string hostIp = tmpArray[i];
                    if (Array.Exists(allowIP, element => element.Equals(hostIp)) == false)
                    {
                        if (allowIp.Equals(""))
                        {
                            allowIp += hostIp;
                        }
                        else
                        {
                            allowIp += "&host_name=" + hostIp;
                        }
                    }
                }

                // Access is always posted as 0 here, and an empty remaining list is sent as "all".
                string access_query = "0";
                if (allowIp.Equals(""))
                    allowIp += "all";

                string cgiApiArg2 = string.Format("sharename={0}&access={1}&host_name={2}", shareName, access_query, allowIp);
                response = GetResponseByPost("/cgi-bin/priv/privWizard.cgi", "wiz_func=share_nfs_control&action=share_nfs_control", cgiApiArg2, timeout);

                if (response == null)
                {
                    _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return;
                }

                reader = XmlReader.Create(response.GetResponseStream());

                reader.ReadToFollowing("authPassed");
                if (reader.ReadString() != "1")
                {
                    response.Close();
                    response = null;

                    if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT) != null)
                    {
                        // Unlike the other retries, this one passes the caller's timeout on.
                        DeleteNfsAcl(sharePath, allowIP, timeout);
                    }
                    return;
                }

                _resultCode = 0;
                _resultMsg = "n/a";
                return;
            }
            catch (Exception ex)
            {
                // Exceptions here are written to the console, not to _log.
                Console.Write(ex);
                _resultCode = ERROR_MISC_UNKNOWN;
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

        public override void EditIscsiTargetStatus(string targetAlias, string targetName, int targetIndex, bool targetEnable, int timeout = DEFAULT_TIMEOUT)
        {
            _log.Debug(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "EditIscsiTargetStatus");
            try
            {
                // An enabled target is sent as targetStatus 0 and a disabled one as -1. Data and
                // header digests are always posted as 1.
                int target_status = (targetEnable == true) ? 0 : -1;
                string cgi_arg1 = "func=edit_target";
                string cgi_arg2 = string.Format("bTargetDataDigest=1&bTargetHeaderDigest=1&targetAlias={0}&targetIndex={1}&targetName={2}&targetStatus={3}",
                    targetAlias, targetIndex, targetName, target_status);

                // If GetResponseByPost returns null, GetResponseStream throws, and the general
                // handler reports ERROR_MISC.
                using (HttpWebResponse resp = GetResponseByPost("/cgi-bin/disk/iscsi_target_setting.cgi", cgi_arg1, cgi_arg2, timeout))
                {
                    using (XmlReader reader = XmlReader.Create(resp.GetResponseStream()))
                    {
                        // Getting a readable reply resets the connection-failure counter, so the
                        // five-retry limit below counts only consecutive failures.
                        haConnectionFailRetry = 0;

                        reader.ReadToFollowing("authPassed");
                        if (reader.ReadString() == "1")
                        {
                            reader.ReadToFollowing("result");
                            int result = Int32.Parse(reader.ReadString());
                            if (result != 0)
                            {
                                // Result 1 is retried up to ten times, 10 seconds apart, through
                                // the shared haRetryCount. The while loop returns on its first
                                // pass, so it acts as a single check. Only a result of 0 resets
                                // the counter, so a later call starts from the count left here.
                                if (result == 1)
                                {
                                    while (haRetryCount < 10)
                                    {
                                        Thread.Sleep(10000);
                                        haRetryCount++;
                                        EditIscsiTargetStatus(targetAlias, targetName, targetIndex, targetEnable, timeout);
                                        return;
                                    }
                                }
                                _resultCode = ERROR_ISCSI_EDIT_TAREGT_STATUS;
                                _resultMsg = "Edit iscsi target status fail";
                                return;
                            }
                            else
                            {
                                _resultCode = 0;
                                _resultMsg = "n/a";
                                haRetryCount = 0;
                                return;
                            }
                        }
                    }
                }

                // This point is reached only when authPassed was not "1". After a successful login
                // the method runs again with the same arguments.
                if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT) != null)
                {
                    EditIscsiTargetStatus(targetAlias, targetName, targetIndex, targetEnable, timeout);
                }
            }
            catch (WebException ex)
            {
                // A closed connection, a keep-alive failure or a connect failure is retried up to
                // five times, 5 seconds apart. Any other web error, or a sixth failure, is logged
                // and reported as ERROR_MISC.
                if (ex.Status == WebExceptionStatus.ConnectionClosed
                    || ex.Status == WebExceptionStatus.KeepAliveFailure
                    || ex.Status == WebExceptionStatus.ConnectFailure)
                {
                    if (haConnectionFailRetry < 5)
                    {
                        _log.Debug("NAS is ha takeover/giveback");
                        haConnectionFailRetry++;
                        Thread.Sleep(5000);
                        EditIscsiTargetStatus(targetAlias, targetName, targetIndex, targetEnable, timeout);
                        return;
                    }
                }
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC;
                _resultMsg = "Unknown Error";
            }
            catch (System.Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC;
                _resultMsg = "Unknown Error";
            }
        }

        public override void EditIscsiLunStatus(int lunIndex, int targetIndex, bool lunEnable, int timeout = DEFAULT_TIMEOUT)
        {
            try
            {
                // The LUN enable flag is sent as 1 or 0. The same iscsi_target_setting.cgi
                // endpoint as the target edit is used, with func=edit_lun.
                int enable = (lunEnable == true) ? 1 : 0;
                string cgi_arg1 = "func=edit_lun";
                string cgi_arg2 = string.Format("LUNIndex={0}&targetIndex={1}&LUNEnable={2}",
                    lunIndex, targetIndex, enable);

                // No HA retry applies here: a nonzero result fails at once, and a failed
                // authentication leads to one login and then a fresh call.
                using (HttpWebResponse resp = GetResponseByPost("/cgi-bin/disk/iscsi_target_setting.cgi", cgi_arg1, cgi_arg2, timeout))
                {
                    using (XmlReader reader = XmlReader.Create(resp.GetResponseStream()))
                    {
                        reader.ReadToFollowing("authPassed");
                        if (reader.ReadString() == "1")
                        {
                            reader.ReadToFollowing("result");
                            int result = Int32.Parse(reader.ReadString());
                            if (result != 0)
                            {
                                _resultCode = ERROR_ISCSI_EDIT_LUN_STATUS;
                                _resultMsg = "Edit iscsi lun status fail";
                                return;
                            }
                            else
                            {
                                _resultCode = 0;
                                _resultMsg = "n/a";
                                return;
                            }
                        }
                    }
                }

                if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT) != null)
                {
                    EditIscsiLunStatus(lunIndex, targetIndex, lunEnable, timeout);
                }
            }
            catch (System.Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC;
                _resultMsg = "Unknown Error";
            }
        }

        public override void EditIscsiLunCapacity(string lunName, double lunCapacity, int lunIndex, string lunPath, int lunStatus, int lunThinAllocate, string editLunUnitSelector = "GB", int timeout = DEFAULT_TIMEOUT)
        {
            try
            {
                // The first argument is empty and func=edit_lun travels at the end of the body
                // instead. The capacity double is formatted by string.Format and sent with the
                // unit selector, which defaults to "GB".
                string cgi_arg1 = "";
                string cgi_arg2 = string.Format("LUNName={0}&LUNCapacity={1}&LUNIndex={2}&LUNPath={3}&LUNStatus={4}&LUNThinAllocate={5}&edit_lun_unitSelector={6}&func=edit_lun",
                    lunName, lunCapacity, lunIndex, lunPath, lunStatus, lunThinAllocate, editLunUnitSelector);

                using (HttpWebResponse resp = GetResponseByPost("/cgi-bin/disk/iscsi_lun_setting.cgi", cgi_arg1, cgi_arg2, timeout))
                {
                    using (XmlReader reader = XmlReader.Create(resp.GetResponseStream()))
                    {
                        reader.ReadToFollowing("authPassed");
                        if (reader.ReadString() == "1")
                        {
                            reader.ReadToFollowing("result");
                            int result = Int32.Parse(reader.ReadString());
                            if (result != 0)
                            {
                                _resultCode = ERROR_ISCSI_EDIT_LUN_CAPACITY;
                                _resultMsg = "Edit iscsi lun capacity fail";
                                return;
                            }
                            else
                            {
                                _resultCode = 0;
                                _resultMsg = "n/a";
                                return;
                            }
                        }
                    }
                }

                if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT) != null)
                {
                    EditIscsiLunCapacity(lunName, lunCapacity, lunIndex, lunPath, lunStatus, lunThinAllocate, editLunUnitSelector, timeout);
                }
            }
            catch (System.Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC;
                _resultMsg = "Unknown Error";
            }

        }

        public override void UnmapLunFromTarget(int lunIndex, int targetIndex, int timeout = DEFAULT_TIMEOUT)
        {
            try
            {
                // Unmapping posts func=remove_lun with LUNEnable fixed at 0. Any nonzero result is
                // reported as ERROR_ISCSI_UNMAP_LUN, with the same message text as the LUN status
                // edit.
                string cgi_arg1 = "func=remove_lun";
                string cgi_arg2 = string.Format("LUNIndex={0}&targetIndex={1}&LUNEnable=0", lunIndex, targetIndex);

                using (HttpWebResponse resp = GetResponseByPost("/cgi-bin/disk/iscsi_target_setting.cgi", cgi_arg1, cgi_arg2, timeout))
                {
                    using (XmlReader reader = XmlReader.Create(resp.GetResponseStream()))
                    {
                        reader.ReadToFollowing("authPassed");
                        if (reader.ReadString() == "1")
                        {
                            reader.ReadToFollowing("result");
                            int result = Int32.Parse(reader.ReadString());
                            if (result != 0)
                            {
                                _resultCode = ERROR_ISCSI_UNMAP_LUN;
                                _resultMsg = "Edit iscsi lun status fail";
                                return;
                            }
                            else
                            {
                                _resultCode = 0;
                                _resultMsg = "n/a";
                                return;
                            }
                        }
                    }
                }

                if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT) != null)
                {
                    UnmapLunFromTarget(lunIndex, targetIndex, timeout);
                }
            }
            catch (System.Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC;
                _resultMsg = "Unknown Error";
            }
        }

        /// <summary>
        /// Sends no request and returns a fresh status object with status 0. vssID, lunNaa, isAsync
        /// and timeout do not affect the result.
        /// </summary>
        public override NAS.StructPrepareSnapshotStatus VssBeginPrepareSnapshot(string vssID, string lunNaa, bool isAsync, int timeout = DEFAULT_TIMEOUT)
        {
            NAS.StructPrepareSnapshotStatus status = new NAS.StructPrepareSnapshotStatus();
            status.status = 0;
            _resultCode = 0;
            _resultMsg = "n/a";

            return status;
        }

        /// <summary>
        /// Sends no request and only sets the result fields to success.
        /// </summary>
        public override void VssEndSnapshot(string vssID, string lunNaa, int timeout = DEFAULT_TIMEOUT)
        {
            _resultCode = 0;
            _resultMsg = "n/a";

            return;
        }

        /// <summary>
        /// Like VssBeginPrepareSnapshot, this answers locally with status 0 and does not query the
        /// device.
        /// </summary>
        public override NAS.StructPrepareSnapshotStatus VssGetPrepareStatus(string lunNaa, int timeout = DEFAULT_TIMEOUT)
        {
            NAS.StructPrepareSnapshotStatus status = new NAS.StructPrepareSnapshotStatus();
            status.status = 0;
            _resultCode = 0;
            _resultMsg = "n/a";

            return status;
        }
    }
}
