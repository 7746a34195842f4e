/*
 * Talks to a NAS through its CGI endpoints and parses the XML replies. It logs in with the user
 * name and a Base64-encoded password to get a session id, and it logs out. It also reads ports,
 * service binding, the host list and the free-capacity alert setting. Each reader keeps its result
 * on the shared NAS object and returns the stored value when cacheUsed is true and a value is
 * there. A reply whose authPassed is not "1" is taken as a dropped session: the method logs in
 * again with the credentials Login stored in _nas.LoginInfo and repeats itself, so a Login must
 * have succeeded first. Every method records its outcome in _resultCode and _resultMsg ("n/a" and
 * 0 on success) and returns null or false on failure instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using log4net;

namespace ZENRATEC.RemoteAPI.Nas
{
    internal partial class NasCgiTsSmbV400 : NasCgiBasic
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(NasCgiTsSmbV400));

        // the services of the TS line's service binding, in the NAS's tagService order
        private string[] serviceArray = { "smb", "afp", "nfs", "ftp", "ssh", "dlna", "itunes" };

        // set while PostCgi repeats a request after logging in again
        private bool _postCgiRelogin;

        public NasCgiTsSmbV400(NAS nas) : base(nas)
        {
        }

        /// <summary>
        /// Presets _resultCode and _resultMsg. Each later call overwrites them with its own
        /// outcome.
        /// </summary>
        public NasCgiTsSmbV400(NAS nas, int resultCode, String resultMsg)
            : base(nas)
        {
            _resultCode = resultCode;
            _resultMsg = resultMsg;
        }

        /// <summary>
        /// Without sid, sends the user name and the Base64 of the ASCII password to authLogin.cgi
        /// and reads authPassed, authSid and isAdmin from the reply. With sid, it takes that
        /// session as it is. Either way the user name and password are stored in _nas.LoginInfo,
        /// which every relogin path in this class reads back. Each failure returns null with its
        /// own result code.
        /// </summary>
        public override NAS.StructLoginInfo Login(string username, string password, string sid = null, int timeout = NasCGI.DEFAULT_TIMEOUT)
        {
            HttpWebResponse response = null;
            XmlReader reader = null;
            NAS.StructLoginInfo loginInfo = new NAS.StructLoginInfo();

            try
            {
                // a given session id is taken as it is, user/pwd are not sent
                if (sid == null || sid.Length == 0)
                {
                    // Base64 is an encoding, not a hash: "abc" becomes "YWJj". Characters outside
                    // ASCII become '?' before encoding, and a null password throws here and ends
                    // in the catch.
                    string pwd = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(password));
                    // The Base64 text can hold '+', '/' and '=', so it is escaped like the user
                    // name. A null user name is sent as empty.
                    response = GetResponseByGetWithoutSessionID("/cgi-bin/authLogin.cgi", "user=" + Uri.EscapeDataString(username ?? "") + "&pwd=" + Uri.EscapeDataString(pwd) + "&serviceKey=1", timeout);
                    if (response == null)
                    {
                        _resultCode = NasCGI.ERROR_MISC_CGI_NULL_RESPONSE;
                        _resultMsg = "null response of request.";
                        return null;
                    }
                    // ResponseUri gives the scheme that finally answered. A request sent over http
                    // and answered from https yields "HTTPS", which differs from an HTTP
                    // connection type and fails the login. A scheme that is not a member of
                    // CONNECTION_TYPE makes Enum.Parse throw, which ends in the catch.
                    if ((NasCGI.CONNECTION_TYPE)Enum.Parse(typeof(NasCGI.CONNECTION_TYPE), response.ResponseUri.Scheme.ToUpper()) != _nas.ConnectionInfo.protocolType)
                    {
                        _resultCode = NasCGI.ERROR_MISC_CONNECT_TYPE;
                        _resultMsg = "NAS forced secure connection";
                        return null;
                    }

                    reader = XmlReader.Create(response.GetResponseStream());

                    // The reader only moves forward, so authPassed, authSid and isAdmin must
                    // appear in this order in the reply.
                    reader.ReadToFollowing("authPassed");
                    if (reader.ReadString() != "1")
                    {
                        _resultCode = NasCGI.ERROR_MISC_AUTHENTICATION;
                        _resultMsg = "authentication failed!!";
                        return null;
                    }

                    reader.ReadToFollowing("authSid");
                    loginInfo.sessionID = reader.ReadString();
                    if (loginInfo.sessionID == "")
                    {
                        _resultCode = NasCGI.ERROR_MISC_AUTHENTICATION;
                        _resultMsg = "authentication failed with empty sessionID.";
                        return null;
                    }

                    reader.ReadToFollowing("isAdmin");
                    loginInfo.isAdmin = reader.ReadString();
                }
                else
                {
                    loginInfo.sessionID = sid;
                    // Without a login reply the admin flag is unknown, so it is left empty.
                    loginInfo.isAdmin = "";
                }
                loginInfo.username = username;
                loginInfo.password = password;

                _resultCode = 0;
                _resultMsg = "n/a";
                _nas.LoginInfo = loginInfo;
                return _nas.LoginInfo;
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _log.Error(ex.StackTrace);
                _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();
                return null;
            }
            finally
            {
                // This runs for every return above and for the catch, so the reader and the
                // response are closed on all paths.
                if (reader != null)
                    reader.Close();

                if (response != null)
                    response.Close();
            }
        }

        /// <summary>
        /// Sends logout=1 and counts any non-null reply as success. The body of the reply is not
        /// read.
        /// </summary>
        public override bool Logout(int timeout = NasCGI.DEFAULT_TIMEOUT)
        {
            try
            {
                using (HttpWebResponse response = GetResponseByGet("/cgi-bin/authLogout.cgi", "logout=1", timeout))
                {
                    if (response == null)
                    {
                        _resultCode = NasCGI.ERROR_MISC_CGI_NULL_RESPONSE;
                        _resultMsg = "null response of request.";
                        return false;
                    }

                    // the NAS has dropped the session (or had already): this side forgets it too
                    _nas.LoginInfo.sessionID = "";
                    _resultCode = 0;
                    _resultMsg = "n/a";
                    return true;
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// Makes no request: this model is always reported as forcing security, with a success
        /// result.
        /// </summary>
        public override bool IsForcedEnableSecurity(int timeout = DEFAULT_TIMEOUT)
        {
            _resultCode = 0;
            _resultMsg = "n/a";
            return true;
        }

        /// <summary>
        /// Reads the ports through PostCgi, so a dropped session is renewed once. With cacheUsed
        /// false the stored value is ignored and replaced. On failure the stored value is kept as
        /// it was.
        /// </summary>
        public override NAS.StructNasPorts GetNasPorts(bool cacheUsed = true, int timeout = NasCGI.DEFAULT_TIMEOUT)
        {
            if (cacheUsed && _nas.NasPorts != null)
                return _nas.NasPorts;

            NAS.StructNasPorts nasPorts = new NAS.StructNasPorts();
            try
            {
                using (XmlReader reader = PostCgi("/cgi-bin/sys/sysRequest.cgi", "subfunc=sys_setting", "", timeout))
                {
                    // PostCgi has already set the result code and message.
                    if (reader == null)
                        return null;

                    reader.ReadToFollowing("system");
                    // Searching only inside the system subtree keeps a port element elsewhere in
                    // the reply from being picked up. The four elements must come in this order,
                    // and a missing or non-numeric value ends in the catch.
                    XmlReader systemReader = reader.ReadSubtree();
                    systemReader.ReadToFollowing("port");
                    nasPorts.systemPort = Int32.Parse(systemReader.ReadString());
                    systemReader.ReadToFollowing("SSLPort");
                    nasPorts.sslPort = Int32.Parse(systemReader.ReadString());
                    systemReader.ReadToFollowing("Serviceport");
                    nasPorts.servicePort = Int32.Parse(systemReader.ReadString());
                    systemReader.ReadToFollowing("SSLForce");
                    // Only "1" counts as forced; any other text gives false.
                    nasPorts.sslForce = systemReader.ReadString() == "1";
                    systemReader.Close();

                    _resultCode = 0;
                    _resultMsg = "n/a";
                    _nas.NasPorts = nasPorts;
                    return _nas.NasPorts;
                }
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
        /// Loads the binding page by POST directly rather than through PostCgi. On a refused
        /// session it logs in again and calls itself with the same arguments, and each successful
        /// login leads to one more call.
        /// </summary>
        public override NAS.StructServiceBindingInfo GetServiceBindingInfo(bool cacheUsed = true, int timeout = NasCGI.DEFAULT_TIMEOUT)
        {
            if (cacheUsed && _nas.ServiceBindingInfo != null)
                return _nas.ServiceBindingInfo;

            NAS.StructServiceBindingInfo serviceBindingInfo = new NAS.StructServiceBindingInfo();
            HttpWebResponse response = null;
            XmlDocument xmlDocument = new XmlDocument();
            try
            {
                response = GetResponseByPost("/cgi-bin/sys/servicebindingrequest.cgi", "subfunc=service_binding", "act=load_cfg", timeout);
                if (response == null)
                {
                    _resultCode = NasCGI.ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return null;
                }

                // XmlDocument resolves the xml entities (e.g. '&gt;')
                xmlDocument.Load(response.GetResponseStream());
                // Copying the decoded tree into an XDocument allows the LINQ and XPath queries
                // below.
                XElement root = XDocument.Load(xmlDocument.CreateNavigator().ReadSubtree()).Root;

                XElement authPassed = root.XPathSelectElement("/QDocRoot/authPassed");
                // A reply without authPassed fails at once with no new login. Only a value other
                // than "1" triggers a login.
                if (authPassed == null)
                {
                    _resultCode = NasCGI.ERROR_MISC_AUTHENTICATION;
                    _resultMsg = "authentication failed!!";
                    return null;
                }
                if (authPassed.Value != "1")
                {
                    // The response is closed and cleared before the nested call. The finally then
                    // has nothing left to close, and the connection is not held open during the
                    // login.
                    response.Close();
                    response = null;
                    if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT) != null)
                    {
                        return GetServiceBindingInfo(cacheUsed, timeout);
                    }
                    return null;
                }

                // The order of the tagEthnet elements fixes the bit positions used below: the
                // first interface is bit 0.
                serviceBindingInfo.interfaceList = root.Elements("tagEthnet").Select(e => e.Value).ToList();

                List<XElement> serviceList = root.Elements("tagService").ToList();
                List<XElement> serviceAvailabilityList = root.Elements("tagServiceAvailability").ToList();
                serviceBindingInfo.serviceBindingList = new List<NAS.StructServiceBinding>();
                for (int i = 0; i < serviceList.Count; i++)
                {
                    NAS.StructServiceBinding serviceBinding = new NAS.StructServiceBinding();
                    // The tagService at position i is named by position, so its order must match
                    // serviceArray. More than seven tagService elements index past the array and
                    // end in the catch. tagServiceAvailability needs at least as many elements as
                    // tagService.
                    serviceBinding.serviceName = serviceArray[i];

                    // A service counts as on for an interface only where both masks have the bit
                    // set. Example: tagService 5 (101) and availability 7 (111) with three
                    // interfaces give 5, so the list is true, false, true.
                    int enabled = int.Parse(serviceList[i].Value) & int.Parse(serviceAvailabilityList[i].Value);
                    serviceBinding.interfaceEnableList = new List<bool>();
                    for (int j = 0; j < serviceBindingInfo.interfaceList.Count; j++)
                    {
                        serviceBinding.interfaceEnableList.Add((enabled & (1 << j)) != 0);
                    }
                    serviceBindingInfo.serviceBindingList.Add(serviceBinding);
                }

                // A missing tagEnableServBind throws on .Value and ends in the catch.
                serviceBindingInfo.serviceBindingEnable = root.XPathSelectElement("/QDocRoot/tagEnableServBind").Value == "1";

                _resultCode = 0;
                _resultMsg = "n/a";
                _nas.ServiceBindingInfo = serviceBindingInfo;
                return _nas.ServiceBindingInfo;
            }
            catch (Exception ex)
            {
                // Unlike Login, the result message does not carry the exception text; the text
                // only goes to the log.
                _log.Error(ex.ToString());
                _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                _resultMsg = "unknow error";
                return null;
            }
            finally
            {
                if (response != null)
                    response.Close();
            }
        }

        /// <summary>
        /// Lists the hosts from the access-rights CGI with the same cache and relogin pattern as
        /// the other readers. An empty content element gives an empty list, and that list is cached
        /// too.
        /// </summary>
        public override List<NAS.StructHostInfo> GetHostList(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            if (cacheUsed && _nas.HostList != null)
                return _nas.HostList;

            HttpWebResponse resp = null;
            XmlReader reader = null;
            List<NAS.StructHostInfo> hostList = new List<NAS.StructHostInfo>();

            try
            {
                string data = "module=hosts&func=get_hostlist";
                resp = GetResponseByGet("/cgi-bin/accessrights/accessrightsRequest.cgi", data, timeout);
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
                        return GetHostList(cacheUsed, timeout);
                    return null;
                }
                else
                {
                    // Host fields are read in a fixed order. index comes first; hostid, name and
                    // descript must follow it as siblings; os, iqns and netaddrs are searched for
                    // further on.
                    reader.ReadToFollowing("content");
                    System.Xml.XmlReader contentReader = reader.ReadSubtree();
                    while (contentReader.ReadToFollowing("host"))
                    {
                        NAS.StructHostInfo hostInfo = new NAS.StructHostInfo();
                        contentReader.ReadToFollowing("index");
                        hostInfo.index = int.Parse(contentReader.ReadString());
                        contentReader.ReadToNextSibling("hostid");
                        hostInfo.hostId = int.Parse(contentReader.ReadString());
                        contentReader.ReadToNextSibling("name");
                        hostInfo.name = contentReader.ReadString();
                        contentReader.ReadToNextSibling("descript");
                        hostInfo.descript = contentReader.ReadString();
                        contentReader.ReadToFollowing("os");
                        hostInfo.os = contentReader.ReadString();
                        contentReader.ReadToFollowing("iqns");
                        // Reading iqn inside the iqns subtree keeps the search from running on
                        // into the next host.
                        System.Xml.XmlReader iqnsReader = contentReader.ReadSubtree();
                        hostInfo.iqns = new List<string>();

                        while (iqnsReader.ReadToFollowing("iqn"))
                        {
                            hostInfo.iqns.Add(iqnsReader.ReadString());
                        }

                        contentReader.ReadToFollowing("netaddrs");
                        hostInfo.ipv4 = new List<string>();
                        hostInfo.ipv6 = new List<string>();
                        hostInfo.netname = new List<string>();
                        System.Xml.XmlReader netaddrsReader = contentReader.ReadSubtree();
                        // Every element under netaddrs is examined, so addresses may come in any
                        // order and in any number. Names other than ipv4, ipv6 and netname are
                        // skipped.
                        while (netaddrsReader.Read())
                        {
                            if (netaddrsReader.NodeType.Equals(XmlNodeType.Element))
                            {
                                switch (netaddrsReader.Name)
                                {
                                    case "ipv4":
                                        var ip4 = netaddrsReader.ReadString();
                                        hostInfo.ipv4.Add(ip4);
                                        break;
                                    case "ipv6":
                                        var ip6 = netaddrsReader.ReadString();
                                        hostInfo.ipv6.Add(ip6);
                                        break;
                                    case "netname":
                                        var network = netaddrsReader.ReadString();
                                        hostInfo.netname.Add(network);
                                        break;
                                    default:
                                        break;
                                }

                            }
                        }
                        hostList.Add(hostInfo);
                    }
                    contentReader.Close();

                    _resultCode = 0;
                    _resultMsg = "n/a";

                    // The cache is written only after every host has parsed. An exception part way
                    // through leaves the old list in place.
                    _nas.HostList = hostList;

                    return _nas.HostList;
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
        /// Reads the free-space alert from the hardware page, logging in again and calling itself
        /// when the session is refused.
        /// </summary>
        public override NAS.StructFreeCapacityAlertInfo GetFreeCapacityAlertInfo(bool cacheUsed = true, int timeout = NasCGI.DEFAULT_TIMEOUT)
        {
            if (cacheUsed && _nas.FreeCapacityAlertInfo != null)
                return _nas.FreeCapacityAlertInfo;

            HttpWebResponse response = null;
            XmlReader reader = null;
            NAS.StructFreeCapacityAlertInfo alertInfo = new NAS.StructFreeCapacityAlertInfo();
            try
            {
                response = GetResponseByGet("/cgi-bin/sys/sysRequest.cgi", "subfunc=hardware", timeout);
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
                        return GetFreeCapacityAlertInfo(cacheUsed, timeout);
                    }
                    return null;
                }

                // the alert size is set in MB; 0 when the alert is off
                reader.ReadToFollowing("freesizeAlert");
                reader.ReadToFollowing("enable");
                // Set first, so a disabled alert reports "0" without size being read.
                alertInfo.freeCapacityAlertSize = "0";
                if (reader.ReadString() == "1")
                {
                    reader.ReadToFollowing("size");
                    // Megabytes are turned into bytes in decimal: a size of 2048 gives 2048 ×
                    // 1048576 = "2147483648". Even the largest UInt64 times 1048576 stays within
                    // decimal's range, so this multiplication cannot overflow.
                    alertInfo.freeCapacityAlertSize = Convert.ToString(Convert.ToDecimal(UInt64.Parse(reader.ReadString())) * (1024 * 1024));
                }

                _resultCode = 0;
                _resultMsg = "n/a";
                _nas.FreeCapacityAlertInfo = alertInfo;
                return _nas.FreeCapacityAlertInfo;
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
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

        #region CGI requests

        // Posts to a CGI; the reader returned stands after an accepted authPassed. null when no answer came
        // or when the session was refused and logging in again failed (the NAS drops idle sessions).
        private XmlReader PostCgi(string cgiUri, string queryString, string postParams, int timeout)
        {
            // The body is read into a string and the response closed before parsing. The reader
            // handed back therefore does not depend on the HTTP connection, and the caller only
            // has to dispose the reader.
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
            // ReadString leaves the reader on the authPassed end tag, so callers go on from there
            // with ReadToFollowing.
            if (reader.ReadString() == "1")
                return reader;

            reader.Close();
            // _postCgiRelogin is true only inside the repeat below. A second refusal after a fresh
            // login therefore stops here instead of logging in yet again.
            if (_postCgiRelogin)
            {
                _resultCode = ERROR_MISC_AUTHENTICATION;
                _resultMsg = "authentication failed!!";
                return null;
            }
            // A failed Login returns null and leaves its own result code and message in place.
            if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT) != null)
            {
                _postCgiRelogin = true;
                try
                {
                    return PostCgi(cgiUri, queryString, postParams, timeout);
                }
                finally
                {
                    // Cleared in finally, so an exception during the repeat does not leave later
                    // calls unable to log in again.
                    _postCgiRelogin = false;
                }
            }
            return null;
        }

        // A setting CGI whose result is 0 on success; any other result gives errorCode and errorMsg.
        private bool PostSetting(string cgiUri, string queryString, string postParams, int timeout, int errorCode, string errorMsg, string successMsg)
        {
            try
            {
                // Exceptions from PostCgi, including those from its relogin, land in the catch
                // below.
                using (XmlReader reader = PostCgi(cgiUri, queryString, postParams, timeout))
                {
                    if (reader == null)
                        return false;

                    reader.ReadToFollowing("result");
                    // Only the text "0" counts as success. Any other result returns false with the
                    // caller's errorCode and errorMsg.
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
