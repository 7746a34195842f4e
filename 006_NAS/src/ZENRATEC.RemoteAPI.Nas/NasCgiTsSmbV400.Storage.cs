/*
 * Wraps the NAS storage CGIs for pools, volumes, shared folders and file clones: each call posts
 * form data to a CGI path and reads the XML reply with XmlReader. Most methods share one pattern:
 * a null response sets ERROR_MISC_CGI_NULL_RESPONSE, an authPassed value other than "1" closes the
 * response, logs in again with the stored credentials and reruns the same method, and any
 * exception is logged and mapped to ERROR_MISC_UNKNOWN. Outcomes go to _resultCode and _resultMsg
 * (0 and "n/a" on success), so void and bool methods need those fields read afterwards. The
 * getters fill cache fields on _nas that later calls with cacheUsed reuse. CreateNfsShareOnPool
 * waits on WaitVolReadyAfterCreating, and CreateFileClone yields the process id that
 * GetFileCloneStatus polls with.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;

namespace ZENRATEC.RemoteAPI.Nas
{
    // Pools, volumes, shared folders and file clones of the TS line (disk_manage.cgi, wizReq.cgi, priv/privWizard.cgi,
    // priv/privRequest.cgi, snapshot.cgi), modelled on the NasCgiEsV111 pieces and NasCgiTsHeroV450 that call the same CGIs.
    // CreateVolume, CreateNfsShare, RemoveFolder, WaitVolReadyAfterCreating and the members moved here from the
    // NasCgiEsV111 pieces (the ES line's own code, which it no longer overrides) serve the ES line as well.
    internal partial class NasCgiTsSmbV400
    {
        #region Pools

        /// <summary>
        /// This function is to get pool info with option to recieve cahced data.
        /// </summary>
        /// <param name="cacheUsed">True if used cached data and false to get data from ZENRATEC</param>
        /// <returns>struct with pool info</returns>
        public override NAS.StructPoolInfoV2 GetPoolInfo(string poolID, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            // The cache is a dictionary keyed by pool ID, created on first use so every later
            // lookup and store can assume it exists.
            if (_nas.PoolInfo == null) { _nas.PoolInfo = new Dictionary<string, NAS.StructPoolInfoV2>(); }
            // A cache hit still resets the result fields to success, so the caller never sees a
            // code left over from an earlier call.
            if (cacheUsed && _nas.PoolInfo.ContainsKey(poolID))
            {
                _resultCode = 0;
                _resultMsg = "n/a";
                return _nas.PoolInfo[poolID];
            }

            HttpWebResponse httpWebResponse = null;
            XmlReader xmlReader = null;
            NAS.StructPoolInfoV2 sgInfo = new NAS.StructPoolInfoV2();
            try
            {
                string cgiPath = "/cgi-bin/disk/disk_manage.cgi";

                string query = "store=poolInfo";

                // Pool_Info=1 asks extra_get for the pool details; the pool is picked by poolID in
                // the form body, while store=poolInfo travels in the query string.
                string postData = string.Format("poolID={0}" +
                                                "&func=extra_get" +
                                                "&Pool_Info=1", poolID);

                httpWebResponse = GetResponseByPost(cgiPath,
                                                    query,
                                                    postData,
                                                    timeout);

                if (httpWebResponse == null)
                {
                    _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return null;
                }

                xmlReader = XmlReader.Create(httpWebResponse.GetResponseStream());

                // A session that is not authenticated shows up as authPassed other than "1" in the
                // XML body rather than as an HTTP error, so it has to be checked before any data
                // is read.
                xmlReader.ReadToFollowing("authPassed");
                if (xmlReader.ReadString() != "1")
                {
                    // Release the resource of httpWebResponse
                    httpWebResponse.Close();
                    httpWebResponse = null;

                    // Login ZENRATEC Cgi
                    if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
                    {
                        // After a successful login the same call is made again with the same
                        // arguments, and its result, including its result code, becomes this
                        // call's result.
                        return GetPoolInfo(poolID, cacheUsed, timeout);
                    }
                    else
                    {
                        return null;
                    }
                }

                // A reply without a Pool_Index element means the pool ID is unknown to the NAS;
                // nothing is cached in that case.
                if (!xmlReader.ReadToFollowing("Pool_Index"))
                {
                    _resultCode = ERROR_POOL_NOT_FOUND;
                    _resultMsg = "Pool: " + poolID + " is not found.";
                    return null;
                }


                // Only elements inside Pool_Index are read, so elements of the same name elsewhere
                // in the reply cannot overwrite the fields. Fields the reply leaves out keep their
                // default values.
                using (XmlReader subReader = xmlReader.ReadSubtree())
                {
                    while (subReader.Read())
                    {
                        if (subReader.NodeType == XmlNodeType.Element)
                        {
                            switch (subReader.Name)
                            {
                                case "poolID":
                                    sgInfo.poolID = subReader.ReadString();
                                    break;

                                case "pool_status":
                                    // int.Parse throws on an empty or non-numeric status; the
                                    // catch below turns that into ERROR_MISC_UNKNOWN and nothing
                                    // is cached.
                                    sgInfo.poolStatus = int.Parse(subReader.ReadString());
                                    break;

                                case "lun_meta_reserve_ratio":
                                    sgInfo.lunMetaReserveRatio = subReader.ReadString();
                                    break;

                                case "capacity_bytes":
                                    sgInfo.poolCapacity = subReader.ReadString();
                                    break;

                                case "freesize_bytes":
                                    sgInfo.poolFreesize = subReader.ReadString();
                                    break;

                                case "pool_owner":
                                    sgInfo.poolOwner = subReader.ReadString();
                                    break;
                            }
                        }
                    }
                }
                // Update to NAS object
                _resultCode = 0;
                _resultMsg = "n/a";
                // The indexer adds the pool or replaces its old entry, so a fresh fetch also
                // refreshes the cache for later cacheUsed calls.
                _nas.PoolInfo[poolID] = sgInfo;

                return sgInfo;
            }
            catch (Exception ex)
            {
                // The full exception text goes both to the log and to _resultMsg.
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();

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

        // the pool whose volumes _nas.PoolVolumeList holds
        private string _poolVolumeListPoolID;

        /// <summary>
        /// This function is to get pool volumes list information with option to recieve cahced data.
        /// 
        /// 1. Send a request to NAS to get pool volumes list information with specific poolID.
        /// 2. Parse response and translate the information into List of StructPoolVolumeInfo 
        ///    object.  (n is number of response pool volumes)The object is returned if 
        ///    success. Otherwise null is returned.
        /// </summary>
        /// <param name="poolID">Pool index to identify which pool in nas.</param>
        /// <param name="cacheUsed">True if used cached data and false to get data from ZENRATEC</param>
        /// <returns>List structure about the status and response of the parse request.</returns>
        public override List<NAS.StructPoolVolumeInfo> GetPoolVolumeList(string poolID, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            // The cache holds one pool at a time: _poolVolumeListPoolID records which pool the
            // list belongs to, so asking for another pool fetches again and replaces the list.
            if (cacheUsed && _nas.PoolVolumeList != null && poolID == _poolVolumeListPoolID) { return _nas.PoolVolumeList; }

            HttpWebResponse httpWebResponse = null;
            XmlReader xmlReader = null;
            List<NAS.StructPoolVolumeInfo> poolVolumeInfo = new List<NAS.StructPoolVolumeInfo>();

            try
            {
                string cgiPath = "/cgi-bin/disk/disk_manage.cgi";

                string query = "store=poolVolumeList";

                string postData = string.Format("poolID={0}" +
                                                "&func=extra_get" +
                                                "&Pool_Vol_Info=1", poolID);

                httpWebResponse = GetResponseByPost(cgiPath,
                                                    query,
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
                        return GetPoolVolumeList(poolID, cacheUsed, timeout);
                    }
                    else
                    {
                        return null;
                    }
                }

                // The rows are read from the Volume_Info section; each row element becomes one
                // list entry.
                xmlReader.ReadToFollowing("Volume_Info");

                using (XmlReader subReader = xmlReader.ReadSubtree())
                {
                    // The subtree reader keeps ReadToFollowing from leaving Volume_Info, so row
                    // elements elsewhere in the reply are not counted.
                    while (subReader.ReadToFollowing("row"))
                    {
                        NAS.StructPoolVolumeInfo sPVInfo = new NAS.StructPoolVolumeInfo();

                        using (XmlReader subReader2 = subReader.ReadSubtree())
                        {
                            while (subReader2.Read())
                            {
                                if (subReader2.NodeType == XmlNodeType.Element)
                                {
                                    switch (subReader2.Name)
                                    {
                                        case "vol_no":
                                            sPVInfo.volNo = int.Parse(subReader2.ReadString());
                                            break;

                                        case "vol_label":
                                            sPVInfo.volLabel = subReader2.ReadString();
                                            break;

                                        case "volume_type":
                                            sPVInfo.volumeType = int.Parse(subReader2.ReadString());
                                            break;
                                    }
                                }
                            }
                        }
                        // Each row is added even when some of its fields are missing; vol_no and
                        // volume_type then keep their defaults, while a non-numeric value throws
                        // and fails the whole call.
                        poolVolumeInfo.Add(sPVInfo);
                    }
                }

                // Update to NAS object
                _resultCode = 0;
                _resultMsg = "n/a";
                // The list and its pool ID are stored together, so that the cache check at the top
                // of the method matches them.
                _nas.PoolVolumeList = poolVolumeInfo;
                _poolVolumeListPoolID = poolID;

                return _nas.PoolVolumeList;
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

        // The RAID level follows the number of disks, as the ES line picks its pool layout.
        public override string CreatePool(string poolName, string diskIds, int timeout = DEFAULT_TIMEOUT)
        {
            // The number of comma-separated IDs decides the RAID level; the format check runs
            // first, and a failed check returns null with whatever result the check sets.
            string[] diskIdParts = diskIds.Split(new[] { ',' });
            if (!CheckDiskIdFormat(diskIdParts))
            {
                return null;
            }

            string raidLevel;
            // Example: "3,4,5" gives three IDs and RAID 5, "1,2" gives RAID 1, and nine IDs fall
            // to the default of RAID 6.
            switch (diskIdParts.Length)
            {
                case 1:
                    raidLevel = "0";
                    break;
                case 2:
                    raidLevel = "1";
                    break;
                case 3:
                case 4:
                case 5:
                case 6:
                case 7:
                    raidLevel = "5";
                    break;
                default:
                    raidLevel = "6";
                    break;
            }

            // The chosen level is passed to the CreatePool overload that takes an explicit RAID
            // level.
            return CreatePool(poolName, diskIds, raidLevel, timeout);
        }

        /// <summary>
        /// Gives the largest size a new volume or LUN may ask for in the pool, as a string of
        /// bytes, or null when the pool cannot be read.
        /// </summary>
        public override string GetCapacityLimit(bool isThin, bool isLUN, string poolID, string volSize = "", int timeout = DEFAULT_TIMEOUT)
        {
            string poolFreesize = "";
            string lunMetaReserveRatio = "";

            // cacheUsed is false, so the free size is always fetched fresh, and this also
            // refreshes the pool entry in the cache.
            ZENRATEC.RemoteAPI.Nas.NAS.StructPoolInfoV2 poolInfo = GetPoolInfo(poolID, false, DEFAULT_TIMEOUT);
            if (poolInfo == null)
                return null;
            poolFreesize = poolInfo.poolFreesize;
            lunMetaReserveRatio = poolInfo.lunMetaReserveRatio;

            // An empty free size means the reply had no freesize_bytes element; nothing can be
            // computed, so null is returned.
            if (poolFreesize.Equals(""))
                return null;

            // A thin volume may be over-committed: with 1000 bytes free the limit is 20000 bytes.
            if (isThin)
                return (long.Parse(poolFreesize) * 20).ToString();
            else
            {
                // A thick LUN loses the metadata reserve: with 1000 free and a ratio string of
                // "0.1" the limit is 1000 × 0.9 = 900.0. A thick volume that is not a LUN gets the
                // free size unchanged.
                if (isLUN)
                    return (decimal.Parse(poolFreesize) * (decimal.One - decimal.Parse(lunMetaReserveRatio))).ToString();  
                else
                    return poolFreesize;
            }
        }

        /// <summary>
        /// Reads whether the SSD cache is enabled and keeps the answer in _nas.CacheVolInfo for
        /// later cached calls.
        /// </summary>
        public override NAS.StructCacheVolInfo GetCacheVolInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            // Unlike the pool cache, this cache has no key; any stored value is returned while
            // cacheUsed is true.
            if (cacheUsed && _nas.CacheVolInfo != null)
                return _nas.CacheVolInfo;

            HttpWebResponse resp = null;
            XmlReader reader = null;
            NAS.StructCacheVolInfo cacheVolInfo = new NAS.StructCacheVolInfo();

            try
            {
                string data = "cache_vol_info=1";
                resp = GetResponseByPost("/cgi-bin/disk/disk_manage.cgi", "store=cacheVolInfo&func=cache_vol_mgmt", data, timeout);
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
                    resp.Close();
                    resp = null;
                    if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT) != null)
                        return GetCacheVolInfo(cacheUsed, timeout);
                    return null;
                }
                else
                {
                    reader.ReadToFollowing("Volume_Info");
                    //Enable
                    reader.ReadToFollowing("ssdcache_enable");
                    string enable = reader.ReadString();
                    // Only "0" reads as disabled; any other value, an empty string included, reads
                    // as enabled.
                    cacheVolInfo.ssdcache_enable = enable == "0" ? false : true;

                    _resultCode = 0;
                    _resultMsg = "n/a";

                    _nas.CacheVolInfo = cacheVolInfo;
                    return _nas.CacheVolInfo;
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();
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

        #endregion

        #region Volumes

        // The NAS answers the number of the new volume (negative on failure), as it does for a new snapshot share.
        public override NAS.StructCreateVolume CreateVolume(String volLabel, string poolID, int volAllocatedType, string volCapacity, int timeout = DEFAULT_TIMEOUT)
        {
            try
            {
                // vol_type takes the allocation type as a number, and vol_size is passed exactly
                // as the caller formats it.
                string postParams = string.Format("vol_create=1&vol_label={0}&poolID={1}&vol_type={2}&vol_size={3}",
                    volLabel, poolID, volAllocatedType, volCapacity);
                using (XmlReader reader = PostCgi("/cgi-bin/disk/disk_manage.cgi", "func=volume_mgmt", postParams, timeout))
                {
                    // A null reader returns null here without setting the result fields; they keep
                    // what PostCgi left.
                    if (reader == null)
                        return null;

                    // The result element carries the new volume number, and int.Parse throws on
                    // text that is not a number, which ends in the catch below.
                    reader.ReadToFollowing("result");
                    int volNo = int.Parse(reader.ReadString());
                    // Zero counts as a valid volume number; only negative values are failures.
                    if (volNo < 0)
                    {
                        _resultCode = ERROR_VOLUME_CREATE;
                        _resultMsg = "Fail to create volume.";
                        return null;
                    }

                    NAS.StructCreateVolume volume = new NAS.StructCreateVolume();
                    volume.volNo = volNo;
                    _resultCode = 0;
                    _resultMsg = "n/a";
                    return volume;
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "unknow error";
                return null;
            }
        }

        /// <summary>
        /// Polls the volume every second until vol_status reads 0 (true) or the deadline passes
        /// (false, with ERROR_VOLUME_WAIT_CREATING).
        /// </summary>
        public override bool WaitVolReadyAfterCreating(int volNo, int timeout = DEFAULT_TIMEOUT)
        {
            int error404Count = 0;
            // timeout bounds the whole wait, and each request below uses the same value, so one
            // slow request can run past the deadline.
            DateTime deadline = DateTime.Now.AddMilliseconds(timeout);

            try
            {
                while (DateTime.Now < deadline)
                {
                    // The sleep comes before each poll, so the first check is made one second
                    // after the call; with a timeout of 60000 there are at most about 60 polls.
                    System.Threading.Thread.Sleep(1 * 1000);

                    // The volume ID goes in the body and the info flags in the query string,
                    // matching the volumeInfo store of disk_manage.cgi.
                    using (XmlReader reader = PostCgi("/cgi-bin/disk/disk_manage.cgi", "store=volumeInfo&func=extra_get&Volume_Info=1&qpkg_list=0",
                        "volumeID=" + volNo.ToString(), timeout))
                    {
                        if (reader == null)
                            return false;

                        // A reply without vol_status means the NAS does not list the volume yet,
                        // which is expected just after creation.
                        if (!reader.ReadToFollowing("vol_status"))
                        {
                            // Misses are counted over the whole wait, not in a row: misses one to
                            // ten only raise the count, and the eleventh ends the wait as not
                            // found.
                            if (error404Count >= 10)
                            {
                                _resultCode = ERROR_VOLUME_WAIT_CREATING;
                                _resultMsg = "Volume " + volNo.ToString() + " is not found.";
                                return false;
                            }

                            error404Count++;
                            continue;
                        }

                        // A status other than 0 keeps the loop polling until the deadline.
                        if (int.Parse(reader.ReadString()) == 0)
                        {
                            _resultCode = 0;
                            _resultMsg = "n/a";
                            return true;
                        }
                    }
                }
                // Reached only when the deadline passes while the volume still has a non-zero
                // status or is missing fewer than eleven times.
                _resultCode = ERROR_VOLUME_WAIT_CREATING;
                _resultMsg = "Volume " + volNo.ToString() + " is not ready.";
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "Unknow Error";
            }

            return false;
        }

        /// <summary>
        /// This function is to get volumes into from mount bath.
        /// 
        /// 1. Send a request to NAS to get all vol info.
        /// 2. Parse response and translate the information into StructVolumeInfo 
        ///    objects.  Return the object if success. Otherwise return null.
        /// 2.1 If auth failed, login nas and then send a request again to and to get system
        ///     information.
        /// </summary>
        /// <returns>List with volume summary</returns>
        public override NAS.StructVolSummary GetVolsInfoByShares(string remotePath, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            // Every volume is listed and the first whose mount path equals remotePath exactly is
            // returned; no match returns null and leaves the result fields as GetVolsInfo set
            // them.
            var VolsInfo = GetVolsInfo( new object[] {0} , cacheUsed, DEFAULT_TIMEOUT);
            if (VolsInfo == null)
            {
                _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                _resultMsg = "null response of request.";
                return null;
            }

            foreach (KeyValuePair<int, NAS.StructVolSummary> item in VolsInfo)
            {
                NAS.StructVolSummary value = item.Value;

                string mountPath = value.MountPath;

                // The comparison is exact and case-sensitive, so "/share/ds1/" does not match
                // "/share/ds1".
                if (mountPath.Equals(remotePath))
                {
                    return value;
                }
            }
            return null;
        }

        // Volumes made for datastores carry a label starting with "ds".
        public override bool IsVolumeDestroyable(string remotePath, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            // With cacheUsed true, the list can come from the cache, so a label changed on the NAS
            // may not be seen until a fresh fetch.
            var VolsInfo = GetVolsInfo(new object[] { 0 }, cacheUsed, DEFAULT_TIMEOUT);
            if (VolsInfo == null)
            {
                _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                _resultMsg = "null response of request.";
                return false;
            }

            foreach (KeyValuePair<int, NAS.StructVolSummary> item in VolsInfo)
            {
                NAS.StructVolSummary value = item.Value;

                string label = value.Label;
                string mountPath = value.MountPath;

                if (mountPath.Equals(remotePath))
                {
                    // Example: a volume at the path with label "ds01" returns true, one labelled
                    // "data" returns false, and a path no volume mounts also returns false.
                    if (!label.StartsWith("ds"))
                    {
                        return false;
                    }
                    return true;
                }
            }
            return false;

        }

        /// <summary>
        /// Resizes by sending the shared folder's property wizard a new size together with the
        /// protocol switches the volume already has.
        /// </summary>
        public override bool ResizeVolume(int volID, string shareName, string sizeUnit, string volCapacity, int timeout = DEFAULT_TIMEOUT)
        {
            // cacheUsed is false so the protocol switches are current; volID is passed as the
            // selector for GetVolsInfo.
            Dictionary<int, NAS.StructVolSummary> volsInfo = GetVolsInfo(new object[] { volID }, false, DEFAULT_TIMEOUT);

            if (volsInfo == null)
            {
                _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                _resultMsg = "null response of request.";
                return false;
            }

            string cifsEnable = "";
            string nfsEnable = "";
            string afpEnable = "";
            string ftpEnable = "";

            // Only the first entry is used; an empty dictionary leaves all four switches as empty
            // strings in the request.
            foreach (KeyValuePair<int, NAS.StructVolSummary> element in volsInfo)
            {
                int volNo = element.Key;
                NAS.StructVolSummary volInfo = element.Value;

                cifsEnable = volInfo.CifsEnable;
                nfsEnable = volInfo.NfsEnable;
                afpEnable = volInfo.AfpEnable;
                ftpEnable = volInfo.FtpEnable;
                break;
            }

            HttpWebResponse response = null;
            XmlReader reader = null;
            // The capacity and unit are joined with no space, so "100" and "GB" are sent as
            // vol_size=100GB.
            string volSize = volCapacity + sizeUnit;

            try
            {
                string cgiApiArg1 = "wiz_func=share_property&action=share_property";
                // sharename and old_sharename carry the same name so the folder keeps its name;
                // resending the four switches keeps the current protocol settings.
                string cgiApiArg2 = string.Format("sharename={0}&old_sharename={1}&vol_size={2}&recycle_bin=1&hidden=1&cifs_enable={3}&nfs_enable={4}&afp_enable={5}&ftp_enable={6}", shareName, shareName, volSize, cifsEnable, nfsEnable, afpEnable, ftpEnable);
                response = GetResponseByPost("/cgi-bin/priv/privWizard.cgi", cgiApiArg1, cgiApiArg2, timeout);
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
                        // The retry runs with DEFAULT_TIMEOUT, and its result code and return
                        // value become those of this call.
                        return ResizeVolume(volID, shareName, sizeUnit, volCapacity, DEFAULT_TIMEOUT);
                    }
                    else
                    {
                        return false;
                    }
                }

                reader.ReadToFollowing("result");
                // Only a result of exactly "0" is success; any other value, a missing element
                // included, sets ERROR_VOLUME_RESIZE.
                if (!reader.ReadString().Equals("0"))
                {
                    _resultCode = ERROR_VOLUME_RESIZE;
                    _resultMsg = "resize volume failed!!";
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

        // remotePath is /share/<label> or /<label>
        public override bool RemoveVolume(string remotePath, int timeout = DEFAULT_TIMEOUT)
        {
            // A fresh volume list is fetched so the label lookup sees volumes made since the last
            // cached read.
            Dictionary<int, NAS.StructVolSummary> volsInfo = GetVolsInfo(new object[] { 0 }, false, DEFAULT_TIMEOUT);
            if (volsInfo == null)
            {
                _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                _resultMsg = "null response of request.";
                return false;
            }

            // The optional /share prefix is dropped and the rest is taken as the label. Example:
            // "/share/ds1" and "/ds1" both give "ds1", while "/share" alone gives "share" because
            // the pattern falls back to the form without the prefix.
            Match match = Regex.Match(remotePath, @"^(?<fullName>(?<share>/share)?/(?<folderName>.+))$");
            if (!match.Success)
                return false;

            // The label must match exactly; the first volume with that label is removed, and its
            // dictionary key is the volume ID that is sent.
            string labelName = match.Groups["folderName"].Value;
            foreach (KeyValuePair<int, NAS.StructVolSummary> pair in volsInfo)
            {
                if (pair.Value.Label.Equals(labelName))
                {
                    // stop_service=no is part of the request body sent for the removal.
                    string postParams = string.Format("vol_remove=1&volumeID={0}&stop_service=no&func=volume_mgmt", pair.Key);
                    return PostSetting("/cgi-bin/disk/disk_manage.cgi", "action=remove", postParams, timeout,
                        ERROR_VOLUME_REMOVE, "remove volume failed!!", "n/a");
                }
            }
            // No matching label returns false with the result fields still as GetVolsInfo left
            // them.
            return false;
        }

        #endregion

        #region Shared folders and NFS

        /// <summary>
        /// Lists shared folders with their hidden and encrypted flags plus the NAS ACL support
        /// flag, and caches the whole set in _nas.ShareInfo.
        /// </summary>
        public override NAS.StructSharesInfo GetSharesInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            if (cacheUsed && _nas.ShareInfo != null)
                return _nas.ShareInfo;

            HttpWebResponse resp = null;
            XmlReader reader = null;

            NAS.StructSharesInfo shareInfo = new NAS.StructSharesInfo();
            shareInfo.shareList = new System.Collections.Generic.List<NAS.StructShareSummary>();

            try
            {
                string data = "";
                resp = GetResponseByPost("/cgi-bin/priv/privRequest.cgi", "subfunc=share", data, timeout);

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
                    resp.Close();
                    resp = null;
                    if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT) != null)
                        return GetSharesInfo(cacheUsed, timeout);
                    return null;
                }
                else
                {
                    // supportACL is read before data, so the reader moves forward in document
                    // order and each read continues from where the last one stopped.
                    reader.ReadToFollowing("shareInfo");

                    reader.ReadToFollowing("supportACL");
                    shareInfo.supportAcl = int.Parse(reader.ReadString());

                    reader.ReadToFollowing("data");
                    System.Xml.XmlReader sharesReader = reader.ReadSubtree();

                    // Each share element yields one entry, and the subtree reader keeps the search
                    // inside data.
                    while (sharesReader.ReadToFollowing("share"))
                    {
                        NAS.StructShareSummary share = new NAS.StructShareSummary();
                        sharesReader.ReadToDescendant("shareName");
                        share.shareName = sharesReader.ReadString();
                        // ReadToNextSibling only moves forward, so the reply must list shareName,
                        // then hidden, then encrypted within each share.
                        sharesReader.ReadToNextSibling("hidden");
                        share.hidden = int.Parse(sharesReader.ReadString());
                        sharesReader.ReadToNextSibling("encrypted");
                        share.encrypted = int.Parse(sharesReader.ReadString());

                        shareInfo.shareList.Add(share);
                    }
                    sharesReader.Close();

                    _resultCode = 0;
                    _resultMsg = "n/a";

                    // Any stored value is returned by later calls with cacheUsed true, so the list
                    // goes stale when folders are added or removed through other methods.
                    _nas.ShareInfo = shareInfo;
                    return _nas.ShareInfo;
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();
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

        // A shared folder with NFS on an existing volume (the wizard the ES line uses to make one on a pool).
        public override void CreateNfsShare(String shareName, int volNo, int timeout = DEFAULT_TIMEOUT)
        {
            try
            {
                // The folder is hidden, served over NFS only, with the other protocols off and the
                // recycle bin on, on the volume given by volNo.
                string postParams = string.Format("vol_name={0}&vol_no={1}&hidden=1&nfs_enable=1&cifs_enable=0&afp_enable=0&ftp_enable=0&recycle_bin=1",
                    shareName, volNo);
                using (XmlReader reader = PostCgi("/cgi-bin/wizReq.cgi", "wiz_func=share_create&action=add_share", postParams, timeout))
                {
                    if (reader == null)
                        return;

                    reader.ReadToFollowing("result");
                    // Only a negative result is failure; the method returns nothing, so callers
                    // must read _resultCode to tell success from failure.
                    if (int.Parse(reader.ReadString()) < 0)
                    {
                        _resultCode = ERROR_VOLUME_CREATE_NFS_SHARE;
                        _resultMsg = "Fail to create the NFS share.";
                        return;
                    }

                    _resultCode = 0;
                    _resultMsg = "n/a";
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "unknow error";
            }
        }

        // A snapshot share: the NAS makes the volume and the folder together and answers the volume number.
        public override void CreateNfsShareOnPool(string shareName, string volcapacity, string poolname, int allocatedType, int ssdCache, int compress, int dedup, int timeout = DEFAULT_TIMEOUT)
        {
            try
            {
                // The poolname argument is sent as poolID, so it has to hold the pool's ID; the
                // dedup, compression and SSD cache flags go in as given.
                string postParams = string.Format("share_name={0}&poolID={1}&vol_type={2}&vol_size={3}&vol_dedup={4}&vol_compress={5}&vol_read_cache={6}",
                    shareName, poolname, allocatedType, volcapacity, dedup, compress, ssdCache);
                // Fixed folder settings: guest access is denied, the folder is hidden, the recycle
                // bin is on for all users, and fast copy, sync and WORM are off.
                postParams += "&comment=&guest=deny&hidden=1&oplocks=1&wizard_filter=&user_wizard_filter=" +
                              "&userd_len=0&userw_len=1&useno_len=0&access_r=setup_users" +
                              "&img_file_path=&path_type=auto&recycle_bin=1&recycle_bin_administrators_only=0" +
                              "&vol_fast_copy=0&vol_sync=0&vol_worm_type=0&vol_worm_ret_year=0";
                int volNo;
                // The reader is disposed before the wait below, so the response is released while
                // the volume is polled.
                using (XmlReader reader = PostCgi("/cgi-bin/wizReq.cgi", "wiz_func=share_create&action=add_snapshot_share", postParams, timeout))
                {
                    if (reader == null)
                        return;

                    reader.ReadToFollowing("result");
                    volNo = int.Parse(reader.ReadString());
                }

                // A negative number or a wait that fails both give ERROR_VOLUME_CREATE, replacing
                // the code the wait may have set; the wait uses its own default timeout, not this
                // call's.
                if (volNo < 0 || !WaitVolReadyAfterCreating(volNo))
                {
                    _resultCode = ERROR_VOLUME_CREATE;
                    _resultMsg = "Fail to Create Shared Folder";
                    return;
                }
                _resultCode = 0;
                _resultMsg = "n/a";
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "Unknow Error";
            }
        }

        public override bool RemoveFolder(string shareName, int timeout = DEFAULT_TIMEOUT)
        {
            // The result code and messages are handed to PostSetting, which sends the request and
            // turns the reply into the bool.
            return PostSetting("/cgi-bin/priv/privRequest.cgi", "subfunc=share&action=delete", "sharename=" + shareName, timeout,
                ERROR_FOLDER_REMOVE, "Fail to remove the shared folder.", "n/a");
        }

        #endregion

        #region File clones

        // On success the result code is the id of the NAS process that makes the clone.
        public override bool CreateFileClone(string srcPath, string dstPath, int timeout = DEFAULT_TIMEOUT)
        {
            HttpWebResponse resp = null;
            XmlReader reader = null;

            try
            {
                // srcpath and dstpath are written into the argument string as they are;
                // overwrite=1 goes with every request.
                String args = string.Format("func=clone_path&srcpath={0}&dstpath={1}&overwrite=1", srcPath, dstPath);

                // This overload gets only the argument string, so every field travels in the query
                // and no form body is sent.
                resp = GetResponseByPost("/cgi-bin/disk/snapshot.cgi", args, timeout);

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
                    if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT) != null)
                    {
                        return CreateFileClone(srcPath, dstPath, timeout);
                    }

                    return false;
                }

                string errorCode = null;
                reader.ReadToFollowing("result");
                errorCode = reader.ReadString();
                // The NAS error codes -1 to -5 map to messages, and each sets _resultCode to -1.
                switch (errorCode)
                {
                    case "-1":
                        _resultCode = -1;
                        _resultMsg = "error";
                        break;
                    case "-2":
                        _resultCode = -1;
                        _resultMsg = "not same pool";
                        break;
                    case "-3":
                        _resultCode = -1;
                        _resultMsg = "destination file is exists";
                        break;
                    case "-4":
                        _resultCode = -1;
                        _resultMsg = "source path is not exists";
                        break;
                    case "-5":
                        _resultCode = -1;
                        _resultMsg = "path invalid";
                        break;
                    default:
                        // Any other value is taken as the clone process id for GetFileCloneStatus;
                        // text that is not a number throws and ends in the catch.
                        _resultCode = int.Parse(errorCode);
                        _resultMsg = "success to create a file clone";
                        break;
                }

                // true only means the NAS answered; a refused clone also returns true with
                // _resultCode -1, so callers must read _resultCode.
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

        // The result code is the status the NAS gives for the clone.
        public override void GetFileCloneStatus(string filePath, int procId, int timeout = DEFAULT_TIMEOUT)
        {
            HttpWebResponse resp = null;
            XmlReader reader = null;

            try
            {
                // procId should be the process id CreateFileClone left in _resultCode, paired with
                // the path of the file being made.
                String args = string.Format("func=get_clone_path_status&file_path={0}&process_id={1}", filePath,
                    procId);

                resp = GetResponseByPost("/cgi-bin/disk/snapshot.cgi", args, timeout);

                if (resp == null)
                {
                    _resultCode = NasCGI.ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return;
                }

                reader = XmlReader.Create(resp.GetResponseStream());

                //Auth check, try login if it's false
                reader.ReadToFollowing("authPassed");
                if (reader.ReadString() != "1")
                {
                    resp.Close();
                    resp = null;
                    if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT) != null)
                    {
                        // The retry writes its own result into the shared fields, which is how
                        // this void method passes it back.
                        GetFileCloneStatus(filePath, procId, timeout);
                    }
                    return;
                }

                reader.ReadToFollowing("result");
                string result = reader.ReadString();

                _resultMsg = "n/a";
                // The status the NAS reports is stored as the result code as it is; a value that
                // is not a number throws and gives ERROR_MISC_UNKNOWN.
                _resultCode = int.Parse(result);

                return;
            }
            catch (Exception e)
            {
                _log.Error(e.ToString());
                _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                _resultMsg = "unknow error";
                return;
            }
            finally
            {
                if (reader != null) reader.Close();
                if (resp != null) resp.Close();
            }
        }

        #endregion
    }
}
