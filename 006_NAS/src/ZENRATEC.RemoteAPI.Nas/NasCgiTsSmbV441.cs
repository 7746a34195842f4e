/*
 * Extends the previous firmware client with Fibre Channel target management and block-based LUN
 * creation, all done through POSTs to the device's CGI scripts. Each FC and LUN method posts a
 * function name and a form body, and opens an XML reader on the reply. If authPassed is not "1",
 * it logs in again and calls itself with the same arguments while the current response is still
 * open. Success means a result element parsed as an integer: 0 for most operations, any value of 0
 * or more for the target list, and the new LUN index for LUN creation. The void methods report
 * only through _resultCode/_resultMsg, so callers must read those fields after each call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Xml;
using log4net;

namespace ZENRATEC.RemoteAPI.Nas
{
    internal class NasCgiTsSmbV441 : NasCgiTsSmbV430
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(NasCgiTsSmbV441));

        public NasCgiTsSmbV441(NAS nas) : base(nas)
        {
        }

        /// <summary>
        /// Sets the result fields after the base constructor has run, so the values given here are
        /// the ones that remain.
        /// </summary>
        public NasCgiTsSmbV441(NAS nas, int resultCode, string resultMsg) : base(nas)
        {
            _resultCode = resultCode;
            _resultMsg = resultMsg;
        }

        /// <summary>
        /// Returns the same fixed capability values as the parent, without a request, and stores
        /// them on _nas.FeatureSet.
        /// </summary>
        public override NAS.StructFeatureSet GetFeatureSet()
        {
            NAS.StructFeatureSet fs = new NAS.StructFeatureSet();
            fs.hal = 1;
            fs.lvm = 1;
            fs.fileBasedIscsiLun = 1;
            fs.blockBasedIscsiLun = 1;
            fs.storagePool = 1;
            fs.maxStoragePool = 256;
            fs.maxIscsiLun = 1023;
            fs.maxVolume = 1023;
            fs.alua = 0;
            fs.dedupLun = 0;
            fs.compressLun = 0;

            fs.adminGroupAllow = 1;		//0: not allowed edit admins group, 1: allowed edit admins group
            fs.ipv6ForSnapshotAgent = 1;
            fs.isSupportQoS = 0;


            _nas.FeatureSet = fs;
            _resultCode = 0;
            _resultMsg = "n/a";

            return _nas.FeatureSet;
        }

        /**
     * Get FC target port list
     */
        public override List<NAS.FcTargetPortInfo> GetFcTargetPortList(int timeout = DEFAULT_TIMEOUT)
        {
            // Returns the list only when TargetList exists and result is 0 or more. If the element
            // is missing or the result is negative, null is returned and the result fields are not
            // written.
            try
            {
                string path = "/cgi-bin/disk/fc_target.cgi";
                string postData = "";
                string queryString = "func=get_target_list";
                // The using blocks dispose the response and reader on every exit, including the
                // early returns and the re-login path.
                using (HttpWebResponse response = GetResponseByPost(path, postData, queryString, timeout))
                {
                    if (response == null)
                    {
                        _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                        _resultMsg = "null response of request.";
                        return null;
                    }
                    using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
                    {
                        reader.ReadToFollowing("authPassed");
                        if (reader.ReadString() != "1") // login fail
                        {
                            // The recursive retry runs inside both using blocks, so this reply
                            // stays open until the retry returns.
                            if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
                            {
                                return GetFcTargetPortList(timeout);
                            }

                            return null;
                        }

                        if (reader.ReadToFollowing("TargetList"))
                        {
                            List<NAS.FcTargetPortInfo> fcTargetPortInfoList = new List<NAS.FcTargetPortInfo>();

                            XmlReader subReader = reader.ReadSubtree();
                            // Each TargetInfo gets its own subtree reader, so ReadToFollowing
                            // cannot run past it into the next target. A TargetIndex that is not a
                            // number makes int.Parse throw, which the catch below handles.
                            while (subReader.ReadToFollowing("TargetInfo"))
                            {
                                XmlReader subReader1 = subReader.ReadSubtree();
                                NAS.FcTargetPortInfo fcTargetPortInfo = new NAS.FcTargetPortInfo();
                                subReader1.ReadToFollowing("TargetIndex");
                                fcTargetPortInfo.Index = int.Parse(subReader1.ReadString());
                                subReader1.ReadToFollowing("TargetWWPN");
                                fcTargetPortInfo.Wwpn = subReader1.ReadString();

                                fcTargetPortInfoList.Add(fcTargetPortInfo);

                                subReader1.Close();
                            }

                            // Closing the subtree reader leaves the outer reader on the end of
                            // TargetList, so the search for result starts after the list.
                            subReader.Close();

                            reader.ReadToFollowing("result");
                            if (int.Parse(reader.ReadString()) >= 0)
                            {
                                _resultCode = 0;
                                _resultMsg = "N/A";
                                return fcTargetPortInfoList;
                            }
                            // fail to execute request. do nothing here, continue to fail exit
                        }
                        // target port list not found in response. do nothing here, continue to fail exit
                    }
                }
            }
            catch (Exception e)
            {
                // Every exception, including parse failures, is logged and turned into
                // ERROR_MISC_UNKNOWN with a null result.
                _log.Error(e.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "Unknown Error";
            }

            return null;
        }

        /// <summary>
        /// Creates the group named in the form body. Only a result of exactly 0 counts as success;
        /// any other value sets ERROR_FC_CREATE_PORT_GROUP and is logged.
        /// </summary>
        public override void CreateFcPortGroup(string name, int timeout = DEFAULT_TIMEOUT)
        {
            try
            {
                string path = "/cgi-bin/disk/fc_target.cgi";
                string queryString = "func=add_target_group";
                //trgtGName
                string body = "trgtGName=" + name;
                using (HttpWebResponse response = GetResponseByPost(path, queryString, body, timeout))
                {
                    if (response == null)
                    {
                        _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                        _resultMsg = "null response of request.";
                        return;
                    }
                    using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
                    {
                        reader.ReadToFollowing("authPassed");
                        if (reader.ReadString() != "1") // login fail
                        {
                            if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
                            {
                                // The retry sets the result fields itself, so this call returns
                                // right after it.
                                CreateFcPortGroup(name, timeout);
                                return;
                            }
                            return;
                        }

                        reader.ReadToFollowing("result");
                        // A result that is not a number throws here and ends in the catch as
                        // ERROR_MISC_UNKNOWN.
                        if (int.Parse(reader.ReadString()) == 0)
                        {
                            _resultCode = 0;
                            _resultMsg = "N/A";
                            // success exit
                            return;
                        }
                        // fall exit
                        _resultCode = ERROR_FC_CREATE_PORT_GROUP;
                        _resultMsg = "Fail to create FC port group.";
                        _log.Error(_resultMsg);
                    }
                }
            }
            catch (Exception e)
            {

                _log.Error(e.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "Unknown Error";
            }
        }

        /// <summary>
        /// Puts both values into the form body. For example, ("grpA", "x") posts
        /// "trgtGName=grpA&amp;trgtWWPN=x". Success again requires a result of exactly 0.
        /// </summary>
        public override void AddFcTargetToGroup(string groupName, string wwpn, int timeout = DEFAULT_TIMEOUT)
        {
            try
            {
                string path = "/cgi-bin/disk/fc_target.cgi";
                string queryString = "func=add_target_to_group";
                //trgtGName
                //trgtWWPN
                string body = string.Format("trgtGName={0}&trgtWWPN={1}", groupName, wwpn);
                using (HttpWebResponse response = GetResponseByPost(path, queryString, body, timeout))
                {
                    if (response == null)
                    {
                        _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                        _resultMsg = "null response of request.";
                        return;
                    }
                    using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
                    {
                        reader.ReadToFollowing("authPassed");
                        if (reader.ReadString() != "1") // login fail
                        {
                            if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
                            {
                                AddFcTargetToGroup(groupName, wwpn, timeout);
                                return;
                            }
                            return;
                        }

                        reader.ReadToFollowing("result");
                        if (int.Parse(reader.ReadString()) == 0)
                        {
                            _resultCode = 0;
                            _resultMsg = "N/A";
                            // success exit
                            return;
                        }
                        // fall exit
                        _resultCode = ERROR_FC_ADD_TARGET_TO_GROUP;
                        // Failures are logged as well as stored, so they show up even if the
                        // caller ignores the result fields.
                        _resultMsg = "Fail to add FC target to group.";
                        _log.Error(_resultMsg);
                    }
                }
            }
            catch (Exception e)
            {

                _log.Error(e.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "Unknown Error";
            }
        }

        /// <summary>
        /// The name is sent both as LUNName and as LUNPath, and ssdCache 1 becomes "yes" while any
        /// other value becomes "no". For example, (1, "L1", 100, "p", "512", 0, ...) posts
        /// "LUNThinAllocate=1&amp;LUNName=L1&amp;LUNPath=L1&amp;LUNCapacity=100&amp;poolID=p&amp;LUNSectorSize=512&amp;lv_threshold=80&amp;lv_ifssd=no&amp;FileIO=no".
        /// </summary>
        public override int CreateBlockBasedLun(int allocatedType, string name, int capacity, string poolId,
            string sectorSize, int ssdCache, int compress, int dedup, int timeout = DEFAULT_TIMEOUT)
        {
            try
            {
                string path = "/cgi-bin/disk/iscsi_lun_setting.cgi";
                string queryString = "func=add_lun";
                string postData = string.Format("LUNThinAllocate={0}&LUNName={1}&LUNPath={1}&LUNCapacity={2}&poolID={3}&LUNSectorSize={4}&lv_threshold=80&lv_ifssd={5}&FileIO=no",
                    allocatedType, name, capacity, poolId, sectorSize, ssdCache == 1 ? "yes" : "no");
                using (HttpWebResponse response = GetResponseByPost(path, queryString, postData, timeout))
                {
                    if (response == null)
                    {
                        _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                        _resultMsg = "null response of request.";
                        return -1;
                    }
                    using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
                    {
                        reader.ReadToFollowing("authPassed");
                        if (reader.ReadString() != "1")
                        {
                            if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
                            {
                                // The retry passes every argument through unchanged, including
                                // compress and dedup.
                                return CreateBlockBasedLun(allocatedType, name,capacity, poolId,sectorSize, ssdCache, compress, dedup, timeout);
                            }
                            return -1;
                        }

                        reader.ReadToFollowing("result");
                        // The result is the LUN index. A negative value is returned as it is, with
                        // ERROR_ISCSI_LUN_INDEX set; 0 or more counts as success.
                        int lunIndex = int.Parse(reader.ReadString());
                        if (lunIndex < 0)
                        {
                            _resultCode = ERROR_ISCSI_LUN_INDEX;
                            _resultMsg = "error LUN index.";
                        }
                        else
                        {
                            _resultCode = 0;
                            _resultMsg = "n/a";
                        }
                        return lunIndex;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "unknow error";
            }
            // Reached only after an exception, since both using blocks return on every other path.
            return -1;
        }

        /// <summary>
        /// Maps the named LUN to the named target group. For example, ("L1", "grpA") posts
        /// "trgtGName=grpA&amp;LUNName=L1". Note that the arguments are lunName first and groupName
        /// second.
        /// </summary>
        public override void MapLunToFcGroup(string lunName, string groupName, int timeout = DEFAULT_TIMEOUT)
        {
            try
            {
                string path = "/cgi-bin/disk/fc_target.cgi";
                string queryString = "func=map_lun_target_group";
                //trgtGName
                //LUNName
                string body = string.Format("trgtGName={0}&LUNName={1}", groupName, lunName);
                using (HttpWebResponse response = GetResponseByPost(path, queryString, body, timeout))
                {
                    if (response == null)
                    {
                        _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                        _resultMsg = "null response of request.";
                        return;
                    }
                    using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
                    {
                        reader.ReadToFollowing("authPassed");
                        if (reader.ReadString() != "1") // login fail
                        {
                            if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
                            {
                                MapLunToFcGroup(lunName, groupName, timeout);
                                return;
                            }
                            return;
                        }

                        reader.ReadToFollowing("result");
                        // Only 0 counts as success; anything else sets ERROR_FC_MAP_LUN_TO_GROUP
                        // and logs the message.
                        if (int.Parse(reader.ReadString()) == 0)
                        {
                            _resultCode = 0;
                            _resultMsg = "N/A";
                            // success exit
                            return;
                        }
                        // fall exit
                        _resultCode = ERROR_FC_MAP_LUN_TO_GROUP;
                        _resultMsg = "Fail to map LUN to FC group.";
                        _log.Error(_resultMsg);
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error(e);
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "unknow error";
            }
        }

        /// <summary>
        /// Adds an initiator to the LUN's access list, always with accessMode=1. For example,
        /// ("L1", "x") posts "initWWPN=x&amp;LUNName=L1&amp;accessMode=1".
        /// </summary>
        public override void AddLunFcAcl(string lunName, string initiatorWwpn, int timeout = DEFAULT_TIMEOUT)
        {
            try
            {
                string path = "/cgi-bin/disk/fc_target.cgi";
                string queryString = "func=add_lun_acl";
                //initWWPN
                //LUNName
                string body = string.Format("initWWPN={0}&LUNName={1}&accessMode=1", initiatorWwpn, lunName);
                using (HttpWebResponse response = GetResponseByPost(path, queryString, body, timeout))
                {
                    if (response == null)
                    {
                        _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                        _resultMsg = "null response of request.";
                        return;
                    }
                    using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
                    {
                        reader.ReadToFollowing("authPassed");
                        if (reader.ReadString() != "1") // login fail
                        {
                            if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
                            {
                                AddLunFcAcl(lunName, initiatorWwpn, timeout);
                                return;
                            }
                            return;
                        }

                        reader.ReadToFollowing("result");
                        // A non-zero result sets ERROR_FC_ADD_LUN_FC_ACL; a result that is not a
                        // number goes to the catch.
                        if (int.Parse(reader.ReadString()) == 0)
                        {
                            _resultCode = 0;
                            _resultMsg = "N/A";
                            // success exit
                            return;
                        }
                        // fall exit
                        _resultCode = ERROR_FC_ADD_LUN_FC_ACL;
                        _resultMsg = "Fail to add initiator WWPN to LUN FC ACL";
                        _log.Error(_resultMsg);
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error(e);
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "unknow error";
            }
        }

        /// <summary>
        /// One method covers both directions: enabled chooses the func value, either enable_lun or
        /// disable_lun, and the matching word in the failure message.
        /// </summary>
        public override void EditFcLunStatus(string groupName, string lunName, bool enabled, int timeout = DEFAULT_TIMEOUT)
        {

            try
            {
                string path = "/cgi-bin/disk/fc_target.cgi";
                // For example, enabled true with ("grpA", "L1") posts "LUNName=L1&trgtGName=grpA"
                // to func=enable_lun.
                string queryString = "func=" + (enabled ? "enable_lun" : "disable_lun");
                //trgtGName
                //LUNName
                string body = string.Format("LUNName={0}&trgtGName={1}", lunName, groupName);
                using (HttpWebResponse response = GetResponseByPost(path, queryString, body, timeout))
                {
                    if (response == null)
                    {
                        _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                        _resultMsg = "null response of request.";
                        return;
                    }
                    using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
                    {
                        reader.ReadToFollowing("authPassed");
                        if (reader.ReadString() != "1") // login fail
                        {
                            if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
                            {
                                EditFcLunStatus(groupName, lunName, enabled, timeout);
                                return;
                            }
                            return;
                        }

                        reader.ReadToFollowing("result");
                        if (int.Parse(reader.ReadString()) == 0)
                        {
                            _resultCode = 0;
                            _resultMsg = "N/A";
                            // success exit
                            return;
                        }
                        // fall exit
                        _resultCode = ERROR_FC_EDIT_LUN_STATUS;
                        // With enabled false this reads "Fail to disable FC LUN"; the error code
                        // is the same for both directions.
                        _resultMsg = "Fail to " + (enabled ? "enable" : "disable") + " FC LUN";
                        _log.Error(_resultMsg);
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error(e);
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "unknow error";
            }
        }

        /// <summary>
        /// The reverse of MapLunToFcGroup. Its argument order is groupName then lunName, the
        /// opposite of the map call, although the body fields come out the same.
        /// </summary>
        public override void UnmapLunFromFcGroup(string groupName, string lunName, int timeout = DEFAULT_TIMEOUT)
        {
            try
            {
                string path = "/cgi-bin/disk/fc_target.cgi";
                string queryString = "func=unmap_lun_target_group";
                //trgtGName
                //LUNName
                string body = string.Format("trgtGName={0}&LUNName={1}", groupName, lunName);
                using (HttpWebResponse response = GetResponseByPost(path, queryString, body, timeout))
                {
                    if (response == null)
                    {
                        _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                        _resultMsg = "null response of request.";
                        return;
                    }
                    using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
                    {
                        reader.ReadToFollowing("authPassed");
                        if (reader.ReadString() != "1") // login fail
                        {
                            if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
                            {
                                UnmapLunFromFcGroup(groupName, lunName, timeout);
                                return;
                            }
                            return;
                        }

                        reader.ReadToFollowing("result");
                        // Only 0 counts as success; any other value sets
                        // ERROR_FC_UNMAP_LUN_FROM_GROUP.
                        if (int.Parse(reader.ReadString()) == 0)
                        {
                            _resultCode = 0;
                            _resultMsg = "N/A";
                            // success exit
                            return;
                        }
                        // fall exit
                        _resultCode = ERROR_FC_UNMAP_LUN_FROM_GROUP;
                        _resultMsg = "Fail to unmap LUN from FC group.";
                        _log.Error(_resultMsg);
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error(e);
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "unknow error";
            }
        }

        /// <summary>
        /// Removes the named port group with the same request shape as creation, only a different
        /// func value.
        /// </summary>
        public override void RemoveFcPortGroup(string name, int timeout = DEFAULT_TIMEOUT)
        {
            try
            {
                string path = "/cgi-bin/disk/fc_target.cgi";
                string queryString = "func=remove_target_group";
                //trgtGName
                string body = "trgtGName=" + name;
                using (HttpWebResponse response = GetResponseByPost(path, queryString, body, timeout))
                {
                    if (response == null)
                    {
                        _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                        _resultMsg = "null response of request.";
                        return;
                    }
                    using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
                    {
                        reader.ReadToFollowing("authPassed");
                        if (reader.ReadString() != "1") // login fail
                        {
                            if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
                            {
                                RemoveFcPortGroup(name, timeout);
                                return;
                            }
                            return;
                        }

                        reader.ReadToFollowing("result");
                        if (int.Parse(reader.ReadString()) == 0)
                        {
                            _resultCode = 0;
                            _resultMsg = "N/A";
                            // success exit
                            return;
                        }
                        // fall exit
                        _resultCode = ERROR_FC_CREATE_PORT_GROUP;
                        // On failure the message says remove, while the code stored just before it
                        // is ERROR_FC_CREATE_PORT_GROUP.
                        _resultMsg = "Fail to remove FC port group.";
                        _log.Error(_resultMsg);
                    }
                }
            }
            catch (Exception e)
            {

                _log.Error(e.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "Unknown Error";
            }
        }

        /// <summary>
        /// Returns one entry per AdptPortInfo, but only when result is exactly 0; any other result
        /// sets ERROR_FC_GET_ADAPTER_PORT_LIST and returns null.
        /// </summary>
        public override List<NAS.FcAdapterPortInfo> GetFcAdapterList(int timeout = DEFAULT_TIMEOUT)
        {
            try
            {
                string path = "/cgi-bin/disk/fc_target.cgi";
                string postData = "store=adapterList";
                string queryString = "func=get_fc_adapter_info";
                using (HttpWebResponse response = GetResponseByPost(path, postData, queryString, timeout))
                {
                    if (response == null)
                    {
                        _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                        _resultMsg = "null response of request.";
                        return null;
                    }
                    using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
                    {
                        reader.ReadToFollowing("authPassed");
                        if (reader.ReadString() != "1") // login fail
                        {
                            if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
                            {
                                return GetFcAdapterList(timeout);
                            }

                            return null;
                        }

                        // The return value is not checked. If AdptInfo is missing, the reader is
                        // no longer on an element, ReadSubtree throws InvalidOperationException,
                        // and the catch reports ERROR_MISC_UNKNOWN.
                        reader.ReadToFollowing("AdptInfo");
                        List<NAS.FcAdapterPortInfo> fcAdapterPortInfoList = new List<NAS.FcAdapterPortInfo>();

                        XmlReader subReader = reader.ReadSubtree();
                        while (subReader.ReadToFollowing("AdptPortInfo"))
                        {
                            XmlReader subReader1 = subReader.ReadSubtree();
                            NAS.FcAdapterPortInfo fcAdapterPortInfo = new NAS.FcAdapterPortInfo();
                            // root schema - <AdptInfo>
                            // property schema - <AdptHBA>
                            // property schema - <AdptPort>
                            // property schema - <AdptPortStatus>
                            // property schema - <AdptWWPN>
                            // property schema - <AdptFabricWWPN>
                            while (subReader1.Read())
                            {
                                if (subReader1.NodeType.Equals(XmlNodeType.Element))
                                {
                                    string name = subReader1.Name;
                                    switch (name)
                                    {
                                        case "AdptHBA":
                                            // ReadString moves the reader past the element's text,
                                            // and the next Read continues from there.
                                            fcAdapterPortInfo.Hba = int.Parse(subReader1.ReadString());
                                            break;
                                        case "AdptPort":
                                            fcAdapterPortInfo.Port = int.Parse(subReader1.ReadString());
                                            break;
                                        case "AdptPortStatus":
                                            fcAdapterPortInfo.Status = int.Parse(subReader1.ReadString());
                                            break;
                                        case "AdptWWPN":
                                            fcAdapterPortInfo.Wwpn = subReader1.ReadString();
                                            break;
                                        case "AdptFabricWWPN":
                                            // AdptFabricWWPN may appear several times; each one is
                                            // added to ConnectedWwpns, while the other fields keep
                                            // their last value.
                                            fcAdapterPortInfo.ConnectedWwpns.Add(subReader1.ReadString());
                                            break;
                                    }
                                }
                            }
                            fcAdapterPortInfoList.Add(fcAdapterPortInfo);
                            subReader1.Close();
                        }

                        // Closing the port subtree moves the outer reader to the end of AdptInfo,
                        // so the result element that follows can be found.
                        subReader.Close();

                        reader.ReadToFollowing("result");
                        if (int.Parse(reader.ReadString()) == 0)
                        {
                            _resultCode = 0;
                            _resultMsg = "N/A";
                            return fcAdapterPortInfoList;
                        }
                        //fail exit

                        _resultCode = ERROR_FC_GET_ADAPTER_PORT_LIST;
                        _resultMsg = "Fail to get fc adapter port list.";
                        _log.Error(_resultMsg);
                    }
                }
            }
            catch (Exception e)
            {

                // A non-numeric field anywhere in the reply ends here as ERROR_MISC_UNKNOWN, and
                // the partly built list is discarded.
                _log.Error(e.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "Unknown Error";
            }

            return null;
        }
    }
}
