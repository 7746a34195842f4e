/*
 * Serves the session and snapshot calls of the XML-RPC server. Init connects to a NAS and stores
 * the NasCGI instance in the shared _registeredNASs dictionary under a random non-negative client
 * ID; later calls pass that ID to reach the same instance, and Release logs it out and removes it.
 * NAS-side methods look up the instance, run one NasCGI operation and copy its result code and
 * message into a reply struct. SnapAgent-side methods instead go through SaRPC.GetInstance() and
 * send the caller's IP from the call context along with a security key. Public entry points catch
 * exceptions and return them as result codes, mostly through unknownQapiException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using CookComputing.XmlRpc;
using log4net;
using ZENRATEC.RemoteAPI.Nas;
using Newtonsoft.Json;
using System.Web.Script.Serialization;
using System.Net.NetworkInformation;
using ZENRATEC.SnapAgent;
using static ZENRATEC.SnapAgent.SaData;
using ZENRATEC.SnapAgent.Util;

namespace ZENRATEC.RemoteAPI.XmlRpcServer {
    public partial class QRemoteApiServer : MarshalByRefObject, IQRemoteAPI {

        /// <summary>
        /// Function, provide exception handling.
        /// </summary>
        private XmlRpcStruct unknownQapiException(Exception e) {
            // Builds the error reply that most public methods return from their catch blocks, so a
            // failure reaches the XML-RPC client as a resultCode/resultMessage pair instead of a
            // fault.
            XmlRpcStruct result = new XmlRpcStruct();
            // The dictionary indexer _registeredNASs[clientID] throws KeyNotFoundException for an
            // ID that was never issued or was already released. That case gets its own code, so
            // clients can tell a stale client ID apart from other errors.
            if (e is System.Collections.Generic.KeyNotFoundException) {
                result["resultCode"] = NasCGI.ERROR_MISC_GET_NAS_INSTANCE;
                result["resultMessage"] = "Cannot get Nas Instance";
            } else {
                // Any other exception passes its own message through unchanged, under the generic
                // unknown-error code.
                result["resultCode"] = NasCGI.ERROR_MISC_UNKNOWN;
                result["resultMessage"] = e.Message;
            }
            // Logged only at Debug level, so the full exception and stack trace show up only when
            // debug logging is enabled.
            _log.Debug("resultCode: " + result["resultCode"] + " resultMessage: " + result["resultMessage"] + "Exception:" + e.ToString() + e.StackTrace);
            return result;
        }

        private static int NewClientId() {
            // Four random bytes from the cryptographic generator fill exactly one Int32.
            byte[] bytes = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) {
                rng.GetBytes(bytes);
            }
            // Masking with int.MaxValue clears the sign bit, so IDs fall in 0..2147483647. For
            // example, bytes FF FF FF FF read as -1 and become 2147483647. Keeping successful IDs
            // non-negative lets Init report failures through negative clientID values.
            return BitConverter.ToInt32(bytes, 0) & int.MaxValue;
        }

        #region QRemoteAPI.IQremoteAPI
        
        /// <summary>
        /// Function of init method.
        /// </summary>
        /// <param name="server" type="string">
        /// <para>
        /// NAS hostname or IP.
        /// </para>
        /// </param>
        /// <param name="port" type="int">
        /// <para>
        /// Port for HTTP protocol
        /// </para>
        /// </param>
        /// <param name="timeout" type="int" optional="true">
        /// <para>
        /// Timeout of req.
        /// </para>
        /// </param>
        public XmlRpcStruct Init(string server, int port, int protocolType, int timeout) {
            // Exceptions are caught around the whole body, so even an invalid protocolType or a
            // null server ends as an error struct instead of an XML-RPC fault.
            try {
                _log.Info("===== Init method begin... (client address: " + GetClientIp() + " And Nas IP: " + server + ")");
                XmlRpcStruct result = new XmlRpcStruct();

                //Prepared for below connectionInfo object.
                NAS.StructConnectionInfo connectionInfo = new NAS.StructConnectionInfo();
                Regex regex = new Regex(@"^(([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])\.){3}([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])$");
                MatchCollection mc = regex.Matches(server);

                if (mc.Count <= 0 && server.Contains(":")) {
                    server = "[" + server + "]";
                }

                connectionInfo.server = server;
                connectionInfo.port = port;
                // The integer from the client is cast to the connection-type enum without a range
                // check, so any value passes through to NasCGI.
                connectionInfo.protocolType = (NasCGI.CONNECTION_TYPE)protocolType;

                NasCGI nasCgiInstance = NasCGI.CreateInstance(connectionInfo);

                // A null instance gives no reason by itself, so the following checks narrow it
                // down. An unreachable NAS is reported first, then an unsupported model, and
                // otherwise a generic -1. Every branch returns clientID -1.
                if (nasCgiInstance == null) {
                    bool isConnectionSuccess = NasCGI.CheckNasConnection(connectionInfo);
                    if (!isConnectionSuccess) {
                        _log.Info("===== Connect NAS fails.");
                        result["resultCode"] = NasCGI.ERROR_MISC_CONNECTION;
                        result["resultMessage"] = "Failed to connect NAS.";
                        result["clientID"] = -1;
                        _log.Error("Cannot create NasCGI instance! Nas IP: " + server);
                        return result;
                    }

                    // Reached only when the NAS answers but no instance was created. A false
                    // result from GetStorageV2 is reported as an unsupported model.
                    bool isResult = NasCGI.GetStorageV2(connectionInfo);
                    if (!isResult) {
                        _log.Info("===== Init method fails.");
                        result["resultCode"] = NasCGI.ERROR_MODEL_NOT_SUPPORT;
                        result["resultMessage"] = "This NAS model is not supported.";
                        result["clientID"] = -1;
                        _log.Error("Cannot create NasCGI instance! Nas IP: " + server);
                        return result;
                    }

                    // Both diagnostic checks passed, yet creation still failed, so only the
                    // generic code -1 can be returned.
                    _log.Info("===== Init method fails.");
                    result["resultCode"] = -1;
                    result["resultMessage"] = "Cannot create NasCGI instance!";
                    result["clientID"] = -1;
                    _log.Error("Cannot create NasCGI instance! Nas IP: " + server);
                    return result;
                }

                result["resultCode"] = nasCgiInstance.GetResultCode();
                result["resultMessage"] = nasCgiInstance.GetResultMessage();

                // A non-negative result code from the new instance counts as success. Only then is
                // the instance registered and given an ID.
                if (nasCgiInstance.GetResultCode() >= 0) {
                    // The lock keeps the uniqueness check and the Add atomic, so two concurrent
                    // Init calls cannot both take the same random ID.
                    lock (_registeredNASs) {
                        int newClientId;
                        // Draws again until the ID is unused. With about 2^31 possible values a
                        // repeat is rare, and the loop guarantees that Add never meets a duplicate
                        // key.
                        do {
                            newClientId = NewClientId();
                        } while (_registeredNASs.ContainsKey(newClientId));
                        _registeredNASs.Add(newClientId, nasCgiInstance);
                        result["clientID"] = newClientId;
                    }
                } else {
                    // On failure the negative result code itself becomes clientID. For example, a
                    // result code of -3 returns clientID -3, which can never clash with a
                    // registered non-negative ID. The instance is not stored.
                    result["clientID"] = nasCgiInstance.GetResultCode();
                }

                _log.Info("Create NasCGI instance! Nas IP: " + server + " clientId: " + result["clientID"]);
                
                return result;

            } catch (Exception e) {
                return unknownQapiException(e);
            }

        }

        /// <summary>
        /// Function of release method.
        /// </summary>
        /// <param name="clientID" type="int">
        /// <para>
        /// Client ID.
        /// </para>
        /// </param>
        public int Release(int clientID) {
            //First, we have to do releasing sessionID in Nas.
            try {
                // For an unknown ID this indexer throws KeyNotFoundException, which is only logged
                // here. The method then moves on, and Remove reports the miss.
                NasCGI nasCgiInstance = _registeredNASs[clientID];
                // Logout uses NasCGI.DEFAULT_TIMEOUT, since Release takes no timeout argument.
                nasCgiInstance.Logout(NasCGI.DEFAULT_TIMEOUT);
            } catch (Exception e) {
                _log.Error(e.ToString());
                _log.Error(e.StackTrace);
            }
            //Than, we will remove the instance from the dictionary.
            try {
                _log.Info("==== Release clientId: " + clientID + " begin...");
                // Removal runs in its own try block, so the entry is dropped even when logout
                // failed. Returns 0 when the ID was present and removed, and -1 when it was not
                // found.
                return _registeredNASs.Remove(clientID) ? 0 : -1;
            } catch (Exception e) {
                // The error struct is built only for its logging side effect. This method reports
                // failure through its int return value.
                unknownQapiException(e);
                return -1;
            }
        }

        /// <summary>
        /// Function of getApiInfo method.
        /// </summary>
        public XmlRpcStruct GetApiInfo() {
            try {
                _log.Info("===== GetApiInfo method begin... (client address: " + GetClientIp() + ")");
                XmlRpcStruct result = new XmlRpcStruct();
                result["resultCode"] = 0;
                result["resultMessage"] = "n/a";
                // Reports the server's VERSION constant. No client ID or NAS connection is
                // involved.
                result["version"] = VERSION;
                return result;
            } catch (Exception e) {
                return unknownQapiException(e);
            }
        }

        /// <summary>
        /// Function, get sessionID by specific client.
        /// </summary>
        /// <param name="clientID" type="int">
        /// <para>
        /// Client ID.
        /// </para>
        /// </param>
        public XmlRpcStruct GetSessionId(int clientID) {
            try {
                _log.Info("===== GetSessionId method(" + clientID + ") begin...");
                XmlRpcStruct result = new XmlRpcStruct();
                // The inner try handles lookup and session errors itself. An unknown client ID
                // therefore returns -1 with the exception message, not the get-NAS-instance code
                // that unknownQapiException would give.
                try {
                    NasCGI registedNas = _registeredNASs[clientID];
                    string sessionId = registedNas.GetSessionId();
                    // A null or empty session ID means the client never logged in, or its session
                    // is gone. This is reported with the authentication error code and an empty
                    // sessionId, so the key is always present.
                    if (sessionId != null && sessionId != "") {
                        result["resultCode"] = 0;
                        result["resultMessage"] = "n/a";
                        result["sessionId"] = sessionId;
                    } else {
                        result["resultCode"] = NasCGI.ERROR_MISC_AUTHENTICATION;
                        result["resultMessage"] = "no session";
                        result["sessionId"] = "";
                    }
                } catch (Exception e) {
                    _log.Error(e.ToString());
                    result["resultCode"] = -1;
                    result["resultMessage"] = e.Message;
                    result["sessionId"] = "";
                }
                return result;
            } catch (Exception e) {
                return unknownQapiException(e);
            }
        }

        /// <summary>
        /// Function to support previous four methods and GetSystemInfo.
        /// </summary>
        /// <param name="clientId" type="int">
        /// <para>
        /// Client ID.
        /// </para>
        /// </param >
        /// <param name="methods" type="array">
        /// <para>
        /// <listitem>
        /// <para>
        /// Method name = qRemoteAPI.init for calling init method. Arguments server, port and protocolType are required.
        /// </para>
        /// <para>
        /// Method name = qRemoteAPI.release for calling release method.
        /// </para>
        /// <para>
        /// Method name = qRemoteAPI.login for calling login method. Argument username, password and sessionID are required.
        /// </para>
        /// <para>
        /// Method name = qRemoteAPI.getFeatureSet for calling getFeatureSet method.
        /// </para>
        /// <para>
        /// Method name = qRemoteAPI.getSystemInfo for calling getSystemInfo method.
        /// </para>
        /// <para>
        /// Method name = qRemoteAPI.clearCache for calling clearCache method.
        /// </para>
        /// </listitem>
        /// </para>
        /// </param>
        /// <param name="cacheUsed" type="bool">
        /// <para>
        /// Specify whether cache is used, true is cache is used, false if cached is unused.
        /// </para>
        /// </param>
        /// <param name="timeout" type="int" optional="true">
        /// <para>
        /// Timeout of req.
        /// </para>
        /// </param>
        public XmlRpcStruct MultipleCall(int clientID, object[] methods, bool cacheUsed, int timeout) {
            // Runs a batch of calls in array order and gathers their replies into one struct. Each
            // entry is an XmlRpcStruct whose "_method" value picks the method.
            try {
                _log.Info("===== MultipleCall method(" + clientID + ") begin...");
                XmlRpcStruct resultStruct = new XmlRpcStruct();
                for (int i = 0; i < methods.Length; i++) {
                    // An entry that is not an XmlRpcStruct, or a missing or mistyped argument such
                    // as a non-int "port", throws here or in the case below. Control then jumps to
                    // the outer catch, and the replies already gathered are discarded.
                    XmlRpcStruct methodStruct = (XmlRpcStruct)methods[i];
                    // Replies are keyed by method name, so if a name appears twice in the batch,
                    // the later reply overwrites the earlier one.
                    string method = (string)methodStruct["_method"];
                    switch (method) {
                        case METHOD_INIT:
                            // The new client ID from Init comes back only inside its own reply
                            // struct. Later entries in the same batch still use the clientID
                            // passed to MultipleCall.
                            resultStruct[method] = Init(
                                                       (string)methodStruct["server"],
                                                       (int)methodStruct["port"],
                                                       (int)methodStruct["protocolType"],
                                                       timeout
                                                   );
                            break;
                        case METHOD_RELEASE:
                            // Release takes effect at once, so any entry after it in the batch
                            // runs against a client ID that is no longer registered.
                            resultStruct[method] = Release(clientID);
                            break;

                        case METHOD_GET_FEATURE_SET:
                            resultStruct[method] = GetFeatureSet(clientID);
                            break;

                        case METHOD_LOGIN:
                            resultStruct[method] = Login(
                                                       clientID,
                                                       (string)methodStruct["username"],
                                                       (string)methodStruct["password"],
                                                       (string)methodStruct["sessionID"],
                                                       timeout
                                                   );
                            break;

                        case METHOD_CLEAR_CACHE:
                            resultStruct[method] = ClearCache(clientID);
                            break;

                        case METHOD_GET_SYSTEM_INFO:
                            // cacheUsed and timeout apply to the whole batch, not to each entry.
                            resultStruct[method] = GetSystemInfo(clientID, cacheUsed, timeout);
                            break;
                        // Unrecognised method names are skipped and leave no key in the reply.
                        default:
                            break;
                    }
                }
                return resultStruct;
            } catch (Exception e) {
                return unknownQapiException(e);
            }
        }

        #endregion

        #region Private Methods 
        
        /// <summary>
        /// Copies each public field of structObject with a non-null value into result under the
        /// field's name, without converting nested values. Properties are not included. A field
        /// named like an existing key, such as resultCode, overwrites it.
        /// </summary>
        protected void ConvertSimple2XMLRpcStruct(XmlRpcStruct result, Object structObject) {
            try {
                // A null structObject throws here. The catch leaves result with whatever keys the
                // caller already set.
                FieldInfo[] fieldArray = structObject.GetType().GetFields();

                foreach (FieldInfo f1 in fieldArray) {
                    string fieldName = f1.Name;
                    object fieldValue = f1.GetValue(structObject);

                    if (fieldValue != null) {
                        result[fieldName] = fieldValue;
                    }
                }
            } catch (Exception e) {
                // Errors are swallowed after logging, so callers may get a partly filled result
                // with no error code set.
                unknownQapiException(e);
            }
        }

        /// <summary>
        /// Like ConvertSimple2XMLRpcStruct, but converts non-primitive values recursively, so
        /// nested objects become nested XmlRpcStructs and collections become arrays of structs.
        /// </summary>
        protected void ConvertAdvanced2XMLRpcStruct(XmlRpcStruct result, Object structObject) {

            try {
                FieldInfo[] fieldArray = structObject.GetType().GetFields();

                foreach (FieldInfo f1 in fieldArray) {
                    string fieldName = f1.Name;
                    object fieldValue = f1.GetValue(structObject);

                    if (fieldValue != null) {
                        // Strings and CLR primitive types (int, bool, double and similar) are
                        // copied as they are. Other value types, such as enums or DateTime, are
                        // not primitive and fall to the branches below.
                        if (fieldValue is string || fieldValue.GetType().IsPrimitive) {
                            result[fieldName] = fieldValue;
                        } else if (fieldValue is System.Collections.ICollection) {

                            System.Collections.ICollection collection = fieldValue as System.Collections.ICollection;
                            List<XmlRpcStruct> list = new List<XmlRpcStruct>();

                            foreach (Object collectionObj in collection) {
                                XmlRpcStruct memberResult = new XmlRpcStruct();
                                ConvertAdvanced2XMLRpcStruct(memberResult, collectionObj);
                                list.Add(memberResult);
                            }

                            // The list is turned into an array before storing, since the reply
                            // holds it as an array value.
                            result[fieldName] = list.ToArray();

                        } else {

                            // Any other object becomes a nested struct through the same recursion.
                            // The depth of the output follows the depth of the object graph.
                            XmlRpcStruct memberResult = new XmlRpcStruct();
                            ConvertAdvanced2XMLRpcStruct(memberResult, fieldValue);
                            result[fieldName] = memberResult;
                        }
                    }
                }
            } catch (Exception e) {
                // A failure at any level is logged and swallowed. Keys set before the failure
                // stay, and the parent carries on with its remaining fields.
                unknownQapiException(e);
            }
        }

        public string GetClientIp() {
            try {
                // The caller's address comes from the remoting CallContext slot "ClientIP", which
                // must be filled before this method can return anything but an empty string.
                Object context = CallContext.GetData("ClientIP");
                // A missing slot, or a value of any type other than IPAddress, gives an empty
                // string, not an exception.
                if (context == null || !(context is IPAddress)) return string.Empty;
                return ((IPAddress)context).ToString();
            } catch (Exception e) {
                unknownQapiException(e);
                return string.Empty;
            }
        }
        #endregion

        public XmlRpcStruct RegisterSnapAgent(int clientID, string agentId, string securityKey, int agentPort, int timeout) {
            try {
                _log.Info("===== RegisterSnapAgent method(" + clientID + ") begin...");
                _log.Debug("AgentId: " + agentId);

                XmlRpcStruct rpcResult = new XmlRpcStruct();
                // An unknown client ID throws KeyNotFoundException here. The catch turns it into
                // the get-NAS-instance error code.
                NasCGI nas = _registeredNASs[clientID];
                nas.RegisterSnapAgent(agentId, securityKey, agentPort, timeout);
                // NasCGI keeps the outcome of its last operation, so the code and message are read
                // right after the call they describe.
                rpcResult["resultCode"] = nas.GetResultCode();
                rpcResult["resultMessage"] = nas.GetResultMessage();
                _log.Debug("    ResultCode:" + rpcResult["resultCode"] + " ResultMessage:" + rpcResult["resultMessage"]);

                return rpcResult;
            } catch (Exception e) {
                return unknownQapiException(e);
            }
        }
        

        public XmlRpcStruct UnregisterSnapAgent(int clientID, string agentId, int timeout) {
            try {
                _log.Info("===== UnregisterSnapAgent method(" + clientID + ") begin...");

                XmlRpcStruct rpcResult = new XmlRpcStruct();
                // A client ID that is not registered ends at the get-NAS-instance error code
                // through the outer catch.
                NasCGI nas = _registeredNASs[clientID];
                nas.UnregisterSnapAgent(agentId, timeout);
                rpcResult["resultCode"] = nas.GetResultCode();
                rpcResult["resultMessage"] = nas.GetResultMessage();
                _log.Debug("    ResultCode:" + rpcResult["resultCode"] + "  ResultMessage:" + rpcResult["resultMessage"]);

                return rpcResult;
            } catch (Exception e) {
                return unknownQapiException(e);
            }
        }

        public XmlRpcStruct TakeNasSnapshot(int clientID, string taskId, string lunNaa, int groupId, int timeout) {
            try {
                // Progress for this method goes to the console with a timestamp, not to _log.
                Console.WriteLine(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "===== TakeNasSnapshot method(" + clientID + ") begin...");
                Console.WriteLine(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "GroupId: " + groupId);
                XmlRpcStruct rpcResult = new XmlRpcStruct();
                NasCGI nas = _registeredNASs[clientID];

                // The group ID is sent to NasCGI as a string. A value of -1 stands for no group
                // and is sent as an empty name; for example, groupId 5 becomes "5" and -1 becomes
                // "".
                string gName = groupId.ToString();
                if (groupId == -1)
                    gName = "";

                NAS.StructSnapshotTask taskResult = nas.TakeNasSnapshot(taskId, lunNaa, gName, timeout);
                Console.WriteLine(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "===== TakeNasSnapshot method(" + clientID + ") End...");

                rpcResult["resultCode"] = nas.GetResultCode();
                rpcResult["resultMessage"] = nas.GetResultMessage();
                // taskID is added only when NasCGI returned a task object. Otherwise the reply
                // holds just the code and message.
                if (taskResult != null) {
                    rpcResult["taskID"] = taskResult.taskID;
                }

                return rpcResult;
            } catch (Exception e) {
                return unknownQapiException(e);
            }
        }

        public XmlRpcStruct PostTakeNasSnapshot(int clientID, int timeout) {
            try {
                Console.WriteLine(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "===== PostTakeNasSnapshot method(" + clientID + ") begin...");

                XmlRpcStruct rpcResult = new XmlRpcStruct();
                NasCGI nas = _registeredNASs[clientID];
                // Takes no task or LUN arguments; the reply carries only the code and message that
                // NasCGI reports after the call.
                nas.PostTakeNasSnapshot(timeout);

                Console.WriteLine(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "===== PostTakeNasSnapshot method(" + clientID + ") End...");

                rpcResult["resultCode"] = nas.GetResultCode();
                rpcResult["resultMessage"] = nas.GetResultMessage();

                return rpcResult;
            } catch (Exception e) {
                return unknownQapiException(e);
            }
        }

        public XmlRpcStruct RevertNasSnapshot(int clientID, string taskId, string lunNaa, int timeout) {
            try {
                _log.Info("===== RevertNasSnapshot method(" + clientID + ") begin...");

                XmlRpcStruct rpcResult = new XmlRpcStruct();
                NasCGI nas = _registeredNASs[clientID];
                // The request runs with NasCGI.DEFAULT_TIMEOUT, so the timeout argument of this
                // method is not passed on.
                nas.RevertNasSnapshot(taskId, lunNaa, NasCGI.DEFAULT_TIMEOUT);

                rpcResult["resultCode"] = nas.GetResultCode();
                rpcResult["resultMessage"] = nas.GetResultMessage();

                return rpcResult;
            } catch (Exception e) {
                return unknownQapiException(e);
            }
        }

        public XmlRpcStruct UpdateSnapAgentInfo(int clientID, string agentID, string agentVersion, int timeout) {
            try {
                _log.Info("===== UpdateSnapAgentInfo method(" + clientID + ") begin...");
                XmlRpcStruct rpcResult = new XmlRpcStruct();
                NasCGI nas = _registeredNASs[clientID];
                // The reply carries only the code and message; NasCGI returns nothing else to the
                // client for this update.
                nas.UpdateSnapAgentInfo(agentID, agentVersion, timeout);

                rpcResult["resultCode"] = nas.GetResultCode();
                rpcResult["resultMessage"] = nas.GetResultMessage();
                _log.Debug("ResultCode: " + rpcResult["resultCode"] + " ResultMessage: " + rpcResult["resultMessage"]);

                return rpcResult;
            } catch (Exception e) {
                return unknownQapiException(e);
            }
        }

        /// <summary>
        /// Needs no client ID. It queries the SaRPC instance for the SnapAgent's own basic
        /// information.
        /// </summary>
        public XmlRpcStruct GetSaBasicInfo() {
            try {
                _log.Info("===== GetSaBasicInfo method begin...Client IP( " + GetClientIp() + " )");
                XmlRpcStruct rpcResult = new XmlRpcStruct();

                SaRPC rpc = SaRPC.GetInstance();
                StructBasicInfo basicInfo = rpc.GetBasicInfo();

                // Code and message are set before the fields are merged in, so a StructBasicInfo
                // field with the same name would overwrite them.
                rpcResult["resultCode"] = rpc.GetResultCode();
                rpcResult["resultMessage"] = rpc.GetResultMessage();
                _log.Debug("    ResultCode:" + rpcResult["resultCode"] + " ResultMessage:" + rpcResult["resultMessage"]);

                // If basicInfo is null, the conversion fails inside its own try block, and the
                // reply keeps only resultCode and resultMessage.
                ConvertSimple2XMLRpcStruct(rpcResult, basicInfo);
                return rpcResult;
            } catch (Exception e) {
                return unknownQapiException(e);
            }
        }

        public XmlRpcStruct GetSaSystemInfo(string securityKey) {
            try {
                _log.Info("===== GetSaSystemInfo method begin...Client IP( " + GetClientIp() + " )");
                XmlRpcStruct rpcResult = new XmlRpcStruct();

                SaRPC rpc = SaRPC.GetInstance();
                // The caller's IP from the call context and the security key are both sent to
                // SaRPC with the request.
                StructSystemInfo systemInfo = rpc.GetSystemInfo(GetClientIp(), securityKey);

                rpcResult["resultCode"] = rpc.GetResultCode();
                rpcResult["resultMessage"] = rpc.GetResultMessage();

                // The advanced conversion is used because the system information contains nested
                // objects or collections. These arrive at the client as nested structs and arrays.
                ConvertAdvanced2XMLRpcStruct(rpcResult, systemInfo);
                _log.Debug("    ResultCode:" + rpcResult["resultCode"] + " ResultMessage:" + rpcResult["resultMessage"]);
                return rpcResult;
        
            } catch (Exception e) {
                return unknownQapiException(e);
            }
        }

        public XmlRpcStruct AsyncTakeSaSnapshot(string securityKey, string taskId, string lunNaa) {
            try {
                _log.Info(String.Format("===== AsyncTakeSaSnapshot method begin...Client IP( {0} ) taskId = {1}", GetClientIp(), taskId));

                SaRPC rpc = SaRPC.GetInstance();
                // Only starts the snapshot task; this call returns without its outcome. Progress
                // is read later with GetSaSnapshotTaskStatus and the same taskId.
                rpc.AsyncTakeSnapshot(GetClientIp(), securityKey, taskId, lunNaa);

                XmlRpcStruct rpcResult = new XmlRpcStruct();
                rpcResult["resultCode"] = rpc.GetResultCode();
                rpcResult["resultMessage"] = rpc.GetResultMessage();
                _log.Debug("    ResultCode:" + rpcResult["resultCode"] + " ResultMessage:" + rpcResult["resultMessage"]);

                return rpcResult;
        
            } catch (Exception e) {
                return unknownQapiException(e);
            }
        }

        public XmlRpcStruct AsyncRevertSaSnapshot(string securityKey, string taskId, string lunNaa) {
            try {
                _log.Info(String.Format("===== AsyncRevertSaSnapshot method begin...Client IP( {0} ) taskId = {1}", GetClientIp(), taskId));

                SaRPC rpc = SaRPC.GetInstance();
                // Starts a revert task the same way; the caller polls GetSaSnapshotTaskStatus with
                // the taskId to follow it.
                rpc.AsyncRevertSnapshot(GetClientIp(), securityKey, taskId, lunNaa);

                XmlRpcStruct rpcResult = new XmlRpcStruct();
                rpcResult["resultCode"] = rpc.GetResultCode();
                rpcResult["resultMessage"] = rpc.GetResultMessage();
                _log.Debug("    ResultCode:" + rpcResult["resultCode"] + " ResultMessage:" + rpcResult["resultMessage"]);

                return rpcResult;

            } catch (Exception e) {
                return unknownQapiException(e);
            }
        }

        public XmlRpcStruct GetSaSnapshotTaskStatus(string securityKey, string taskId) {
            try {
                _log.Info(String.Format("===== GetSaSnapshotTaskStatus method begin...Client IP( {0} ) taskId = {1}", GetClientIp(), taskId));

                XmlRpcStruct rpcResult = new XmlRpcStruct();

                SaRPC rpc = SaRPC.GetInstance();
                // Result code and message come from the returned TaskStatus, not from rpc. A null
                // TaskStatus throws on the next line and ends as the generic unknown error with
                // the exception message.
                TaskManager.TaskStatus taskStatus = rpc.GetSnapshotTaskStatus(GetClientIp(), securityKey, taskId);

                rpcResult["taskId"]         = taskStatus.TaskId;
                rpcResult["state"]          = taskStatus.State;
                rpcResult["progress"]       = taskStatus.Progress;
                rpcResult["snapAction"]     = taskStatus.SnapAction;
                rpcResult["resultCode"]     = taskStatus.ResultCode;
                rpcResult["resultMessage"]  = taskStatus.ResultMessage;
                _log.Debug("    ResultCode: " + rpcResult["resultCode"] + " ResultMessage: " + rpcResult["resultMessage"]);
                _log.Debug("    TaskId: " + rpcResult["taskId"]);
                _log.Debug("    State: " + rpcResult["state"]);
                _log.Debug("    progress: " + rpcResult["progress"]);
                _log.Debug("    snapAction:" + rpcResult["snapAction"]);

                return rpcResult;
            } catch (Exception e) {
                return unknownQapiException(e);
            }
        }

        public XmlRpcStruct GetSaLunStatus(string securityKey, string lunNaa) {
            try {
                _log.Info("===== GetSaLunStatus method begin...");

                XmlRpcStruct rpcResult = new XmlRpcStruct();

                SaRPC rpc = SaRPC.GetInstance();
                // Any value GetLunStatus returns is ignored here; the client receives only the
                // code and message that rpc reports after the call.
                rpc.GetLunStatus(GetClientIp(), securityKey, lunNaa);

                rpcResult["resultCode"] = rpc.GetResultCode();
                rpcResult["resultMessage"] = rpc.GetResultMessage();
                _log.Debug("    ResultCode: " + rpcResult["resultCode"] + " ResultMessage: " + rpcResult["resultMessage"]);

                return rpcResult;
            } catch (Exception e) {
                return unknownQapiException(e);
            }
        }

        public XmlRpcStruct RemoveAgentInNas(string securityKey) {
            try {
                _log.Info("===== RemoveAgentInNas method begin...Client IP( " + GetClientIp() + " )");

                XmlRpcStruct rpcResult = new XmlRpcStruct();

                SaRPC rpc = SaRPC.GetInstance();
                // Sends the caller IP and security key; the reply again holds only the code and
                // message that rpc reports.
                rpc.RemoveAgentInNas(GetClientIp(), securityKey);

                rpcResult["resultCode"] = rpc.GetResultCode();
                rpcResult["resultMessage"] = rpc.GetResultMessage();
                _log.Debug("    ResultCode: " + rpcResult["resultCode"] + " ResultMessage: " + rpcResult["resultMessage"]);

                return rpcResult;
            } catch (Exception e) {
                return unknownQapiException(e);
            }
        }

    }
}
