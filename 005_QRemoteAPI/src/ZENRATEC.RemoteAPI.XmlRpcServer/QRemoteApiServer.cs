/*
 * Implements further XML-RPC entry points of the server, in three groups. HTTPS posts to a cloud
 * service revoke a client's access token and send analytics records. A registry lookup turns
 * Windows version data into a short name. A set of VSS snapshot calls forward to the client's
 * NasCGI. The cloud calls share _accessInfos, indexed by qapClientID, whose accessToken
 * GetResponseByPost sends as a bearer header. QapSendRecord renews that token through QapGetToken
 * and retries once when the service answers code 1013001. The VSS methods reply with the NasCGI
 * status plus any returned field, and every public method here routes unexpected exceptions
 * through unknownQapiException.
 */
using System;
using System.IO;
using CookComputing.XmlRpc;
using ZENRATEC.RemoteAPI.Nas;
using System.Web.Script.Serialization;
using System.Net;
using System.Text;
using log4net;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace ZENRATEC.RemoteAPI.XmlRpcServer
{
    public partial class QRemoteApiServer : MarshalByRefObject, IQRemoteAPI
    {
        /// <summary>
        /// Set while the current thread is inside QapSendRecord's token-renewal retry, so a second
        /// 1013001 answer is returned instead of recursing again. ThreadStatic gives each thread
        /// its own flag, so concurrent requests on other threads still get their one retry.
        /// </summary>
        [ThreadStatic]
        private static bool _sendRecordRetrying;

        /// <summary>
        /// Signs the client's access token out at the auth server chosen by qapProduction. It
        /// returns resultCode -1 with a message when qapClientID is negative, when no token is
        /// stored, or on a null response. Any other response, whatever its HTTP status, counts as
        /// success and is not read.
        /// </summary>
        public XmlRpcStruct QapRevokeToken(int qapClientID, bool qapProduction, int timeout)
        {
            HttpWebResponse webResponse = null;
            XmlRpcStruct result = new XmlRpcStruct();
            string server = "";
            string postParams;
            if (qapProduction)
            {
                server = "auth.api.vendorcloud.example";
            }
            else
            {
                server = "auth.api.alpha-vendorcloud.example";
            }

            try
            {
                if (qapClientID < 0)
                {
                    result["resultCode"] = -1;
                    result["resultMessage"] = "Qap does not init.";
                    _log.Debug("    resultCode: " + result["resultCode"] + " resultMessage: " + result["resultMessage"]);
                    return result;
                }

                // An empty string means no token is held. QapSendRecord applies the same test
                // before using the token.
                if (_accessInfos[qapClientID].accessToken == "")
                {
                    result["resultCode"] = -1;
                    result["resultMessage"] = "Access Token does not exist.";
                    _log.Debug("    resultCode: " + result["resultCode"] + " resultMessage: " + result["resultMessage"]);
                    return result;
                }

                _log.Info("===== QapRevokeToken method(" + qapClientID + ") begin...");
                postParams = string.Format("access_token={0}", _accessInfos[qapClientID].accessToken);
                // The stored token is cleared before the request is sent. Even if the sign-out
                // then fails or throws, this client holds no token, and later cloud calls stop at
                // the check above until a token is stored again.
                _accessInfos[qapClientID].accessToken = "";
                // The token travels in the form body, so the bearer header is skipped (token
                // null). GetResponseByPost also hands back HTTP error responses, so a non-null
                // response here does not imply status 200.
                webResponse = GetResponseByPost(server, "/oauth/signout", postParams, null, timeout);
                if (webResponse == null)
                {
                    result["resultCode"] = -1;
                    result["resultMessage"] = "Null Response of request.";
                    _log.Debug("    resultCode: " + result["resultCode"] + " resultMessage: " + result["resultMessage"]);
                    return result;
                }

                result["resultCode"] = 0;
                result["resultMessage"] = "n/a";

                _log.Debug("    resultCode: " + result["resultCode"] + " resultMessage: " + result["resultMessage"]);
                return result;
            }
            catch (WebException)
            {
                // Connection-level failures that GetResponseByPost rethrows (closed connection,
                // connect failure or keep-alive failure) arrive here as resultCode -1 with "Server
                // Error".
                result["resultCode"] = -1;
                result["resultMessage"] = "Server Error";

                _log.Error("    resultCode: " + result["resultCode"] + " resultMessage: " + result["resultMessage"]);
                return result;

            }
            catch (Exception ex)
            {
                return unknownQapiException(ex);
            }
            finally
            {
                // The response is closed on every exit path, including the early returns inside
                // the try.
                if (webResponse != null)
                {
                    webResponse.Close();
                }
            }
        }

        /// <summary>
        /// Posts one analytics record as JSON to /v1/record/{name}, where the name is
        /// _projectTypes[uriType]. For example, if that entry held "usage", the path would be
        /// /v1/record/usage. The service's JSON code decides the result, with 0 meaning success.
        /// </summary>
        public XmlRpcStruct QapSendRecord(int qapClientID, int uriType, XmlRpcStruct recordContext, XmlRpcStruct recordData, bool qapProduction, int timeout)
        {
            HttpWebResponse webResponse = null;
            StreamReader myReader = null;
            XmlRpcStruct result = new XmlRpcStruct();
            string cgiUri = string.Format("/v1/record/{0}", _projectTypes[uriType]);
            string server = "";
            if (qapProduction)
            {
                server = "analytics.api.vendorcloud.example";
            }
            else
            {
                server = "analytics.api.alpha-vendorcloud.example";
            }

            try
            {
                if (qapClientID < 0)
                {
                    result["resultCode"] = -1;
                    result["resultMessage"] = "Qap does not init.";
                    _log.Debug("    resultCode: " + result["resultCode"] + " resultMessage: " + result["resultMessage"]);
                    return result;
                }

                if (_accessInfos[qapClientID].accessToken == "")
                {
                    result["resultCode"] = -1;
                    result["resultMessage"] = "Access Token does not exist.";
                    _log.Debug("    resultCode: " + result["resultCode"] + " resultMessage: " + result["resultMessage"]);
                    return result;
                }

                _log.Info("===== QapSendRecord method(" + qapClientID + ") begin...");
                // The context is stored in the caller's own recordData struct, so that struct
                // gains a "context" key. On a retry the key is simply set again to the same value.
                recordData["context"] = recordContext;
                // JavaScriptSerializer writes the XmlRpcStruct as a JSON object, with the nested
                // context struct as a nested object.
                string postParams = new JavaScriptSerializer().Serialize(recordData);

                webResponse = GetResponseByPost(server, cgiUri, postParams, _accessInfos[qapClientID].accessToken, timeout);
                if (webResponse == null)
                {
                    result["resultCode"] = -1;
                    result["resultMessage"] = "Null Response of request.";
                    _log.Debug("    resultCode: " + result["resultCode"] + " resultMessage: " + result["resultMessage"]);
                    return result;
                }

                myReader = new System.IO.StreamReader(webResponse.GetResponseStream());
                JavaScriptSerializer ser = new JavaScriptSerializer();
                string responseContent = myReader.ReadToEnd();
                // The body is parsed regardless of HTTP status, because GetResponseByPost returns
                // error responses too. The JSON code field, not the status line, decides success.
                SendRecordResponse sendRecordResponse = ser.Deserialize<SendRecordResponse>(responseContent);
                if (sendRecordResponse.code != 0)
                {
                    // For code 1013001 a new token is requested and the whole send is repeated
                    // once. The flag is set before the recursive call and reset in finally, so a
                    // second 1013001 takes the else branch and is returned to the caller. Whatever
                    // QapGetToken achieved is seen only through the retried call, which rechecks
                    // the token.
                    if (sendRecordResponse.code == 1013001 && !_sendRecordRetrying)
                    {
                        QapGetToken(qapClientID, qapProduction, timeout);
                        _sendRecordRetrying = true;
                        try
                        {
                            return QapSendRecord(qapClientID, uriType, recordContext, recordData, qapProduction, timeout);
                        }
                        finally
                        {
                            _sendRecordRetrying = false;
                        }
                    }
                    else
                    {
                        // Any other nonzero code, or a repeated 1013001, is passed back with the
                        // service's own message.
                        result["resultCode"] = sendRecordResponse.code;
                        result["resultMessage"] = sendRecordResponse.message;
                        _log.Debug("    resultCode: " + result["resultCode"] + " resultMessage: " + result["resultMessage"]);
                        return result;
                    }
                }

                result["resultCode"] = 0;
                result["resultMessage"] = "n/a";
                _log.Debug("    resultCode: " + result["resultCode"] + " resultMessage: " + result["resultMessage"]);
                return result;
            }
            catch (WebException)
            {
                result["resultCode"] = -1;
                result["resultMessage"] = "Server Error";
                _log.Error("    resultCode: " + result["resultCode"] + " resultMessage: " + result["resultMessage"]);
                return result;
            }
            catch (Exception ex)
            {
                return unknownQapiException(ex);
            }
            finally
            {
                // Reader and response are closed on every exit path. After a retry, the first
                // attempt's connection is released only once the nested call has returned.
                if (myReader != null)
                {
                    myReader.Close();
                }

                if (webResponse != null)
                {
                    webResponse.Close();
                }
            }
        }

        /// <summary>
        /// Wraps GetOSVersion for XML-RPC. GetOSVersion has no exception handling of its own, so a
        /// failure there, such as a version string shorter than three characters reaching
        /// Substring, comes back through unknownQapiException.
        /// </summary>
        public XmlRpcStruct QapGetOSVersion(int timeout)
        {
            XmlRpcStruct result = new XmlRpcStruct();

            try
            {
                result["osVersion"] = GetOSVersion();
                result["resultCode"] = 0;
                result["resultMessage"] = "n/a";
                _log.Debug("    resultCode: " + result["resultCode"] + " resultMessage: " + result["resultMessage"]);
                return result;
            }
            catch (Exception ex)
            {
                return unknownQapiException(ex);
            }
        }

        /// <summary>
        /// Maps registry version data to a short Windows name. If the NT CurrentVersion value is
        /// absent, the 9x VersionNumber is used. A VersionNumber starting "4.0" gives "95" and one
        /// starting "4.9" gives "ME". Any other value starting with 4, such as "4.10…", gives "98",
        /// and a value not starting with 4 gives "unknown".
        /// </summary>
        public string GetOSVersion()
        {
            string OsVersion = "";

            string CurrentVersion = "";
            CurrentVersion = _HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentVersion");			
			if(CurrentVersion==null)
			{
				CurrentVersion = _HKLM_GetString (@"SOFTWARE\Microsoft\Windows\CurrentVersion", "VersionNumber");
			
				if(!CurrentVersion.StartsWith("4"))
				{OsVersion="unknown"; return OsVersion;}
				
				switch(CurrentVersion.Substring(0,3))
				{
				case "4.0" :
					OsVersion = "95"; break;
				case "4.9" : 
					OsVersion = "ME"; break;
				default : 
					OsVersion = "98"; break;
				}
			}
			else
			{
                string InsType = "";
                // On the NT path, a missing InstallationType returns "unknown" before the switch
                // is reached. Otherwise InstallationType separates client from server editions in
                // the switch below.
                InsType = _HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "InstallationType");
                if (InsType == null) { OsVersion = "unknown"; return OsVersion; }

				if(CurrentVersion.StartsWith("3") || CurrentVersion.StartsWith("4"))
					OsVersion = "NT " +CurrentVersion;
                
                    // The first three characters of CurrentVersion select the name. For example,
                    // "6.1" gives "7" when InstallationType is exactly "Client" and "2008R2" for
                    // any other value, such as "Server". Prefixes without a case give "unknown".
                    switch (CurrentVersion.Substring(0, 3))
                    {
                        case "5.0":
                            OsVersion = "2000"; break;

                        case "5.1":
                            OsVersion = "XP"; break;

                        case "5.2":
                            OsVersion = "2003"; break;

                        case "6.0":
                            // Equals is an exact, case-sensitive comparison, so only the string
                            // "Client" selects the client names.
                            if (InsType.Equals("Client"))
                            {
                                OsVersion = "Vista";
                                break;
                                }
                            else
                            {
                                OsVersion = "2008";
                                break;
                                }

                        case "6.1":
                            if (InsType.Equals("Client"))
                            {
                                OsVersion = "7";
                            break;
                                }
                            else
                            {
                                OsVersion = "2008R2";
                            break;
                                }

                        case "6.2":
                            if (InsType.Equals("Client"))
                            {
                                OsVersion = "8";
                                break;
                                }
                            else
                            {
                                OsVersion = "2012";
                                break;
                                }


                        case "6.3":
                            if (InsType.Equals("Client"))
                            {
                                OsVersion = "8.1";
                                break;
                                }
                            else
                            {
                                OsVersion = "2012R2";
                                break;
                                }


                        case "6.4":
                            if (InsType.Equals("Client"))
                            {
                                OsVersion = "10.0";
                                break;
                                }
                            else
                            {
                                OsVersion = "2016";
                                break;
                            }

                        default:
                            OsVersion = "unknown"; break;

                    }    
            }
            return OsVersion;
        }

        /// <summary>
        /// Reads a string value under HKEY_LOCAL_MACHINE. It returns null when the subkey is
        /// absent, when the value is absent, or when anything throws, including a non-string value
        /// failing the cast. GetOSVersion treats null as "not present".
        /// </summary>
        private string _HKLM_GetString(string path, string key)
        {
            try
            {
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(path);
                if (rk == null) return null;
                return (string)rk.GetValue(key);
            }
            catch { return null; }
        }

        private HttpWebResponse GetResponseByPost(string server, string cgiUri, string postParams, string token, int timeout)
        {
            // Convert POST data to a byte array.
            string url = "";
            byte[] bytes = null;
            bytes = Encoding.UTF8.GetBytes(postParams);

            // Construct the request.
            HttpWebRequest request = null;
            try
            {
                url = string.Format("{0}://{1}{2}", "https", server, cgiUri);
                request = (HttpWebRequest)WebRequest.Create(url);
                request.AllowAutoRedirect = true;
                request.Timeout = timeout;
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                // ContentLength is the UTF-8 byte count, not postParams.Length. The two differ for
                // non-ASCII text; for example, "é" is one char but two bytes.
                request.ContentLength = bytes.Length;

                if (token != null && token != "")
                {
                    request.Headers.Add("Authorization", "Bearer " + token);
                }

                // Add POST data to request stream.
                request.GetRequestStream().Write(bytes, 0, bytes.Length);

                // Get response.
                return request.GetResponse() as HttpWebResponse;
            }
            catch (WebException ex)
            {
                _log.Error("url : " + url);
                _log.Error("postParams length : " + postParams.Length);
                _log.Error("request.Timeout : " + timeout);
                _log.Error("ex.ToString : " + ex.ToString());
                _log.Error("ex.Response : " + ex.Response);
                _log.Error("ex.Status : " + ex.Status);
                _log.Error(ex.StackTrace);

                // ServerProtocolViolation returns null, which callers report as "Null Response of
                // request.". Connection closed, connect failure and keep-alive failure are
                // rethrown for the callers' WebException handlers.
                if (ex.Status == WebExceptionStatus.ServerProtocolViolation)
                {
                    return null;
                }
                else if
                    (ex.Status == WebExceptionStatus.ConnectionClosed ||
                    ex.Status == WebExceptionStatus.ConnectFailure ||
                    ex.Status == WebExceptionStatus.KeepAliveFailure)
                {
                    throw ex;
                }

                // Any other WebException without a response becomes a plain Exception, which
                // callers route through unknownQapiException rather than their "Server Error"
                // branch.
                if (ex.Response == null)
                {
                    _log.Error("No HTTP Response. May Remote Server is Shutdown!");
                    throw new Exception("No HTTP Response. May Remote Server is Shutdown!");
                }

                // An HTTP error status, for example 401, still carries a response. It is returned
                // so the caller can parse the service's error body.
                return (System.Net.HttpWebResponse)ex.Response;
            }
            catch (Exception ex)
            {
                _log.Error("url : " + url);
                _log.Error("postParams length : " + postParams.Length);
                _log.Error("request.Timeout : " + timeout);
                _log.Error(ex.ToString());
                _log.Error(ex.StackTrace);
                throw ex;
            }
        }

        /// <summary>
        /// Private, so instances are created only from inside this class. Setting
        /// DefaultThreadCurrentCulture to en-US makes threads in the app domain that have no
        /// explicitly set culture format numbers and dates the en-US way.
        /// </summary>
        private QRemoteApiServer()
        {
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("en-US");
        }

        /// <summary>
        /// Starts a snapshot task for the LUN identified by lunNaa under vssID. When NasCGI returns
        /// task data, the taskID is added and printed to the console; VssGetSnapshotTaskStatus
        /// takes a parameter of the same name.
        /// </summary>
        public XmlRpcStruct VssCreateSnapshotTask(int clientID, string vssID, string lunNaa, int timeout)
        {
            try
            {
                Console.WriteLine(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "====VssCreateSnapshotTask(" + clientID + ")begin....");
                XmlRpcStruct result = new XmlRpcStruct();

                NasCGI nasCgi = _registeredNASs[clientID];
                NAS.StructSnapshotTask task = nasCgi.VssCreateSnapshotTask(vssID, lunNaa, timeout);

                result["resultCode"] = nasCgi.GetResultCode();
                result["resultMessage"] = nasCgi.GetResultMessage();

                if (task != null)
                {
                    result["taskID"] = task.taskID;
                    Console.WriteLine(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "    ResultCode: " + result["resultCode"] + " ResultMsg: " + result["resultMessage"] + " taskID: " + result["taskID"]);
                }
                return result;
            }
            catch (Exception ex)
            {
                return unknownQapiException(ex);
            }
        }

        /// <summary>
        /// Reports a snapshot task's status. snapshotNaa is filled only when status is greater than
        /// 0 and is an empty string otherwise, so status 0 gives "" and status 1 gives the NAA from
        /// NasCGI. Both keys are absent when NasCGI returns no snapshot data.
        /// </summary>
        public XmlRpcStruct VssGetSnapshotTaskStatus(int clientID, string taskID, int snapAgent, int timeout)
        {
            try
            {
                Console.WriteLine(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "====VssGetSnapshotTaskStatus(" + clientID + ")begin.... TaskID: " + taskID);
                XmlRpcStruct result = new XmlRpcStruct();

                NasCGI nasCgi = _registeredNASs[clientID];
                NAS.StructSnapshot snapshot = nasCgi.VssGetSnapshotTaskStatus(taskID, snapAgent, timeout);

                result["resultCode"] = nasCgi.GetResultCode();
                result["resultMessage"] = nasCgi.GetResultMessage();

                if (snapshot != null)
                {
                    result["status"] = snapshot.status;

                    if (snapshot.status > 0)
                    {
                        result["snapshotNaa"] = snapshot.snapshotNaa;
                    }
                    else
                    {
                        result["snapshotNaa"] = "";
                    }

                    Console.WriteLine("Status: " + result["status"] + "SnapshotNaa: " + result["snapshotNaa"]);
                }

                return result;
            }
            catch (Exception ex)
            {
                return unknownQapiException(ex);
            }
        }

        /// <summary>
        /// Deletes the snapshot identified by snapshotNaa under vssID through
        /// NasCGI.VssDeleteSanpshot. Only the status pair is returned and logged.
        /// </summary>
        public XmlRpcStruct VssDeleteSnapshot(int clientID, string vssID, string snapshotNaa, int timeout)
        {
            try
            {
                _log.Info("===== VssDeleteSnapshot method(" + clientID + ")begin...");
                XmlRpcStruct result = new XmlRpcStruct();

                NasCGI nasCgi = _registeredNASs[clientID];
                nasCgi.VssDeleteSanpshot(vssID, snapshotNaa, timeout);

                result["resultCode"] = nasCgi.GetResultCode();
                result["resultMessage"] = nasCgi.GetResultMessage();
                _log.Debug("    resultCode: " + result["resultCode"] + " resultMessage: " + result["resultMessage"]);
                return result;
            }
            catch (Exception ex)
            {
                return unknownQapiException(ex);
            }
        }

        /// <summary>
        /// Maps the snapshot identified by snapshotNaa for initiator initiatorIqn under vssID. Only
        /// the status pair is returned.
        /// </summary>
        public XmlRpcStruct VssMapSnapshot(int clientID, string vssID, string snapshotNaa, string initiatorIqn, int timeout)
        {
            try
            {
                _log.Info("===== VssMapSnapshot method(" + clientID + ")begin...");
                XmlRpcStruct result = new XmlRpcStruct();

                NasCGI nasCgi = _registeredNASs[clientID];
                nasCgi.VssMapSnapshot(vssID, snapshotNaa, initiatorIqn, timeout);

                result["resultCode"] = nasCgi.GetResultCode();
                result["resultMessage"] = nasCgi.GetResultMessage();
                _log.Debug("    resultCode: " + result["resultCode"] + " resultMessage: " + result["resultMessage"]);
                return result;
            }
            catch (Exception ex)
            {
                return unknownQapiException(ex);
            }
        }

        /// <summary>
        /// Passes snapshotNaa, initiatorIqn and the LUN's lunNaa together to NasCGI for recovery.
        /// Only the status pair is returned.
        /// </summary>
        public XmlRpcStruct VssRecoverSnapshot(int clientID, string vssID, string snapshotNaa, string initiatorIqn, string lunNaa, int timeout)
        {
            try
            {
                _log.Info("===== VssRecoverSnapshot method(" + clientID + ")begin...");
                XmlRpcStruct result = new XmlRpcStruct();

                NasCGI nasCgi = _registeredNASs[clientID];
                nasCgi.VssRecoverSnapshot(vssID, snapshotNaa, initiatorIqn, lunNaa, timeout);

                result["resultCode"] = nasCgi.GetResultCode();
                result["resultMessage"] = nasCgi.GetResultMessage();
                _log.Debug("    resultCode: " + result["resultCode"] + " resultMessage: " + result["resultMessage"]);
                return result;
            }
            catch (Exception ex)
            {
                return unknownQapiException(ex);
            }
        }

        /// <summary>
        /// Looks up the type of the LUN identified by lunNaa, forwarding cacheUsed to NasCGI. The
        /// lunType key is added only when NasCGI returned LUN data.
        /// </summary>
        public XmlRpcStruct VssGetLunType(int clientID, string vssID, string lunNaa, bool cacheUsed, int timeout)
        {
            try
            {
                _log.Info("===== VssGetLunType method(" + clientID + ")begin...");
                XmlRpcStruct result = new XmlRpcStruct();

                NasCGI nasCgi = _registeredNASs[clientID];
                NAS.StructLunType lun = nasCgi.VssGetLunType(vssID, lunNaa, cacheUsed, timeout);

                result["resultCode"] = nasCgi.GetResultCode();
                result["resultMessage"] = nasCgi.GetResultMessage();
                _log.Debug("    resultCode: " + result["resultCode"] + " resultMessage: " + result["resultMessage"]);

                if (lun != null)
                {
                    result["lunType"] = lun.lunType;
                    _log.Debug("        Lun Type: " + result["lunType"]);
                }

                return result;
            }
            catch (Exception ex)
            {
                return unknownQapiException(ex);
            }
        }

        /// <summary>
        /// Forwards an event-log entry made of the type, severity and message strings to the NAS.
        /// Only the status pair comes back, and nothing is logged after the call.
        /// </summary>
        public XmlRpcStruct VssSentEventLogMessage(int clientID, string type, string severity, string message, int timeout)
        {
            try
            {
                _log.Info("===== VssSentEventLogMessage method(" + clientID + ")begin...");
                XmlRpcStruct result = new XmlRpcStruct();
                NasCGI nasCgi = _registeredNASs[clientID];
                nasCgi.VssSentEventLogMessage(type, severity, message, timeout);

                result["resultCode"] = nasCgi.GetResultCode();
                result["resultMessage"] = nasCgi.GetResultMessage();
                return result;
            }
            catch (Exception ex)
            {
                return unknownQapiException(ex);
            }
        }

        /// <summary>
        /// Begins snapshot preparation for lunNaa via VssBeginPrepareSnapshot, passing async
        /// through. The returned status is copied into the reply and logged at Info level with the
        /// result code.
        /// </summary>
        public XmlRpcStruct VssPrepareSnapshot(int clientID, string vssID, string lunNaa, bool async, int timeout)
        {
            try
            {
                _log.Info("===== VssPrepareSnapshot method(" + clientID + ")begin...");
                _log.Info("=====\tlunNaa: " + lunNaa);
                XmlRpcStruct result = new XmlRpcStruct();
                NasCGI nasCgi = _registeredNASs[clientID];
                NAS.StructPrepareSnapshotStatus status = nasCgi.VssBeginPrepareSnapshot(vssID, lunNaa, async, timeout);

                result["resultCode"] = nasCgi.GetResultCode();
                result["resultMessage"] = nasCgi.GetResultMessage();
                result["status"] = status.status;
                _log.Info("=====\tresultCode: " + result["resultCode"] + "  resultMessage: " + result["resultMessage"] + "  status: " + result["status"]);
                return result;
            }
            catch (Exception ex)
            {
                return unknownQapiException(ex);
            }
        }

        /// <summary>
        /// Reads the preparation status for lunNaa alone, with no vssID, and returns it under
        /// status alongside the status pair.
        /// </summary>
        public XmlRpcStruct VssGetPrepareStatus(int clientID, string lunNaa, int timeout)
        {
            try
            {
                _log.Info("===== VssGetPrepareStatus method(" + clientID + ")begin...");
                _log.Info("=====\tlunNaa: " + lunNaa);

                XmlRpcStruct result = new XmlRpcStruct();
                NasCGI nasCgi = _registeredNASs[clientID];
                NAS.StructPrepareSnapshotStatus status = nasCgi.VssGetPrepareStatus(lunNaa, timeout);

                result["resultCode"] = nasCgi.GetResultCode();
                result["resultMessage"] = nasCgi.GetResultMessage();
                result["status"] = status.status;
                _log.Info("=====\tresultCode: " + result["resultCode"] + "  resultMessage: " + result["resultMessage"] + "  status: " + result["status"]);

                return result;
            }
            catch (Exception ex)
            {
                return unknownQapiException(ex);
            }
        }

        /// <summary>
        /// Ends the snapshot sequence for vssID and lunNaa. Only resultCode and resultMessage are
        /// returned.
        /// </summary>
        public XmlRpcStruct VssEndSnapshot(int clientID, string vssID, string lunNaa, int timeout)
        {
            try
            {
                _log.Info("===== VssEndSnapshot method(" + clientID + ")begin...");
                XmlRpcStruct result = new XmlRpcStruct();
                NasCGI nasCgi = _registeredNASs[clientID];
                nasCgi.VssEndSnapshot(vssID, lunNaa, timeout);

                result["resultCode"] = nasCgi.GetResultCode();
                result["resultMessage"] = nasCgi.GetResultMessage();
                return result;
            }
            catch (Exception ex)
            {
                return unknownQapiException(ex);
            }
        }
    }
}
