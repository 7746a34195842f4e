/*
 * Sends iSCSI initiator CHAP settings, host-entry creation and NFS share access queries to NAS CGI
 * endpoints as form posts, then reads their XML replies; it also picks a pool layout from a disk
 * count. Each request method follows the same steps. It posts, stops with an error code on a null
 * response, and reads authPassed. When authPassed is not "1", it logs in again with the stored
 * credentials and repeats the call. Outcomes are reported through _resultCode and _resultMsg, and
 * the response and reader are closed in finally blocks.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using log4net;

namespace ZENRATEC.RemoteAPI.Nas
{
    internal partial class NasCgiEsV111 : NasCgiTsSmbV420
    {
        /// <summary>
        /// Each catch block below writes the full exception text here before setting the
        /// unknown-error code.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(typeof(NasCgiEsV111));

        /// <summary>
        /// Set only while EditInit runs its post-login retry, so a second auth failure inside that
        /// retry returns false instead of logging in and recursing again.
        /// </summary>
        private bool _editInitRetrying;

        /// <summary>
        /// Posts CHAP and mutual CHAP settings for initiator index 0 of the given target and
        /// returns true only when the reply has authPassed "1" and result "0". Names and secrets
        /// are escaped with Uri.EscapeDataString and null becomes an empty string, so a secret such
        /// as "a&amp;b" goes out as "a%26b" and cannot start a new form field.
        /// </summary>
        protected bool EditInit(int targetIndex, int chap, string chapName,
            string chapSecret, int mChap, string mChapName, string mChapSecret,
            int timeout = DEFAULT_TIMEOUT)
        {
            HttpWebResponse resp = null;
            XmlReader reader = null;

            try
            {
                String args = String.Format("targetIndex={0}&initiatorIndex=0&bCHAPEnable={1}&" +
                                            "CHAPUserName={2}&CHAPPasswd={3}&" +
                                            "bMutualCHAPEnable={4}&mutualCHAPUserName={5}&mutualCHAPPasswd={6}",
                    targetIndex, chap, Uri.EscapeDataString(chapName ?? ""), Uri.EscapeDataString(chapSecret ?? ""),
                    mChap, Uri.EscapeDataString(mChapName ?? ""), Uri.EscapeDataString(mChapSecret ?? ""));

                resp = GetResponseByPost("/cgi-bin/disk/iscsi_target_setting.cgi", "func=edit_init", args, timeout);

                if (resp == null)
                {
                    _resultCode = NasCGI.ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return false;
                }

                reader = XmlReader.Create(resp.GetResponseStream());

                //Auth check, try login if it's false
                reader.ReadToFollowing("authPassed");
                // ReadToFollowing only moves forward, so authPassed must be read before result;
                // any value other than "1" means the session is not logged in.
                if (reader.ReadString() != "1")
                {
                    resp.Close();
                    // Cleared so the finally block does not close the same response a second time.
                    resp = null;
                    if (!_editInitRetrying &&
                        Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT) != null)
                    {
                        // The flag is true only for the nested call; the finally resets it so the
                        // next top-level EditInit can again retry once.
                        _editInitRetrying = true;
                        try
                        {
                            return EditInit(targetIndex, chap, chapName, chapSecret, mChap, mChapName, mChapSecret, timeout);
                        }
                        finally
                        {
                            _editInitRetrying = false;
                        }
                    }
                    return false;
                }

                //Result
                reader.ReadToFollowing("result");
                // Any result other than "0" is reported with the add-initiator error code.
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


        /// <summary>
        /// Registers an access-rights host entry from a name, a description and an address,
        /// choosing the post field by address type; unlike EditInit, the three values are placed
        /// into the form as given, without escaping.
        /// </summary>
        protected bool CreateHost(string hostName, string descript, string ip, int timeout = DEFAULT_TIMEOUT)
        {
            HttpWebResponse resp = null;
            XmlReader reader = null;

            try
            {
                //用來判斷輸入的字串是IPV4還是IPV6
                System.Text.RegularExpressions.Regex reg =
                    new System.Text.RegularExpressions.Regex(
                        @"^(([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])\.){3}([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])$");

                // The pattern accepts only four dot-separated decimal parts, each 0 to 255 with no
                // leading zero ("01" fails). A matching string is sent as ipaddr_v4, and anything
                // else, whether an IPv6 address or any other text, is sent as ipaddr_v6.
                System.Text.RegularExpressions.MatchCollection matches = reg.Matches(ip);
                String args = "";

                if (matches.Count > 0) //輸入的字串為IPV4
                {
                    args = String.Format("name={0}&descript={1}&ipaddr_v4={2}", hostName, descript, ip);
                }
                else //輸入的字串為IPV6
                {
                    args = String.Format("name={0}&descript={1}&ipaddr_v6={2}", hostName, descript, ip);
                }

                resp = GetResponseByPost("/cgi-bin/accessrights/accessrightsRequest.cgi",
                    "func=apply_addhost&module=hosts", args, timeout);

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
                    // A successful login repeats the whole call with the same arguments, including
                    // the address check.
                    if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT) != null)
                    {
                        return CreateHost(hostName, descript, ip, timeout);
                    }
                    return false;
                }

                //Result
                reader.ReadToFollowing("result");
                // Any result other than "0" maps to the generic ERROR_MISC code.
                if (reader.ReadString() != "0")
                {
                    _resultCode = NasCGI.ERROR_MISC;
                    _resultMsg = "Fail to add the host.";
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

        /// <summary>
        /// Reads the NFS access settings of one share, returning the first host_name value as
        /// allowIps and the access value after it as access. It returns null on a null response, a
        /// failed re-login or any exception.
        /// </summary>
        protected NAS.StructShareAclInfo GetNfsAcl(string shareName, int timeout = DEFAULT_TIMEOUT)
        {
            HttpWebResponse resp = null;
            XmlReader reader = null;

            try
            {
                String args = String.Format("action=get_share_nfs_control&sharename={0}", shareName);

                resp = GetResponseByPost("/cgi-bin/priv/privWizard.cgi", "wiz_func=share_nfs_control", args, timeout);

                if (resp == null)
                {
                    _resultCode = NasCGI.ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return null;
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
                        return GetNfsAcl(shareName, timeout);
                    }
                    return null;
                }

                // host_name is read before access because the reader only moves forward; an access
                // element placed before host_name in the reply would be passed over.
                NAS.StructShareAclInfo info = new NAS.StructShareAclInfo();

                //hosts
                reader.ReadToFollowing("host_name");
                info.allowIps = reader.ReadString();

                //rights
                reader.ReadToFollowing("access");
                info.access = reader.ReadString();


                _resultCode = 0;
                _resultMsg = "n/a";

                return info;
            }
            catch (Exception e)
            {
                _log.Error(e.ToString());
                _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                _resultMsg = "unknow error";
                return null;
            }
            finally
            {
                if (reader != null) reader.Close();
                if (resp != null) resp.Close();
            }
        }


        /// <summary>
        /// Picks a pool layout from the number of comma-separated disk ids and passes it to the
        /// four-argument CreatePool overload; it returns null when CheckDiskIdFormat rejects the
        /// ids.
        /// </summary>
        public override string CreatePool(string poolName, string diskIds, int timeout = DEFAULT_TIMEOUT)
        {
            string[] diskIdParts = diskIds.Split(new[] {','});
            if (!CheckDiskIdFormat(diskIdParts))
            {
                return null;
            }

            String poolFormat = "";
            // Example traces: "3" is one part and gives stripe, "3,4" gives mirror, three to seven
            // ids give raidz1, and eight or more give raidz2.
            switch (diskIdParts.Length)
            {
                case 0:
                    _resultCode = NasCGI.ERROR_POOL_DISKNUM;
                    _resultMsg = "Disk number is zero.";
                    return null;
                case 1:
                    poolFormat = "stripe";
                    break;
                case 2:
                    poolFormat = "mirror";
                    break;
                case 3:
                case 4:
                case 5:
                case 6:
                case 7:
                    poolFormat = "raidz1";
                    break;
                default:
                    poolFormat = "raidz2";
                    break;
            }

            return CreatePool(poolName, diskIds, poolFormat, timeout);
        }
    }
}
