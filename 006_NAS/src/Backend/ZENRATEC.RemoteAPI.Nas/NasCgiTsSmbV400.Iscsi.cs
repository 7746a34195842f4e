using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Xml;

namespace ZENRATEC.RemoteAPI.Nas
{
    // iSCSI targets, initiators (ACLs) and LUNs of the TS line (iscsi_portal_setting.cgi, iscsi_target_setting.cgi,
    // iscsi_lun_setting.cgi), modelled on the NasCgiEsV111 pieces and NasCgiTsHeroV450 that call the same CGIs.
    internal partial class NasCgiTsSmbV400
    {
        #region Targets

        public override List<NAS.StructTargetSummary> GetTargetList(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            if (cacheUsed && _nas.TargetList != null) { return _nas.TargetList; }

            try
            {
                using (XmlReader reader = PostIscsiCgi("/cgi-bin/disk/iscsi_portal_setting.cgi", "func=extra_get", "targetList=1", timeout))
                {
                    if (reader == null)
                        return null;

                    List<NAS.StructTargetSummary> targetList = new List<NAS.StructTargetSummary>();
                    reader.ReadToFollowing("iSCSITargetList");
                    using (XmlReader subReader = reader.ReadSubtree())
                    {
                        while (subReader.ReadToFollowing("targetInfo"))
                        {
                            NAS.StructTargetSummary target = new NAS.StructTargetSummary();
                            ReadTargetSummary(subReader, target);
                            targetList.Add(target);
                        }
                    }

                    _resultCode = 0;
                    _resultMsg = "n/a";
                    _nas.TargetList = targetList;
                    return _nas.TargetList;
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

        public override List<NAS.StructTargetWithLunIDListSummary> GetTargetListWithLunIDList(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            if (cacheUsed && _nas.TargetListWithLunIDList != null) { return _nas.TargetListWithLunIDList; }

            try
            {
                using (XmlReader reader = PostIscsiCgi("/cgi-bin/disk/iscsi_portal_setting.cgi", "", "func=get_all", timeout))
                {
                    if (reader == null)
                        return null;

                    List<NAS.StructTargetWithLunIDListSummary> targetList = new List<NAS.StructTargetWithLunIDListSummary>();
                    reader.ReadToFollowing("iSCSITargetList");
                    using (XmlReader subReader = reader.ReadSubtree())
                    {
                        while (subReader.ReadToFollowing("targetInfo"))
                        {
                            NAS.StructTargetWithLunIDListSummary target = new NAS.StructTargetWithLunIDListSummary();
                            ReadTargetSummary(subReader, target.target);

                            List<string> lunIndexList = new List<string>();
                            if (subReader.ReadToNextSibling("targetLUNList"))
                            {
                                using (XmlReader lunReader = subReader.ReadSubtree())
                                {
                                    while (lunReader.ReadToFollowing("LUNIndex"))
                                    {
                                        lunIndexList.Add(lunReader.ReadString());
                                    }
                                }
                            }
                            target.lunIDList = lunIndexList;
                            targetList.Add(target);
                        }
                    }

                    _resultCode = 0;
                    _resultMsg = "n/a";
                    _nas.TargetListWithLunIDList = targetList;
                    return _nas.TargetListWithLunIDList;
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

        // One targetInfo element, its children in the CGI's order.
        private void ReadTargetSummary(XmlReader reader, NAS.StructTargetSummary target)
        {
            reader.ReadToDescendant("targetIndex");
            target.targetIndex = int.Parse(reader.ReadString());
            reader.ReadToNextSibling("targetName");
            target.targetName = reader.ReadString();
            reader.ReadToNextSibling("targetIQN");
            target.activeSCA = (reader.GetAttribute("active") == "1" ? 1 : 0);
            target.targetIqn = reader.ReadString();
            reader.ReadToNextSibling("targetIQN_scb");
            target.activeSCB = (reader.GetAttribute("active") == "1" ? 1 : 0);
            target.targetIqn_scb = reader.ReadString();
            reader.ReadToNextSibling("targetAlias");
            target.targetAlias = reader.ReadString();
            reader.ReadToNextSibling("targetStatus");
            target.targetStatus = int.Parse(reader.ReadString());
            reader.ReadToNextSibling("target_owner");
            target.targetOwner = reader.ReadString();
        }

        public override NAS.StructTargetInfo GetTargetInfo(int targetIndex, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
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
                using (XmlReader reader = PostIscsiCgi("/cgi-bin/disk/iscsi_portal_setting.cgi", "func=extra_get", "targetInfo=1&targetIndex=" + targetIndex.ToString(), timeout))
                {
                    if (reader == null)
                        return null;

                    reader.ReadToFollowing("targetInfo");
                    reader.ReadToFollowing("row");
                    _nas.TargetInfo[targetIndex] = new NAS.StructTargetInfo(reader.ReadSubtree());

                    _resultCode = 0;
                    _resultMsg = "n/a";
                    return _nas.TargetInfo[targetIndex];
                }
            }
            catch (InvalidOperationException ex)
            {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_INVALID_OPERATION;
                _resultMsg = "invalid operation";
                return null;
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();
                return null;
            }
        }

        public override NAS.StructCreateTarget CreateTarget(string targetName, string controllerName, int clusterEnabled, int timeout = DEFAULT_TIMEOUT)
        {
            try
            {
                List<NAS.StructTargetSummary> targetList = GetTargetList(false, DEFAULT_TIMEOUT);
                if (targetList.Exists(target => target.targetName == targetName))
                {
                    _resultCode = ERROR_ISCSI_ADD_TARGET_EXISTED;
                    _resultMsg = "Fail to add a new target. Details: isTargetAlreadyExisted";
                    return null;
                }

                int newTargetIndex = AddTarget(targetName, controllerName, clusterEnabled, timeout);
                if (newTargetIndex < 0)
                {
                    _resultCode = ERROR_ISCSI_ADD_TARGET;
                    _resultMsg = "Fail to add a new target. Details: " + _resultMsg;
                    return null;
                }

                NAS.StructCreateTarget targetResult = new NAS.StructCreateTarget();
                targetResult.targetIndex = newTargetIndex;
                _resultCode = 0;
                _resultMsg = "n/a";
                _nas.CreateTargetResult = targetResult;
                return _nas.CreateTargetResult;
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "Fail to add a new target. unknow error Details: " + _resultMsg;
                return null;
            }
        }

        public override void EditIscsiTargetStatus(string targetAlias, string targetName, int targetIndex, bool targetEnable, int timeout = DEFAULT_TIMEOUT)
        {
            string postData = string.Format("bTargetDataDigest=1&bTargetHeaderDigest=1&targetAlias={0}&targetIndex={1}&targetName={2}&targetStatus={3}",
                targetAlias, targetIndex, targetName, targetEnable ? 0 : -1);
            PostIscsiSetting("/cgi-bin/disk/iscsi_target_setting.cgi", "func=edit_target", postData, timeout,
                ERROR_ISCSI_EDIT_TAREGT_STATUS, "Edit iscsi target status fail", "n/a");
        }

        public override bool DeleteTarget(int targetIndex, int timeout = DEFAULT_TIMEOUT)
        {
            if (targetIndex < 0)
            {
                _resultCode = ERROR_MISC_INVALID_OPERATION;
                _resultMsg = "targetIndex error: " + targetIndex.ToString();
                return false;
            }

            return PostIscsiSetting("/cgi-bin/disk/iscsi_target_setting.cgi", "func=remove_target", "targetIndex=" + targetIndex.ToString(), timeout,
                ERROR_ISCSI_DELETE_TARGET, "delete target failed!!", "success to delete the target!");
        }

        public override NAS.StructIscsiPortalInfo GetIscsiPortalInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            if (cacheUsed && _nas.IscsiPortalInfo != null) { return _nas.IscsiPortalInfo; }

            try
            {
                using (XmlReader reader = PostIscsiCgi("/cgi-bin/disk/iscsi_portal_setting.cgi", "func=extra_get", "iSCSI_portal=1", timeout))
                {
                    if (reader == null)
                        return null;

                    _nas.IscsiPortalInfo = ReadPortalInfo(reader);
                    _resultCode = 0;
                    _resultMsg = "n/a";
                    return _nas.IscsiPortalInfo;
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

        private NAS.StructIscsiPortalInfo ReadPortalInfo(XmlReader reader)
        {
            NAS.StructIscsiPortalInfo portalInfo = new NAS.StructIscsiPortalInfo();
            reader.ReadToFollowing("bServiceEnable");
            portalInfo.bServiceEnable = NasCGI.ConvertBoolString(reader.ReadString());
            reader.ReadToFollowing("servicePort");
            portalInfo.servicePort = int.Parse(reader.ReadString());
            reader.ReadToFollowing("bISNSEnable");
            portalInfo.bISNSEnable = NasCGI.ConvertBoolString(reader.ReadString());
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
                using (XmlReader reader = PostIscsiCgi("/cgi-bin/disk/iscsi_portal_setting.cgi", "", "func=get_all", timeout))
                {
                    if (reader == null)
                        return null;

                    NAS.StructIscsiAllInfo iscsiAllInfo = new NAS.StructIscsiAllInfo();

                    reader.ReadToNextSibling("iSCSIPortal");
                    using (XmlReader portalReader = reader.ReadSubtree())
                    {
                        iscsiAllInfo.iscsiPortalInfo = ReadPortalInfo(portalReader);
                    }

                    reader.ReadToNextSibling("iSCSITargetList");
                    iscsiAllInfo.targetInfoList = new List<NAS.StructTargetWithLunIDListSummary>();
                    using (XmlReader listReader = reader.ReadSubtree())
                    {
                        while (listReader.ReadToFollowing("targetInfo"))
                        {
                            NAS.StructTargetWithLunIDListSummary targetInfo = new NAS.StructTargetWithLunIDListSummary();
                            targetInfo.ConnectedHostList = new List<NAS.StructIscsiConnectHost>();
                            targetInfo.lunIDList = new List<string>();
                            using (XmlReader targetReader = listReader.ReadSubtree())
                            {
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
                                        case "LUNIndex":
                                            targetInfo.lunIDList.Add(targetReader.ReadString());
                                            break;
                                    }
                                }
                            }
                            iscsiAllInfo.targetInfoList.Add(targetInfo);
                        }
                    }

                    reader.ReadToNextSibling("iSCSILUNList");
                    iscsiAllInfo.lunInfoList = new List<NAS.StructLunInfo>();
                    using (XmlReader listReader = reader.ReadSubtree())
                    {
                        while (listReader.ReadToFollowing("LUNInfo"))
                        {
                            iscsiAllInfo.lunInfoList.Add(new NAS.StructLunInfo(listReader.ReadSubtree()));
                        }
                    }

                    reader.ReadToNextSibling("targetACL");
                    using (XmlReader aclReader = reader.ReadSubtree())
                    {
                        while (aclReader.ReadToFollowing("row"))
                        {
                            using (XmlReader rowReader = aclReader.ReadSubtree())
                            {
                                rowReader.ReadToFollowing("targetIndex");
                                int targetIndex = rowReader.ReadElementContentAsInt();
                                NAS.StructTargetWithLunIDListSummary targetInfo = iscsiAllInfo.targetInfoList.Find(t => t.target.targetIndex == targetIndex);
                                if (targetInfo == null)
                                    throw new Exception(string.Format("Cannot find target({0}) in targetACL.", targetIndex));

                                while (rowReader.ReadToFollowing("initiatorIQN"))
                                {
                                    targetInfo.target.acl.Add(rowReader.ReadElementContentAsString());
                                }
                            }
                        }
                    }

                    _resultCode = 0;
                    _resultMsg = "n/a";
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
            NAS.StructTargetInfo targetInfo = GetTargetInfo(targetIndex, false, timeout);
            if (targetInfo == null)
            {
                _resultCode = ERROR_ISCSI_GET_TARGET_INFO;
                _resultMsg = "Fail to get target information. Details: " + _resultMsg;
                return;
            }

            AddTargetInit(targetInfo.Iqn, initIqn, initAlias, chap, chapName, chapSecret, mChap, mChapName, mChapSecret, timeout);
        }

        public override void AddTargetInit(string targetIqn, string initIqn, string initAlias, int chap, string chapName,
            string chapSecret, int mChap, string mChapName, string mChapSecret, int timeout = DEFAULT_TIMEOUT)
        {
            if (!AddInit(targetIqn, initIqn, initAlias, chap, chapName, chapSecret, mChap, mChapName, mChapSecret, timeout))
            {
                _resultCode = ERROR_ISCSI_ADD_INIT_IQN;
                _resultMsg = "Fail to add the initiator IQN. Details: " + _resultMsg;
                return;
            }
            _resultCode = 0;
            _resultMsg = "n/a";
        }

        public override bool AddInit(string targetIqn, string initIqn, string initAlias, int chap, string chapName,
            string chapSecret, int mChap, string mChapName, string mChapSecret, int timeout = DEFAULT_TIMEOUT)
        {
            string postData = string.Format("targetIQN={0}&initiatorIQN={1}&initiatorAlias={2}&bCHAPEnable={3}&" +
                                            "CHAPUserName={4}&CHAPPasswd={5}&" +
                                            "bMutualCHAPEnable={6}&mutualCHAPUserName={7}&mutualCHAPPasswd={8}",
                targetIqn, initIqn, initAlias, chap, chapName, chapSecret, mChap, mChapName, mChapSecret);
            return PostIscsiSetting("/cgi-bin/disk/iscsi_target_setting.cgi", "func=add_init", postData, timeout,
                ERROR_ISCSI_ADD_INIT_IQN, "Fail to add the initiator.", "n/a");
        }

        public override void EditTargetInit(string targetIqn, string initIqn, int chap, string chapName, string chapSecret,
            int mChap, string mChapName, string mChapSecret, int timeout = DEFAULT_TIMEOUT)
        {
            NAS.StructTargetSummary target = GetTargetList(false, DEFAULT_TIMEOUT).Find(t => t.targetIqn == targetIqn);
            int targetIndex = (target == null) ? -1 : target.targetIndex;

            string postData = string.Format("targetIndex={0}&initiatorIQN={1}&bCHAPEnable={2}&" +
                                            "CHAPUserName={3}&CHAPPasswd={4}&" +
                                            "bMutualCHAPEnable={5}&mutualCHAPUserName={6}&mutualCHAPPasswd={7}",
                targetIndex, initIqn, chap, chapName, chapSecret, mChap, mChapName, mChapSecret);
            PostIscsiSetting("/cgi-bin/disk/iscsi_target_setting.cgi", "func=edit_init", postData, timeout,
                ERROR_ISCSI_ADD_INIT_IQN, "Fail to edit the initiator IQN.", "n/a");
        }

        public override bool DeleteIscsiAcl(string targetIQN, string initiatorIQN, int timeout = DEFAULT_TIMEOUT)
        {
            return PostIscsiSetting("/cgi-bin/disk/iscsi_target_setting.cgi", "func=remove_init",
                string.Format("targetIQN={0}&initiatorIQN={1}", targetIQN, initiatorIQN), timeout,
                ERROR_ISCSI_DELETE_ACL, "delete the iSCSI ACL failed!!", "success to delete iSCSI the ACL!");
        }

        #endregion

        #region LUNs

        public override NAS.StructCreateLun CreateBlockBasedLun(int lunAllocatedType, string lunName, int lunCapacity, string poolID, string sectorSize, int timeout = DEFAULT_TIMEOUT)
        {
            return AddLun(string.Format("LUNThinAllocate={0}&LUNName={1}&LUNPath={1}&LUNCapacity={2}&poolID={3}&LUNSectorSize={4}&lv_threshold=80&lv_ifssd=no&FileIO=no",
                lunAllocatedType, lunName, lunCapacity, poolID, sectorSize), false, timeout);
        }

        public override NAS.StructCreateLun CreateFileBasedLun(int lunAllocatedType, string lunName, int lunCapacity, string lunPath, int timeout = DEFAULT_TIMEOUT)
        {
            return AddLun(string.Format("LUNThinAllocate={0}&LUNName={1}&LUNPath={2}&LUNCapacity={3}&LUNSectorSize=512&FileIO=yes",
                lunAllocatedType, lunName, lunPath, lunCapacity), false, timeout);
        }

        public override NAS.StructCreateLun CreateBlockBasedLunOnTarget(int lunAllocatedType, string lunName, int lunCapacity, string poolID, int targetIndex,
            int ssdCache, int compress, int dedup, int timeout = DEFAULT_TIMEOUT)
        {
            return AddLun(string.Format("LUNThinAllocate={0}&LUNName={1}&LUNPath={1}&LUNCapacity={2}&poolID={3}&targetIndex={4}&LUNSectorSize=512&lv_threshold=80&lv_ifssd={5}&FileIO=no&compression={6}&dedup={7}",
                lunAllocatedType, lunName, lunCapacity, poolID, targetIndex, ssdCache == 1 ? "yes" : "no", compress, dedup), true, timeout);
        }

        public override NAS.StructCreateLun CreateFileBasedLunOnTarget(int lunAllocatedType, string lunName, int lunCapacity, string lunPath, int targetIndex, int timeout = DEFAULT_TIMEOUT)
        {
            return AddLun(string.Format("LUNThinAllocate={0}&LUNName={1}&LUNPath={2}&LUNCapacity={3}&targetIndex={4}&LUNSectorSize=512&FileIO=yes",
                lunAllocatedType, lunName, lunPath, lunCapacity, targetIndex), true, timeout);
        }

        // add_lun answers the new LUN's index; a LUN created on a target is waited for until it is mapped.
        private NAS.StructCreateLun AddLun(string lunParams, bool waitMapped, int timeout)
        {
            try
            {
                NAS.StructCreateLun createLun = new NAS.StructCreateLun();
                using (XmlReader reader = PostIscsiCgi("/cgi-bin/disk/iscsi_lun_setting.cgi", "func=add_lun", lunParams, timeout))
                {
                    if (reader == null)
                        return null;

                    reader.ReadToFollowing("result");
                    createLun.lunIndex = int.Parse(reader.ReadString());
                }
                if (createLun.lunIndex < 0)
                {
                    _resultCode = ERROR_ISCSI_LUN_INDEX;
                    _resultMsg = "error LUN index.";
                    return null;
                }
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
                using (XmlReader reader = PostIscsiCgi("/cgi-bin/disk/iscsi_target_setting.cgi", "func=add_lun",
                    string.Format("LUNIndex={0}&targetIndex={1}", lunIndex, targetIndex), timeout))
                {
                    if (reader == null)
                        return null;

                    NAS.StructMapLuntoTarget result = new NAS.StructMapLuntoTarget();
                    reader.ReadToFollowing("result");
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
            PostIscsiSetting("/cgi-bin/disk/iscsi_target_setting.cgi", "func=remove_lun",
                string.Format("LUNIndex={0}&targetIndex={1}&LUNEnable=0", lunIndex, targetIndex), timeout,
                ERROR_ISCSI_UNMAP_LUN, "Unmap iscsi lun fail", "n/a");
        }

        public override List<NAS.StructLunInfo> GetLunList(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            if (cacheUsed && _nas.LunList != null) { return _nas.LunList; }

            try
            {
                using (XmlReader reader = PostIscsiCgi("/cgi-bin/disk/iscsi_portal_setting.cgi", "func=extra_get", "lunList=1", timeout))
                {
                    if (reader == null)
                        return null;

                    List<NAS.StructLunInfo> lunList = new List<NAS.StructLunInfo>();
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
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "Unknown Error";
                return null;
            }
        }

        public override NAS.StructLunInfo GetLunInfo(int lunIndex, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            if (cacheUsed && _nas.LunInfo != null && _nas.LunInfo.Index == lunIndex) { return _nas.LunInfo; }

            try
            {
                using (XmlReader reader = PostIscsiCgi("/cgi-bin/disk/iscsi_portal_setting.cgi", "func=extra_get", "lun_info=1&lunID=" + lunIndex.ToString(), timeout))
                {
                    if (reader == null)
                        return null;

                    if (!reader.ReadToFollowing("LUNInfo"))
                    {
                        _resultCode = ERROR_ISCSI_LUN_NOT_FOUND;
                        _resultMsg = "LUN: " + lunIndex.ToString() + " is not found.";
                        return null;
                    }

                    _nas.LunInfo = new NAS.StructLunInfo(reader.ReadSubtree());
                    _resultCode = 0;
                    _resultMsg = "n/a";
                    return _nas.LunInfo;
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

        public override void EditIscsiLunStatus(int lunIndex, int targetIndex, bool lunEnable, int timeout = DEFAULT_TIMEOUT)
        {
            PostIscsiSetting("/cgi-bin/disk/iscsi_target_setting.cgi", "func=edit_lun",
                string.Format("LUNIndex={0}&targetIndex={1}&LUNEnable={2}", lunIndex, targetIndex, lunEnable ? 1 : 0), timeout,
                ERROR_ISCSI_EDIT_LUN_STATUS, "Edit iscsi lun status fail", "n/a");
        }

        public override void EditIscsiLunCapacity(string lunName, double lunCapacity, int lunIndex, string lunPath, int lunStatus,
            int lunThinAllocate, string editLunUnitSelector = "GB", int timeout = DEFAULT_TIMEOUT)
        {
            string postData = string.Format("LUNName={0}&LUNCapacity={1}&LUNIndex={2}&LUNPath={3}&LUNStatus={4}&LUNThinAllocate={5}&edit_lun_unitSelector={6}",
                lunName, lunCapacity, lunIndex, lunPath, lunStatus, lunThinAllocate, editLunUnitSelector);
            PostIscsiSetting("/cgi-bin/disk/iscsi_lun_setting.cgi", "func=edit_lun", postData, timeout,
                ERROR_ISCSI_EDIT_LUN_CAPACITY, "Edit iscsi lun capacity fail", "n/a");
        }

        public override bool DeleteIscsiLun(int lunIndex, int timeout = DEFAULT_TIMEOUT)
        {
            if (lunIndex < 0)
            {
                _resultCode = ERROR_MISC_INVALID_OPERATION;
                _resultMsg = "lunIndex error: " + lunIndex.ToString();
                return false;
            }

            if (!PostIscsiSetting("/cgi-bin/disk/iscsi_lun_setting.cgi", "func=remove_lun", "LUNIndex=" + lunIndex.ToString() + "&run_background=1", timeout,
                ERROR_ISCSI_DELETE_LUN, "delete the LUN failed!!", "success to delete the LUN!"))
                return false;

            if (!ComfirmToDelete(lunIndex.ToString()))
            {
                _resultCode = ERROR_ISCSI_DELETE_LUN;
                _resultMsg = "delete the LUN failed!!";
                return false;
            }
            _resultCode = 0;
            _resultMsg = "success to delete the LUN!";
            return true;
        }

        #endregion

        #region CGI requests

        // Posts to an iSCSI CGI; the reader returned stands after an accepted authPassed. null when no answer came
        // or when the session was refused and logging in again failed (the NAS drops idle sessions).
        private XmlReader PostIscsiCgi(string cgiUri, string queryString, string postParams, int timeout)
        {
            string xml;
            using (HttpWebResponse response = GetResponseByPost(cgiUri, queryString, postParams, timeout))
            {
                if (response == null)
                {
                    _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return null;
                }
                using (StreamReader streamReader = new StreamReader(response.GetResponseStream()))
                {
                    xml = streamReader.ReadToEnd();
                }
            }

            XmlReader reader = XmlReader.Create(new StringReader(xml));
            reader.ReadToFollowing("authPassed");
            if (reader.ReadString() == "1")
                return reader;

            reader.Close();
            if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT) != null)
                return PostIscsiCgi(cgiUri, queryString, postParams, timeout);
            return null;
        }

        // A setting CGI whose result is 0 on success; any other result gives errorCode and errorMsg.
        private bool PostIscsiSetting(string cgiUri, string queryString, string postParams, int timeout, int errorCode, string errorMsg, string successMsg)
        {
            try
            {
                using (XmlReader reader = PostIscsiCgi(cgiUri, queryString, postParams, timeout))
                {
                    if (reader == null)
                        return false;

                    reader.ReadToFollowing("result");
                    if (reader.ReadString() != "0")
                    {
                        _resultCode = errorCode;
                        _resultMsg = errorMsg;
                        return false;
                    }
                    _resultCode = 0;
                    _resultMsg = successMsg;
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

        #endregion
    }
}
