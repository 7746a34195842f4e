/*
 * Adapts network-info retrieval for one NAS model on top of NasCgiEsV111. GetNetworkInfo returns
 * the info cached on the NAS object when allowed. Otherwise it fetches net_setting by GET, logs in
 * again and calls itself if authentication fails, and parses the reply into a StructNetwork. It
 * then sets every IPv4 interface's PortType to "2" and caches the result on _nas before returning
 * it.
 */
using System;
using System.Xml;
using ZENRATEC.RemoteAPI.Nas;

namespace ZENRATEC.RemoteAPI.Nas
{
    internal class NasCgiEsX80u : NasCgiEsV111
    {
        public NasCgiEsX80u(NAS nas)
            : base(nas)
        {
            //do nothing
        }

        /// <summary>
        /// Starts _resultCode and _resultMsg at the given values instead of the ones the base
        /// constructor leaves.
        /// </summary>
        public NasCgiEsX80u(NAS nas, int resultCode, String resultMsg) : base(nas)
        {
            _resultCode = resultCode;
            _resultMsg = resultMsg;
        }

        public override NAS.StructNetwork GetNetworkInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            // With cacheUsed false the cache is skipped, and the fresh reply then replaces it.
            if (cacheUsed && _nas.NetworkInfo != null)
            {
                return _nas.NetworkInfo;
            }

            try
            {
                String url = "/cgi-bin/sys/sysRequest.cgi";
                String args = "subfunc=net_setting";

                // The using blocks dispose the response and the reader on every return path,
                // including the early null returns.
                using (var resp = GetResponseByGet(url, args, timeout))
                {
                    if (resp == null)
                    {
                        _resultCode = NasCGI.ERROR_MISC_CGI_NULL_RESPONSE;
                        _resultMsg = "null response of request.";
                        return null;
                    }

                    using (var reader = XmlReader.Create(resp.GetResponseStream()))
                    {
                        //check authentication
                        reader.ReadToFollowing("authPassed");
                        if (reader.ReadString() != "1")
                        {
                            // The outer response and reader stay open during the recursive call
                            // and are disposed only after it returns.
                            if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT) != null)
                            {
                                return GetNetworkInfo(cacheUsed, timeout);
                            }
                            return null;
                        }

                        var info = new NAS.StructNetwork(reader);
                        foreach (var aInterface in info.IpV4Interfaces)
                        {
                            aInterface.PortType = "2";
                        }

                        _nas.NetworkInfo = info;

                        _resultCode = 0;
                        _resultMsg = "n/a";

                        return _nas.NetworkInfo;
                    }
                }
            }
            catch (Exception e)
            {
                // Unlike the methods in NasCgiEsV111, this one writes failures to the console and
                // stores the full exception text in _resultMsg.
                Console.Write(e);
                _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                _resultMsg = e.ToString();
            }

            return null;
        }
    }
}
