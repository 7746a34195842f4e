/*
 * Fetches several kinds of NAS state through CGI requests: per-interface service binding, volume
 * summaries, the free-capacity alert size, NFS and iSCSI service flags, and iSCSI target details.
 * The XML replies are parsed into NAS structs and stored on the shared _nas object, which later
 * calls with cacheUsed true return instead of sending a request. Each fetch reads authPassed
 * first; when it is not "1", the method logs in again with _nas.LoginInfo and calls itself again.
 * Success sets _resultCode 0 and "n/a", while null responses and exceptions set error codes and
 * return null. A last helper rebuilds a target IQN with a slot suffix.
 */
using CookComputing.XmlRpc;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Xml.XPath;
using System.Xml;
using System.Xml.Linq;

namespace ZENRATEC.RemoteAPI.Nas
{
    internal partial class NasCgiEsV111 : NasCgiTsSmbV420
    {
        #region Private Fields



        #endregion

        #region log4net
        #endregion

        #region Get Volume List Information

        /// <summary>
        /// Function to perform the following:
        /// 
        /// 1. Send a request to NAS to get service binding information.
        /// 2. Parse response and translate the information into StructServiceBindingInfo 
        ///    object.  Return the object if success. Otherwise return null.
        /// 2.1 If auth failed, login nas and then send a request again to and to get service 
        ///     binding information.
        /// </summary>
        /// <returns>Service binding for the NAS</returns>
        public override NAS.StructServiceBindingInfo GetServiceBindingInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            // The cached object is returned as is; passing cacheUsed false forces a fresh request
            // whose result also replaces the cache.
            if (cacheUsed && _nas.ServiceBindingInfo != null) { return _nas.ServiceBindingInfo; }

            NAS.StructServiceBindingInfo serviceBindingInfo = new NAS.StructServiceBindingInfo();
            HttpWebResponse httpWebResponse = null;
            XmlDocument xmlDocument = new XmlDocument();
            XDocument xDocument = null;
            try
            {
                string cgiPath = "/cgi-bin/sys/servicebindingrequest.cgi";

                string query = "subfunc=service_binding";

                string postData = "act=load_cfg";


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

                // Using XmlDocument to handle xml entities (e.g. '&gt;')
                xmlDocument.Load(httpWebResponse.GetResponseStream());
                // The XmlDocument navigator's subtree is loaded into an XDocument so the rest of
                // the method can use XPath and LINQ to XML on it.
                xDocument = XDocument.Load(xmlDocument.CreateNavigator().ReadSubtree());

                XElement xe = null;

                // Check authPassed element
                xe = xDocument.Root.XPathSelectElement("/QDocRoot/authPassed");
                // A reply with no authPassed element at all is treated as an authentication
                // failure with no re-login; only a present value other than "1" leads to the retry
                // below.
                if (xe == null)
                {
                    _resultCode = ERROR_MISC_AUTHENTICATION;
                    _resultMsg = "authentication failed!!";
                    return null;
                }
                else
                {
                    // Retry for authentication failed
                    if (xe.Value != "1")
                    {
                        // Release the resource of httpWebResponse
                        httpWebResponse.Close();
                        httpWebResponse = null;

                        // Login ZENRATEC Cgi
                        if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
                        {
                            return GetServiceBindingInfo(cacheUsed, timeout);
                        }
                        else
                        {
                            return null;
                        }
                    }
                }

                xe = xDocument.Root.XPathSelectElement("/QDocRoot");

                // Each tagEthnet element names one interface, in document order; that order fixes
                // which mask bit belongs to which interface below.
                var singleIntefaceList = from el in xe.Elements("tagEthnet") select el;
                
                int intefaceCount = 0;
                List<string> intefaceList = new List<string>();
                foreach (XElement interfaceElement in singleIntefaceList)
                {
                    intefaceList.Add(interfaceElement.Value);
                    intefaceCount++;
                }
                serviceBindingInfo.interfaceList = intefaceList;

                List<NAS.StructServiceBinding> serviceBindingList = new List<NAS.StructServiceBinding>();
                var serviceList = from el in xe.Elements("tagService") select el;
                var serviceAvailabilityList = from el in xe.Elements("tagServiceAvailability") select el;

                // tagService and tagServiceAvailability elements are paired by position, and the
                // service name comes from serviceArray at the same index. Fewer availability
                // elements or non-numeric text make ElementAt or int.Parse throw, which the outer
                // catch turns into a null result.
                for (int i = 0; i < serviceList.Count(); i++)
                {
                    NAS.StructServiceBinding serviceBinding = new NAS.StructServiceBinding();
                    serviceBinding.serviceName = serviceArray[i];

                    XElement serviceElement = serviceList.ElementAt(i);
                    XElement availabilityElement = serviceAvailabilityList.ElementAt(i);

                    int serviceMask = int.Parse(serviceElement.Value);
                    int availabilityMask = int.Parse(availabilityElement.Value);
                    // A service counts as enabled on an interface only when both masks have that
                    // interface's bit set.
                    int enabledMask = serviceMask & availabilityMask;

                    long bit = 1;
                    List<bool> interfaceEnableList = new List<bool>();

                    // Bit j (value 1 << j) stands for interface j. Example with three interfaces:
                    // service mask 5 (binary 101) and availability 7 (111) give 5, so the list is
                    // true, false, true.
                    for (int j = 0; j < intefaceCount; j++)
                    {
                        bool isEnabled = ((enabledMask & bit) != 0);
                        bit <<= 1;
                        interfaceEnableList.Add(isEnabled);
                    }

                    serviceBinding.interfaceEnableList = interfaceEnableList;
                    serviceBindingList.Add(serviceBinding);
                }

                serviceBindingInfo.serviceBindingList = serviceBindingList;

                // Get the service_binding_enabled element
                xe = xDocument.Root.XPathSelectElement("/QDocRoot/tagEnableServBind");
                // If tagEnableServBind is missing, xe is null; the resulting
                // NullReferenceException reaches the catch, so the result is null and the cache is
                // left unchanged.
                serviceBindingInfo.serviceBindingEnable = xe.Value == "1";


                // Update to NAS object
                _resultCode = 0;
                _resultMsg = "n/a";
                // The cache is written only after every part has parsed, so a half-built object
                // never replaces it.
                _nas.ServiceBindingInfo = serviceBindingInfo;

                return _nas.ServiceBindingInfo;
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
                if (httpWebResponse != null)
                    httpWebResponse.Close();
            }
        }

        /// <summary>
        /// This function is to get volumes info.
        /// 
        /// 1. Send a request to NAS to get vol list info.
        /// 2. Parse response and translate the information into List of 
        ///    StructVolListInfo objects.  Return the object if success. 
        ///    Otherwise return null.
        /// 2.1 If auth failed, login nas and then send a request again to and to get system
        ///     information.
        /// </summary>
        /// <returns>List with volume summary</returns>
        public override Dictionary<int, NAS.StructVolSummary> GetVolsInfo(object[] volNo, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            if (cacheUsed && _nas.VolsInfo != null)
            {
                try
                {
                    // A KeyNotFoundException anywhere in this block is swallowed, and execution
                    // falls through to the request below with the original volNo.
                    Dictionary<int, NAS.StructVolSummary> volInfo = new Dictionary<int, NAS.StructVolSummary>();
                    List<object> needToDo = new List<object>();

                    // A 0, as int or string, asks for all volumes. Key 0 holds only an empty
                    // placeholder, so it is left out of the returned copy.
                    if (volNo.Contains("0") || volNo.Contains(0))
                    {
                        foreach (KeyValuePair<int, NAS.StructVolSummary> info in _nas.VolsInfo)
                        {
                            if (info.Key != 0)
                            {
                                volInfo.Add(info.Key, info.Value);
                            }
                        }
                        return volInfo;
                    }

                    foreach (var volume in volNo)
                    {
                        // Convert.ToInt32 accepts both int entries and numeric strings, so "3" and
                        // 3 find the same cache key; ids not cached are collected for one fetch.
                        // Example: with 1 and 2 cached, volNo {1, 3} copies 1 and requests 3.
                        int volumeID = Convert.ToInt32(volume);

                        if (!_nas.VolsInfo.ContainsKey(volumeID))
                        {
                            needToDo.Add(volume);
                        }
                        else
                        {
                            volInfo.Add(volumeID, _nas.VolsInfo[volumeID]);
                        }
                    }

                    // The missing ids are fetched with cacheUsed false. If that fetch fails, the
                    // whole call returns null even though part of the answer came from the cache.
                    var result = GetVolsInfo(needToDo.ToArray(), false, timeout);
                    if (result == null) { return null; }
                    foreach (KeyValuePair<int, NAS.StructVolSummary> info in result)
                    {
                        // The ContainsKey check keeps the already copied cache entry when the
                        // fetch returns an id that is already present.
                        if (!volInfo.ContainsKey(info.Key))
                            volInfo.Add(info.Key, info.Value);
                    }
                    return volInfo;
                }
                catch (KeyNotFoundException)
                {
                }
            }
            else
            {
                // Without the cache, the dictionary is created on first use, and an all-volumes
                // request records an empty StructVolSummary under key 0 before fetching.
                if (_nas.VolsInfo == null) { _nas.VolsInfo = new Dictionary<int, NAS.StructVolSummary>(); }
                if (volNo.Contains("0") || volNo.Contains(0))
                {
                    if (!_nas.VolsInfo.ContainsKey(0))
                    {
                        _nas.VolsInfo.Add(0, new NAS.StructVolSummary());
                    }
                }
            }

            HttpWebResponse httpWebResponse = null;
            XmlReader xmlReader = null;
            Dictionary<int, NAS.StructVolSummary> volumeSummaryList = new Dictionary<int, NAS.StructVolSummary>();
            try
            {
                // Ids are joined with commas. Exactly "0" uses func=get_volume with no post body;
                // anything else, even {0, 2}, goes to extra_get. Example: {1, 3} posts
                // "volumeID=1,3&Volume_Info=1".
                string[] s = volNo.Select(o => o.ToString()).ToArray();
                string joinedString = string.Join(",", s);
                string cgiPath = "/cgi-bin/disk/disk_manage.cgi";

                string query = "";

                string postData = "";

                if (joinedString == "0")
                {
                    query = "func=get_volume";

                    httpWebResponse = GetResponseByPost(cgiPath,
                                                        query,
                                                        timeout);
                }
                else
                {
                    query = "func=extra_get&store=volumeInfo";

                    postData = String.Format("volumeID={0}" +
                                             "&Volume_Info=1", joinedString);

                    httpWebResponse = GetResponseByPost(cgiPath,
                                                        query,
                                                        postData,
                                                        timeout);
                }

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
                    if (!_esReloginRetry && Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
                    {
                        _esReloginRetry = true;
                        try { return GetVolsInfo(volNo, cacheUsed, timeout); }
                        finally { _esReloginRetry = false; }
                    }
                    else
                    {
                        return null;
                    }
                }

                xmlReader.ReadToFollowing("Volume_Info");

                XmlReader subReader = xmlReader.ReadSubtree();

                while (subReader.ReadToFollowing("row"))
                {
                    // Each row is handed to StructVolSummary as its own subtree reader, which
                    // stops at the end of that row, so the outer loop resumes at the next row.
                    NAS.StructVolSummary sgVolSummary = new NAS.StructVolSummary(subReader.ReadSubtree());
                    // A cached entry with the same Id is replaced. A duplicate Id within one reply
                    // makes volumeSummaryList.Add throw; the catch then returns null after the
                    // cache has already taken the earlier rows.
                    if (_nas.VolsInfo.ContainsKey(sgVolSummary.Id))
                    {
                        _nas.VolsInfo.Remove(sgVolSummary.Id);
                    }
                    _nas.VolsInfo.Add(sgVolSummary.Id, sgVolSummary);
                    volumeSummaryList.Add(sgVolSummary.Id, sgVolSummary);
                }

                // Update to NAS object
                _resultCode = 0;
                _resultMsg = "n/a";

                return volumeSummaryList;
            }
            catch (Exception)
            {
                // This catch does not log; it only records the code and a fixed message.
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "GetVolsInfo error";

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

        /// <summary>
        /// Function to perform the following:
        /// 
        /// 1. Send a request to NAS to get free capacity alert info.
        /// 2. Parse response and translate the information into FreeCapacityAlertInfo 
        ///    object.  Return the object if success. Otherwise return null.
        /// 2.1 If auth failed, login nas and then send a request again to and to get free capacity info.
        /// </summary>
        /// <param name="cacheUsed">True if used cached data and false to get data from ZENRATEC</param>
        /// <returns></returns>
        public override NAS.StructFreeCapacityAlertInfo GetFreeCapacityAlertInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            // Like the other cached getters, a non-null cached object is returned without a
            // request.
            if (cacheUsed && _nas.FreeCapacityAlertInfo != null) { return _nas.FreeCapacityAlertInfo; }

            HttpWebResponse httpWebResponse = null;
            XmlReader xmlReader = null;
            NAS.StructFreeCapacityAlertInfo sfCAInfo = new NAS.StructFreeCapacityAlertInfo();
            try
            {
                string cgiPath = "/cgi-bin/sys/sysRequest.cgi";

                string query = "subfunc=hardware"; ;

                httpWebResponse = GetResponseByGet(cgiPath,
                                                   query,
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
                        return GetFreeCapacityAlertInfo(cacheUsed, timeout);
                    }
                    else
                    {
                        return null;
                    }
                }

                xmlReader.ReadToFollowing("freesizeAlert");
                xmlReader.ReadToFollowing("enable");
                // Any enable value other than "1", including a missing element, stores "0" as the
                // alert size.
                if (xmlReader.ReadString() != "1")
                {
                    // When freesize alert is not set.
                    sfCAInfo.freeCapacityAlertSize = "0";
                }
                else
                {
                    try
                    {
                        xmlReader.ReadToFollowing("size");
                        // The size is multiplied by 1024 * 1024 through decimal, so 500 becomes
                        // "524288000". Non-numeric or missing text falls to the inner catch and
                        // stores "0" instead of failing the whole call.
                        sfCAInfo.freeCapacityAlertSize = Convert.ToString(Convert.ToDecimal(UInt64.Parse(xmlReader.ReadString())) * (1024 * 1024));
                    }
                    catch
                    {
                        sfCAInfo.freeCapacityAlertSize = "0";
                    }
                }

                // Update to NAS object
                _resultCode = 0;
                _resultMsg = "n/a";
                _nas.FreeCapacityAlertInfo = sfCAInfo;

                return _nas.FreeCapacityAlertInfo;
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

        #endregion

        #region NFS
        /// <summary>
        /// Function to perform the following:
        /// 
        /// 1. Send a request to NAS to get Network share status.
        /// 2. Parse response and translate the information into StructNetInfo 
        ///    object.  Return the object if success. Otherwise return null.
        /// </summary>
        /// <returns></returns>
        public override NAS.StructNetInfo GetNetInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            // Returns the cached object when present; otherwise the fetched result replaces it.
            if (cacheUsed && _nas.NetInfo != null) { return _nas.NetInfo; }

            HttpWebResponse httpWebResponse = null;
            XmlReader xmlReader = null;
            NAS.StructNetInfo netInfo = new NAS.StructNetInfo();
            try
            {
                string cgiPath = "/cgi-bin/management/manaRequest.cgi";

                string query = "subfunc=netinfo";

                httpWebResponse = GetResponseByGet(cgiPath,
                                                   query,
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
                        return GetNetInfo(cacheUsed, timeout);
                    }
                    else
                    {
                        return null;
                    }
                }

                // nfsEnabled must come before bServiceEnable in the reply, because the
                // forward-only reader cannot return to an element it has passed.
                xmlReader.ReadToFollowing("nfsEnabled");
                netInfo.nfsProtocolEnabled = ConvertBoolString(xmlReader.ReadString());

                xmlReader.ReadToFollowing("bServiceEnable");
                netInfo.iscsiProtocolEnabled = ConvertBoolString(xmlReader.ReadString());

                // This reply carries no NFS 4.1 flag, so each successful fetch here stores -1.
                netInfo.nfs41ProtocolEnabled = -1;                

                // Update to NAS object
                _resultCode = 0;
                _resultMsg = "n/a";
                _nas.NetInfo = netInfo;

                return _nas.NetInfo;
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                // Unlike most methods here, the message holds the full exception text rather than
                // a fixed string.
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
        #endregion

        #region iSCSI
        /// <summary>
        /// This function is to get target info with option to recieve cahced data.
        /// 
        /// 1. Send a request to NAS to get target info.
        /// 2. Parse response and translate the information into List of 
        ///    StructTargetInfo object.  Return the object if success. 
        ///    Otherwise return null.
        /// </summary>
        /// <param name="targetIndex">Target index number of the target</param>
        /// <param name="cacheUsed">True if used cached data and false to get data from ZENRATEC</param>
        /// <returns>List with target summary</returns>
        public override NAS.StructTargetInfo GetTargetInfo(int targetIndex, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            // A cached target is reused only when its Iqn is non-null; an entry without one is
            // fetched again.
            if (_nas.TargetInfo == null) 
            {
                _nas.TargetInfo = new Dictionary<int, NAS.StructTargetInfo>();
            }
            else
            {
                if (cacheUsed && _nas.TargetInfo.ContainsKey(targetIndex))
                {
                    NAS.StructTargetInfo i = _nas.TargetInfo[targetIndex];
                    if (i.Iqn != null)
                    {
                        return i;
                    }
                }
            }

            try
            {
                string cgiPath = "/cgi-bin/disk/iscsi_portal_setting.cgi";

                string query = "func=extra_get";

                string postData = "targetInfo=1&targetIndex=" + targetIndex.ToString();

                // The using blocks close the response and reader on every return path. During the
                // recursive retry, both stay open until the nested call returns.
                using (HttpWebResponse httpWebResponse = GetResponseByPost(cgiPath,
                                                                    query,
                                                                    postData,
                                                                    timeout))
                {
                    if (httpWebResponse == null)
                    {
                        _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                        _resultMsg = "null response of request.";
                        return null;
                    }

                    using (XmlReader xmlReader = XmlReader.Create(httpWebResponse.GetResponseStream()))
                    {
                        xmlReader.ReadToFollowing("authPassed");
                        if (xmlReader.ReadString() != "1")
                        {
                            // Login ZENRATEC Cgi
                            if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
                            {
                                return GetTargetInfo(targetIndex, cacheUsed, timeout);
                            }
                            else
                            {
                                return null;
                            }
                        }
                        
                        xmlReader.ReadToFollowing("targetInfo");
                        // The first row under targetInfo is taken as this target's data.
                        xmlReader.ReadToFollowing("row");
                        // GetHostList is called with false and DEFAULT_TIMEOUT, not the caller's
                        // timeout, and its list is handed to the StructTargetInfo constructor.
                        List<NAS.StructHostInfo> hostList = GetHostList(false, DEFAULT_TIMEOUT);
                        // The entry is stored under its index, overwriting any older entry.
                        _nas.TargetInfo[targetIndex] = new NAS.StructTargetInfo(xmlReader.ReadSubtree(), hostList);

                        _resultCode = 0;
                        _resultMsg = "n/a"; 

                        return _nas.TargetInfo[targetIndex];
                    }
                }
            }
            catch (InvalidOperationException ex)
            {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_INVALID_OPERATION;
                _resultMsg = "invalid operation";

                // On InvalidOperationException, the method returns whatever entry is cached for
                // the index, possibly an older one or one with a null Iqn, together with the
                // invalid-operation code. Other exceptions fall through to return null.
                return _nas.TargetInfo.ContainsKey(targetIndex) ? _nas.TargetInfo[targetIndex] : null;
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();
            }
            return null;
        }

        public override string GetTargetIqnByOtherTargetIqn(string targetIqn, int interfaceSlotID)
        {
            // The success code is set before the string work, because nothing below reports
            // failure through it.
            _resultCode = 0;
            _resultMsg = "n/a";

            // Drops the last two characters and appends ".0" for slot 0 and ".1" for any other
            // slot, so "abc.1" with slot 0 becomes "abc.0". A string shorter than two characters
            // makes Substring throw, and nothing here catches it.
            targetIqn = targetIqn.Substring(0, targetIqn.Length - 2);
            if (interfaceSlotID == 0)
            {
                targetIqn += ".0";
            }
            else
            {
                targetIqn += ".1";
            }
            return targetIqn;
        }

        #endregion
    }
}
