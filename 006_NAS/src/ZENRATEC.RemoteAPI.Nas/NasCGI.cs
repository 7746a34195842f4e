/*
 * Implements the base client for driving a storage device's CGI web interface over HTTP or HTTPS.
 * A static factory resolves the port, probes the device through NasCgiBasic without a session,
 * reads its basic info and model type, and then picks a model- and firmware-specific subclass by
 * comparing version strings. Subclasses send their calls through the protected GET and POST
 * helpers, which build URLs from the shared NAS object's connection and login data, tag each
 * request with a process-wide counter, and turn some WebException states into null or into the
 * server's error response. Each operation reports its outcome in the instance's _resultCode and
 * _resultMsg, which callers read after the call. Virtual operations that a subclass does not
 * override only record ERROR_MODEL_NOT_SUPPORT. The static constructor changes process-wide HTTP
 * settings before any member of the class is first used, and the rest of the file holds error
 * codes, size units and small parsing helpers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Collections;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Xml;
using System.IO;
using CookComputing.XmlRpc;

using log4net;


namespace ZENRATEC.RemoteAPI.Nas
{
    /// <summary>
    /// Base for every model- and firmware-specific client. It holds the NAS state it talks to, the
    /// result of the last operation and the shared request helpers. The constructor is protected,
    /// so instances come from the static factories or from subclasses.
    /// </summary>
    public abstract class NasCGI
    {
        #region Constant
        #region Feature Version Code
        public const int FEATURE_VERSION_NOT_SUPPORT = 0;
        public const int FEATURE_VERSION_NA = -1;
        #endregion

        #region Connection & Communication
        public const int MAX_RETRY_COUNT = 300;
        #endregion

        #region Error Code of Event
        /// <summary>
        /// Zero means success. Every error code declared below is negative, so the success value
        /// can never be mistaken for any of them.
        /// </summary>
        public const int EVENT_SUCCESSFUL = 0;

        /// <summary>
        /// Category bases start at int.MinValue and step up by 256: POOL is MISC + 256, VOLUME is +
        /// 512, ISCSI is + 768, up to DISK at + 2304, while FIBRECHANNEL sits at MISC + 4096. A
        /// specific code is its base plus a small index, so codes stay clear of the next category
        /// while a group holds fewer than 256 entries.
        /// </summary>
        public const int ERROR_MISC = -2147483648;
        public const int ERROR_POOL = -2147483392;
        public const int ERROR_VOLUME = -2147483136;
        public const int ERROR_ISCSI = -2147482880;
        public const int ERROR_SNAPSYNC = -2147482624;
        public const int ERROR_FAILOVER = -2147482368;
        public const int ERROR_CACHE = -2147482112;
        /// <summary>
        /// Used as a whole code on its own rather than as a group base. Every virtual operation in
        /// the Abstract region that a subclass leaves alone sets _resultCode to this value.
        /// </summary>
        public const int ERROR_MODEL_NOT_SUPPORT = -2147481856;
        public const int ERROR_QOS = -2147481600;
        public const int ERROR_DISK = -2147481344;
        public const int ERROR_FIBRECHANNEL = -2147479552;

        #region Error Code of Event - Misc
        /// <summary>
        /// Misc codes start at base + 1, so none of the listed misc codes equals ERROR_MISC itself.
        /// </summary>
        public const int ERROR_MISC_UNKNOWN = ERROR_MISC + 1;
        public const int ERROR_MISC_AUTHENTICATION = ERROR_MISC + 2;
        public const int ERROR_MISC_INVALID_OPERATION = ERROR_MISC + 3;
        public const int ERROR_MISC_CGI_NULL_RESPONSE = ERROR_MISC + 4;
        public const int ERROR_MISC_ERROR_INPUT = ERROR_MISC + 5;
        public const int ERROR_MISC_STANDBY_CONCTROLLER = ERROR_MISC + 6;
        public const int ERROR_MISC_CGI_RESPONSE_NOT_SPECIFIC = ERROR_MISC + 7;
        public const int ERROR_MISC_ALREADY_EXECUTED = ERROR_MISC + 8;
        public const int ERROR_MISC_CONNECT_TYPE = ERROR_MISC + 9;
        public const int ERROR_MISC_CONNECTION = ERROR_MISC + 10;
        public const int ERROR_MISC_SERVER_PROTOCOL_VIOLATION = ERROR_MISC + 11;
        public const int ERROR_MISC_GET_NAS_STATUS = ERROR_MISC + 12;
        public const int ERROR_MISC_WRITE_LOG = ERROR_MISC + 13;
        public const int ERROR_MISC_GET_NAS_INSTANCE = ERROR_MISC + 14;
        #endregion

        #region Error Code of Event - Pool Operation
        /// <summary>
        /// Unlike the misc group, this group and the ones after it start at + 0, so
        /// ERROR_POOL_GET_LIST equals ERROR_POOL.
        /// </summary>
        public const int ERROR_POOL_GET_LIST = ERROR_POOL + 0;
        public const int ERROR_POOL_CREATE = ERROR_POOL + 1;
        public const int ERROR_POOL_DISKNUM = ERROR_POOL + 2;
        public const int ERROR_POOL_REMOVE = ERROR_POOL + 3;
        public const int ERROR_POOL_NOT_FOUND = ERROR_POOL + 4;
        #endregion

        #region Error Code of Event - Volume Operation

        public const int ERROR_VOLUME_CREATE = ERROR_VOLUME + 0;
        public const int ERROR_VOLUME_CREATE_NFS_SHARE = ERROR_VOLUME + 1;
        public const int ERROR_VOLUME_GET_NFS_ALLOW_IP = ERROR_VOLUME + 2;
        public const int ERROR_VOLUME_STATUS = ERROR_VOLUME + 3;
        public const int ERROR_VOLUME_WAIT_CREATING = ERROR_VOLUME + 4;
        public const int ERROR_VOLUME_GET_INFO = ERROR_VOLUME + 5;
        public const int ERROR_VOLUME_CREATE_NFS_SHARE_ACL = ERROR_VOLUME + 6;
        public const int ERROR_VOLUME_SNAPSHOT_STARTED = ERROR_VOLUME + 7;    // just used by update_share_capacity.cgi
        public const int ERROR_VOLUME_RESIZE = ERROR_VOLUME + 8;
        public const int ERROR_FOLDER_REMOVE = ERROR_VOLUME + 9;
        public const int ERROR_VOLUME_REMOVE = ERROR_VOLUME + 10;
        public const int ERROR_VOLUME_GET_NFS_SHARE_NAME = ERROR_VOLUME + 11;
        #endregion

        #region Error Code of Event - iSCSI Operation
        public const int ERROR_ISCSI_REMOVE_INIT_IQN = ERROR_ISCSI + 0;
        public const int ERROR_ISCSI_ADD_INIT_IQN = ERROR_ISCSI + 1;
        public const int ERROR_ISCSI_ADD_TARGET = ERROR_ISCSI + 2;
        public const int ERROR_ISCSI_GET_TARGET_INFO = ERROR_ISCSI + 3;
        public const int ERROR_ISCSI_GET_LUN_INFO = ERROR_ISCSI + 4;
        public const int ERROR_ISCSI_LUN_INDEX = ERROR_ISCSI + 5;
        public const int ERROR_ISCSI_CREATE_SNAPSHOT = ERROR_ISCSI + 6;
        public const int ERROR_ISCSI_DELETE_SNAPSHOT = ERROR_ISCSI + 7;
        public const int ERROR_ISCSI_MAP_SNAPSHOT = ERROR_ISCSI + 8;
        public const int ERROR_ISCSI_RECOVER_SNAPSHOT = ERROR_ISCSI + 9;
        public const int ERROR_ISCSI_DELETE_TARGET = ERROR_ISCSI + 10;
        public const int ERROR_ISCSI_DELETE_LUN = ERROR_ISCSI + 11;
        public const int ERROR_ISCSI_DELETE_ACL = ERROR_ISCSI + 12;
        public const int ERROR_ISCSI_CLONE_SNAPSHOT = ERROR_ISCSI + 13;
        public const int ERROR_ISCSI_SNAPSHOT_LUN_CREATING = ERROR_ISCSI + 14;
        public const int ERROR_ISCSI_CREATING_LUN = ERROR_ISCSI + 15;
        public const int ERROR_ISCSI_ADD_TARGET_EXISTED = ERROR_ISCSI + 16;
        public const int ERROR_ISCSI_EDIT_TAREGT_STATUS = ERROR_ISCSI + 17;
        public const int ERROR_ISCSI_EDIT_LUN_STATUS = ERROR_ISCSI + 18;
        public const int ERROR_ISCSI_UNMAP_LUN = ERROR_ISCSI + 19;
        public const int ERROR_ISCSI_EDIT_LUN_CAPACITY = ERROR_ISCSI + 20;
        public const int ERROR_ISCSI_MAP_LUN = ERROR_ISCSI + 21;
        public const int ERROR_ISCSI_LUN_NOT_FOUND = ERROR_ISCSI + 22;
        #endregion

        #region Error Code of Event - Manage Remote Replication
        public const int ERROR_SNAPSYNC_NO_JOB_FOR_DEVICE = ERROR_SNAPSYNC + 0;
        public const int ERROR_SNAPSYNC_SOURCE_DISCONNECT = ERROR_SNAPSYNC + 1;
        public const int ERROR_SNAPSYNC_JOB_RUNNING = ERROR_SNAPSYNC + 2;
        #endregion

        #region Error Code of Event - Failover/Failback
        public const int ERROR_FAILOVER_ALREADY_EXECUTE = ERROR_FAILOVER + 0;
        public const int ERROR_FAILOVER_TARGETPATH_NOT_EXIST = ERROR_FAILOVER + 1;
        public const int ERROR_FAILOVER_TARGETPATH_NOT_EXECUTE = ERROR_FAILOVER + 2;
        public const int ERROR_FAILOVER_SNAPSYNC_JOB_ENABLE = ERROR_FAILOVER + 3;
        #endregion

        #region Error Code of Event - iSCSI Cache Operation
        public const int ERROR_CACHE_SUSPEND = ERROR_CACHE + 0;
        public const int ERROR_CACHE_RESUME = ERROR_CACHE + 1;
        public const int ERROR_CACHE_FLUSH = ERROR_CACHE + 2;
        #endregion

        #region Error Code of Event - QoS Operation
        public const int ERROR_QOS_POLICY_CREATE = ERROR_QOS + 0;
        public const int ERROR_QOS_GROUP_CREATE = ERROR_QOS + 1;
        #endregion

        #region Error Code of Event - Disk Operation
        public const int ERROR_DISK_NOT_EXIST = ERROR_DISK + 0;
        public const int ERROR_DISK_FORMAT = ERROR_DISK + 1;
        #endregion

        #region Error Code of Event - FibreChannel
        /// <summary>
        /// FibreChannel codes run from MISC + 4096 to MISC + 4103, well above the disk codes, which
        /// end at MISC + 2305.
        /// </summary>
        public const int ERROR_FC_NOT_SUPPORT = ERROR_FIBRECHANNEL + 0;
        public const int ERROR_FC_CREATE_PORT_GROUP = ERROR_FIBRECHANNEL + 1;
        public const int ERROR_FC_ADD_TARGET_TO_GROUP = ERROR_FIBRECHANNEL + 2;
        public const int ERROR_FC_MAP_LUN_TO_GROUP = ERROR_FIBRECHANNEL + 3;
        public const int ERROR_FC_UNMAP_LUN_FROM_GROUP = ERROR_FIBRECHANNEL + 4;
        public const int ERROR_FC_ADD_LUN_FC_ACL = ERROR_FIBRECHANNEL + 5;
        public const int ERROR_FC_EDIT_LUN_STATUS = ERROR_FIBRECHANNEL + 6;
        public const int ERROR_FC_GET_ADAPTER_PORT_LIST = ERROR_FIBRECHANNEL + 7;
        #endregion
        #endregion

        #region General Functions
        /// <summary>
        /// HttpWebRequest.Timeout is measured in milliseconds, so this gives a request 30 seconds.
        /// It is the default timeout parameter of the operations below and the value the factory
        /// methods pass to the probe.
        /// </summary>
        public const int DEFAULT_TIMEOUT = 30000;
        /// <summary>
        /// Default agentPort for RegisterSnapAgent.
        /// </summary>
        public const int DEFAULT_AGENTPORT = 11169;

        /// <summary>
        /// Binary multiples are held as decimal so large sizes stay exact: PERA_BYTE is 1024^5 =
        /// 1125899906842624 and EXA_BYTE is 1024^6 = 1152921504606846976. FormatToByte multiplies
        /// by these.
        /// </summary>
        public const decimal KILO_BYTE = 1024;
        public const decimal MEGA_BYTE = 1024 * KILO_BYTE;
        public const decimal GIGA_BYTE = 1024 * MEGA_BYTE;
        public const decimal TERA_BYTE = 1024 * GIGA_BYTE;
        public const decimal PERA_BYTE = 1024 * TERA_BYTE;
        public const decimal EXA_BYTE = 1024 * PERA_BYTE;
        #endregion

        /// <summary>
        /// Matches exactly eight lowercase hex digits, optionally split four and four by a colon,
        /// and FormatDiskId joins the two captured halves. For example, "0001:000a" and "0001000a"
        /// both match, but "0001:000A" does not, because A-F are outside the character class.
        /// </summary>
        public const string diskNumPattern = @"^([0-9a-f]{4}):?([0-9a-f]{4})$";
        /// <summary>
        /// The pattern is not anchored, so Matches finds the first place where an optional run of
        /// letters is followed by digit.digit.digits, and group 1 keeps just that triple. For
        /// example, "4.5.2.1234" gives "4.5.2". The major and minor parts each capture a single
        /// digit.
        /// </summary>
        public const string firmwarePattern = @"[a-zA-Z]*([0-9]\.[0-9]\.[0-9]+).*";
        #endregion

        #region Enum & Structure

        #region Basic
        /// <summary>
        /// These values double as indexes into _protocolTypes and as the numeric strings written by
        /// ConvertToProtocolTypeString. Their order must therefore match that array.
        /// </summary>
        public enum CONNECTION_TYPE
        {
            HTTP = 0,
            HTTPS = 1,
            UNKNOW = 2
        }

        /*
         * Features Supported by CGI
         */
        public enum FEATURE
        {
            LVM = 0,
            HAL = 1,
            ISCSI_FILE_BASED = 2,
            ISCSI_BLOCK_BASED = 3,
            STORAGE_POOL = 4
        };
        #endregion
        #endregion

        #region Variable
        /// <summary>
        /// One log4net logger shared by every instance and subclass of this base.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(typeof(NasCGI));

        /// <summary>
        /// Indexed by (int)CONNECTION_TYPE in GetProtocolString, and the result becomes the URL
        /// scheme. A cast value outside 0..2 makes the index throw.
        /// </summary>
        private static string[] _protocolTypes =
        {
            "http",
            "https",
            "Unknow"
        };

        /// <summary>
        /// -1 is the sentinel for "no port given". CreateInstance, GetStorageV2 and
        /// CheckNasConnection replace it with 8080 for HTTP or 8443 for HTTPS, and give up for any
        /// other protocol.
        /// </summary>
        public const int DEFAULT_PORT = -1;
        public const int DEFAULT_PORT_HTTP = 8080;
        public const int DEFAULT_PORT_HTTPS = 8443;

        /// <summary>
        /// Static, so one counter serves every instance. Each URL builder appends the current value
        /// as count= and then increments it, so successive requests carry successive values.
        /// </summary>
        private static int _cmdCount = 0;
        /// <summary>
        /// Shared device state: the connection info (protocol, server, port), the login info that
        /// holds the session ID, and the cache that ClearCache empties. The helpers read these at
        /// call time, so the helpers that send a sid need LoginInfo filled in first.
        /// </summary>
        protected NAS _nas;

        // Internal
        protected int _resultCode;
        /// <summary>
        /// Together with _resultCode, this holds the outcome of the latest operation on this
        /// instance. Each operation overwrites both, so read them through GetResultCode and
        /// GetResultMessage straight after the call that set them.
        /// </summary>
        protected string _resultMsg;
        #endregion

        #region Protected Function
        /// <summary>
        /// Subclasses pass in the NAS they work against. The factories hand the probe's NAS on to
        /// the firmware-specific instance, so connection data carries over.
        /// </summary>
        protected NasCGI(NAS nas)
        {
            _nas = nas;
        }

        /// <summary>
        /// Maps the enum to its scheme string by array index; for example, HTTPS (1) gives "https".
        /// </summary>
        public static string GetProtocolString(CONNECTION_TYPE type)
        {
            return _protocolTypes[(int)type];
        }

        /// <summary>
        /// Masks the current session ID before text is logged by replacing each occurrence with
        /// "***", so "...&amp;sid=S1&amp;count=7" becomes "...&amp;sid=***&amp;count=7". It returns
        /// the text unchanged when the text is null or empty, when there is no NAS or login info,
        /// or when the session ID is empty. String.Replace throws on an empty old value, which is
        /// why that last case is checked.
        /// </summary>
        private string HideSessionId(string text)
        {
            if (string.IsNullOrEmpty(text) || _nas == null || _nas.LoginInfo == null)
                return text;

            string sid = _nas.LoginInfo.sessionID;
            if (string.IsNullOrEmpty(sid))
                return text;

            return text.Replace(sid, "***");
        }


        #region HttpGetResponse
        /// <summary>
        /// Sends a GET that carries the session: scheme, server and port, then cgiUri, '?',
        /// queryString, '&amp;sid=', the session ID and '&amp;count=' with the counter. cgiUri must
        /// therefore start with '/', and queryString is not encoded here. For example, cgiUri
        /// "/c.cgi", queryString "a=1" and counter 7 give a path and query of
        /// "/c.cgi?a=1&amp;sid=&lt;session&gt;&amp;count=7". The caller owns the returned response
        /// and must also handle null.
        /// </summary>
        protected HttpWebResponse GetResponseByGet(string cgiUri, string queryString, int timeout)
        {
            string url = "";
            try
            {
                url = string.Format("{0}://{1}:{2}{3}?{4}&sid={5}&count={6}",
                    GetProtocolString(_nas.ConnectionInfo.protocolType),
                    _nas.ConnectionInfo.server,
                    _nas.ConnectionInfo.port,
                    cgiUri,
                    queryString,
                    _nas.LoginInfo.sessionID,
                    _cmdCount++);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

                // The timeout bounds the wait for the response, in milliseconds.
                request.Timeout = timeout;

                // For an http or https URL, WebRequest returns an HttpWebResponse, so the cast
                // yields the response itself.
                return request.GetResponse() as HttpWebResponse;

            }
            catch (WebException ex)
            {
                // The logged URL has its sid masked; the exception text and status are logged as
                // they are.
                _log.Error("url : " + HideSessionId(url));
                _log.Error("request.Timeout : " + timeout);
                _log.Error("ex.ToString : " + ex.ToString());
                _log.Error("ex.Response : " + ex.Response);
                _log.Error("ex.Status : " + ex.Status);
                _log.Error(ex.StackTrace);

                // The status decides the outcome. ServerProtocolViolation yields null because no
                // usable content came back, and closed, failed or dropped connections are
                // rethrown. Any other status that carries a response, such as a ProtocolError for
                // an HTTP 4xx or 5xx, returns that response so the caller can read its status and
                // body.
                if (ex.Status == WebExceptionStatus.ServerProtocolViolation)
                {
                    // POST,i.e. adding hdd, may cause remote server return http status code 100-continue,close,503, they don't contain content.
                    return null;
                }
                else if (ex.Status == WebExceptionStatus.ConnectionClosed ||
                        ex.Status == WebExceptionStatus.ConnectFailure ||
                        ex.Status == WebExceptionStatus.KeepAliveFailure)
                {
                    throw ex;
                }

                // This exception is thrown from inside a catch clause, so the sibling catch
                // (Exception) below does not see it and it reaches the caller directly.
                if (ex.Response == null)
                {
                    _log.Error("No HTTP Response. May Remote Server is Shutdown!");
                    throw new Exception("No HTTP Response. May Remote Server is Shutdown!");
                }

                return (HttpWebResponse)ex.Response;
            }
            catch (Exception ex)
            {
                // Non-web failures, such as a URL rejected by WebRequest.Create, are logged and
                // rethrown unchanged.
                _log.Error("url : " + HideSessionId(url));
                _log.Error("request.Timeout : " + timeout);
                _log.Error(ex.ToString());
                _log.Error(ex.StackTrace);

                throw ex;
            }
        }

        /// <summary>
        /// Builds the same URL as GetResponseByGet but without the sid, so it can run before login.
        /// Its error handling differs: ServerProtocolViolation and ProtocolError are rethrown,
        /// ConnectionClosed returns null, and other statuses return the error response when there
        /// is one. A ConnectFailure has no response, so it ends in the generic "No HTTP Response"
        /// exception.
        /// </summary>
        protected HttpWebResponse GetResponseByGetForBasicInfo(string cgiUri, string queryString, int timeout)
        {
            string url = "";
            try
            {
                url = string.Format("{0}://{1}:{2}{3}?{4}&count={5}",
                    GetProtocolString(_nas.ConnectionInfo.protocolType),
                    _nas.ConnectionInfo.server,
                    _nas.ConnectionInfo.port,
                    cgiUri,
                    queryString,
                    _cmdCount++);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

                request.Timeout = timeout;

                return request.GetResponse() as HttpWebResponse;

            }
            catch (WebException ex)
            {
                // This URL holds no sid, so it is logged as it stands.
                _log.Error("url : " + url);
                _log.Error("request.Timeout : " + timeout);
                _log.Error("ex.ToString : " + ex.ToString());
                _log.Error("ex.Response : " + ex.Response);
                _log.Error("ex.Status : " + ex.Status);
                _log.Error(ex.StackTrace);

                if (ex.Status == WebExceptionStatus.ServerProtocolViolation ||
                    ex.Status == WebExceptionStatus.ProtocolError)
                {
                    // POST,i.e. adding hdd, may cause remote server return http status code 100-continue,close,503, they don't contain content.
                    throw ex;
                }
                else if (ex.Status == WebExceptionStatus.ConnectionClosed)
                {
                    // A closed connection is reported as null here, whereas GetResponseByGet
                    // rethrows it.
                    return null;
                }

                if (ex.Response == null)
                {
                    _log.Error("No HTTP Response. May Remote Server is Shutdown!");
                    throw new Exception("No HTTP Response. May Remote Server is Shutdown!");
                }

                return (HttpWebResponse)ex.Response;
            }
            catch (Exception ex)
            {
                _log.Error("url : " + url);
                _log.Error("request.Timeout : " + timeout);
                _log.Error(ex.ToString());
                _log.Error(ex.StackTrace);

                throw ex;
            }
        }

        /// <summary>
        /// Also leaves out the sid, but rethrows on protocol errors and on closed, failed or
        /// dropped connections, so none of its catch paths returns null. Only statuses outside
        /// those lists come back, either as the server's error response or as the generic
        /// exception.
        /// </summary>
        protected HttpWebResponse GetResponseByGetWithoutSessionID(string cgiUri, string queryString, int timeout)
        {
            string url = "";
            try
            {
                url = string.Format("{0}://{1}:{2}{3}?{4}&count={5}",
                    GetProtocolString(_nas.ConnectionInfo.protocolType),
                    _nas.ConnectionInfo.server,
                    _nas.ConnectionInfo.port,
                    cgiUri,
                    queryString,
                    _cmdCount++);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

                request.Timeout = timeout;

                return request.GetResponse() as HttpWebResponse;

            }
            catch (WebException ex)
            {
                _log.Error("url : " + url);
                _log.Error("request.Timeout : " + timeout);
                _log.Error("ex.ToString : " + ex.ToString());
                _log.Error("ex.Response : " + ex.Response);
                _log.Error("ex.Status : " + ex.Status);
                _log.Error(ex.StackTrace);

                if (ex.Status == WebExceptionStatus.ServerProtocolViolation ||
                    ex.Status == WebExceptionStatus.ProtocolError)
                {
                    // POST,i.e. adding hdd, may cause remote server return http status code 100-continue,close,503, they don't contain content.
                    throw ex;
                }
                else if (ex.Status == WebExceptionStatus.ConnectionClosed ||
                    ex.Status == WebExceptionStatus.ConnectFailure ||
                    ex.Status == WebExceptionStatus.KeepAliveFailure)
                {
                    throw ex;
                }

                if (ex.Response == null)
                {
                    _log.Error("No HTTP Response. May Remote Server is Shutdown!");
                    throw new Exception("No HTTP Response. May Remote Server is Shutdown!");
                }

                return (HttpWebResponse)ex.Response;
            }
            catch (Exception ex)
            {
                _log.Error("url : " + url);
                _log.Error("request.Timeout : " + timeout);
                _log.Error(ex.ToString());
                _log.Error(ex.StackTrace);

                throw ex;
            }
        }
        #endregion // HttpGetResponse

        #region HttpPostResponse

        /// <summary>
        /// Posts form data with the sid moved into the body: the URL carries only count, and the
        /// body is postParams + "&amp;sid=" + the session ID, encoded as ASCII. ASCII encoding
        /// turns any non-ASCII character into '?', so postParams must already be percent-encoded.
        /// Failures are handled as in GetResponseByGet, including null on ServerProtocolViolation.
        /// </summary>
        protected HttpWebResponse GetResponseByPost(string cgiUri, string postParams, int timeout)
        {
            string url = "";
            byte[] postData = null;

            // append sid
            postData = Encoding.ASCII.GetBytes(postParams + "&sid=" + _nas.LoginInfo.sessionID);

            // The body is built before this try, so an exception while building it is not logged
            // by the handlers below.
            try
            {
                // Only the counter goes into the query string of this overload.
                url = string.Format("{0}://{1}:{2}{3}?count={4}",
                        GetProtocolString(_nas.ConnectionInfo.protocolType),
                        _nas.ConnectionInfo.server,
                        _nas.ConnectionInfo.port,
                        cgiUri,
                        _cmdCount++);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

                request.AllowAutoRedirect = true;
                request.Timeout = timeout;
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                // ContentLength must be set before the request stream is opened, and it must equal
                // the byte count written next.
                request.ContentLength = postData.Length;

                // Writing the body sends it. Because the static constructor turns off
                // Expect100Continue, the client does not wait for a 100-continue reply before
                // sending.
                request.GetRequestStream().Write(postData, 0, postData.Length);

                return request.GetResponse() as HttpWebResponse;
            }
            catch (WebException ex)
            {
                _log.Error("url : " + url);
                _log.Error("postParams : " + postParams);
                // Passing the session ID itself through HideSessionId logs just "***".
                _log.Error("sid : " + HideSessionId(_nas.LoginInfo.sessionID));
                _log.Error("request.Timeout : " + timeout);
                _log.Error("ex.ToString : " + ex.ToString());
                _log.Error("ex.Response : " + ex.Response);
                _log.Error("ex.Status : " + ex.Status);
                _log.Error(ex.StackTrace);

                if (ex.Status == WebExceptionStatus.ServerProtocolViolation)
                {
                    // POST,i.e. adding hdd, may cause remote server return http status code 100-continue,close,503, they don't contain content.
                    return null;
                }
                else if (ex.Status == WebExceptionStatus.ConnectionClosed ||
                        ex.Status == WebExceptionStatus.ConnectFailure ||
                        ex.Status == WebExceptionStatus.KeepAliveFailure)
                {
                    throw ex;
                }

                if (ex.Response == null)
                {
                    _log.Error("No HTTP Response. May Remote Server is Shutdown!");
                    throw new Exception("No HTTP Response. May Remote Server is Shutdown!");
                }
                return (HttpWebResponse)ex.Response;
            }
            catch (Exception ex)
            {
                _log.Error("url : " + url);
                _log.Error("postParams : " + postParams);
                _log.Error("request.Timeout : " + timeout);
                _log.Error(ex.ToString());
                _log.Error(ex.StackTrace);

                throw ex;
            }
        }

        /// <summary>
        /// Overload that keeps queryString in the URL and still puts the sid in the body, which is
        /// built inside the try. Unlike the three-argument form, a non-web exception is logged and
        /// turned into null rather than rethrown. A null return can therefore mean a protocol
        /// violation or any local failure.
        /// </summary>
        protected HttpWebResponse GetResponseByPost(string cgiUri, string queryString, string postParams, int timeout)
        {
            string url = "";

            try
            {
                url = string.Format("{0}://{1}:{2}{3}?{4}&count={5}",
                    GetProtocolString(_nas.ConnectionInfo.protocolType),
                    _nas.ConnectionInfo.server,
                    _nas.ConnectionInfo.port,
                    cgiUri,
                    queryString,
                    _cmdCount++);

                byte[] postData = Encoding.ASCII.GetBytes(postParams + "&sid=" + _nas.LoginInfo.sessionID);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

                request.AllowAutoRedirect = true;
                request.Timeout = timeout;
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = postData.Length;

                request.GetRequestStream().Write(postData, 0, postData.Length);

                return request.GetResponse() as HttpWebResponse;
            }
            catch (WebException ex)
            {
                _log.Error("url : " + url);
                _log.Error("postParams : " + postParams);
                _log.Error("sid : " + HideSessionId(_nas.LoginInfo.sessionID));
                _log.Error("request.Timeout : " + timeout);
                _log.Error("ex.ToString : " + ex.ToString());
                _log.Error("ex.Response : " + ex.Response);
                _log.Error("ex.Status : " + ex.Status);
                _log.Error(ex.StackTrace);

                if (ex.Status == WebExceptionStatus.ServerProtocolViolation)
                {
                    // POST,i.e. adding hdd, may cause remote server return http status code 100-continue,close,503, they don't contain content.
                    return null;
                }
                else if (ex.Status == WebExceptionStatus.ConnectionClosed ||
                        ex.Status == WebExceptionStatus.ConnectFailure ||
                        ex.Status == WebExceptionStatus.KeepAliveFailure)
                {
                    throw ex;
                }

                if (ex.Response == null)
                {
                    _log.Error("No HTTP Response. May Remote Server is Shutdown!");
                    throw new Exception("No HTTP Response. May Remote Server is Shutdown!");
                }
                return (HttpWebResponse)ex.Response;
            }
            catch (Exception ex)
            {
                _log.Error("url : " + url);
                _log.Error("postParams : " + postParams);
                _log.Error("sid : " + HideSessionId(_nas.LoginInfo.sessionID));
                _log.Error("request.Timeout : " + timeout);
                _log.Error("ex.ToString : " + ex.ToString());
                _log.Error(ex.StackTrace);

                // Swallowed here: the caller gets null, and only the log keeps the cause.
                return null;
            }
        }

        /// <summary>
        /// Puts the sid in the URL and sends postParams as the whole body, with nothing appended;
        /// the content type stays form-urlencoded. Errors follow the four-argument POST:
        /// ServerProtocolViolation and non-web failures give null, while connection-level failures
        /// are rethrown.
        /// </summary>
        protected HttpWebResponse GetResponseByPostXml(string cgiUri, string queryString, string postParams, int timeout)
        {
            string url = "";

            try
            {
                url = string.Format("{0}://{1}:{2}{3}?{4}&sid={5}&count={6}",
                    GetProtocolString(_nas.ConnectionInfo.protocolType),
                    _nas.ConnectionInfo.server,
                    _nas.ConnectionInfo.port,
                    cgiUri,
                    queryString,
                    _nas.LoginInfo.sessionID,
                    _cmdCount++);

                byte[] postData = Encoding.ASCII.GetBytes(postParams);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

                request.AllowAutoRedirect = true;
                request.Timeout = timeout;
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = postData.Length;

                request.GetRequestStream().Write(postData, 0, postData.Length);

                return request.GetResponse() as HttpWebResponse;
            }
            catch (WebException ex)
            {
                _log.Error("url : " + HideSessionId(url));
                _log.Error("postParams : " + postParams);
                _log.Error("sid : " + HideSessionId(_nas.LoginInfo.sessionID));
                _log.Error("request.Timeout : " + timeout);
                _log.Error("ex.ToString : " + ex.ToString());
                _log.Error("ex.Response : " + ex.Response);
                _log.Error("ex.Status : " + ex.Status);
                _log.Error(ex.StackTrace);

                if (ex.Status == WebExceptionStatus.ServerProtocolViolation)
                {
                    // POST,i.e. adding hdd, may cause remote server return http status code 100-continue,close,503, they don't contain content.
                    return null;
                }
                else if (ex.Status == WebExceptionStatus.ConnectionClosed ||
                        ex.Status == WebExceptionStatus.ConnectFailure ||
                        ex.Status == WebExceptionStatus.KeepAliveFailure)
                {
                    throw ex;
                }

                if (ex.Response == null)
                {
                    _log.Error("No HTTP Response. May Remote Server is Shutdown!");
                    throw new Exception("No HTTP Response. May Remote Server is Shutdown!");
                }
                return (HttpWebResponse)ex.Response;
            }
            catch (Exception ex)
            {
                _log.Error("url : " + HideSessionId(url));
                _log.Error("postParams : " + postParams);
                _log.Error("sid : " + HideSessionId(_nas.LoginInfo.sessionID));
                _log.Error("request.Timeout : " + timeout);
                _log.Error("ex.ToString : " + ex.ToString());
                _log.Error(ex.StackTrace);

                // As in the four-argument POST, a non-web failure becomes null.
                return null;
            }
        }
        #endregion //HttpPostResponse

        #endregion

        /// <summary>
        /// Picks a subclass for the TS-like families from the firmware. It returns null unless the
        /// device reports IsStorageV2. ZFS devices need parsed firmware 4.5 or later; other devices
        /// map through half-open ranges of the parsed version. For example, "4.1.2" gives V412,
        /// "4.4.0" gives V430, "4.5.3" gives V450, and "4.6.0" or "3.9.0" gives null. The new
        /// instance takes over the probe's NAS and its last result code and message.
        /// </summary>
        private static NasCGI CreateTsInstance(NAS.StructBasicInfo basicInfo, NAS nas, NasCGI cgi)
        {
            if (!basicInfo.IsStorageV2)
            {
                return null;
            }

            // ParseFirmware returns "" when nothing matches, and "" sorts below every bound here,
            // so such a device gets null rather than an exception.
            string fw = ParseFirmware(basicInfo.fwVersion);
            if (basicInfo.isZfs)
            {
                // ZFS devices use one class for every version from "4.5." upward, with no upper
                // bound.
                if (fw.CompareTo("4.5.") >= 0)
                    return new NasCgiTsHeroV450(nas, cgi.GetResultCode(), cgi.GetResultMessage());
                else
                    return null;
            }
            else
            {
                // CompareTo compares strings, not numbers, and each lower bound continues where
                // the previous upper bound stops. Bound pairs such as "4.2" and "4.2." leave no
                // gap for parsed values, because those always have the form digit.digit.digits.
                if ((fw.CompareTo("4.0.0") >= 0) && (fw.CompareTo("4.1.2") < 0))
                    return new NasCgiTsSmbV400(nas, cgi.GetResultCode(), cgi.GetResultMessage());
                else if ((fw.CompareTo("4.1.2") >= 0) && fw.CompareTo("4.2") < 0)
                    return new NasCgiTsSmbV412(nas, cgi.GetResultCode(), cgi.GetResultMessage());
                else if (fw.CompareTo("4.2.") >= 0 && fw.CompareTo("4.3") < 0)
                    return new NasCgiTsSmbV420(nas, cgi.GetResultCode(), cgi.GetResultMessage());
                else if (fw.CompareTo("4.3.") >= 0 && fw.CompareTo("4.4.1") < 0)
                    return new NasCgiTsSmbV430(nas, cgi.GetResultCode(), cgi.GetResultMessage());
                else if (fw.CompareTo("4.4.1") >= 0 && fw.CompareTo("4.5") < 0)
                    return new NasCgiTsSmbV441(nas, cgi.GetResultCode(), cgi.GetResultMessage());
                else if (fw.CompareTo("4.5.") >= 0 && fw.CompareTo("4.6") < 0)
                    return new NasCgiTsSmbV450(nas, cgi.GetResultCode(), cgi.GetResultMessage());
                else
                    return null;
            }
        }

        /// <summary>
        /// Compares the raw fwVersion, unparsed. A model name starting "ES-" with firmware starting
        /// "1.1" goes to NasCgiEsX80u before any range test. Otherwise the ranges are [1.1.1,
        /// 1.1.3) for EsV111, [1.1.3, 2.1.0) for EsV113 (covering both 1.1.x and 2.0.x), [2.1.0,
        /// 2.1.1) for EsV210, [2.1.1, 2.2.0) for EsV211, and 2.2.0 or later for EsV220. For
        /// example, "2.1.0" gives EsV210, and anything below "1.1.1" gives null.
        /// </summary>
        private static NasCGI CreateEsDualInstance(NAS.StructBasicInfo basicInfo, NAS nas, NasCGI cgi)
        {
            string fw = basicInfo.fwVersion;
            if (basicInfo.modelName.StartsWith("ES-") && fw.StartsWith("1.1"))
            {
                return new NasCgiEsX80u(nas, cgi.GetResultCode(), cgi.GetResultMessage());
            }
            else if ((fw.CompareTo("1.1.1") >= 0) && (fw.CompareTo("1.1.3") < 0))
            {
                return new NasCgiEsV111(nas, cgi.GetResultCode(), cgi.GetResultMessage());
            }
            else if ((fw.CompareTo("1.1.3") >= 0) && (fw.CompareTo("2.0.0") < 0))
            {
                return new NasCgiEsV113(nas, cgi.GetResultCode(), cgi.GetResultMessage());
            }
            else if ((fw.CompareTo("2.0.0") >= 0) && (fw.CompareTo("2.1.0") < 0))
            {
                return new NasCgiEsV113(nas, cgi.GetResultCode(), cgi.GetResultMessage());
            }
            else if ((fw.CompareTo("2.1.0") >= 0) && (fw.CompareTo("2.1.1") < 0))
            {
                return new NasCgiEsV210(nas, cgi.GetResultCode(), cgi.GetResultMessage());
            }
            else if ((fw.CompareTo("2.1.1") >= 0) && (fw.CompareTo("2.2.0") < 0))
            {
                return new NasCgiEsV211(nas, cgi.GetResultCode(), cgi.GetResultMessage());
            }
            else if ((fw.CompareTo("2.2.0") >= 0))
            {
                return new NasCgiEsV220(nas, cgi.GetResultCode(), cgi.GetResultMessage());
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Handles TES and TDS devices whose internal model name starts with "ES", again comparing
        /// the raw version string. [1.1.1, 1.1.3) maps to NasCgiEsX80u, [1.1.3, 2.1.0) to
        /// NasCgiBaseV113, [2.1.0, 2.1.1) to NasIscsiQosCgiV210, and 2.1.1 or later to
        /// NasNfsShareCgiV211. Older firmware gives null.
        /// </summary>
        private static NasCGI CreateEsSingleInstance(NAS.StructBasicInfo basicInfo, NAS nas, NasCGI cgi)
        {
            string fw = basicInfo.fwVersion;
            if ((fw.CompareTo("1.1.1") >= 0) && (fw.CompareTo("1.1.3") < 0))
            {
                return new NasCgiEsX80u(nas, cgi.GetResultCode(), cgi.GetResultMessage());
            }
            else if ((fw.CompareTo("1.1.3") >= 0) && (fw.CompareTo("2.0.0") < 0))
            {
                return new NasCgiBaseV113(nas, cgi.GetResultCode(), cgi.GetResultMessage());
            }
            else if ((fw.CompareTo("2.0.0") >= 0) && (fw.CompareTo("2.1.0") < 0))
            {
                return new NasCgiBaseV113(nas, cgi.GetResultCode(), cgi.GetResultMessage());
            }
            else if ((fw.CompareTo("2.1.0") >= 0) && (fw.CompareTo("2.1.1") < 0))
            {
                return new NasIscsiQosCgiV210(nas, cgi.GetResultCode(), cgi.GetResultMessage());
            }
            else if ((fw.CompareTo("2.1.1") >= 0))
            {
                return new NasNfsShareCgiV211(nas, cgi.GetResultCode(), cgi.GetResultMessage());
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// The order matters: resolve the port, attach the connection to a fresh NAS, probe through
        /// NasCgiBasic, then choose a subclass from the model family and firmware. A null basic
        /// info, a null model type, an unknown family or an unmatched firmware all end in null. No
        /// result code comes with that null, because the probe instance is not returned.
        /// </summary>
        public static NasCGI CreateInstance(NAS.StructConnectionInfo connectionInfo)
        {
            NAS nas;
            NasCGI cgiBasic;
            string modelType;
            NAS.StructBasicInfo basicInfo;

            // An explicit port is used as given. Only the -1 sentinel is replaced, and the UNKNOW
            // protocol stops creation at this point.
            if (connectionInfo.port == DEFAULT_PORT)
            {
                switch (connectionInfo.protocolType)
                {
                    case CONNECTION_TYPE.HTTP:
                        connectionInfo.port = DEFAULT_PORT_HTTP;
                        break;
                    case CONNECTION_TYPE.HTTPS:
                        connectionInfo.port = DEFAULT_PORT_HTTPS;
                        break;
                    default:
                        return null;
                }
            }

            nas = new NAS();
            nas.ConnectionInfo = connectionInfo;

            // Create Basic NasCGI Object
            cgiBasic = new NasCgiBasic(nas);

            // Get Basic Information
            basicInfo = cgiBasic.GetBasicInfo(true, DEFAULT_TIMEOUT);
            // A null here means the probe read no basic info. The factory only logs this and
            // returns null.
            if (basicInfo == null)
            {
                _log.Error("Error: GetBasicInfo is null");
                return null;
            }

            // Get Model Type
            modelType = cgiBasic.GetModelType(basicInfo.modelName, DEFAULT_TIMEOUT);
            // The family string returned here selects the branch below, and null ends creation.
            if (modelType == null)
                return null;

            // The TS-like families share CreateTsInstance, and "ES" goes to CreateEsDualInstance.
            // TES and TDS are routed by the prefix of internalModelName; a prefix other than "TS"
            // or "ES" breaks out to the final null.
            switch (modelType)
            {
                case "TS":
                case "SS":
                case "IS":
                case "TVS":
                case "TBS":
                case "TAS":
                    return CreateTsInstance(basicInfo, nas, cgiBasic);

                case "ES":
                    return CreateEsDualInstance(basicInfo, nas, cgiBasic);

                case "TES":
                case "TDS":
                    if (basicInfo.internalModelName.StartsWith("TS")) {
                        return CreateTsInstance(basicInfo, nas, cgiBasic);

                    } else if (basicInfo.internalModelName.StartsWith("ES")) {
                        return CreateEsSingleInstance(basicInfo, nas, cgiBasic);
                    }

                    break;
            }

            return null;
        }

        /// <summary>
        /// Uses reflection on System.Net internals. It reads the static non-public Section property
        /// of System.Net.Configuration.SettingsSectionInternal and sets the private
        /// useUnsafeHeaderParsing field to true, so HttpWebRequest accepts replies with malformed
        /// headers instead of failing them as protocol violations. It returns false if the
        /// assembly, type, instance or field is not found, and true once the flag is set.
        /// </summary>
        public static bool EnableUnsafeHeaderParsing()
        {
            Assembly aNetAssembly = Assembly.GetAssembly(typeof(System.Net.Configuration.SettingsSection));
            if (aNetAssembly != null)
            {
                Type aSettingsType = aNetAssembly.GetType("System.Net.Configuration.SettingsSectionInternal");
                if (aSettingsType != null)
                {
                    object anInstance = aSettingsType.InvokeMember("Section",
                    BindingFlags.Static | BindingFlags.GetProperty | BindingFlags.NonPublic, null, null, new object[] { });
                    if (anInstance != null)
                    {
                        FieldInfo aUseUnsafeHeaderParsing = aSettingsType.GetField("useUnsafeHeaderParsing", BindingFlags.NonPublic | BindingFlags.Instance);
                        if (aUseUnsafeHeaderParsing != null)
                        {
                            aUseUnsafeHeaderParsing.SetValue(anInstance, true);
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Runs once, before the class is first used, and changes process-wide settings that affect
        /// every HttpWebRequest, not just this class's. It enables lenient header parsing and adds
        /// TLS 1.1 and 1.2 with |=, which keeps protocols already enabled. It also turns off
        /// certificate revocation checks and disables Expect: 100-continue, so POST bodies go out
        /// with the headers.
        /// </summary>
        static NasCGI()
        {
            EnableUnsafeHeaderParsing();
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            ServicePointManager.CheckCertificateRevocationList = false;
            ServicePointManager.Expect100Continue = false;
        }

        /// <summary>
        /// Returns the session ID held in the shared NAS login info, the same value the request
        /// helpers send.
        /// </summary>
        public string GetSessionId()
        {
            return this._nas.LoginInfo.sessionID;
        }

        /// <summary>
        /// Uses the same port resolution and probe as CreateInstance but only reports IsStorageV2.
        /// A null basic info, or the UNKNOW protocol with the -1 port, gives false.
        /// </summary>
        public static bool GetStorageV2(NAS.StructConnectionInfo connectionInfo)
        {
            if (connectionInfo.port == DEFAULT_PORT)
            {
                switch (connectionInfo.protocolType)
                {
                    case CONNECTION_TYPE.HTTP:
                        connectionInfo.port = DEFAULT_PORT_HTTP;
                        break;
                    case CONNECTION_TYPE.HTTPS:
                        connectionInfo.port = DEFAULT_PORT_HTTPS;
                        break;
                    default:
                        return false;
                }
            }

            NAS nas = new NAS();
            nas.ConnectionInfo = connectionInfo;

            // Create Basic NasCGI Object
            NasCGI cgiBasic = new NasCgiBasic(nas);

            // Get Basic Information
            NAS.StructBasicInfo basicInfo = cgiBasic.GetBasicInfo(true, DEFAULT_TIMEOUT);
            if (basicInfo == null)
                return false;
            else
                return basicInfo.IsStorageV2;
        }

        #region Connection
        /// <summary>
        /// Resolves the port like CreateInstance and asks a fresh NasCgiBasic whether the device
        /// answers; no login or model detection happens. The UNKNOW protocol with the -1 port gives
        /// false.
        /// </summary>
        public static bool CheckNasConnection(NAS.StructConnectionInfo connectionInfo)
        {
            if (connectionInfo.port == DEFAULT_PORT)
            {
                switch (connectionInfo.protocolType)
                {
                    case CONNECTION_TYPE.HTTP:
                        connectionInfo.port = DEFAULT_PORT_HTTP;
                        break;
                    case CONNECTION_TYPE.HTTPS:
                        connectionInfo.port = DEFAULT_PORT_HTTPS;
                        break;
                    default:
                        return false;
                }
            }

            NAS nas = new NAS();
            nas.ConnectionInfo = connectionInfo;

            NasCGI cgiBasic = new NasCgiBasic(nas);

            return cgiBasic.GetNasConnection(DEFAULT_TIMEOUT);
        }
        #endregion

        #region Retrieve Function
        /// <summary>
        /// Default for models without a feature set: it records ERROR_MODEL_NOT_SUPPORT and returns
        /// the default value of the return type.
        /// </summary>
        public virtual NAS.StructFeatureSet GetFeatureSet() { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }

        #endregion

        #region GetResult
        /// <summary>
        /// The factories pass this code and GetResultMessage into each new subclass instance, so
        /// the probe's last outcome stays readable there.
        /// </summary>
        public int GetResultCode()
        {
            return _resultCode;
        }

        public string GetResultMessage()
        {
            return _resultMsg;
        }
        #endregion

        #region Cache
        /// <summary>
        /// Empties the shared NAS cache and records the outcome instead of throwing. Success sets
        /// code 0 with the message "n/a"; any exception is swallowed and reported as
        /// ERROR_MISC_UNKNOWN.
        /// </summary>
        public void ClearCache()
        {
            try
            {
                _nas.ClearCache();
                _resultCode = EVENT_SUCCESSFUL;
                _resultMsg = "n/a";
            }
            catch
            {
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "unknow error";
            }
        }
        #endregion

        #region Internal Functions
        #region Convert
        #region Convert String to Enum
        /// <summary>
        /// Parses the level as a plain integer, so "5" gives 5. Non-numeric input such as "raid5"
        /// throws FormatException, since nothing here catches it.
        /// </summary>
        public static int ConvertRaidLevel(string raidLevelString)
        {
            return int.Parse(raidLevelString);
        }
        #endregion

        #region Convert IntBool to Bool
        /// <summary>
        /// Turns a flag into the 1/0 form, so true gives 1.
        /// </summary>
        public static int ConvertIntBool(bool bFlag)
        {
            return bFlag ? 1 : 0;
        }
        #endregion

        #region Convert String to IntBool
        /// <summary>
        /// Only the exact string "1" is true; "true", "01", " 1" and null all give false.
        /// </summary>
        public static bool ConvertBoolString(string boolString)
        {
            return (boolString == "1");
        }
        #endregion

        #region Convert String to YesNo
        /// <summary>
        /// Case-sensitive: only "Y" is true, so "y" and "yes" give false.
        /// </summary>
        public static bool ConvertYesNoString(string boolString)
        {
            return (boolString == "Y");
        }
        #endregion

        #region Convert YesNo to String
        /// <summary>
        /// Produces the single-letter form that ConvertYesNoString reads back.
        /// </summary>
        public static string ConvertToYNString(bool flag)
        {
            return flag ? "Y" : "N";
        }
        #endregion

        #region Convert YesNo to String
        /// <summary>
        /// Produces lowercase "yes" or "no". ConvertYesNoString reads neither as true, so use the
        /// form each CGI parameter expects.
        /// </summary>
        public static string ConvertToYesNoString(bool flag)
        {
            return flag ? "yes" : "no";
        }
        #endregion

        #region Convert the Minus Hdd Format(e.g 1-2-3-4) to the format that Cgi Requires(e.g 1 2 3 4)
        /// <summary>
        /// Trims the string, then splits on '-' or space, so "1-2-3-4" gives ["1","2","3","4"].
        /// Empty entries are kept, so "1--2" gives ["1","","2"].
        /// </summary>
        public static string[] ConvertHddListString(string hddListString)
        {
            char[] hddDelimChars = { '-', ' ' };
            return hddListString.Trim().Split(hddDelimChars);
        }
        #endregion

        #region ConvertStringToInt
        /// <summary>
        /// Returns default_val for null, empty or unparsable text, including overflow. For example,
        /// "42" gives 42, while "4x" and "99999999999" both give default_val.
        /// </summary>
        public int ConvertStringToInt(string val, int default_val)
        {
            if (val == null || val.Length == 0)
                return default_val;

            try
            {
                return int.Parse(val);
            }
            catch (Exception)
            {
                return default_val;
            }
        }
        #endregion

        #region Reader Function

        #region Convert String to protocol
        /// <summary>
        /// Reads the stored numeric form: "0" gives HTTP, "1" gives HTTPS, and anything else,
        /// including null, gives UNKNOW.
        /// </summary>
        public static CONNECTION_TYPE ConverProtocolTypeString(string protocolTypeString)
        {
            if (protocolTypeString != null)
            {
                switch (protocolTypeString)
                {
                    case "0":
                        return CONNECTION_TYPE.HTTP;
                    case "1":
                        return CONNECTION_TYPE.HTTPS;
                }
            }
            return CONNECTION_TYPE.UNKNOW;
        }
        #endregion

        #region Convert protocol to String
        /// <summary>
        /// Inverse of ConverProtocolTypeString: HTTPS gives "1", and UNKNOW gives "2", which reads
        /// back as UNKNOW through that method's default branch.
        /// </summary>
        public static string ConvertToProtocolTypeString(CONNECTION_TYPE type)
        {
            return ((int)type).ToString();
        }
        #endregion

        /// <summary>
        /// Converts a size string into a byte count string. \D* skips a leading label, the number
        /// may be an integer or a decimal, and the optional unit must be an uppercase B, KB, MB,
        /// GB, TB, PB or EB. For example, "1.5 GB" gives 1.5 × 1073741824 = 1610612736.0, and
        /// "Size: 10 MB" gives 10485760. "10 kB" and "10 GiB" do not match and give null, while
        /// "512" and "512 B" stay 512.
        /// </summary>
        public static string FormatToByte(string text)
        {
            // The integer alternative is tried first. For "1.5 GB" it fails at the dot, and the
            // regex backtracks to the decimal alternative.
            const string numberPattern = @"^\D*(\d+|\d+\.\d+)\s*([KMGTPE]?B)?$";
            Match match = Regex.Match(text, numberPattern);

            // Not matched, return null
            if (!match.Success)
            {
                return null;
            }

            string unit = match.Groups[2].Value;
            // Parsed with the invariant culture, which matches the '.' the pattern requires.
            decimal number = decimal.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);

            // A plain "B" or no unit falls through every case and leaves the number as bytes.
            switch (unit)
            {
                case "KB":
                    number *= NasCGI.KILO_BYTE;
                    break;
                case "MB":
                    number *= NasCGI.MEGA_BYTE;
                    break;
                case "GB":
                    number *= NasCGI.GIGA_BYTE;
                    break;
                case "TB":
                    number *= NasCGI.TERA_BYTE;
                    break;
                case "PB":
                    number *= NasCGI.PERA_BYTE;
                    break;
                case "EB":
                    number *= NasCGI.EXA_BYTE;
                    break;
            }

            return number.ToString();
        }

        /// <summary>
        /// Advances until the reader sits on an element. MoveToContent skips whitespace, comments
        /// and processing instructions and reports the node it lands on. If that node is an end tag
        /// or text, Read steps past it and the loop tries again. On return the reader is on that
        /// element, unread.
        /// </summary>
        public void xmlReaderMoveToNextElement(XmlReader reader)
        {
            while (reader.MoveToContent() != XmlNodeType.Element)
            {
                // Reaching the end first throws, so a caller expecting another element gets an
                // exception instead of a reader left at EOF.
                if (reader.EOF)
                {
                    throw new Exception("xmlReaderMoveToNextElement reader is EOF");
                }
                reader.Read();
            }
        }
        #endregion

        #region Commit Snapshot Log
        /// <summary>
        /// Buffers a timestamped line in commitSnapshotLog instead of logging it at once. Each
        /// entry is a newline, the time, " commitSnapshotsWriteLog - " and the message. Null
        /// messages are dropped. If appending throws, the buffer is flushed, this message is logged
        /// on its own, and the buffer restarts empty.
        /// </summary>
        public void WriteCommitSnapshotsLog(string msg)
        {
            if (msg == null) {
                return;
            }
            try
            {
                // Local time from DateTime.Now, formatted as year-month-day and 24-hour time to
                // the second.
                string strTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                commitSnapshotLog = commitSnapshotLog + Environment.NewLine + strTime + " commitSnapshotsWriteLog - " + msg;
            }
            catch (Exception)
            {
                // The buffer is flushed before msg is logged, so the earlier lines come out ahead
                // of it.
                PostTakeNasSnapshot();

                _log.Info(msg);

                commitSnapshotLog = "";
            }
        }

        /// <summary>
        /// Flushes the buffered lines as one Info log record and clears the buffer. With an empty
        /// buffer it returns at once and leaves the result code untouched; otherwise it sets
        /// EVENT_SUCCESSFUL and "n/a". Lines from WriteCommitSnapshotsLog reach the log only
        /// through this call, so it must follow each batch.
        /// </summary>
        public void PostTakeNasSnapshot(int timeout = DEFAULT_TIMEOUT) {
            if (commitSnapshotLog == null || commitSnapshotLog.Length == 0)
                return;

            _log.Info(commitSnapshotLog);

            // Cleared right after logging, so a later flush does not log the same lines again.
            commitSnapshotLog = "";

            _resultCode = EVENT_SUCCESSFUL;
            _resultMsg = "n/a";
        }
        /// <summary>
        /// Per-instance buffer for WriteCommitSnapshotsLog, where "" means nothing is pending.
        /// Because it starts empty, the first buffered entry begins with a newline.
        /// </summary>
        private string commitSnapshotLog = "";

        /// <summary>
        /// Extracts the digit.digit.digits version with firmwarePattern, so "4.5.2.1234" gives
        /// "4.5.2". With no match it returns "", which keeps the string comparisons in
        /// CreateTsInstance working.
        /// </summary>
        public static string ParseFirmware(string firmware) 
        {
            Regex reg = new Regex(firmwarePattern);
            MatchCollection mc = reg.Matches(firmware);

            if (mc.Count <= 0)
            {
                return "";
            }

            return mc[0].Groups[1].Value;
        }
        #endregion

        #region Format disk id for inner use
        /// <summary>
        /// Normalises a disk ID to eight hex digits by dropping the optional colon, so "0001:000a"
        /// gives "0001000a". On a mismatch it records ERROR_DISK_FORMAT and returns null. Success
        /// leaves the result code as it was, so check the return value rather than the code.
        /// </summary>
        public string FormatDiskId(string diskId)
        {
            Regex reg = new Regex(diskNumPattern);
            MatchCollection mc = reg.Matches(diskId);

            if (mc.Count <= 0)
            {
                _resultCode = ERROR_DISK_FORMAT;
                _resultMsg = "Disk Format is incorrect!";
                return null;
            }

            // Joins the two captured halves, which drops the colon if there was one.
            return mc[0].Groups[1].Value + mc[0].Groups[2].Value;
        }

        /// <summary>
        /// Checks each ID against the same pattern and stops at the first bad one, recording
        /// ERROR_DISK_FORMAT and returning false. An empty array passes, and success does not reset
        /// the result code.
        /// </summary>
        public bool CheckDiskIdFormat(string[] diskIds)
        {
            foreach (string diskId in diskIds)
            {
                Regex reg = new Regex(diskNumPattern);
                MatchCollection mc = reg.Matches(diskId);

                if (mc.Count <= 0)
                {
                    _resultCode = ERROR_DISK_FORMAT;
                    _resultMsg = "Disk Format is incorrect!";
                    return false;
                }
            }

            return true;
        }

        #endregion

        #endregion

        #endregion

        #region Abstract
        /// <summary>
        /// Every non-abstract operation in this region is a default that sets
        /// ERROR_MODEL_NOT_SUPPORT with "not supported by this model" and returns the default value
        /// of its return type. A subclass overrides the operations it supports, so a caller uses
        /// GetResultCode to tell an unsupported call from a real empty result. Every concrete
        /// subclass must implement the abstract members.
        /// </summary>
        public virtual NAS.StructLoginInfo Login(string username, string password, string sid = null, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual bool Logout(int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        /// <summary>
        /// The factories call this on NasCgiBasic with cacheUsed true, before any login, and treat
        /// null as failure.
        /// </summary>
        public abstract NAS.StructBasicInfo GetBasicInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT);
        /// <summary>
        /// CheckNasConnection calls this on a fresh NasCgiBasic and returns its answer unchanged.
        /// </summary>
        public abstract bool GetNasConnection(int timeout = DEFAULT_TIMEOUT);
        public virtual String GetAesDecrypt(string password, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual NAS.StructSystemInfo GetSystemInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual List<NAS.StructTargetSummary> GetTargetList(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual List<NAS.StructTargetWithLunIDListSummary> GetTargetListWithLunIDList(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual NAS.StructTargetInfo GetTargetInfo(int targetIndex, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual NAS.StructCreateTarget CreateTarget(string targetName, string controllerName, int clusterEnabled, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual NAS.StructCreateLun CreateBlockBasedLun(int lunAllocatedType, string lunName, int lunCapacity, string poolID, string sectorSize, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual NAS.StructCreateLun CreateFileBasedLun(int lunAllocatedType, string lunName, int lunCapacity, string lunPath, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual string GetTargetIqnByOtherTargetIqn(string targetIqn, int interfaceSlotID) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        /// <summary>
        /// The two overloads address the target by index or by IQN. Both take CHAP and mutual CHAP
        /// as int flags, each with a name and a secret.
        /// </summary>
        public virtual void AddTargetInit(int targetIndex, string initIqn, string initAlias, int chap, string chapName, string chapSecret, int mChap, string mChapName, string mChapSecret, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; }
        public virtual void AddTargetInit(string targetIqn, string initIqn, string initAlias, int chap, string chapName, string chapSecret, int mChap, string mChapName, string mChapSecret, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; }
        public virtual void EditTargetInit(string targetIqn, string initIqn, int chap, string chapName, string chapSecret, int mChap, string mChapName, string mChapSecret, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; }
        public virtual NAS.StructMapLuntoTarget MapLuntoTarget(int lunIndex, int targetIndex, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public abstract IList<NAS.StructPoolInfo> GetPoolList(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT);
        public virtual NAS.StructPoolInfoV2 GetPoolInfo(string poolID, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual string GetCapacityLimit(bool isThin, bool isLUN, string poolID, string volSize, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual bool IsForcedEnableSecurity(int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual NAS.StructModelLimit GetModelLimit(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        /// <summary>
        /// The result selects the branch in CreateInstance, which handles "TS", "SS", "IS", "TVS",
        /// "TBS", "TAS", "ES", "TES" and "TDS"; null ends creation.
        /// </summary>
        public abstract string GetModelType(string modelName, int timeout = DEFAULT_TIMEOUT);
        public virtual NAS.StructCacheVolInfo GetCacheVolInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual NAS.StructIscsiPortalInfo GetIscsiPortalInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual void CreateNfsShare(String shareName, int volNo, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; }
        public virtual NAS.StructCreateVolume CreateVolume(String volLabel, string poolID, int volAllocatedType, string volCapacity, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual bool RemoveVolume(string remotePath, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual bool RemoveFolder(string shareName, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual bool ResizeVolume(int volID, string shareName, string sizeUnit, string volCapacity, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual Dictionary<int, NAS.StructVolSummary> GetVolsInfo(object[] volNo, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual NAS.StructVolSummary GetVolsInfoByShares(string remotePath, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual bool IsVolumeDestroyable(string remotePath, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual List<NAS.StructPoolVolumeInfo> GetPoolVolumeList(string poolID, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public abstract void SetNfsAcl(string shareName, string access, string[] allowIP, string[] permission, string[] squashOption, string[] anonymousGroup, string[] anonymousUser, int timeout = DEFAULT_TIMEOUT);
        public abstract void DeleteNfsAcl(string sharePath, string[] allowIP, int timeout = DEFAULT_TIMEOUT);
        public virtual bool WaitVolReadyAfterCreating(int volNo, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual NAS.StructSharesInfo GetSharesInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual List<NAS.StructLunInfo> GetLunList(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual NAS.StructNetInfo GetNetInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual NAS.StructFreeCapacityAlertInfo GetFreeCapacityAlertInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        /// <summary>
        /// One overload takes dedup as an int flag, the other a dedupType string plus a profile. A
        /// subclass may override either; the one it leaves alone keeps the not-supported default.
        /// </summary>
        public virtual NAS.StructCreateLun CreateBlockBasedLunOnTarget(int lunAllocatedType, string lunName, int lunCapacity, string poolID, int targetIndex, int ssdCache, int compress, int dedup, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual NAS.StructCreateLun CreateBlockBasedLunOnTarget(int lunAllocatedType, string lunName, int lunCapacity, string poolID, int targetIndex, int ssdCache, int compress, string dedupType, string profile, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual NAS.StructCreateLun CreateFileBasedLunOnTarget(int lunAllocatedType, string lunName, int lunCapacity, string lunPath, int targetIndex, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual NAS.StructLunInfo GetLunInfo(int lunIndex, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual NAS.StructNasPorts GetNasPorts(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual string GetNasStatus(int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual NAS.StructServiceBindingInfo GetServiceBindingInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual List<NAS.StructHostInfo> GetHostList(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        /// <summary>
        /// The same split as the LUN overloads: dedup as an int flag, or dedupType with a profile.
        /// </summary>
        public virtual void CreateNfsShareOnPool(string shareName, string volcapacity, string poolname, int allocatedType, int ssdCache, int compress, int dedup, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; }
        public virtual void CreateNfsShareOnPool(string shareName, string volcapacity, string poolname, int allocatedType, int ssdCache, int compress, string dedupType, string profile, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; }
        public virtual NAS.StructIscsiAllInfo GetIscsiAllInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual void EditIscsiTargetStatus(string targetAlias, string targetName, int targetIndex, bool targetEnable, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; }
        public virtual void EditIscsiLunStatus(int lunIndex, int targetIndex, bool lunEnable, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; }
        /// <summary>
        /// The capacity unit defaults to "GB".
        /// </summary>
        public virtual void EditIscsiLunCapacity(string lunName, double lunCapacity, int lunIndex, string lunPath, int lunStatus, int lunThinAllocate, string editLunUnitSelector = "GB", int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; }
        public virtual void UnmapLunFromTarget(int lunIndex, int targetIndex, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; }
        public virtual NAS.StructSnapshotInfo CreateLunSnapshot(int lunIndex, string snapshotName, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual bool CloneLunFromSnapshot(string snapshotID, string clonedLunName, int mappedTargetIndex, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual bool VolHasSyncJob(string path, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual List<string> GetSyncJobList(int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual List<string> GetSyncNaaList(List<string> syncLun, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual NAS.StructQoSInfo GetQosInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual bool EnableQoS(int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual bool CreateQoSPolicy(string policyName, int weight, string ioType, int max, int min, int burst, int burstTime, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual bool CreateQoSGroup(string groupName, string poolID, string type, string lunName, string policyName, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual bool DeleteQoSPolicy(string policyName, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual bool DeleteQoSGroup(string groupName, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual bool ModifyQoSPolicy(string policyName, int weight, string ioType, int max, int min, int burst, int burstTime, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        /// <summary>
        /// Abstract, so every concrete subclass supplies disk health itself.
        /// </summary>
        public abstract NAS.StructDiskHealth GetDiskHelth(string diskId, int timeout = DEFAULT_TIMEOUT);
        public virtual NAS.StructPeerArraysInfo GetPeerArrays(object[] datastoreIPs, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual NAS.StructReplicatedDevicesInfo GetReplicatedDevices(object[] datastoreIPs, XmlRpcStruct parameters, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual NAS.StructSyncOnceInfo SyncOnce(object[] datastoreIPs, XmlRpcStruct parameters, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual NAS.StructSyncStatusInfo GetSyncStatus(object[] datastoreIPs, XmlRpcStruct parameters, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual NAS.StructStartTestFailoverInfo StartTestFailover(object[] datastoreIPs, XmlRpcStruct parameters, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual NAS.StructStopTestFailoverInfo StopTestFailover(object[] datastoreIPs, XmlRpcStruct parameters, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual NAS.StructFailoverInfo Failover(object[] datastoreIPs, XmlRpcStruct parameters, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual NAS.StructReplicationSettingsInfo GetReplicationSettings(object[] datastoreIPs, XmlRpcStruct parameters, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual List<NAS.StructEthernetIp> GetCorrespondingDataPorts(object[] datastoreIPs, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual List<NAS.StructReverseDeviceInfo> PrepareReverseReplication(object[] datastoreIPs, XmlRpcStruct parameters, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual List<NAS.StructReverseDeviceInfo> ReverseReplication(object[] datastoreIPs, XmlRpcStruct parameters, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual List<NAS.StructReverseDeviceInfo> PrepareRestoreReplication(object[] datastoreIPs, XmlRpcStruct parameters, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual List<NAS.StructReverseDeviceInfo> RestoreReplication(object[] datastoreIPs, XmlRpcStruct parameters, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        /// <summary>
        /// agentPort defaults to DEFAULT_AGENTPORT, 11169.
        /// </summary>
        public virtual void RegisterSnapAgent(string agentId, string securityKey, int agentPort = DEFAULT_AGENTPORT, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; }
        public virtual bool DeleteTarget(int targetIndex, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual bool DeleteIscsiLun(int lunIndex, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual bool DeleteIscsiAcl(string targetIQN, string initiatorIQN, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        /// <summary>
        /// Abstract, unlike the NFS enabling call next to it, which has a not-supported default.
        /// </summary>
        public abstract bool EnableIscsiAndFc(int timeout = DEFAULT_TIMEOUT);
        public virtual bool EnableNfs(bool nfsService, bool nfs4Service, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual void UnregisterSnapAgent(string agentId, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; }
        public virtual void UpdateSnapAgentInfo(string agentId, string agentVersion, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; }
        public virtual NAS.StructSnapshotTask TakeNasSnapshot(string taskId, string lunNaa, string groupId = "", int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual void RevertNasSnapshot(string taskId, string lunNaa, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; }
        public virtual NAS.StructNetwork GetNetworkInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual bool CreateFileClone(string srcPath, string dstPath, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual void GetFileCloneStatus(string filePath, int procId, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; }
        public virtual NAS.StructSnapshotTask VssCreateSnapshotTask(string vssID, string lunNaa, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual NAS.StructSnapshot VssGetSnapshotTaskStatus(string taskID, int snapAgent, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual void VssDeleteSanpshot(string vssID, string snapshotNaa, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; }
        public virtual void VssMapSnapshot(string vssID, string snapshotNaa, string initiatorIqn, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; }
        public virtual void VssRecoverSnapshot(string vssID, string snapshotNaa, string initiatorIqn, string lunNaa, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; }
        public virtual NAS.StructLunType VssGetLunType(string vssID, string lunNaa, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual void VssSentEventLogMessage(string type, string severity, string message, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; }
        public virtual NAS.StructPrepareSnapshotStatus VssBeginPrepareSnapshot(string vssID, string lunNaa, bool isAsync, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual void VssEndSnapshot(string vssID, string lunNaa, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; }
        public virtual NAS.StructPrepareSnapshotStatus VssGetPrepareStatus(string lunNaa, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        /// <summary>
        /// AddTarget, ComfirmToDelete and WaitLunMapped are abstract, so each concrete subclass
        /// implements them.
        /// </summary>
        public abstract int AddTarget(string targetName, string controllerName, int clusterEnabled, int timeout = DEFAULT_TIMEOUT);
        public abstract bool ComfirmToDelete(string lunIndex);
        public abstract bool WaitLunMapped(int lunIndex, int timeout = DEFAULT_TIMEOUT);
        public virtual bool AddInit(int targetIndex, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual bool AddInit(string targetIqn, string initIqn, string initAlias, int chap, string chapName, string chapSecret, int mChap, string mChapName, string mChapSecret, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        /// <summary>
        /// GetEnclosure and GetDeviceInfo both return StructEnclosureInfo and are both abstract.
        /// </summary>
        public abstract NAS.StructEnclosureInfo GetEnclosure(int timeout = DEFAULT_TIMEOUT);
        public abstract NAS.StructEnclosureInfo GetDeviceInfo(int timeout = DEFAULT_TIMEOUT);
        /// <summary>
        /// There are two CreatePool overloads: the three-argument form defaults to not supported,
        /// while the raidLevel form is abstract. Neither gives timeout a default.
        /// </summary>
        public virtual string CreatePool(string poolName, string diskIds, int timeout) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public abstract string CreatePool(string poolName, string diskIds, string raidLevel, int timeout);
        public abstract void RemovePool(string poolId, int timeout);
        public abstract NAS.StructDriveInfo GetDriveInfo(String deviceId, int timeout);
        /// <summary>
        /// The FibreChannel operations below record ERROR_MODEL_NOT_SUPPORT, not
        /// ERROR_FC_NOT_SUPPORT, when a subclass leaves them alone.
        /// </summary>
        public abstract bool IsFibreChannelSupported(int timeout = DEFAULT_TIMEOUT);
        public virtual List<NAS.FcTargetPortInfo> GetFcTargetPortList(int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual void CreateFcPortGroup(string name, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; }
        public virtual void AddFcTargetToGroup(string groupName, string wwpn, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; }
        /// <summary>
        /// Returns an int, unlike the StructCreateLun overload above, and adds ssdCache, compress
        /// and dedup flags.
        /// </summary>
        public virtual int CreateBlockBasedLun(int allocatedType, String name, int capacity, string poolId, String sectorSize, int ssdCache, int compress, int dedup, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        public virtual void MapLunToFcGroup(String lunName, String groupName, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; }
        public virtual void AddLunFcAcl(String lunName, String initiatorWwpn, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; }
        public virtual void EditFcLunStatus(String groupName, String lunName, bool enabled, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; }
        public virtual void UnmapLunFromFcGroup(String groupName, String lunName, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; }
        public virtual void RemoveFcPortGroup(String name, int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; }
        /// <summary>
        /// The last FibreChannel default: like the rest, it records ERROR_MODEL_NOT_SUPPORT and
        /// returns the default list value.
        /// </summary>
        public virtual List<NAS.FcAdapterPortInfo> GetFcAdapterList(int timeout = DEFAULT_TIMEOUT) { _resultCode = ERROR_MODEL_NOT_SUPPORT; _resultMsg = "not supported by this model"; return default; }
        #endregion
    }
}
