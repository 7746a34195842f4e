using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;

namespace ZENRATEC.RemoteAPI.Nas
{
    // Pools, volumes, shared folders and file clones of the TS line (disk_manage.cgi, wizReq.cgi, priv/privWizard.cgi,
    // priv/privRequest.cgi, snapshot.cgi), modelled on the NasCgiEsV111 pieces and NasCgiTsHeroV450 that call the same CGIs.
    // CreateVolume, CreateNfsShare, RemoveFolder and WaitVolReadyAfterCreating serve the ES line as well.
    internal partial class NasCgiTsSmbV400
    {
        #region Pools

        public override NAS.StructPoolInfoV2 GetPoolInfo(string poolID, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            if (_nas.PoolInfo == null) { _nas.PoolInfo = new Dictionary<string, NAS.StructPoolInfoV2>(); }
            if (cacheUsed && _nas.PoolInfo.ContainsKey(poolID))
            {
                _resultCode = 0;
                _resultMsg = "n/a";
                return _nas.PoolInfo[poolID];
            }

            try
            {
                string postParams = string.Format("poolID={0}&func=extra_get&Pool_Info=1", poolID);
                using (XmlReader reader = PostIscsiCgi("/cgi-bin/disk/disk_manage.cgi", "store=poolInfo", postParams, timeout))
                {
                    if (reader == null)
                        return null;

                    if (!reader.ReadToFollowing("Pool_Index"))
                    {
                        _resultCode = ERROR_POOL_NOT_FOUND;
                        _resultMsg = "Pool: " + poolID + " is not found.";
                        return null;
                    }

                    NAS.StructPoolInfoV2 poolInfo = new NAS.StructPoolInfoV2();
                    using (XmlReader subReader = reader.ReadSubtree())
                    {
                        while (subReader.Read())
                        {
                            if (subReader.NodeType != XmlNodeType.Element)
                                continue;

                            switch (subReader.Name)
                            {
                                case "poolID":
                                    poolInfo.poolID = subReader.ReadString();
                                    break;
                                case "pool_status":
                                    poolInfo.poolStatus = int.Parse(subReader.ReadString());
                                    break;
                                case "lun_meta_reserve_ratio":
                                    poolInfo.lunMetaReserveRatio = subReader.ReadString();
                                    break;
                                case "capacity_bytes":
                                    poolInfo.poolCapacity = subReader.ReadString();
                                    break;
                                case "freesize_bytes":
                                    poolInfo.poolFreesize = subReader.ReadString();
                                    break;
                                case "pool_owner":
                                    poolInfo.poolOwner = subReader.ReadString();
                                    break;
                            }
                        }
                    }

                    _resultCode = 0;
                    _resultMsg = "n/a";
                    _nas.PoolInfo[poolID] = poolInfo;
                    return poolInfo;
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

        public override List<NAS.StructPoolVolumeInfo> GetPoolVolumeList(string poolID, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            if (cacheUsed && _nas.PoolVolumeList != null) { return _nas.PoolVolumeList; }

            try
            {
                string postParams = string.Format("poolID={0}&func=extra_get&Pool_Vol_Info=1", poolID);
                using (XmlReader reader = PostIscsiCgi("/cgi-bin/disk/disk_manage.cgi", "store=poolVolumeList", postParams, timeout))
                {
                    if (reader == null)
                        return null;

                    List<NAS.StructPoolVolumeInfo> poolVolumeList = new List<NAS.StructPoolVolumeInfo>();
                    reader.ReadToFollowing("Volume_Info");
                    using (XmlReader subReader = reader.ReadSubtree())
                    {
                        while (subReader.ReadToFollowing("row"))
                        {
                            NAS.StructPoolVolumeInfo volume = new NAS.StructPoolVolumeInfo();
                            using (XmlReader rowReader = subReader.ReadSubtree())
                            {
                                while (rowReader.Read())
                                {
                                    if (rowReader.NodeType != XmlNodeType.Element)
                                        continue;

                                    switch (rowReader.Name)
                                    {
                                        case "vol_no":
                                            volume.volNo = int.Parse(rowReader.ReadString());
                                            break;
                                        case "vol_label":
                                            volume.volLabel = rowReader.ReadString();
                                            break;
                                        case "volume_type":
                                            volume.volumeType = int.Parse(rowReader.ReadString());
                                            break;
                                    }
                                }
                            }
                            poolVolumeList.Add(volume);
                        }
                    }

                    _resultCode = 0;
                    _resultMsg = "n/a";
                    _nas.PoolVolumeList = poolVolumeList;
                    return _nas.PoolVolumeList;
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

        // The RAID level follows the number of disks, as the ES line picks its pool layout.
        public override string CreatePool(string poolName, string diskIds, int timeout = DEFAULT_TIMEOUT)
        {
            string[] diskIdParts = diskIds.Split(new[] { ',' });
            if (!CheckDiskIdFormat(diskIdParts))
            {
                return null;
            }

            string raidLevel;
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

            return CreatePool(poolName, diskIds, raidLevel, timeout);
        }

        public override string GetCapacityLimit(bool isThin, bool isLUN, string poolID, string volSize = "", int timeout = DEFAULT_TIMEOUT)
        {
            NAS.StructPoolInfoV2 poolInfo = GetPoolInfo(poolID, false, DEFAULT_TIMEOUT);
            if (poolInfo == null || poolInfo.poolFreesize.Equals(""))
                return null;

            if (isThin)
                return (long.Parse(poolInfo.poolFreesize) * 20).ToString();
            if (isLUN)
                return (decimal.Parse(poolInfo.poolFreesize) * (decimal.One - decimal.Parse(poolInfo.lunMetaReserveRatio))).ToString();
            return poolInfo.poolFreesize;
        }

        public override NAS.StructCacheVolInfo GetCacheVolInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            if (cacheUsed && _nas.CacheVolInfo != null)
                return _nas.CacheVolInfo;

            try
            {
                using (XmlReader reader = PostIscsiCgi("/cgi-bin/disk/disk_manage.cgi", "store=cacheVolInfo&func=cache_vol_mgmt", "cache_vol_info=1", timeout))
                {
                    if (reader == null)
                        return null;

                    NAS.StructCacheVolInfo cacheVolInfo = new NAS.StructCacheVolInfo();
                    reader.ReadToFollowing("Volume_Info");
                    reader.ReadToFollowing("ssdcache_enable");
                    cacheVolInfo.ssdcache_enable = reader.ReadString() != "0";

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
        }

        #endregion

        #region Volumes

        // The NAS answers the number of the new volume (negative on failure), as it does for a new snapshot share.
        public override NAS.StructCreateVolume CreateVolume(String volLabel, string poolID, int volAllocatedType, string volCapacity, int timeout = DEFAULT_TIMEOUT)
        {
            try
            {
                string postParams = string.Format("vol_create=1&vol_label={0}&poolID={1}&vol_type={2}&vol_size={3}",
                    volLabel, poolID, volAllocatedType, volCapacity);
                using (XmlReader reader = PostIscsiCgi("/cgi-bin/disk/disk_manage.cgi", "func=volume_mgmt", postParams, timeout))
                {
                    if (reader == null)
                        return null;

                    reader.ReadToFollowing("result");
                    int volNo = int.Parse(reader.ReadString());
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

        public override bool WaitVolReadyAfterCreating(int volNo, int timeout = DEFAULT_TIMEOUT)
        {
            int error404Count = 0;

            try
            {
                while (true)
                {
                    System.Threading.Thread.Sleep(1 * 1000);

                    using (XmlReader reader = PostIscsiCgi("/cgi-bin/disk/disk_manage.cgi", "store=volumeInfo&func=extra_get&Volume_Info=1&qpkg_list=0",
                        "volumeID=" + volNo.ToString(), timeout))
                    {
                        if (reader == null)
                            return false;

                        if (!reader.ReadToFollowing("vol_status"))
                        {
                            if (error404Count >= 10)
                            {
                                _resultCode = ERROR_VOLUME_WAIT_CREATING;
                                _resultMsg = "Volume " + volNo.ToString() + " is not found.";
                                return false;
                            }

                            error404Count++;
                            continue;
                        }

                        if (int.Parse(reader.ReadString()) == 0)
                        {
                            _resultCode = 0;
                            _resultMsg = "n/a";
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "Unknow Error";
            }

            return false;
        }

        public override NAS.StructVolSummary GetVolsInfoByShares(string remotePath, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            Dictionary<int, NAS.StructVolSummary> volsInfo = GetVolsInfo(new object[] { 0 }, cacheUsed, DEFAULT_TIMEOUT);
            if (volsInfo == null)
            {
                _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                _resultMsg = "null response of request.";
                return null;
            }

            foreach (KeyValuePair<int, NAS.StructVolSummary> item in volsInfo)
            {
                if (item.Value.MountPath.Equals(remotePath))
                    return item.Value;
            }
            return null;
        }

        // Volumes made for datastores carry a label starting with "ds".
        public override bool IsVolumeDestroyable(string remotePath, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            Dictionary<int, NAS.StructVolSummary> volsInfo = GetVolsInfo(new object[] { 0 }, cacheUsed, DEFAULT_TIMEOUT);
            if (volsInfo == null)
            {
                _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                _resultMsg = "null response of request.";
                return false;
            }

            foreach (KeyValuePair<int, NAS.StructVolSummary> item in volsInfo)
            {
                if (item.Value.MountPath.Equals(remotePath))
                    return item.Value.Label.StartsWith("ds");
            }
            return false;
        }

        public override bool ResizeVolume(int volID, string shareName, string sizeUnit, string volCapacity, int timeout = DEFAULT_TIMEOUT)
        {
            Dictionary<int, NAS.StructVolSummary> volsInfo = GetVolsInfo(new object[] { volID }, false, DEFAULT_TIMEOUT);
            if (volsInfo == null)
            {
                _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                _resultMsg = "null response of request.";
                return false;
            }

            // the share services stay as they are
            string cifsEnable = "", nfsEnable = "", afpEnable = "", ftpEnable = "";
            foreach (KeyValuePair<int, NAS.StructVolSummary> element in volsInfo)
            {
                cifsEnable = element.Value.CifsEnable;
                nfsEnable = element.Value.NfsEnable;
                afpEnable = element.Value.AfpEnable;
                ftpEnable = element.Value.FtpEnable;
                break;
            }

            string postParams = string.Format("sharename={0}&old_sharename={1}&vol_size={2}&recycle_bin=1&hidden=1&cifs_enable={3}&nfs_enable={4}&afp_enable={5}&ftp_enable={6}",
                shareName, shareName, volCapacity + sizeUnit, cifsEnable, nfsEnable, afpEnable, ftpEnable);
            return PostIscsiSetting("/cgi-bin/priv/privWizard.cgi", "wiz_func=share_property&action=share_property", postParams, timeout,
                ERROR_VOLUME_RESIZE, "resize volume failed!!", "n/a");
        }

        // remotePath is /share/<label> or /<label>
        public override bool RemoveVolume(string remotePath, int timeout = DEFAULT_TIMEOUT)
        {
            Dictionary<int, NAS.StructVolSummary> volsInfo = GetVolsInfo(new object[] { 0 }, false, DEFAULT_TIMEOUT);
            if (volsInfo == null)
            {
                _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                _resultMsg = "null response of request.";
                return false;
            }

            Match match = Regex.Match(remotePath, @"^(?<fullName>(?<share>/share)?/(?<folderName>.+))$");
            if (!match.Success)
                return false;

            string labelName = match.Groups["folderName"].Value;
            foreach (KeyValuePair<int, NAS.StructVolSummary> pair in volsInfo)
            {
                if (pair.Value.Label.Equals(labelName))
                {
                    string postParams = string.Format("vol_remove=1&volumeID={0}&stop_service=no&func=volume_mgmt", pair.Key);
                    return PostIscsiSetting("/cgi-bin/disk/disk_manage.cgi", "action=remove", postParams, timeout,
                        ERROR_VOLUME_REMOVE, "remove volume failed!!", "n/a");
                }
            }
            return false;
        }

        #endregion

        #region Shared folders and NFS

        public override NAS.StructSharesInfo GetSharesInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            if (cacheUsed && _nas.ShareInfo != null)
                return _nas.ShareInfo;

            try
            {
                using (XmlReader reader = PostIscsiCgi("/cgi-bin/priv/privRequest.cgi", "subfunc=share", "", timeout))
                {
                    if (reader == null)
                        return null;

                    NAS.StructSharesInfo shareInfo = new NAS.StructSharesInfo();
                    shareInfo.shareList = new List<NAS.StructShareSummary>();

                    reader.ReadToFollowing("shareInfo");
                    reader.ReadToFollowing("supportACL");
                    shareInfo.supportAcl = int.Parse(reader.ReadString());

                    reader.ReadToFollowing("data");
                    using (XmlReader sharesReader = reader.ReadSubtree())
                    {
                        while (sharesReader.ReadToFollowing("share"))
                        {
                            NAS.StructShareSummary share = new NAS.StructShareSummary();
                            sharesReader.ReadToDescendant("shareName");
                            share.shareName = sharesReader.ReadString();
                            sharesReader.ReadToNextSibling("hidden");
                            share.hidden = int.Parse(sharesReader.ReadString());
                            sharesReader.ReadToNextSibling("encrypted");
                            share.encrypted = int.Parse(sharesReader.ReadString());
                            shareInfo.shareList.Add(share);
                        }
                    }

                    _resultCode = 0;
                    _resultMsg = "n/a";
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
        }

        // A shared folder with NFS on an existing volume (the wizard the ES line uses to make one on a pool).
        public override void CreateNfsShare(String shareName, int volNo, int timeout = DEFAULT_TIMEOUT)
        {
            try
            {
                string postParams = string.Format("vol_name={0}&vol_no={1}&hidden=1&nfs_enable=1&cifs_enable=0&afp_enable=0&ftp_enable=0&recycle_bin=1",
                    shareName, volNo);
                using (XmlReader reader = PostIscsiCgi("/cgi-bin/wizReq.cgi", "wiz_func=share_create&action=add_share", postParams, timeout))
                {
                    if (reader == null)
                        return;

                    reader.ReadToFollowing("result");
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
                string postParams = string.Format("share_name={0}&poolID={1}&vol_type={2}&vol_size={3}&vol_dedup={4}&vol_compress={5}&vol_read_cache={6}",
                    shareName, poolname, allocatedType, volcapacity, dedup, compress, ssdCache);
                postParams += "&comment=&guest=deny&hidden=1&oplocks=1&wizard_filter=&user_wizard_filter=" +
                              "&userd_len=0&userw_len=1&useno_len=0&access_r=setup_users" +
                              "&img_file_path=&path_type=auto&recycle_bin=1&recycle_bin_administrators_only=0" +
                              "&vol_fast_copy=0&vol_sync=0&vol_worm_type=0&vol_worm_ret_year=0";
                int volNo;
                using (XmlReader reader = PostIscsiCgi("/cgi-bin/wizReq.cgi", "wiz_func=share_create&action=add_snapshot_share", postParams, timeout))
                {
                    if (reader == null)
                        return;

                    reader.ReadToFollowing("result");
                    volNo = int.Parse(reader.ReadString());
                }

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
            return PostIscsiSetting("/cgi-bin/priv/privRequest.cgi", "subfunc=share&action=delete", "sharename=" + shareName, timeout,
                ERROR_FOLDER_REMOVE, "Fail to remove the shared folder.", "n/a");
        }

        #endregion

        #region File clones

        // On success the result code is the id of the NAS process that makes the clone.
        public override bool CreateFileClone(string srcPath, string dstPath, int timeout = DEFAULT_TIMEOUT)
        {
            try
            {
                string postParams = string.Format("srcpath={0}&dstpath={1}&overwrite=1", srcPath, dstPath);
                using (XmlReader reader = PostIscsiCgi("/cgi-bin/disk/snapshot.cgi", "func=clone_path", postParams, timeout))
                {
                    if (reader == null)
                        return false;

                    reader.ReadToFollowing("result");
                    string errorCode = reader.ReadString();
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
                            _resultCode = int.Parse(errorCode);
                            _resultMsg = "success to create a file clone";
                            break;
                    }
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
        }

        // The result code is the status the NAS gives for the clone.
        public override void GetFileCloneStatus(string filePath, int procId, int timeout = DEFAULT_TIMEOUT)
        {
            try
            {
                string postParams = string.Format("file_path={0}&process_id={1}", filePath, procId);
                using (XmlReader reader = PostIscsiCgi("/cgi-bin/disk/snapshot.cgi", "func=get_clone_path_status", postParams, timeout))
                {
                    if (reader == null)
                        return;

                    reader.ReadToFollowing("result");
                    _resultCode = int.Parse(reader.ReadString());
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

        #endregion
    }
}
