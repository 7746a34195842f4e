/*
 * Reads storage model limits, snapshot-sync jobs and the full iSCSI configuration from the NAS CGI
 * endpoints, and edits initiator settings on a target. Each query posts a func= request and reads
 * the XML reply with a forward-only XmlReader. An authPassed value other than "1" is treated as an
 * expired session: the method calls Login once, re-runs itself with _esReloginRetry set, and
 * clears the flag in a finally block. Outcomes are reported through the shared _resultCode and
 * _resultMsg fields, with 0 and "n/a" on success, and model limits and iSCSI info are cached on
 * _nas. VolHasSyncJob builds on GetSyncJobList, GetSyncNaaList on GetLunList, and EditTargetInit
 * on GetTargetList and EditInit.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;

namespace ZENRATEC.RemoteAPI.Nas
{
    internal partial class NasCgiEsV111 : NasCgiTsSmbV420
    {
        /// <summary>
        /// One-shot re-login guard shared by every method in this file. While a retried call runs
        /// it is true, so a second authentication failure returns null instead of logging in and
        /// recursing again. Each retry resets it in a finally block, even when the retried call
        /// throws.
        /// </summary>
        private bool _esReloginRetry = false;

        /// <summary>
        /// Returns the cached limits when cacheUsed is true and a previous call stored them;
        /// otherwise it queries disk_manage.cgi. Passing false both refreshes and overwrites
        /// _nas.ModelLimit on success. Returns null on a null response, on an authentication
        /// failure that one re-login cannot fix, or on any parse error.
        /// </summary>
        public override NAS.StructModelLimit GetModelLimit(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            if (cacheUsed && _nas.ModelLimit != null)
                return _nas.ModelLimit;

            HttpWebResponse resp = null;
            XmlReader reader = null;
            NAS.StructModelLimit modelLimit = new NAS.StructModelLimit();

            try
            {
                string data = "";
                resp = GetResponseByPost("/cgi-bin/disk/disk_manage.cgi", "func=model_get_limitation", data, timeout);
                if (resp == null)
                {
                    _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return null;
                }
                reader = XmlReader.Create(resp.GetResponseStream());
                // The session check comes first; no limit is read unless authPassed is "1".
                reader.ReadToFollowing("authPassed");
                if (reader.ReadString() != "1")
                {
                    // The response is closed and nulled before the retry so the finally block does
                    // not close it a second time; the recursive call opens its own response.
                    resp.Close();
                    resp = null;
                    // The flag is false on the first pass and true inside the retried call, so at
                    // most one login happens. A null Login result ends in null here, and the
                    // retried call's own null is returned as is.
                    if (!_esReloginRetry && Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT) != null)
                    {
                        _esReloginRetry = true;
                        try { return GetModelLimit(cacheUsed, timeout); }
                        finally { _esReloginRetry = false; }
                    }
                    return null;
                }
                else
                {
                    //MAX_DISK_NUM_PER_RAID5
                    reader.ReadToFollowing("MAX_DISK_NUM_PER_RAID5");
                    // ReadToFollowing only moves forward, so these tags must appear in the reply
                    // in the order they are read here. If one is missing or out of order, the
                    // reader runs to the end, the parse that follows throws, and the catch returns
                    // null without touching the cache.
                    modelLimit.maxDiskNumPerRaid5 = int.Parse(reader.ReadString());
                    //MAX_RAID_PER_POOL
                    reader.ReadToFollowing("MAX_RAID_PER_POOL");
                    modelLimit.maxRaidPerPool = int.Parse(reader.ReadString());
                    //MAX_POOL_NUM
                    reader.ReadToFollowing("MAX_POOL_NUM");
                    modelLimit.maxPoolNum = int.Parse(reader.ReadString());
                    //MAX_POOL_SIZE
                    reader.ReadToFollowing("MAX_POOL_SIZE");
                    // Size tags are converted with NasCGI.FormatToByte instead of int.Parse.
                    modelLimit.maxPoolSize = NasCGI.FormatToByte(reader.ReadString());
                    //MAX_VOLUME_NUM
                    reader.ReadToFollowing("MAX_VOLUME_NUM");
                    modelLimit.maxVolNum = int.Parse(reader.ReadString());
                    //MAX_VOLUME_SIZE
                    reader.ReadToFollowing("MAX_VOLUME_SIZE");
                    modelLimit.maxVolSize = NasCGI.FormatToByte(reader.ReadString());
                    //MIN_VOLUME_SIZE
                    reader.ReadToFollowing("MIN_VOLUME_SIZE");
                    modelLimit.minVolSize = NasCGI.FormatToByte(reader.ReadString());
                    //IS_CACHE_VOLUME_SUPPORT
                    reader.ReadToFollowing("IS_CACHE_VOLUME_SUPPORT");
                    modelLimit.cacheVolSupport = int.Parse(reader.ReadString());
                    //MAX_CACHE_VOLUME_SIZE
                    reader.ReadToFollowing("MAX_CACHE_VOLUME_SIZE");
                    modelLimit.maxCacheVolSize = NasCGI.FormatToByte(reader.ReadString());
                    //MIN_CACHE_VOLUME_SIZE
                    reader.ReadToFollowing("MIN_CACHE_VOLUME_SIZE");
                    modelLimit.minCacheVolSize = NasCGI.FormatToByte(reader.ReadString());
                    //SAMBA4_SUPPORT
                    reader.ReadToFollowing("SAMBA4_SUPPORT");
                    // Any text other than "1", including a missing tag, gives false here rather
                    // than an exception.
                    modelLimit.isSambaA4Support = reader.ReadString() == "1" ? true : false;
                    //FILE_BASED_SUPPORT
                    reader.ReadToFollowing("FILE_BASED_SUPPORT");
                    // FILE_BASED_SUPPORT is the last value taken from the reply. The
                    // flexible-volume and snapshot flags after it are set to true without
                    // consulting the response.
                    modelLimit.fileBasedSupport = int.Parse(reader.ReadString());
                    //FLEXIBLE_VOLUME_SUPPORT
                    modelLimit.isFlexibleVolumeSupport = true;
                    //SNAPSHOT_SUPPORT
                    modelLimit.isSnapshotSupport = true;

                    _resultCode = 0;
                    _resultMsg = "n/a";

                    // The cache is written only after every tag parsed, so a failed call leaves
                    // earlier cached limits in place.
                    _nas.ModelLimit = modelLimit;
                    return _nas.ModelLimit;
                }
            }
            catch (Exception ex)
            {
                // The full exception goes to the log, while callers see only ERROR_MISC_UNKNOWN
                // and a fixed message.
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "unknow error";
                return null;
            }
            finally
            {
                // Runs on every path, including the early returns. On the re-login path resp is
                // already null, so it is not closed twice.
                if (reader != null)
                    reader.Close();
                if (resp != null)
                    resp.Close();
            }

        }


        /// <summary>
        /// Takes the third '/'-separated segment of path and reports whether any sync job's source
        /// drive equals it exactly. Example: "/share/Vol1/dir" splits into "", "share", "Vol1",
        /// "dir", so "Vol1" is compared. A path with fewer than two '/' characters makes the index
        /// throw, and nothing here catches it.
        /// </summary>
        public override bool VolHasSyncJob(string path, int timeout = DEFAULT_TIMEOUT)
        {
            var syncJobList = GetSyncJobList(DEFAULT_TIMEOUT);
            // An unreadable job list returns false, the same as "no job", but _resultCode and
            // _resultMsg keep the error GetSyncJobList set.
            if (syncJobList == null)
                return false;

            var volume = path.Split('/')[2];
            bool hasSyncJob = false;

            foreach (var item in syncJobList)
            {
                if (item.Equals(volume))
                {
                    hasSyncJob = true;
                }
            }
            _resultCode = 0;
            _resultMsg = "n/a";

            return hasSyncJob;
        }

        /// <summary>
        /// Posts job_status to snap_sync.cgi and returns the src_drive text of each job, in reply
        /// order and with duplicates kept. A reply with no job elements gives an empty list. Null
        /// means a null response, an unrecoverable authentication failure or an exception, told
        /// apart by _resultCode.
        /// </summary>
        public override List<string> GetSyncJobList(int timeout = DEFAULT_TIMEOUT)
        {
            HttpWebResponse resp = null;
            XmlReader reader = null;
            List<string> syncJobList = new List<string>();

            try
            {
                resp = GetResponseByPost("/cgi-bin/disk/snap_sync.cgi", "func=job_status", timeout);
                if (resp == null)
                {
                    _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return null;
                }
                reader = XmlReader.Create(resp.GetResponseStream());
                reader.ReadToFollowing("authPassed");
                if (reader.ReadString() != "1")
                {
                    // Closing and clearing resp before recursing keeps the finally block from
                    // closing it again.
                    resp.Close();
                    resp = null;
                    if (!_esReloginRetry && Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT) != null)
                    {
                        _esReloginRetry = true;
                        try { return GetSyncJobList(timeout); }
                        finally { _esReloginRetry = false; }
                    }
                    return null;
                }
                else
                {
                    // ReadSubtree confines jobReader to the func element, so job tags elsewhere in
                    // the reply are not counted.
                    reader.ReadToFollowing("func");
                    System.Xml.XmlReader jobReader = reader.ReadSubtree();
                    while (jobReader.ReadToFollowing("job"))
                    {
                        string syncJob = null;

                        // The first src_drive after each job start is taken as that job's entry.
                        jobReader.ReadToFollowing("src_drive");
                        syncJob = jobReader.ReadString();

                        syncJobList.Add(syncJob);
                    }
                    // Closing the subtree reader moves the outer reader to the end of func before
                    // the finally block closes it.
                    jobReader.Close();

                    _resultCode = 0;
                    _resultMsg = "n/a";

                    return syncJobList;
                }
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
                if (reader != null)
                    reader.Close();
                if (resp != null)
                    resp.Close();
            }
        }

        /// <summary>
        /// Returns the NAA of every LUN whose Name equals an entry of syncLunList, using GetLunList
        /// (cached unless cacheUsed is false). Output follows the LUN list order, and a name listed
        /// twice in syncLunList yields its NAA twice. Example: LUNs A→n1 and B→n2 with syncLunList
        /// ["B","A"] give [n1, n2].
        /// </summary>
        public override List<string> GetSyncNaaList(List<String> syncLunList, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            HttpWebResponse resp = null;
            XmlReader reader = null;
            List<string> syncNaaList = new List<string>();
            List<NAS.StructLunInfo> lunListInUsing = new List<NAS.StructLunInfo>();

            try
            {
                lunListInUsing = GetLunList(cacheUsed, DEFAULT_TIMEOUT);
                
                // A null from either list is reported with the null-response code, so a null
                // syncLunList and a failed LUN fetch look the same to the caller.
                if(lunListInUsing == null || syncLunList == null)
                {
                    _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return null;
                }

                foreach (NAS.StructLunInfo lun in lunListInUsing)
                {
                    foreach (String syncLun in syncLunList)
                    {
                        // string.Equals here is an ordinal, case-sensitive comparison, so "lun1"
                        // does not match "LUN1".
                        if (lun.Name.Equals(syncLun))
                        {
                            syncNaaList.Add(lun.Naa);
                        }
                    }
                }

                _resultCode = 0;
                _resultMsg = "n/a";
                return syncNaaList;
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
                if (reader != null)
                    reader.Close();
                if (resp != null)
                    resp.Close();
            }
        }

        /// <summary>
        /// Fetches the portal, target, LUN and ACL sections in one get_all request to
        /// iscsi_portal_setting.cgi and returns them as one structure. The cache is used only when
        /// cacheUsed is true and is filled only after every section parsed, so an exception leaves
        /// the previous cache untouched. Errors here are not logged; the exception text becomes
        /// _resultMsg.
        /// </summary>
        public override NAS.StructIscsiAllInfo GetIscsiAllInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            if (cacheUsed && _nas.IscsiAllInfo != null)
                return _nas.IscsiAllInfo;

            NAS.StructIscsiAllInfo iscsiAllInfo = new NAS.StructIscsiAllInfo();

            try
            {
                string reqUrl = "/cgi-bin/disk/iscsi_portal_setting.cgi";
                string func = "func=get_all";

                // The using blocks dispose the response and reader on every path, including the
                // authentication-failure path that falls out of them to the re-login below. A null
                // response makes GetResponseStream throw, which the catch turns into null.
                using (HttpWebResponse resp = GetResponseByPost(reqUrl, func, timeout))
                {
                    using (XmlReader xrd = XmlReader.Create(resp.GetResponseStream()))
                    {
                        xrd.ReadToFollowing("authPassed");                        
                        // Any other value skips all parsing and leaves these blocks, reaching the
                        // re-login attempt after them.
                        if (xrd.ReadString() == "1") //Auth Passed
                        {
                            //[iSCSIPortal]
                            xrd.ReadToNextSibling("iSCSIPortal");
                            // ReadToNextSibling searches only siblings of authPassed, so the four
                            // sections must sit at that level in the order iSCSIPortal,
                            // iSCSITargetList, iSCSILUNList, targetACL. Disposing each subtree
                            // reader leaves xrd on that section's end tag, ready for the next
                            // sibling search.
                            NAS.StructIscsiPortalInfo iscsiPortalInfo = new NAS.StructIscsiPortalInfo();
                            
                            using (XmlReader xrd1 = xrd.ReadSubtree())
                            {
                                //bServiceEnable
                                xrd1.ReadToFollowing("bServiceEnable");
                                iscsiPortalInfo.bServiceEnable = NasCGI.ConvertBoolString(xrd1.ReadString());
                                //servicePort
                                xrd1.ReadToFollowing("servicePort");
                                iscsiPortalInfo.servicePort = int.Parse(xrd1.ReadString());
                                //bISNSEnable
                                xrd1.ReadToFollowing("bISNSEnable");
                                iscsiPortalInfo.bISNSEnable = NasCGI.ConvertBoolString(xrd1.ReadString());
                                //ISNSIP
                                if (iscsiPortalInfo.bISNSEnable)
                                {
                                    // ISNSIP is read only when iSNS is enabled; otherwise the
                                    // field keeps its default and the next search passes over the
                                    // tag.
                                    xrd1.ReadToFollowing("ISNSIP");
                                    iscsiPortalInfo.ISNSIP = xrd1.ReadString();
                                }
                                //targetIQNPrefix
                                xrd1.ReadToFollowing("targetIQNPrefix");
                                iscsiPortalInfo.targetIQNPrefix = xrd1.ReadString();
                                //targetIQNPostfix
                                xrd1.ReadToFollowing("targetIQNPostfix");
                                iscsiPortalInfo.targetIQNPostfix = xrd1.ReadString();

                                // VolumeList is searched inside the portal subtree, and each
                                // volumeInfo's four tags must come in the order read below.
                                xrd1.ReadToFollowing("VolumeList");
                                using (XmlReader xrd2 = xrd1.ReadSubtree())
                                {
                                    List<NAS.StructVolInfo> volList = new List<NAS.StructVolInfo>();
                                    while (xrd2.ReadToFollowing("volumeInfo"))
                                    {
                                        NAS.StructVolInfo volInfo = new NAS.StructVolInfo();
                                        //volumeName
                                        xrd2.ReadToFollowing("volumeName");
                                        volInfo.volName = xrd2.ReadString();
                                        //volumePath
                                        xrd2.ReadToFollowing("volumePath");
                                        volInfo.volPath = xrd2.ReadString();
                                        //volumeSize
                                        xrd2.ReadToFollowing("volumeSize");
                                        volInfo.volSize = NasCGI.FormatToByte(xrd2.ReadString());
                                        //vol_no
                                        xrd2.ReadToFollowing("vol_no");
                                        // A vol_no that is not an integer makes the whole call
                                        // fail.
                                        volInfo.volNo = int.Parse(xrd2.ReadString());

                                        volList.Add(volInfo);
                                    }
                                    iscsiPortalInfo.volList = volList;
                                }
                            }

                            iscsiAllInfo.iscsiPortalInfo = iscsiPortalInfo;

                            //[iSCSITargetList]
                            xrd.ReadToNextSibling("iSCSITargetList");
                            List<NAS.StructTargetWithLunIDListSummary> targetInfoList = new List<NAS.StructTargetWithLunIDListSummary>();
                            using (XmlReader xrd1 = xrd.ReadSubtree())
                            {
                                while (xrd1.ReadToFollowing("targetInfo"))
                                {
                                    // Each targetInfo gets its own subtree, and the switch matches
                                    // tags by name, so child order inside a target does not matter
                                    // and unknown tags are ignored.
                                    using (XmlReader xrd2 = xrd1.ReadSubtree())
                                    {
                                        NAS.StructTargetWithLunIDListSummary targetInfo = new NAS.StructTargetWithLunIDListSummary();
                                        List<NAS.StructIscsiConnectHost> connectedHostList = new List<NAS.StructIscsiConnectHost>();
                                        List<string> targetLUNList = new List<string>();

                                        while (xrd2.Read())
                                        {
                                            if (xrd2.NodeType == XmlNodeType.Element)
                                            {
                                                switch (xrd2.Name)
                                                {
                                                    case "targetIndex":
                                                        targetInfo.target.targetIndex = int.Parse(xrd2.ReadString());
                                                        break;
                                                    case "targetName":
                                                        targetInfo.target.targetName = xrd2.ReadString();
                                                        break;
                                                    case "targetIQN":
                                                        // The active attribute is read before ReadString
                                                        // because ReadString moves the reader off the
                                                        // element, after which its attributes are gone.
                                                        // Example: active="1" gives 1; any other value, or
                                                        // no attribute, gives 0.
                                                        targetInfo.target.activeSCA = xrd2.GetAttribute("active") == "1" ? 1 : 0;
                                                        targetInfo.target.targetIqn = xrd2.ReadString();
                                                        break;
                                                    case "targetIQN_scb":
                                                        targetInfo.target.activeSCB = xrd2.GetAttribute("active") == "1" ? 1 : 0;
                                                        targetInfo.target.targetIqn_scb = xrd2.ReadString();
                                                        break;
                                                    case "targetAlias":
                                                        targetInfo.target.targetAlias = xrd2.ReadString();
                                                        break;
                                                    case "targetStatus":
                                                        targetInfo.target.targetStatus = int.Parse(xrd2.ReadString());
                                                        break;
                                                    case "target_owner":
                                                        targetInfo.target.targetOwner = xrd2.ReadString();
                                                        break;
                                                    case "targetLUNList":
                                                        // LUN indexes are kept as the raw strings of each
                                                        // LUNIndex tag. Disposing xrd3 leaves xrd2 on the
                                                        // list's end tag, so the outer Read loop resumes
                                                        // after it.
                                                        using (XmlReader xrd3 = xrd2.ReadSubtree())
                                                        {
                                                            while (xrd3.ReadToFollowing("LUNIndex"))
                                                            {
                                                                string lunIndex = xrd3.ReadString();
                                                                targetLUNList.Add(lunIndex);
                                                            }
                                                        }
                                                        break;
                                                    default:
                                                        break;
                                                }
                                            }
                                        }

                                        // ConnectedHostList stays empty; this parse reads no host
                                        // data from the reply.
                                        targetInfo.ConnectedHostList = connectedHostList;
                                        targetInfo.lunIDList = targetLUNList;
                                        targetInfoList.Add(targetInfo);
                                    }
                                }
                            }
                            iscsiAllInfo.targetInfoList = targetInfoList;

                            //[iSCSILUNList]
                            xrd.ReadToNextSibling("iSCSILUNList");
                            List<NAS.StructLunInfo> lunInfoList = new List<NAS.StructLunInfo>();
                            using (XmlReader xrd1 = xrd.ReadSubtree())
                            {
                                while (xrd1.ReadToFollowing("LUNInfo"))
                                {                                    
                                    // Each LUNInfo element is handed to the StructLunInfo
                                    // constructor as its own subtree reader.
                                    lunInfoList.Add(new NAS.StructLunInfo(xrd1.ReadSubtree()));
                                }
                            }
                            iscsiAllInfo.lunInfoList = lunInfoList;

                            //[targetACL]
                            xrd.ReadToNextSibling("targetACL");
                            using (XmlReader xrd1 = xrd.ReadSubtree())
                            {
                                while (xrd1.ReadToFollowing("row"))
                                {
                                    using (XmlReader xrd2 = xrd1.ReadSubtree())
                                    {
                                        xrd2.ReadToFollowing("targetIndex");
                                        // ReadElementContentAsInt both parses the index and moves
                                        // past the element, so the initiatorIQN search starts
                                        // after it.
                                        int targetIndex = xrd2.ReadElementContentAsInt();

                                        // A row is tied to the first parsed target with the same
                                        // targetIndex. An index with no parsed target throws, and
                                        // the catch turns the whole call into null with nothing
                                        // cached.
                                        NAS.StructTargetSummary target = null;
                                        foreach (NAS.StructTargetWithLunIDListSummary t in targetInfoList)
                                        {
                                            if (t.target.targetIndex == targetIndex)
                                            {
                                                target = t.target;
                                                break;
                                            }
                                        }
                                        if (target == null)
                                            throw new System.Exception(string.Format("Cannot find target({0}) in targetACL.", targetIndex));

                                        while (xrd2.ReadToFollowing("initiatorIQN"))
                                        {
                                            // Every initiatorIQN in the row is appended to the
                                            // matched target's acl in reply order.
                                            target.acl.Add(xrd2.ReadElementContentAsString());
                                        }
                                    }
                                }
                            }
                            
                            _nas.IscsiAllInfo = iscsiAllInfo;

                            _resultCode = 0;
                            _resultMsg = "n/a";
                            return _nas.IscsiAllInfo;
                        }                        
                    }
                }                
                
                // Reached only when authPassed was not "1". A successful login leads to one
                // retried call with the flag set, and the flag is cleared afterwards even if that
                // call throws.
                if (!_esReloginRetry && Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT) != null)
                {
                    _esReloginRetry = true;
                    try { return GetIscsiAllInfo(cacheUsed, timeout); }
                    finally { _esReloginRetry = false; }
                }
                return null;
            }
            
            catch (Exception e)
            {
                // The full exception text, not a fixed message, is returned through _resultMsg.
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = e.ToString();
                return null;
            }
        }


        /// <summary>
        /// Finds the target whose IQN starts with targetIqn up to its last '.', then passes that
        /// target's index and the CHAP and mutual-CHAP settings to EditInit. The outcome is
        /// reported only through _resultCode and _resultMsg. Example: "a.b.c" gives the prefix
        /// "a.b", which also matches "a.b.d".
        /// </summary>
        public override void EditTargetInit(string targetIqn, string initIqn,
            int chap, string chapName, string chapSecret, int mChap, string mChapName, string mChapSecret, int timeout = DEFAULT_TIMEOUT)
        {
            int targetIndex = -1;
            // The target list is fetched without the cache, so the index reflects the targets the
            // NAS reports now.
            List<NAS.StructTargetSummary> targetList = this.GetTargetList(false, DEFAULT_TIMEOUT);
            // targetIqn must contain a '.'. Otherwise LastIndexOf returns -1, and Substring throws
            // ArgumentOutOfRangeException before the try block, so the exception reaches the
            // caller.
            string targetIqnPrefix = targetIqn.Substring(0, targetIqn.LastIndexOf("."));

            // A null target list is treated as empty and ends in the not-found error below. When
            // several targets match, the last one in list order wins.
            foreach (NAS.StructTargetSummary targetTemp in targetList ?? new List<NAS.StructTargetSummary>())
            {
                if (targetTemp.targetIqn.StartsWith(targetIqnPrefix))
                {
                    targetIndex = targetTemp.targetIndex;
                }
            }

            // -1 stands for "not found". The message appends whatever _resultMsg GetTargetList
            // left, for example its error text.
            if (targetIndex == -1)
            {
                _resultCode = ERROR_ISCSI_ADD_INIT_IQN;
                _resultMsg = "Fail to find the target. Details: " + _resultMsg;
                return;
            }
            
            try
            {
                // EditInit signals failure with false and its own _resultMsg, which is kept below
                // as the details.
                bool editInitRtn = EditInit(targetIndex, chap, chapName, chapSecret, mChap, mChapName, mChapSecret, timeout);

                if (!editInitRtn)
                {
                    _resultCode = ERROR_ISCSI_ADD_INIT_IQN;
                    _resultMsg = "Fail to edit the initiator IQN. Details: " + _resultMsg;
                    return;
                }
                _resultCode = 0;
                _resultMsg = "n/a";
            }
            catch (Exception ex)
            {
                // Exceptions from EditInit are written to the console, not the log, and reported
                // with the generic code.
                Console.Write(ex);
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "unknow error";
            }

        }

    }
}
