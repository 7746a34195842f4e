/*
 * Asks the NAS disk-management CGI for the model's storage limits and turns the XML reply into a
 * NAS.StructModelLimit, which is cached on the NAS object. GetModelLimit returns the cached value
 * when allowed; otherwise it posts the request, logs in again and calls itself when the reply says
 * authentication failed, and records the outcome in _resultCode and _resultMsg. Every failure path
 * returns null.
 */
using System;
using System.Net;
using System.Xml;
using log4net;

namespace ZENRATEC.RemoteAPI.Nas
{
    internal class NasCgiTsSmbV412 : NasCgiTsSmbV400
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(NasCgiTsSmbV412));

        public NasCgiTsSmbV412(NAS nas) : base(nas)
        {
        }

        /// <summary>
        /// Lets a caller create the object with a result code and message already set.
        /// </summary>
        public NasCgiTsSmbV412(NAS nas, int resultCode, String resultMsg)
            : base(nas)
        {
            _resultCode = resultCode;
            _resultMsg = resultMsg;
        }

        public override NAS.StructModelLimit GetModelLimit(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            // Passing cacheUsed as false always sends a new request, and a successful reply
            // replaces the cached limits.
            if (cacheUsed && _nas.ModelLimit != null)
                return _nas.ModelLimit;


            HttpWebResponse httpResult = null;
            XmlDocument xdoc = new XmlDocument();
            NAS.StructModelLimit limit = new NAS.StructModelLimit();

            try
            {
                string url = "";
                httpResult = GetResponseByPost("/cgi-bin/disk/disk_manage.cgi", "func=model_get_limitation", url, timeout);

                // A null response is reported with its own error code rather than through the
                // generic catch.
                if (httpResult == null)
                {
                    _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return null;
                }

                xdoc.Load(httpResult.GetResponseStream());

                // get root node
                XmlNode root = xdoc.DocumentElement;

                // check whether login is successful.
                if (root.SelectSingleNode("authPassed").FirstChild.Value != "1")
                {
                    // The response is closed and cleared before logging in, so the recursive call
                    // does not hold it open and the finally block does not close it a second time.
                    httpResult.Close();
                    httpResult = null;
                    // A non-null Login result counts as success; the retry keeps the caller's
                    // cacheUsed and timeout, but the login itself uses DEFAULT_TIMEOUT.
                    if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT) != null)
                        return GetModelLimit(cacheUsed, timeout);
                    return null;
                }

                // A missing element throws on FirstChild and a non-numeric value makes Int32.Parse
                // throw; either one ends in the catch block, which returns null.
                limit.isSambaA4Support = root.SelectSingleNode("SAMBA4_SUPPORT").FirstChild.Value == "1";
                limit.maxDiskNumPerRaid5 = Int32.Parse(root.SelectSingleNode("MAX_DISK_NUM_PER_RAID5").FirstChild.Value);
                limit.maxRaidPerPool = Int32.Parse(root.SelectSingleNode("MAX_RAID_PER_POOL").FirstChild.Value);
                limit.maxPoolNum = Int32.Parse(root.SelectSingleNode("MAX_POOL_NUM").FirstChild.Value);
                limit.maxPoolSize = root.SelectSingleNode("MAX_POOL_SIZE").FirstChild.Value;
                limit.maxVolNum = Int32.Parse(root.SelectSingleNode("MAX_VOLUME_NUM").FirstChild.Value);
                limit.maxVolSize = root.SelectSingleNode("MAX_VOLUME_SIZE").FirstChild.Value;
                limit.minVolSize = root.SelectSingleNode("MIN_VOLUME_SIZE").FirstChild.Value;
                limit.cacheVolSupport = Int32.Parse(root.SelectSingleNode("IS_CACHE_VOLUME_SUPPORT").FirstChild.Value);
                limit.maxCacheVolSize = root.SelectSingleNode("MAX_CACHE_VOLUME_SIZE").FirstChild.Value;
                limit.minCacheVolSize = root.SelectSingleNode("MIN_CACHE_VOLUME_SIZE").FirstChild.Value;
                // This value is fixed here and is not read from the reply.
                limit.fileBasedSupport = 1;
                limit.isFlexibleVolumeSupport = root.SelectSingleNode("IS_FLEXIBLE_VOLUME_SUPPORT").FirstChild.Value == "1";
                // Snapshot support depends only on whether this element is present; its value is
                // never read.
                limit.isSnapshotSupport = root.SelectSingleNode("pool_snapshot_reserved_percent") != null;

                _resultCode = 0;
                _resultMsg = "n/a";

                // The cache is written only after every field has parsed without error.
                _nas.ModelLimit = limit;
                return _nas.ModelLimit;
            }
            catch (Exception e)
            {
                _log.Error("GetModelLimit Error: " + e.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "unknow error";
                return null;
            }
            finally
            {
                // This closes the response on the success path and on the error paths.
                if (httpResult != null)
                    httpResult.Close();
            }
        }


    }
}
