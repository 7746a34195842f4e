/*
 * Manages a NAS's iSCSI targets, initiator ACLs and LUNs by posting form data to the disk CGI
 * scripts and reading the XML replies with forward-only XmlReader calls. Most methods report their
 * outcome twice: through the return value (null or false on failure) and through the shared
 * _resultCode and _resultMsg fields, which are set to 0 and "n/a" on success. When a reply's
 * authPassed element is not "1", the request-building methods log in again with the credentials in
 * _nas.LoginInfo and call themselves with the same arguments. Query results are stored on the _nas
 * object and returned again without a request when cacheUsed is true. Some operations build on
 * others: CreateTarget checks names through GetTargetList, AddTargetInit resolves an IQN through
 * GetTargetInfo, and EditTargetInit resolves an index through GetTargetList.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Xml;

namespace ZENRATEC.RemoteAPI.Nas
{
    // iSCSI targets, initiators (ACLs) and LUNs of the TS line (iscsi_portal_setting.cgi, iscsi_target_setting.cgi,
    // iscsi_lun_setting.cgi), modelled on the NasCgiEsV111 pieces and NasCgiTsHeroV450 that call the same CGIs.
    // The members moved here from the NasCgiEsV111 pieces (the ES line's own code) serve the ES line as well.
    internal partial class NasCgiTsSmbV400
    {
        #region Targets

        /// <summary>
        /// This function is to get target list with option to recieve cahced data.
        /// 
        /// 1. Send a request to NAS to get target list.
        /// 2. Parse response and translate the information into List of 
        ///    StructTargetSummary object.  Return the object if success. 
        ///    Otherwise return null.
        /// </summary>
        /// <param name="cacheUsed">True if used cached data and false to get data from ZENRATEC</param>
        /// <returns>List with target summary</returns>
        public override List<NAS.StructTargetSummary> GetTargetList(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            // A cached list is returned only when the caller allows it and an earlier successful
            // call has stored one; passing cacheUsed false always sends a new request and replaces
            // the cache on success.
            if (cacheUsed && _nas.TargetList != null) { return _nas.TargetList; }

            HttpWebResponse httpWebResponse = null;
            XmlReader xmlReader = null;
            // Filled one entry per targetInfo element; if the reply holds no targets, the empty
            // list is still cached and returned, which callers can tell apart from the null that
            // signals failure.
            List<NAS.StructTargetSummary> targetInfo = new List<NAS.StructTargetSummary>();

            try
            {
                // The CGI function goes in the query string and the selector targetList=1 goes in
                // the POST body, so the four-argument GetResponseByPost overload is used here.
                string cgiPath = "/cgi-bin/disk/iscsi_portal_setting.cgi";

                string query = "func=extra_get";

                string postData = "targetList=1";

                httpWebResponse = GetResponseByPost(cgiPath,
                                                    query,
                                                    postData,
                                                    timeout);

                // A null response is reported as ERROR_MISC_CGI_NULL_RESPONSE; the cache is left
                // unchanged.
                if (httpWebResponse == null)
                {
                    _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return null;
                }

                // The reply is parsed as a stream, so every element below must be read in document
                // order; ReadToFollowing cannot go back to an element already passed.
                xmlReader = XmlReader.Create(httpWebResponse.GetResponseStream());

                // authPassed comes before the data, so this check runs before any target element
                // is read.
                xmlReader.ReadToFollowing("authPassed");
                if (xmlReader.ReadString() != "1")
                {
                    // Release the resource of httpWebResponse
                    httpWebResponse.Close();
                    // Nulling the field keeps the finally block from closing the same response a
                    // second time.
                    httpWebResponse = null;

                    // Login ZENRATEC Cgi
                    if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
                    {
                        // The retry repeats the whole request with the caller's own cacheUsed and
                        // timeout, so after a successful login the fresh reply is parsed as if it
                        // had been the first.
                        return GetTargetList(cacheUsed, timeout);
                    }
                    else
                    {
                        // Login returned null, so no retry happens; the result fields are left as
                        // Login set them.
                        return null;
                    }

                }

                // Moves to the list root so the subtree reader below only sees target entries and
                // cannot pick up same-named elements elsewhere in the reply.
                xmlReader.ReadToFollowing("iSCSITargetList");

                // The subtree reader stops at the end of iSCSITargetList, which lets the while
                // loop end when the last targetInfo has been read.
                XmlReader subReader = xmlReader.ReadSubtree();

                // Each pass builds one summary; ReadToFollowing returns false once no further
                // targetInfo is left inside the subtree.
                while (subReader.ReadToFollowing("targetInfo"))

                {
                    NAS.StructTargetSummary sTargetInfo = new NAS.StructTargetSummary();

                    // The fields below are read with ReadToNextSibling, so they must appear in
                    // exactly this order under targetInfo: targetIndex, targetName, targetIQN,
                    // targetIQN_scb, targetAlias, targetStatus, target_owner.
                    subReader.ReadToDescendant("targetIndex");
                    sTargetInfo.targetIndex = int.Parse(subReader.ReadString());
                    subReader.ReadToNextSibling("targetName");
                    sTargetInfo.targetName = subReader.ReadString();
                    subReader.ReadToNextSibling("targetIQN");
                    // The attribute is read before ReadString because ReadString moves the reader
                    // past the element's start tag; a missing attribute gives null and therefore
                    // 0, and only the text "1" gives 1.
                    sTargetInfo.activeSCA = (subReader.GetAttribute("active") == "1" ? 1 : 0);
                    sTargetInfo.targetIqn = subReader.ReadString();
                    subReader.ReadToNextSibling("targetIQN_scb");
                    sTargetInfo.activeSCB = (subReader.GetAttribute("active") == "1" ? 1 : 0);
                    sTargetInfo.targetIqn_scb = subReader.ReadString();
                    subReader.ReadToNextSibling("targetAlias");
                    sTargetInfo.targetAlias = subReader.ReadString();
                    subReader.ReadToNextSibling("targetStatus");
                    // A non-numeric targetStatus makes int.Parse throw; the catch below then turns
                    // the whole call into a null result with ERROR_MISC_UNKNOWN.
                    sTargetInfo.targetStatus = int.Parse(subReader.ReadString());
                    subReader.ReadToNextSibling("target_owner");
                    sTargetInfo.targetOwner = subReader.ReadString();

                    targetInfo.Add(sTargetInfo);
                }

                // Closing the subtree reader moves the outer reader past the end of
                // iSCSITargetList before it is closed in the finally block.
                subReader.Close();

                // Update to NAS object
                _resultCode = 0;
                _resultMsg = "n/a";
                // The cache is written only after the whole list has parsed, so a failure halfway
                // leaves the previous cached list in place.
                _nas.TargetList = targetInfo;

                return _nas.TargetList;
            }
            catch (Exception ex)
            {
                // Any parse or network exception is logged with its full text, while the caller
                // only sees the generic message.
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "unknow error";

                return null;
            }
            finally
            {
                // Runs on every exit path, including the early returns and the login retry, so the
                // reader and the response are always released once.
                if (xmlReader != null)
                    xmlReader.Close();

                if (httpWebResponse != null)
                    httpWebResponse.Close();
            }
        }

        /// <summary>
        /// This function is to get target list with lun id list info with option to recieve cahced data.
        /// 
        /// 1. Send a request to NAS to get target list with lun id list info.
        /// 2. Parse response and translate the information into List of 
        ///    StructTargetWithLunIDListSummary objects.  Return the object if success. 
        ///    Otherwise return null.
        /// </summary>
        /// <param name="cacheUsed">True if used cached data and false to get data from ZENRATEC</param>
        /// <returns>List with target and lun id list summary</returns>
        public override List<NAS.StructTargetWithLunIDListSummary> GetTargetListWithLunIDList(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            // This cache is separate from _nas.TargetList, so refreshing one list does not refresh
            // the other.
            if (cacheUsed && _nas.TargetListWithLunIDList != null) { return _nas.TargetListWithLunIDList; }

            HttpWebResponse httpWebResponse = null;
            XmlReader xmlReader = null;
            List<NAS.StructTargetWithLunIDListSummary> targetWithLunIDListInfo = new List<NAS.StructTargetWithLunIDListSummary>();

            try
            {
                string cgiPath = "/cgi-bin/disk/iscsi_portal_setting.cgi";

                // func=get_all is passed through the three-argument GetResponseByPost overload
                // with no separate body, unlike the extra_get queries in this file.
                string postData = "func=get_all";

                httpWebResponse = GetResponseByPost(cgiPath,
                                                    postData,
                                                    timeout);

                if (httpWebResponse == null)
                {
                    _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return null;
                }

                xmlReader = XmlReader.Create(httpWebResponse.GetResponseStream());

                xmlReader.ReadToFollowing("authPassed");
                if (xmlReader.ReadString() != "1")
                {
                    // Release the resource of httpWebResponse
                    httpWebResponse.Close();
                    httpWebResponse = null;

                    // Login ZENRATEC Cgi
                    if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
                    {
                        return GetTargetListWithLunIDList(cacheUsed, timeout);
                    }
                    else
                    {
                        return null;
                    }

                }

                xmlReader.ReadToFollowing("iSCSITargetList");

                XmlReader subReader = xmlReader.ReadSubtree();

                // Each targetInfo yields one entry that pairs the target fields with the LUN
                // indexes listed under it.
                while (subReader.ReadToFollowing("targetInfo"))
                {
                    NAS.StructTargetWithLunIDListSummary targetWithLunIDList = new NAS.StructTargetWithLunIDListSummary();

                    subReader.ReadToDescendant("targetIndex");
                    targetWithLunIDList.target.targetIndex = int.Parse(subReader.ReadString());
                    subReader.ReadToNextSibling("targetName");
                    targetWithLunIDList.target.targetName = subReader.ReadString();
                    subReader.ReadToNextSibling("targetIQN");
                    targetWithLunIDList.target.activeSCA = (subReader.GetAttribute("active") == "1" ? 1 : 0);
                    targetWithLunIDList.target.targetIqn = subReader.ReadString();
                    subReader.ReadToNextSibling("targetIQN_scb");
                    targetWithLunIDList.target.activeSCB = (subReader.GetAttribute("active") == "1" ? 1 : 0);
                    targetWithLunIDList.target.targetIqn_scb = subReader.ReadString();
                    subReader.ReadToNextSibling("targetAlias");
                    targetWithLunIDList.target.targetAlias = subReader.ReadString();
                    subReader.ReadToNextSibling("targetStatus");
                    targetWithLunIDList.target.targetStatus = int.Parse(subReader.ReadString());
                    subReader.ReadToNextSibling("target_owner");
                    targetWithLunIDList.target.targetOwner = subReader.ReadString();

                    // A target without a targetLUNList element keeps an empty, non-null lunIDList.
                    List<string> lunIndexList = new List<string>();
                    if (subReader.ReadToNextSibling("targetLUNList"))
                    {
                        XmlReader subReader2 = xmlReader.ReadSubtree();
                        while (subReader2.ReadToFollowing("LUNIndex"))
                        {
                            string lunIndex = subReader2.ReadString();
                            lunIndexList.Add(lunIndex);
                        }
                    }
                    // LUN indexes are kept as the strings the server sent, not parsed to integers.
                    targetWithLunIDList.lunIDList = lunIndexList;

                    targetWithLunIDListInfo.Add(targetWithLunIDList);
                }

                subReader.Close();

                // Update to NAS object
                _resultCode = 0;
                _resultMsg = "n/a";
                // Only a fully parsed list is cached; on an exception the earlier cached value
                // stays.
                _nas.TargetListWithLunIDList = targetWithLunIDListInfo;

                return _nas.TargetListWithLunIDList;
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "unknow error";

                return null;
            }
            finally
            {
                if (xmlReader != null)
                    xmlReader.Close();

                if (httpWebResponse != null)
                    httpWebResponse.Close();
            }
        }

        public override NAS.StructTargetInfo GetTargetInfo(int targetIndex, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            // The dictionary holds one entry per target index. On the first call it is created and
            // a request is always sent; after that, a cached entry is returned only if it has a
            // non-null Iqn.
            if (_nas.TargetInfo == null)
            {
                _nas.TargetInfo = new Dictionary<int, NAS.StructTargetInfo>();
            }
            else if (cacheUsed && _nas.TargetInfo.ContainsKey(targetIndex) && _nas.TargetInfo[targetIndex].Iqn != null)
            {
                return _nas.TargetInfo[targetIndex];
            }

            try
            {
                // PostCgi returns null on failure, and the method passes that null straight back
                // to the caller.
                using (XmlReader reader = PostCgi("/cgi-bin/disk/iscsi_portal_setting.cgi", "func=extra_get", "targetInfo=1&targetIndex=" + targetIndex.ToString(), timeout))
                {
                    if (reader == null)
                        return null;

                    // The target details sit in the first row element after targetInfo; that row's
                    // subtree is handed to the StructTargetInfo constructor to parse.
                    reader.ReadToFollowing("targetInfo");
                    reader.ReadToFollowing("row");
                    // The cache entry for this index is overwritten on every successful fetch,
                    // even when cacheUsed was false.
                    _nas.TargetInfo[targetIndex] = new NAS.StructTargetInfo(reader.ReadSubtree());

                    _resultCode = 0;
                    _resultMsg = "n/a";
                    return _nas.TargetInfo[targetIndex];
                }
            }
            catch (InvalidOperationException ex)
            {
                // InvalidOperationException, which XmlReader throws when it is used in a state
                // that does not allow the call, is reported under its own code; every other
                // exception falls through to ERROR_MISC_UNKNOWN.
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_INVALID_OPERATION;
                _resultMsg = "invalid operation";
                return null;
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                // Unlike the list methods, the full exception text is returned to callers through
                // _resultMsg.
                _resultMsg = ex.ToString();
                return null;
            }
        }

        public override NAS.StructCreateTarget CreateTarget(string targetName, string controllerName, int clusterEnabled = 0, int timeout = DEFAULT_TIMEOUT)
        {
            NAS.StructCreateTarget targetResult = new NAS.StructCreateTarget();

            try
            {
                // The name check asks the NAS for a fresh target list and does not use the cache,
                // so targets added since the last listing are seen.
                if (isTargetAlreadyExisted(targetName))
                {
                    _resultCode = ERROR_ISCSI_ADD_TARGET_EXISTED;
                    _resultMsg = string.Concat("Fail to add a new target. Details: ", "isTargetAlreadyExisted");
                    return null;
                }

                // AddTarget returns the new target's index, and any negative value counts as
                // failure; its own _resultMsg is kept as the details of the message built below.
                int newTargetIndex = this.AddTarget(targetName, controllerName, clusterEnabled, timeout);
                if (newTargetIndex < 0)
                {
                    _resultCode = ERROR_ISCSI_ADD_TARGET;
                    _resultMsg = string.Concat("Fail to add a new target. Details: ", _resultMsg);
                    return null;
                }
                _resultCode = 0;
                _resultMsg = "n/a";

                // Only the new index is filled in the returned result, which is also kept on
                // _nas.CreateTargetResult.
                targetResult.targetIndex = newTargetIndex;

                _nas.CreateTargetResult = targetResult;
                return _nas.CreateTargetResult;
            }
            catch (Exception e)
            {
                // If the name check's GetTargetList call returns null, the foreach throws and ends
                // up here; _resultMsg still holds the message GetTargetList left, which is
                // appended as the details.
                _log.Error(e.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "Fail to add a new target. unknow error Details: " + _resultMsg;
                return null;
            }
        }

        private bool isTargetAlreadyExisted(string targetName)
        {
            // Name matching uses ordinal, case-sensitive string equality, so "Lun" and "lun" count
            // as different targets.
            foreach (NAS.StructTargetSummary target in this.GetTargetList(false, DEFAULT_TIMEOUT))
            {
                if (target.targetName == targetName)
                {
                    return true;
                }
            }
            return false;
        }

        public override void EditIscsiTargetStatus(string targetAlias, string targetName, int targetIndex, bool targetEnable, int timeout = DEFAULT_TIMEOUT)
        {
            // An enabled target is sent as targetStatus=0 and a disabled one as -1; for example
            // alias "a", index 3, name "t1", enabled gives
            // "...targetAlias=a&targetIndex=3&targetName=t1&targetStatus=0". Header and data
            // digests are always sent as 1.
            string postData = string.Format("bTargetDataDigest=1&bTargetHeaderDigest=1&targetAlias={0}&targetIndex={1}&targetName={2}&targetStatus={3}",
                targetAlias, targetIndex, targetName, targetEnable ? 0 : -1);
            PostSetting("/cgi-bin/disk/iscsi_target_setting.cgi", "func=edit_target", postData, timeout,
                ERROR_ISCSI_EDIT_TAREGT_STATUS, "Edit iscsi target status fail", "n/a");
        }

        public override bool DeleteTarget(int targetIndex, int timeout = DEFAULT_TIMEOUT)
        {
            HttpWebResponse response = null;
            XmlReader reader = null;

            try
            {
                // A negative index is rejected before any request is sent, using
                // ERROR_MISC_INVALID_OPERATION.
                if (targetIndex < 0)
                {
                    _resultCode = ERROR_MISC_INVALID_OPERATION;
                    _resultMsg = "targetIndex error: " + targetIndex.ToString();
                    return false;
                }

                // Function and index travel together in the query through the three-argument
                // overload.
                response = GetResponseByPost("/cgi-bin/disk/iscsi_target_setting.cgi", "func=remove_target&targetIndex=" + targetIndex.ToString(), timeout);
                if (response == null)
                {
                    _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return false;
                }

                reader = XmlReader.Create(response.GetResponseStream());

                reader.ReadToFollowing("authPassed");
                if (reader.ReadString() != "1")
                {
                    response.Close();
                    response = null;

                    // After a successful login the retry is sent with DEFAULT_TIMEOUT and not the
                    // caller's timeout.
                    if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT) != null)
                    {
                        return DeleteTarget(targetIndex, DEFAULT_TIMEOUT);
                    }
                    else
                    {
                        return false;
                    }
                }

                // Only a result text of "0" counts as success; any other value, including an empty
                // or missing result, becomes ERROR_ISCSI_DELETE_TARGET.
                reader.ReadToFollowing("result");
                if (reader.ReadString() != "0")
                {
                    _resultCode = ERROR_ISCSI_DELETE_TARGET;
                    _resultMsg = "delete target failed!!";
                    return false;
                }
                else
                {
                    _resultCode = 0;
                    _resultMsg = "success to delete the target!";
                    return true;
                }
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

        public override NAS.StructIscsiPortalInfo GetIscsiPortalInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            
            // The cached portal info is shared with no index, so one fetch serves every later call
            // that allows the cache.
            if (cacheUsed && _nas.IscsiPortalInfo != null) {
                return _nas.IscsiPortalInfo;
            }
        
            HttpWebResponse res = null;
            XmlReader reader = null;
            NAS.StructIscsiPortalInfo portalInfo = new NAS.StructIscsiPortalInfo();
            try {
                string body = "iSCSI_portal=1";
                // iSCSI_portal=1 in the body selects the portal section of the extra_get reply.
                res = GetResponseByPost("/cgi-bin/disk/iscsi_portal_setting.cgi", "func=extra_get", body, timeout);

                if (res == null) {
                    _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return null;
                }

                reader = XmlReader.Create(res.GetResponseStream());
                reader.ReadToFollowing("authPassed");
                if (reader.ReadString() != "1") {
                    res.Close();
                    res = null;
                    if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null) {
                        return GetIscsiPortalInfo(cacheUsed, timeout);
                    }
                    return null;
                }

                // The portal fields are read in this order with forward-only ReadToFollowing, so a
                // field that comes earlier in the reply than expected is skipped and the reader
                // searches on past it.
                reader.ReadToFollowing("bServiceEnable");
                portalInfo.bServiceEnable = NasCGI.ConvertBoolString(reader.ReadString());

                reader.ReadToFollowing("servicePort");
                portalInfo.servicePort = Int32.Parse(reader.ReadString());

                reader.ReadToFollowing("bISNSEnable");
                portalInfo.bISNSEnable = NasCGI.ConvertBoolString(reader.ReadString());

                // ISNSIP is read only when iSNS is enabled; otherwise the field keeps its default
                // value.
                if (portalInfo.bISNSEnable)
                {
                    reader.ReadToFollowing("ISNSIP");
                    portalInfo.ISNSIP = reader.ReadString();
                }

                reader.ReadToFollowing("targetIQNPrefix");
                portalInfo.targetIQNPrefix = reader.ReadString();

                reader.ReadToFollowing("targetIQNPostfix");
                portalInfo.targetIQNPostfix = reader.ReadString();

                // Volumes are read through a subtree so that the loop stops at the end of
                // VolumeList.
                reader.ReadToFollowing("VolumeList");
                XmlReader reader1 = reader.ReadSubtree();
                List<NAS.StructVolInfo> volList = new List<NAS.StructVolInfo>();
                while (reader1.ReadToFollowing("volumeInfo"))
                {
                    NAS.StructVolInfo vol = new NAS.StructVolInfo();

                    reader1.ReadToFollowing("volumeName");
                    vol.volName = reader1.ReadString();

                    reader1.ReadToFollowing("volumePath");
                    vol.volPath = reader1.ReadString();

                    reader1.ReadToFollowing("volumeSize");
                    // Volume sizes arrive as text and are turned into a byte count by
                    // NasCGI.FormatToByte.
                    vol.volSize = NasCGI.FormatToByte(reader1.ReadString());

                    reader1.ReadToFollowing("vol_no");
                    vol.volNo = Int32.Parse( reader1.ReadString() );
                    volList.Add(vol);
                }
                reader1.Close();
                portalInfo.volList = volList;

                _resultCode = 0;
                _resultMsg = "n/a";
                // The portal info is cached only after all of its volumes have parsed.
                _nas.IscsiPortalInfo = portalInfo;
                return _nas.IscsiPortalInfo;
            }
            catch(Exception ex)  {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                
                // An exception whose message contains "No HTTP Response" is reported as a timeout;
                // every other exception gets the generic message, and both use ERROR_MISC_UNKNOWN.
                if (ex.Message.IndexOf("No HTTP Response") >= 0) {
                    _resultMsg = "Request timeout";
                }
                else {
                    _resultMsg = "Unknow error";
                }
                
                return null;
                
            }
            finally {
                if (reader != null) reader.Close();
                if (res != null) res.Close();
            }

        }

        /// <summary>
        /// Parses the same portal fields as GetIscsiPortalInfo, but from a reader the caller
        /// supplies, so GetIscsiAllInfo can reuse it on the iSCSIPortal subtree of a get_all reply.
        /// It does no authentication check, caching or result-code handling.
        /// </summary>
        private NAS.StructIscsiPortalInfo ReadPortalInfo(XmlReader reader)
        {
            NAS.StructIscsiPortalInfo portalInfo = new NAS.StructIscsiPortalInfo();
            reader.ReadToFollowing("bServiceEnable");
            portalInfo.bServiceEnable = NasCGI.ConvertBoolString(reader.ReadString());
            reader.ReadToFollowing("servicePort");
            portalInfo.servicePort = int.Parse(reader.ReadString());
            reader.ReadToFollowing("bISNSEnable");
            portalInfo.bISNSEnable = NasCGI.ConvertBoolString(reader.ReadString());
            // As in GetIscsiPortalInfo, the iSNS address is looked for only when iSNS is enabled.
            if (portalInfo.bISNSEnable)
            {
                reader.ReadToFollowing("ISNSIP");
                portalInfo.ISNSIP = reader.ReadString();
            }
            reader.ReadToFollowing("targetIQNPrefix");
            portalInfo.targetIQNPrefix = reader.ReadString();
            reader.ReadToFollowing("targetIQNPostfix");
            portalInfo.targetIQNPostfix = reader.ReadString();

            reader.ReadToFollowing("VolumeList");
            portalInfo.volList = new List<NAS.StructVolInfo>();
            // The using block disposes the volume subtree reader, which moves the caller's reader
            // to the end of VolumeList.
            using (XmlReader volReader = reader.ReadSubtree())
            {
                while (volReader.ReadToFollowing("volumeInfo"))
                {
                    NAS.StructVolInfo vol = new NAS.StructVolInfo();
                    volReader.ReadToFollowing("volumeName");
                    vol.volName = volReader.ReadString();
                    volReader.ReadToFollowing("volumePath");
                    vol.volPath = volReader.ReadString();
                    volReader.ReadToFollowing("volumeSize");
                    vol.volSize = NasCGI.FormatToByte(volReader.ReadString());
                    volReader.ReadToFollowing("vol_no");
                    vol.volNo = int.Parse(volReader.ReadString());
                    portalInfo.volList.Add(vol);
                }
            }
            return portalInfo;
        }

        public override NAS.StructIscsiAllInfo GetIscsiAllInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            if (cacheUsed && _nas.IscsiAllInfo != null) { return _nas.IscsiAllInfo; }

            try
            {
                // get_all is sent in the body with an empty query; a null reader means PostCgi has
                // already failed and nothing more is parsed.
                using (XmlReader reader = PostCgi("/cgi-bin/disk/iscsi_portal_setting.cgi", "", "func=get_all", timeout))
                {
                    if (reader == null)
                        return null;

                    NAS.StructIscsiAllInfo iscsiAllInfo = new NAS.StructIscsiAllInfo();

                    // ReadToNextSibling searches only among the siblings of the reader's current
                    // node, so the four sections must appear at that level and in this order:
                    // iSCSIPortal, iSCSITargetList, iSCSILUNList, targetACL.
                    reader.ReadToNextSibling("iSCSIPortal");
                    // Each section is read through its own subtree reader and disposed before the
                    // next sibling search, which leaves the outer reader at the end of the section
                    // just read.
                    using (XmlReader portalReader = reader.ReadSubtree())
                    {
                        iscsiAllInfo.iscsiPortalInfo = ReadPortalInfo(portalReader);
                    }

                    reader.ReadToNextSibling("iSCSITargetList");
                    iscsiAllInfo.targetInfoList = new List<NAS.StructTargetWithLunIDListSummary>();
                    using (XmlReader listReader = reader.ReadSubtree())
                    {
                        // Each targetInfo gets new, empty host and LUN lists, so a target with no
                        // LUNIndex elements still has non-null lists.
                        while (listReader.ReadToFollowing("targetInfo"))
                        {
                            NAS.StructTargetWithLunIDListSummary targetInfo = new NAS.StructTargetWithLunIDListSummary();
                            targetInfo.ConnectedHostList = new List<NAS.StructIscsiConnectHost>();
                            targetInfo.lunIDList = new List<string>();
                            // Here fields are matched by element name instead of by position, so
                            // they may come in any order and unknown elements are ignored.
                            using (XmlReader targetReader = listReader.ReadSubtree())
                            {
                                // Read walks every node, and ReadString moves the reader past the
                                // element it reads; the next Read then carries on from the
                                // following node.
                                while (targetReader.Read())
                                {
                                    if (targetReader.NodeType != XmlNodeType.Element)
                                        continue;
                                    switch (targetReader.Name)
                                    {
                                        case "targetIndex":
                                            targetInfo.target.targetIndex = int.Parse(targetReader.ReadString());
                                            break;
                                        case "targetName":
                                            targetInfo.target.targetName = targetReader.ReadString();
                                            break;
                                        case "targetIQN":
                                            targetInfo.target.activeSCA = targetReader.GetAttribute("active") == "1" ? 1 : 0;
                                            targetInfo.target.targetIqn = targetReader.ReadString();
                                            break;
                                        case "targetIQN_scb":
                                            targetInfo.target.activeSCB = targetReader.GetAttribute("active") == "1" ? 1 : 0;
                                            targetInfo.target.targetIqn_scb = targetReader.ReadString();
                                            break;
                                        case "targetAlias":
                                            targetInfo.target.targetAlias = targetReader.ReadString();
                                            break;
                                        case "targetStatus":
                                            targetInfo.target.targetStatus = int.Parse(targetReader.ReadString());
                                            break;
                                        case "target_owner":
                                            targetInfo.target.targetOwner = targetReader.ReadString();
                                            break;
                                        // A LUNIndex at any depth under the target is added, so
                                        // the LUN indexes of a nested list end up in lunIDList.
                                        case "LUNIndex":
                                            targetInfo.lunIDList.Add(targetReader.ReadString());
                                            break;
                                    }
                                }
                            }
                            iscsiAllInfo.targetInfoList.Add(targetInfo);
                        }
                    }

                    // LUN entries are handed one by one as subtrees to the StructLunInfo
                    // constructor to parse.
                    reader.ReadToNextSibling("iSCSILUNList");
                    iscsiAllInfo.lunInfoList = new List<NAS.StructLunInfo>();
                    using (XmlReader listReader = reader.ReadSubtree())
                    {
                        while (listReader.ReadToFollowing("LUNInfo"))
                        {
                            iscsiAllInfo.lunInfoList.Add(new NAS.StructLunInfo(listReader.ReadSubtree()));
                        }
                    }

                    // The ACL section is read last because its rows refer to targets by index and
                    // need targetInfoList to be complete.
                    reader.ReadToNextSibling("targetACL");
                    using (XmlReader aclReader = reader.ReadSubtree())
                    {
                        while (aclReader.ReadToFollowing("row"))
                        {
                            using (XmlReader rowReader = aclReader.ReadSubtree())
                            {
                                // The row's targetIndex must come before its initiatorIQN
                                // elements, because the forward-only reader has to know the target
                                // before it adds any IQN.
                                rowReader.ReadToFollowing("targetIndex");
                                int targetIndex = rowReader.ReadElementContentAsInt();
                                // Rows are matched to targets by the parsed targetIndex value. For
                                // example, a row with targetIndex 2 adds its initiators to the
                                // entry whose target.targetIndex is 2.
                                NAS.StructTargetWithLunIDListSummary targetInfo = iscsiAllInfo.targetInfoList.Find(t => t.target.targetIndex == targetIndex);
                                // An ACL row for a target that is not in the list throws; the
                                // catch below turns that into a null result, and the cache keeps
                                // its earlier value.
                                if (targetInfo == null)
                                    throw new Exception(string.Format("Cannot find target({0}) in targetACL.", targetIndex));

                                // Every initiatorIQN in the row is added to the matched target's
                                // acl list, so a target can collect initiators from several rows.
                                while (rowReader.ReadToFollowing("initiatorIQN"))
                                {
                                    targetInfo.target.acl.Add(rowReader.ReadElementContentAsString());
                                }
                            }
                        }
                    }

                    _resultCode = 0;
                    _resultMsg = "n/a";
                    // The combined result is cached as a whole only after all four sections have
                    // parsed.
                    _nas.IscsiAllInfo = iscsiAllInfo;
                    return _nas.IscsiAllInfo;
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();
                return null;
            }
        }

        #endregion

        #region Initiators (ACL)

        public override void AddTargetInit(int targetIndex, string initIqn, string initAlias, int chap, string chapName,
            string chapSecret, int mChap, string mChapName, string mChapSecret, int timeout = DEFAULT_TIMEOUT)
        {
            try
            {
                // The target's IQN is fetched fresh, not from the cache, because AddInit
                // identifies the target by IQN while this overload is given an index.
                NAS.StructTargetInfo targetInfo = this.GetTargetInfo(targetIndex, false, timeout);
                if (targetInfo == null)
                {
                    _resultCode = ERROR_ISCSI_GET_TARGET_INFO;
                    // GetTargetInfo's own message is kept as the details, but the code is replaced
                    // by ERROR_ISCSI_GET_TARGET_INFO.
                    _resultMsg = string.Concat("Fail to get target information. Details: ", _resultMsg);
                    return;
                }

                // AddInit sets its own result fields; on failure they are replaced by
                // ERROR_ISCSI_ADD_INIT_IQN with AddInit's message as the details.
                bool addInitRtn = AddInit(targetInfo.Iqn, initIqn, initAlias, chap, chapName, chapSecret, mChap, mChapName, mChapSecret, timeout);
                if (!addInitRtn)
                {
                    _resultCode = ERROR_ISCSI_ADD_INIT_IQN;
                    _resultMsg = string.Concat("Fail to add the initiator IQN. Details: ", _resultMsg);
                    return;
                }
                _resultCode = 0;
                _resultMsg = "n/a";
            }
            catch (Exception e)
            {
                _log.Error(e.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "unknow error";
            }
            
        }

        public override void AddTargetInit(string targetIqn, string initIqn,
            string initAlias, int chap, string chapName, string chapSecret, int mChap, string mChapName, string mChapSecret, int timeout = DEFAULT_TIMEOUT)
        {
            try
            {
                // This overload skips the index lookup and passes the caller's IQN straight to
                // AddInit.
                bool addInitRtn = AddInit(targetIqn, initIqn, initAlias, chap, chapName, chapSecret, mChap, mChapName, mChapSecret, timeout);

                if (!addInitRtn)
                {
                    _resultCode = ERROR_ISCSI_ADD_INIT_IQN;
                    _resultMsg = "Fail to add the initiator IQN. Details: " + _resultMsg;
                    return;
                }
                _resultCode = 0;
                _resultMsg = "n/a";
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "unknow error";
            }

        }

        public override bool AddInit(string targetIqn, string initIqn, string initAlias, int chap, string chapName,
            string chapSecret, int mChap, string mChapName, string mChapSecret,
            int timeout = DEFAULT_TIMEOUT)
        {
            HttpWebResponse resp = null;
            XmlReader reader = null;

            try
            {
                // Every string value is URL-encoded so that characters such as '&' or '=' in names
                // or CHAP secrets cannot split the form fields; the two CHAP flags are sent as the
                // integers given.
                String args = String.Format("targetIQN={0}&initiatorIQN={1}&initiatorAlias={2}&bCHAPEnable={3}&" +
                                            "CHAPUserName={4}&CHAPPasswd={5}&" +
                                            "bMutualCHAPEnable={6}&mutualCHAPUserName={7}&mutualCHAPPasswd={8}",
                    WebUtility.UrlEncode(targetIqn), WebUtility.UrlEncode(initIqn), WebUtility.UrlEncode(initAlias), chap,
                    WebUtility.UrlEncode(chapName), WebUtility.UrlEncode(chapSecret),
                    mChap, WebUtility.UrlEncode(mChapName), WebUtility.UrlEncode(mChapSecret));

                // Sent to the target-setting CGI with func=add_init in the query and the initiator
                // fields in the body.
                resp = GetResponseByPost("/cgi-bin/disk/iscsi_target_setting.cgi", "func=add_init", args, timeout);

                if (resp == null)
                {
                    _resultCode = NasCGI.ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return false;
                }

                reader = XmlReader.Create(resp.GetResponseStream());

                //Auth check, try login if it's false
                reader.ReadToFollowing("authPassed");
                if (reader.ReadString() != "1")
                {
                    resp.Close();
                    resp = null;
                    // The login in this method uses NasCGI.DEFAULT_TIMEOUT, while the retried
                    // AddInit keeps the caller's timeout.
                    if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT) != null)
                    {
                        return AddInit(targetIqn, initIqn, initAlias, chap, chapName, chapSecret, mChap, mChapName,
                            mChapSecret, timeout);
                    }
                    return false;
                }

                //Result
                reader.ReadToFollowing("result");
                // Any result other than "0" is a failure; the response is closed and nulled here,
                // so the finally block only closes the reader.
                if (reader.ReadString() != "0")
                {
                    resp.Close();
                    resp = null;

                    _resultCode = ERROR_ISCSI_ADD_INIT_IQN;
                    _resultMsg = "Fail to add the initiator.";
                    return false;
                }

                _resultCode = 0;
                _resultMsg = "n/a";
                return true;
            }
            catch (Exception e)
            {
                _log.Error(e.ToString());

                _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                _resultMsg = "unknow error";
                return false;
            }
            finally
            {
                if (reader != null) reader.Close();
                if (resp != null) resp.Close();
            }
        }

        public override void EditTargetInit(string targetIqn, string initIqn, int chap, string chapName, string chapSecret,
            int mChap, string mChapName, string mChapSecret, int timeout = DEFAULT_TIMEOUT)
        {
            // A fresh target list is used to turn the IQN into the index that edit_init expects;
            // if the list fails, the method returns with the result fields GetTargetList set.
            List<NAS.StructTargetSummary> targets = GetTargetList(false, DEFAULT_TIMEOUT);
            if (targets == null)
                return;
            // Matching is exact on targetIqn; the IQN of the second controller (targetIqn_scb) is
            // not searched.
            NAS.StructTargetSummary target = targets.Find(t => t.targetIqn == targetIqn);
            if (target == null)
            {
                _resultCode = ERROR_ISCSI_ADD_INIT_IQN;
                _resultMsg = "Fail to edit the initiator IQN.";
                return;
            }
            int targetIndex = (target == null) ? -1 : target.targetIndex;

            // The CHAP names and secrets are URL-encoded; targetIndex and the flags are numbers,
            // and initIqn is inserted as given.
            string postData = string.Format("targetIndex={0}&initiatorIQN={1}&bCHAPEnable={2}&" +
                                            "CHAPUserName={3}&CHAPPasswd={4}&" +
                                            "bMutualCHAPEnable={5}&mutualCHAPUserName={6}&mutualCHAPPasswd={7}",
                targetIndex, initIqn, chap, WebUtility.UrlEncode(chapName), WebUtility.UrlEncode(chapSecret),
                mChap, WebUtility.UrlEncode(mChapName), WebUtility.UrlEncode(mChapSecret));
            // PostSetting receives the error code and message to use on failure and the message to
            // use on success.
            PostSetting("/cgi-bin/disk/iscsi_target_setting.cgi", "func=edit_init", postData, timeout,
                ERROR_ISCSI_ADD_INIT_IQN, "Fail to edit the initiator IQN.", "n/a");
        }

        public override bool DeleteIscsiAcl(string targetIQN, string initiatorIQN, int timeout = DEFAULT_TIMEOUT)
        {
            HttpWebResponse response = null;
            XmlReader reader = null;

            try
            {
                // The target and initiator IQNs are put into the query string as given.
                string cgiApiArg = string.Format("func=remove_init&targetIQN={0}&initiatorIQN={1}", targetIQN, initiatorIQN);
                response = GetResponseByPost("/cgi-bin/disk/iscsi_target_setting.cgi", cgiApiArg, timeout);
                if (response == null)
                {
                    _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return false;
                }

                reader = XmlReader.Create(response.GetResponseStream());

                reader.ReadToFollowing("authPassed");
                if (reader.ReadString() != "1")
                {
                    response.Close();
                    response = null;

                    // After a successful login the retry keeps the caller's timeout, but the login
                    // itself uses DEFAULT_TIMEOUT.
                    if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT) != null)
                    {
                        return DeleteIscsiAcl(targetIQN, initiatorIQN, timeout);
                    }
                    else
                    {
                        return false;
                    }
                }

                // Only a result of "0" means the ACL entry was removed.
                reader.ReadToFollowing("result");
                if (reader.ReadString() != "0")
                {
                    _resultCode = ERROR_ISCSI_DELETE_ACL;
                    _resultMsg = "delete the iSCSI ACL failed!!";
                    return false;
                }
                else
                {
                    _resultCode = 0;
                    _resultMsg = "success to delete iSCSI the ACL!";
                    return true;
                }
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

        #endregion

        #region LUNs

        public override NAS.StructCreateLun CreateBlockBasedLun(int lunAllocatedType, string lunName, int lunCapacity, string poolID, string sectorSize, int timeout = DEFAULT_TIMEOUT)
        {
            // The LUN name is used both as LUNName and as LUNPath through the repeated {1}; for
            // example lunName "lun1", capacity 10, pool "1", sector "4096" gives
            // "LUNThinAllocate=...&LUNName=lun1&LUNPath=lun1&LUNCapacity=10&poolID=1&LUNSectorSize=4096&..."
            // with FileIO=no. The LUN is not mapped to a target, so AddLun is told not to wait.
            return AddLun(string.Format("LUNThinAllocate={0}&LUNName={1}&LUNPath={1}&LUNCapacity={2}&poolID={3}&LUNSectorSize={4}&lv_threshold=80&lv_ifssd=no&FileIO=no",
                lunAllocatedType, lunName, lunCapacity, poolID, sectorSize), false, timeout);
        }

        public override NAS.StructCreateLun CreateFileBasedLun(int lunAllocatedType, string lunName, int lunCapacity, string lunPath, int timeout = DEFAULT_TIMEOUT)
        {
            // A file-based LUN takes a caller-given path, always uses a 512-byte sector size and
            // sets FileIO=yes.
            return AddLun(string.Format("LUNThinAllocate={0}&LUNName={1}&LUNPath={2}&LUNCapacity={3}&LUNSectorSize=512&FileIO=yes",
                lunAllocatedType, lunName, lunPath, lunCapacity), false, timeout);
        }

        public override NAS.StructCreateLun CreateBlockBasedLunOnTarget(int lunAllocatedType, string lunName, int lunCapacity, string poolID, int targetIndex, int ssdCache, int compress, int dedup, int timeout = DEFAULT_TIMEOUT)
        {
            HttpWebResponse response = null;
            XmlReader reader = null;
            NAS.StructCreateLun createLuninfo = new NAS.StructCreateLun();

            try
            {
                // Block-based LUNs created on a target always use 512-byte sectors. ssdCache 1
                // becomes lv_ifssd=yes and any other value becomes no, while compress and dedup
                // are sent as the integers given.
                string cgiApiArg2 = string.Format("LUNThinAllocate={0}&LUNName={1}&LUNPath={1}&LUNCapacity={2}&poolID={3}&targetIndex={4}&LUNSectorSize=512&lv_threshold=80&lv_ifssd={5}&FileIO=no&compression={6}&dedup={7}", 
                    lunAllocatedType, lunName, lunCapacity, poolID, targetIndex, ssdCache == 1 ? "yes" : "no", compress, dedup);

                response = GetResponseByPost("/cgi-bin/disk/iscsi_lun_setting.cgi", "func=add_lun", cgiApiArg2, timeout);
                if (response == null)
                {
                    _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return null;
                }

                reader = XmlReader.Create(response.GetResponseStream());

                reader.ReadToFollowing("authPassed");
                if (reader.ReadString() != "1")
                {
                    response.Close();
                    response = null;

                    if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT) != null)
                    {
                        // The retry after login passes every original argument again, including
                        // the caller's timeout.
                        return CreateBlockBasedLunOnTarget(lunAllocatedType, lunName, lunCapacity, poolID, targetIndex, ssdCache, compress, dedup, timeout);
                    }
                    else
                    {
                        return null;
                    }
                }
                
                reader.ReadToFollowing("result");

                // The result element holds the new LUN's index; a non-numeric value makes
                // Int32.Parse throw and is reported as an unknown error.
                createLuninfo.lunIndex = Int32.Parse(reader.ReadString());
                if (createLuninfo.lunIndex < 0)
                {
                    _resultCode = ERROR_ISCSI_LUN_INDEX;
                    _resultMsg = "error LUN index.";
                    return null;
                }
                else
                {
                    // A created LUN is only reported as successful once WaitLunMapped confirms the
                    // mapping within DEFAULT_TIMEOUT; otherwise null is returned with the result
                    // fields WaitLunMapped left.
                    if (!WaitLunMapped(createLuninfo.lunIndex, DEFAULT_TIMEOUT))
                        return null;
                    _resultCode = 0;
                    _resultMsg = "n/a";

                    _nas.CreateLunResult = createLuninfo;

                    return _nas.CreateLunResult;
                }

            }
            catch (Exception)
            {
                _resultCode = ERROR_MISC_UNKNOWN;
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

        public override NAS.StructCreateLun CreateFileBasedLunOnTarget(int lunAllocatedType, string lunName, int lunCapacity, string lunPath, int targetIndex, int timeout = DEFAULT_TIMEOUT)
        {
            // Passes targetIndex in the form data and asks AddLun to wait for the mapping, unlike
            // the two creators above that make a LUN with no target.
            return AddLun(string.Format("LUNThinAllocate={0}&LUNName={1}&LUNPath={2}&LUNCapacity={3}&targetIndex={4}&LUNSectorSize=512&FileIO=yes",
                lunAllocatedType, lunName, lunPath, lunCapacity, targetIndex), true, timeout);
        }

        // add_lun answers the new LUN's index; a LUN created on a target is waited for until it is mapped.
        private NAS.StructCreateLun AddLun(string lunParams, bool waitMapped, int timeout)
        {
            try
            {
                NAS.StructCreateLun createLun = new NAS.StructCreateLun();
                // All LUN creators share the add_lun request; only the form data built by each
                // caller differs.
                using (XmlReader reader = PostCgi("/cgi-bin/disk/iscsi_lun_setting.cgi", "func=add_lun", lunParams, timeout))
                {
                    if (reader == null)
                        return null;

                    reader.ReadToFollowing("result");
                    // The reader is disposed as soon as the index has been read, before the range
                    // check and any wait for the mapping.
                    createLun.lunIndex = int.Parse(reader.ReadString());
                }
                if (createLun.lunIndex < 0)
                {
                    _resultCode = ERROR_ISCSI_LUN_INDEX;
                    _resultMsg = "error LUN index.";
                    return null;
                }
                // Waiting uses DEFAULT_TIMEOUT, not the timeout passed for the creation request.
                if (waitMapped && !WaitLunMapped(createLun.lunIndex, DEFAULT_TIMEOUT))
                    return null;

                _resultCode = 0;
                _resultMsg = "n/a";
                _nas.CreateLunResult = createLun;
                return _nas.CreateLunResult;
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "unknow error";
                return null;
            }
        }

        public override NAS.StructMapLuntoTarget MapLuntoTarget(int lunIndex, int targetIndex, int timeout = DEFAULT_TIMEOUT)
        {
            try
            {
                // Mapping goes to the target-setting CGI's add_lun, not to the LUN-setting CGI's
                // add_lun that creates LUNs.
                using (XmlReader reader = PostCgi("/cgi-bin/disk/iscsi_target_setting.cgi", "func=add_lun",
                    string.Format("LUNIndex={0}&targetIndex={1}", lunIndex, targetIndex), timeout))
                {
                    if (reader == null)
                        return null;

                    NAS.StructMapLuntoTarget result = new NAS.StructMapLuntoTarget();
                    reader.ReadToFollowing("result");
                    // The integer in the result element is stored as lunNumber and also kept in
                    // _nas.MapLuntoTargetResult.
                    result.lunNumber = int.Parse(reader.ReadString());

                    _resultCode = 0;
                    _resultMsg = "n/a";
                    _nas.MapLuntoTargetResult = result;
                    return _nas.MapLuntoTargetResult;
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "Unknow Error";
                return null;
            }
        }

        public override void UnmapLunFromTarget(int lunIndex, int targetIndex, int timeout = DEFAULT_TIMEOUT)
        {
            // Unmapping sends LUNEnable=0 together with the LUN and target indexes to remove_lun.
            PostSetting("/cgi-bin/disk/iscsi_target_setting.cgi", "func=remove_lun",
                string.Format("LUNIndex={0}&targetIndex={1}&LUNEnable=0", lunIndex, targetIndex), timeout,
                ERROR_ISCSI_UNMAP_LUN, "Unmap iscsi lun fail", "n/a");
        }

        public override List<NAS.StructLunInfo> GetLunList(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            // Returns the cached list only if one has been stored; a failed fetch never clears it.
            if (cacheUsed && _nas.LunList != null)
                return _nas.LunList;

            try
            {
                string reqUrl = "/cgi-bin/disk/iscsi_portal_setting.cgi";
                string func = "func=extra_get";
                string data = "lunList=1";

                // The using blocks release the response and the reader on every return path, so no
                // finally block is needed here.
                using (HttpWebResponse resp = GetResponseByPost(reqUrl, func, data, timeout))
                {

                    if (resp == null)
                    {
                        _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                        _resultMsg = "null response of request.";
                        return null;
                    }

                    using (XmlReader reader = XmlReader.Create(resp.GetResponseStream()))
                    {
                        reader.ReadToFollowing("authPassed");
                        if (reader.ReadString() != "1")
                        {
                            // On a successful login the whole method is called again with the
                            // caller's cacheUsed and timeout.
                            if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT) != null)
                                return GetLunList(cacheUsed, timeout);
                            return null;
                        }
                        else
                        {
                            List<NAS.StructLunInfo> lunList = new List<NAS.StructLunInfo>();

                            // Each LUNInfo subtree under iSCSILUNList becomes one StructLunInfo.
                            reader.ReadToFollowing("iSCSILUNList");
                            using (XmlReader listReader = reader.ReadSubtree())
                            {
                                while (listReader.ReadToFollowing("LUNInfo"))
                                {
                                    lunList.Add(new NAS.StructLunInfo(listReader.ReadSubtree()));
                                }
                            }
                            _resultCode = 0;
                            _resultMsg = "n/a";

                            _nas.LunList = lunList;
                            return _nas.LunList;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "Unknown Error";
            }
            return null;
        }

        public override NAS.StructLunInfo GetLunInfo(int lunIndex, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            // Only one LUN is cached at a time, and it is reused only when its Index equals the
            // requested one; fetching another LUN replaces it.
            if (cacheUsed && _nas.LunInfo != null && _nas.LunInfo.Index == lunIndex)
                return _nas.LunInfo;

            try
            {
                string reqUrl = "/cgi-bin/disk/iscsi_portal_setting.cgi";
                string func = "func=extra_get";
                // lun_info=1 together with lunID asks extra_get for the details of a single LUN.
                string data = "lun_info=1&lunID=" + lunIndex.ToString();

                using (HttpWebResponse resp = GetResponseByPost(reqUrl, func, data, timeout))
                {
                    if (resp == null)
                    {
                        _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                        _resultMsg = "null response of request.";
                        return null;
                    }

                    using (XmlReader reader = XmlReader.Create(resp.GetResponseStream()))
                    {
                        reader.ReadToFollowing("authPassed");
                        if (reader.ReadString() != "1")
                        {
                            if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT) != null)
                                return GetLunInfo(lunIndex, cacheUsed, timeout);
                            return null;
                        }
                        else
                        {
                            // A reply without any LUNInfo element is reported as
                            // ERROR_ISCSI_LUN_NOT_FOUND and leaves the cached LUN unchanged.
                            if (!reader.ReadToFollowing("LUNInfo"))
                            {
                                _resultCode = ERROR_ISCSI_LUN_NOT_FOUND;
                                _resultMsg = "LUN: " + lunIndex.ToString() + " is not found.";
                                return null;
                            }

                            // The single-LUN cache is overwritten on every successful fetch, even
                            // when cacheUsed was false.
                            _nas.LunInfo = new NAS.StructLunInfo(reader.ReadSubtree());

                            _resultCode = 0;
                            _resultMsg = "n/a";

                            return _nas.LunInfo;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();
            }
            return null;
        }

        public override void EditIscsiLunStatus(int lunIndex, int targetIndex, bool lunEnable, int timeout = DEFAULT_TIMEOUT)
        {
            // true is sent as LUNEnable=1 and false as 0; the request goes to the target-setting
            // CGI because it changes the LUN's state on that target.
            PostSetting("/cgi-bin/disk/iscsi_target_setting.cgi", "func=edit_lun",
                string.Format("LUNIndex={0}&targetIndex={1}&LUNEnable={2}", lunIndex, targetIndex, lunEnable ? 1 : 0), timeout,
                ERROR_ISCSI_EDIT_LUN_STATUS, "Edit iscsi lun status fail", "n/a");
        }

        public override void EditIscsiLunCapacity(string lunName, double lunCapacity, int lunIndex, string lunPath, int lunStatus,
            int lunThinAllocate, string editLunUnitSelector = "GB", int timeout = DEFAULT_TIMEOUT)
        {
            // InvariantCulture makes the double capacity format with a dot, so 1.5 is sent as
            // "1.5" on every system culture; the unit defaults to "GB".
            string postData = string.Format(CultureInfo.InvariantCulture, "LUNName={0}&LUNCapacity={1}&LUNIndex={2}&LUNPath={3}&LUNStatus={4}&LUNThinAllocate={5}&edit_lun_unitSelector={6}",
                lunName, lunCapacity, lunIndex, lunPath, lunStatus, lunThinAllocate, editLunUnitSelector);
            PostSetting("/cgi-bin/disk/iscsi_lun_setting.cgi", "func=edit_lun", postData, timeout,
                ERROR_ISCSI_EDIT_LUN_CAPACITY, "Edit iscsi lun capacity fail", "n/a");
        }

        public override bool DeleteIscsiLun(int lunIndex, int timeout = DEFAULT_TIMEOUT)
        {
            HttpWebResponse response = null;
            XmlReader reader = null;

            try
            {
                // A negative LUN index is rejected before any request is sent.
                if (lunIndex < 0)
                {
                    _resultCode = ERROR_MISC_INVALID_OPERATION;
                    _resultMsg = "lunIndex error: " + lunIndex.ToString();
                    return false;
                }

                // run_background=1 is added to the removal query, and success is then also checked
                // through ComfirmToDelete below.
                response = GetResponseByPost("/cgi-bin/disk/iscsi_lun_setting.cgi", "func=remove_lun&LUNIndex=" + lunIndex.ToString() + "&run_background=1", timeout);
                if (response == null)
                {
                    _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return false;
                }

                reader = XmlReader.Create(response.GetResponseStream());

                reader.ReadToFollowing("authPassed");
                if (reader.ReadString() != "1")
                {
                    response.Close();
                    response = null;

                    if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT) != null)
                    {
                        return DeleteIscsiLun(lunIndex, DEFAULT_TIMEOUT);
                    }
                    else
                    {
                        return false;
                    }
                }

                reader.ReadToFollowing("result");
                // A non-zero result fails at once; only a result of "0" goes on to the
                // confirmation step.
                if (reader.ReadString() != "0")
                {
                    _resultCode = ERROR_ISCSI_DELETE_LUN;
                    _resultMsg = "delete the LUN failed!!";
                    return false;
                }
                else
                {
                    // Success requires both the "0" result and a true answer from ComfirmToDelete
                    // for this index; if the confirmation fails, the same delete error code and
                    // message are reported.
                    if (!ComfirmToDelete(lunIndex.ToString()))
                    {
                        _resultCode = ERROR_ISCSI_DELETE_LUN;
                        _resultMsg = "delete the LUN failed!!";
                        return false;
                    }
                    else
                    {
                        _resultCode = 0;
                        _resultMsg = "success to delete the LUN!";
                        return true;
                    }
                }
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

        #endregion
    }
}
