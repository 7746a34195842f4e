/*
 * Sends HTTP requests to a NAS's CGI endpoints and parses the XML replies. It maps, takes, polls
 * and reverts LUN snapshots, and reads system info, an overall health status and port settings.
 * Each method first checks the reply's authPassed element; on failure it calls Login and, if that
 * succeeds, calls itself again. Outcomes go to the shared _resultCode and _resultMsg fields, so
 * callers read those after each call. The retry counters haRetryCount and haConnectionFailRetry
 * are instance fields shared by several methods, so a count left by one call carries into the
 * next. TakeNasSnapshot yields a task_id, VssGetSnapshotTaskStatus reports a snapshot_NAA once its
 * status is 1, and VssMapSnapshot takes a snapshot NAA.
 */
using System;
using System.Xml;
using log4net;
using System.Net;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Threading;

using System.Collections;

using System.Diagnostics;
using System.Xml.Serialization;
using CookComputing.XmlRpc;

namespace ZENRATEC.RemoteAPI.Nas
{
	internal partial class NasCgiEsV111: NasCgiTsSmbV420
	{
        /// <summary>
        /// Maps a snapshot LUN to an initiator by posting vss_map_snapshot. Nothing is returned:
        /// success is _resultCode 0, failure is an error code in _resultCode with a message in
        /// _resultMsg.
        /// </summary>
        public override void VssMapSnapshot(string vssID, string snapshotNaa, string initiatorIqn, int timeout = DEFAULT_TIMEOUT)
        {
            _log.Debug(System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " VssMapSnapshot begin.....");           
            
            HttpWebResponse res = null;
            XmlReader reader = null;
            try
            {
				string header = "";
				// Every form field, func included, goes in this one string, and the header
				// argument is empty. The other snapshot calls in this file pass func and the
				// remaining fields as separate arguments.
				string body = string.Format("func=vss_map_snapshot&vssID={0}&snapshot_lun_NAA={1}&initiatorIQN={2}", vssID, snapshotNaa, initiatorIqn);

				res = GetResponseByPost("/cgi-bin/disk/snapshot.cgi", body, header, timeout);
				_log.Debug(System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " Get CGI response");
				// A null response is reported as an error and is not retried.
				if (res == null) {
					_resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
					_resultMsg = "null response of request.";
					return;
				}

				reader = XmlReader.Create(res.GetResponseStream());
				// XmlReader only moves forward, so authPassed has to come before result in the
				// reply. Any value other than "1", an absent element included, is treated as an
				// expired login.
				reader.ReadToFollowing("authPassed");
				if (reader.ReadString() != "1") {
					// The response is closed and nulled before the nested call, so the connection
					// is released first and the finally block does not close it a second time.
					res.Close();
					res = null;
					// If Login returns null, the method returns without setting _resultCode, so
					// the caller sees whatever value the field already held.
					if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null) {
						VssMapSnapshot(vssID, snapshotNaa, initiatorIqn, timeout);
					}

					return;
				}
				reader.ReadToFollowing("result");
				String retError = reader.ReadString();
				if (retError != "0"){
					// A result of "1" is retried after 10 seconds, while haRetryCount is below 10.
					// That allows at most 10 retries, about 100 seconds. An eleventh "1" falls
					// through to ERROR_ISCSI_MAP_SNAPSHOT.
					if(retError == "1" && haRetryCount < 10){ //nas is firming up ha card
						Thread.Sleep(10000);
						haRetryCount++;
						VssMapSnapshot(vssID, snapshotNaa, initiatorIqn, timeout);
						return;
					}
					
					_resultCode = ERROR_ISCSI_MAP_SNAPSHOT;
					_resultMsg = "Map Snapshot failed ...";
					haRetryCount = 0;
					return;
				}
				// The counter is reset on success so that the next call gets its full retry
				// budget.
				haRetryCount = 0;
            
                
                _resultCode = 0;
                _resultMsg = "n/a";

                return; 
            }
            catch (Exception ex)
            {
                // Parse errors and network errors both end here with ERROR_MISC_UNKNOWN. This
                // method has no connection-failure retry, unlike the snapshot methods below.
                _log.Error("VssMapSnapshot Error: " + ex.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();

                return;
            }
            finally
            {
                if (reader != null) reader.Close();
                if (res != null) res.Close();
            } 
         }

        /// <summary>
        /// Polls a snapshot task. The returned status is 0 while the snapshot is being created, 1
        /// when it is done (with snapshotNaa filled in), and -1 when it failed. The method returns
        /// null on authentication failure, on an unrecoverable network error or on an exception.
        /// </summary>
        public override NAS.StructSnapshot VssGetSnapshotTaskStatus(string taskID, int snapAgent, int timeout)
        {
            try
            {
                WriteCommitSnapshotsLog(string.Format("VssGetSnapshotTaskStatus taskId {0} begin.....", taskID));            
                NAS.StructSnapshot snapshot = new NAS.StructSnapshot();
                string body = string.Format("taskID={0}", taskID);

                using (HttpWebResponse res = GetResponseByPost("/cgi-bin/disk/snapshot.cgi", "func=vss_get_task_info", body, timeout))
                {   
                    WriteCommitSnapshotsLog("Get snapshot.cgi?func=vss_get_task_info CGI response");
                        
                    using (XmlReader reader = XmlReader.Create(res.GetResponseStream()))
                    {                   
                        // Getting any response resets the connection-failure counter, so the
                        // 5-retry limit below counts only consecutive connection failures.
                        haConnectionFailRetry = 0;
                        reader.ReadToFollowing("authPassed");
                        if (reader.ReadString() == "1")
                        {
                            reader.ReadToFollowing("status");
                            string resultStatus = reader.ReadString();
                            WriteCommitSnapshotsLog("VssGetSnapshotTaskStatus Status: " + resultStatus);

				            // Only "0", "1" and "2" return from inside the switch. Any other value
				            // falls through to the unknown-status handling below.
				            switch(resultStatus)  {
                        			case "0":
                        			    _resultCode = 0;
					                    _resultMsg = "Snapshot is creating...";
                                        snapshot.status = 0;
                                        return snapshot;

                        			case "1":
							            reader.ReadToFollowing("snapshot_NAA");
                                        snapshot.snapshotNaa = reader.ReadString();
                                        snapshot.status = 1;
                                        _resultCode = 0;
                                        _resultMsg = "n/a";
  							            // Only the completed case stores the snapshot in
  							            // _nas.SnapshotInfo, so that field holds the last snapshot
  							            // that finished.
  							            _nas.SnapshotInfo = snapshot;
							            return _nas.SnapshotInfo;

                        			// A failed snapshot still sets _resultCode to 0. Callers must
                        			// test snapshot.status for -1 rather than the result code.
                        			case "2":
                                        snapshot.status = -1;
							            _resultCode = 0;
							            _resultMsg = "Failed to create NAS LUN snapshot.";                                
                                        reader.ReadToFollowing("message");
                                        String errorMessage =  reader.ReadString();
                                        WriteCommitSnapshotsLog("VssGetSnapshotTaskStatus Message: " + errorMessage);
							            return snapshot;
							        }

                            _log.Error("vss_get_task_info CGI get response result = " + resultStatus);
                            _log.Error("query task ID: " + taskID);

                            // An empty status becomes ERROR_MISC. Any other value is parsed, so
                            // "3" gives status 3 with ERROR_MISC_UNKNOWN. A non-numeric value
                            // throws and ends in the general catch, which returns null.
                            if (resultStatus == "") {
                                snapshot.status = ERROR_MISC;
                            }
                            else {
                                snapshot.status = int.Parse(resultStatus);
                            }
                            _resultCode = ERROR_MISC_UNKNOWN;
					        _resultMsg = "Unknown Error";
					        return snapshot;					
                        }
                    }
                }

                // This point is reached only when authPassed was not "1". By then the using blocks
                // have already disposed the reader and the response.
                if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null) {
                    WriteCommitSnapshotsLog(string.Format("VSS re-login and getting snapshot status again with agent task id = {0}.", taskID));
                    return VssGetSnapshotTaskStatus(taskID, snapAgent, timeout);
                }

                WriteCommitSnapshotsLog(string.Format("VSS re-login failed again when getting snapshot status with agent task id = {0}.", taskID));
                _resultCode = ERROR_MISC_AUTHENTICATION;
                _resultMsg = "authentication failed!!";
                return null;

            }
            catch (WebException ex)
            {
                // These three statuses are treated as a passing HA takeover or giveback and are
                // retried. Any other WebException fails at once.
                if (ex.Status == WebExceptionStatus.ConnectionClosed || ex.Status == WebExceptionStatus.KeepAliveFailure
                    || ex.Status == WebExceptionStatus.ConnectFailure)
                {
                    WriteCommitSnapshotsLog("Expected WebException. " + ex.ToString());
                    // The return inside the loop makes it act as an if. Each failure retries once
                    // after 2 seconds. After five consecutive failures the counter stands at 5, so
                    // the sixth failure falls through and returns null.
                    while (haConnectionFailRetry < 5)
                    {
                        WriteCommitSnapshotsLog("NAS might be in HA takeover or giveback. Start re-try VssGetSnapshotTaskStatus haConnectionFailRetry=" + haConnectionFailRetry.ToString());
                        haConnectionFailRetry++;
                        System.Threading.Thread.Sleep(2000);
                        return VssGetSnapshotTaskStatus(taskID, snapAgent, timeout);
                    }
                }

                WriteCommitSnapshotsLog(string.Format("Unknow WebException. WebException status = {0}. {1}", ex.Status.ToString(), ex.ToString()));
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();
                return null;
            }
            catch (Exception ex)
            {
                WriteCommitSnapshotsLog("Unknow Exception." + ex.ToString()); 
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();
                return null;
            }
        }

        /// <summary>
        /// Makes no request. It always reports lunType 0 for the given NAA and sets success; vssID,
        /// cacheUsed and timeout are not read.
        /// </summary>
        public override NAS.StructLunType VssGetLunType(string vssID, string lunNaa, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            NAS.StructLunType lunType = new NAS.StructLunType();
            
            lunType.lunNaa = lunNaa;
            lunType.lunType = 0;
            _resultCode = 0;
            _resultMsg = "n/a";
            return lunType;
        }

        /// <summary>
        /// Asks the NAS to take a snapshot through agentTakeSnapshot. On success it returns a task
        /// holding the NAS's task_id for later polling; otherwise it returns null with the code in
        /// _resultCode.
        /// </summary>
        public override NAS.StructSnapshotTask TakeNasSnapshot(string taskId, string lunNaa, string groupId = "", int timeout = DEFAULT_TIMEOUT)
        {
                NAS.StructSnapshotTask snapshotTask = new NAS.StructSnapshotTask();
            try
            {
                WriteCommitSnapshotsLog(string.Format("func=agentTakeSnapshot taskId {0} begin.....", taskId));
                
                string body = string.Format("taskId={0}&lunNaa={1}", taskId, lunNaa);

                using (HttpWebResponse res = GetResponseByPost("/cgi-bin/disk/snapshot.cgi", "func=agentTakeSnapshot", body, timeout))

                {
                    WriteCommitSnapshotsLog(string.Format("Get snapshot.cgi?func=agentTakeSnapshot&{0} CGI response", body));

                    using (XmlReader reader = XmlReader.Create(res.GetResponseStream()))
                    {
                        haConnectionFailRetry = 0;
                        reader.ReadToFollowing("authPassed");       
                        if (reader.ReadString() == "1")
                        {
                            // If the reply has no result element, this default of ERROR_MISC stays
                            // and the request is treated as failed.
                            int resultInt = ERROR_MISC;
                                
                            // Scans the rest of the document for task_id and result in any order.
                            // If an element appears more than once, the later one wins.
                            while (reader.Read())
                            {
                                if (reader.NodeType == XmlNodeType.Element)
                                {   
                                    switch (reader.Name)
                                    {
                                        case "task_id":
                                            snapshotTask.taskID = reader.ReadString();
                                            break;
                                        case "result":
                                            // A result that will not parse becomes ERROR_MISC
                                            // instead of throwing out of the method.
                                            try 
                                            { 
                                                resultInt = Int32.Parse(reader.ReadString());
                                            } 
                                            catch(Exception ex)
                                            {
                                                resultInt = ERROR_MISC;
                                                WriteCommitSnapshotsLog(ex.StackTrace);
                                                WriteCommitSnapshotsLog(ex.ToString());
                                            }
                                            break;
                                    }
                                }
                            }
                            
                            WriteCommitSnapshotsLog(string.Format("func=agentTakeSnapshot with agent task id = {0}. Snapshot task_id = {1} and result={2}",
                                                                    taskId, snapshotTask.taskID, resultInt));
                            
                            // Result 1 means an HA resource is busy. It is retried every 2 seconds
                            // while the shared haRetryCount is below 30, which is up to about 60
                            // seconds.
                            if (resultInt != 0)
                            {
                                if (resultInt == 1)
                                {
                                    // Any HA Resource is busy change, just retry it
                                    while (haRetryCount < 30)  
                                    {
                                        WriteCommitSnapshotsLog(string.Format("func=agentTakeSnapshot retry taking snapshot with agent task id = {0}. haRetryCount = {1}",
                                                                                taskId, haRetryCount.ToString()));
                                        System.Threading.Thread.Sleep(2000);
                                        haRetryCount++;
                                        return TakeNasSnapshot(taskId, lunNaa, groupId, timeout);

                                    }

                                    WriteCommitSnapshotsLog(string.Format("func=agentTakeSnapshot with agent task id = {0} failed too many times! result = {1}",
                                                                            taskId, resultInt.ToString()));
                                    _resultCode = resultInt;
                                    _resultMsg = string.Format("Take application consistent snapshot failed. NAS may be too busy for HA taking over! Task id = {0}",
                                                                taskId);
                                    return null;
                                }
                                
                                // Any other non-zero result is passed to the caller unchanged as
                                // _resultCode.
                                _resultCode = resultInt;
                                _resultMsg = reader.ReadString();
                                return null;
                            }


                            
                            _resultCode = 0;
                            _resultMsg = "n/a";
                            // haRetryCount is reset only on this success path.
                            haRetryCount = 0;
                            return snapshotTask;
                        }
                    }
                }

                if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
                {
                    WriteCommitSnapshotsLog(string.Format("VSS re-login and taking snapshot again with agent task id = {0}.", taskId));
                    return TakeNasSnapshot(taskId, lunNaa, groupId, timeout);
                }

                WriteCommitSnapshotsLog(string.Format("VSS re-login failed again when taking snapshot with agent task id = {0}.", taskId));                
                _resultCode = ERROR_MISC_AUTHENTICATION;
                _resultMsg = "agentTakeSnapshot authentication failed!!";
                return null;
            }
            catch (WebException ex)
            {
                // Same connection-failure retry as in VssGetSnapshotTaskStatus: up to 5
                // consecutive retries, 2 seconds apart, counted in the shared
                // haConnectionFailRetry.
                if (ex.Status == WebExceptionStatus.ConnectionClosed || ex.Status == WebExceptionStatus.KeepAliveFailure
                    ||ex.Status == WebExceptionStatus.ConnectFailure)
                {
                    WriteCommitSnapshotsLog("Expected WebException. " + ex.ToString());
                    while (haConnectionFailRetry < 5)
                    {
                        WriteCommitSnapshotsLog("NAS might be in HA takeover or giveback. Start re-try TakeNasSnapshot haConnectionFailRetry=" + haConnectionFailRetry.ToString());
                        haConnectionFailRetry++;
                        System.Threading.Thread.Sleep(2000);
                        return TakeNasSnapshot(taskId, lunNaa, groupId, timeout);
                   
                    }
                }
                    
                WriteCommitSnapshotsLog(string.Format("Unknow WebException. WebException status = {0}. {1}", ex.Status.ToString(), ex.ToString()));
                
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();
                return null;
            }
            catch (Exception ex)
            {    
                WriteCommitSnapshotsLog("Unknow Exception." + ex.ToString());
                WriteCommitSnapshotsLog(ex.StackTrace);
                
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();
                return null;
            }
        }
        
        /// <summary>
        /// Reverts a LUN to a snapshot through agentRevertSnapshot. Like VssMapSnapshot, it reports
        /// only through _resultCode and _resultMsg.
        /// </summary>
        public override void RevertNasSnapshot(string taskId, string lunNaa, int timeout=DEFAULT_TIMEOUT)
        {
                
                try
                {
                    _log.Debug("Revert NAS Snapshot");

                    string body = string.Format("taskId={0}&lunNaa={1}", taskId, lunNaa);
                    using (HttpWebResponse res = GetResponseByPost("/cgi-bin/disk/snapshot.cgi", "func=agentRevertSnapshot", body, timeout))
                    {
                        _log.Debug(System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "Get revert NAS Snapshot CGI response");

                        using (XmlReader reader = XmlReader.Create(res.GetResponseStream()))
                        {
                            haConnectionFailRetry = 0;
                            reader.ReadToFollowing("authPassed");

                            if (reader.ReadString() == "1")
                            {

                                reader.ReadToFollowing("result");
                                // A non-numeric or missing result makes Int32.Parse throw. The
                                // general catch then records ERROR_MISC_UNKNOWN.
                                int resultInt = Int32.Parse(reader.ReadString());

                                if (resultInt != 0)
                                {
                                    // Result 1, an HA resource busy, is retried every 10 seconds
                                    // while haRetryCount is below 10.
                                    if (resultInt == 1)
                                    {
                                        //any HA Resource is busy change, just retry it
                                        //avoid too long delay, only 10 tried with 10 sec interval
                                        while (haRetryCount < 10)
                                        {
                                            System.Threading.Thread.Sleep(10000);
                                            haRetryCount++;
                                            RevertNasSnapshot(taskId, lunNaa, timeout);
                                            return;

                                        }
                                    }
                                    // Any other non-zero code, or 1 once the retries are used up,
                                    // is stored unchanged as _resultCode.
                                    _resultCode = resultInt;
                                    _resultMsg = "Failed to revert NAS LUN Snapshot.";
                                    return;
                                }
                            
                                _resultCode = resultInt;
                                _resultMsg = "n/a";
                                return;
                            }
                        }
                    }
                    // After a re-login the nested call uses DEFAULT_TIMEOUT, not the caller's
                    // timeout. If Login returns null, no result code is set.
                    if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
                    {
                        RevertNasSnapshot(taskId, lunNaa, DEFAULT_TIMEOUT);
                    }
                }
                catch(WebException ex)
		        {
                   // The error is recorded first. A successful retry overwrites it, and it stands
                   // when the status is not retryable or five retries 5 seconds apart have already
                   // been used.
                   _log.Error("RevertNasSnapshot WebException: " + ex.ToString());
                   _resultCode = ERROR_MISC_UNKNOWN;
                   _resultMsg = ex.ToString();
                   if(ex.Status == WebExceptionStatus.ConnectionClosed || ex.Status == WebExceptionStatus.KeepAliveFailure
                       ||ex.Status == WebExceptionStatus.ConnectFailure)
                   {
                      while (haConnectionFailRetry < 5)
                      {
                         _log.Debug("NAS is ha takeover/giveback");
                         haConnectionFailRetry++;
                         System.Threading.Thread.Sleep(5000);
                         RevertNasSnapshot(taskId, lunNaa, DEFAULT_TIMEOUT);
                         return;
                      }  
                   }
                   
		        }
                catch (Exception ex)
                {
                    _log.Error("RevertNasSnapshot Error: " + ex.ToString());
                    _resultCode = ERROR_MISC_UNKNOWN;
                    _resultMsg = ex.ToString();
                }
        }

        /// <summary>
        /// Returns the cached _nas.SystemInfo when allowed. Otherwise it reads sysinfo, fills in
        /// the model, firmware and controller data plus a digest, and caches the result.
        /// </summary>
        public override NAS.StructSystemInfo GetSystemInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
			if (cacheUsed && _nas.SystemInfo != null) {
				return _nas.SystemInfo;
			}

			HttpWebResponse res = null;
			XmlDocument xmldoc = new XmlDocument();
			XDocument xdoc = null;

			NAS.StructSystemInfo systemInfo = new NAS.StructSystemInfo();

			try {
				res = GetResponseByGet("/cgi-bin/management/manaRequest.cgi", "subfunc=sysinfo", timeout);

				if (res == null) {
					_resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
					_resultMsg = "null response of request.";
					return null;
				}

				xmldoc.Load(res.GetResponseStream());
				// The XmlDocument is converted to an XDocument so the XPathSelectElement extension
				// can be used on XElement.
				xdoc = XDocument.Load(xmldoc.CreateNavigator().ReadSubtree());
                XElement element = null;

				// A missing authPassed element is reported as an authentication failure with no
				// re-login. Only a present value other than "1" triggers Login.
				element = xdoc.Root.XPathSelectElement("/QDocRoot/authPassed");
				if (element == null) {
					_resultCode = ERROR_MISC_AUTHENTICATION;
					_resultMsg = "authentication failed!!";
					return null;
				}
				else if (element.Value != "1") {
					res.Close();
					res = null;
					if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null) {
						return GetSystemInfo(cacheUsed, timeout);
					}
					return null;
				}



                // isStorageV2 is assigned only when the element exists; otherwise it keeps the
                // struct's default.
                element = xdoc.Root.XPathSelectElement("/QDocRoot/model/storage_v2");
                if (element != null)
                {
                    if (element.Value == "1")
                    {
                        systemInfo.isStorageV2 = true;
                    }
                    else
                    {
                        systemInfo.isStorageV2 = false;
                    }
                }

				element = xdoc.Root.XPathSelectElement("/QDocRoot/model/node_count");
				if (element != null) {
					// A non-numeric node_count throws, and the outer catch returns null.
					systemInfo.nodeCount = Int32.Parse(element.Value);
				}

				element = xdoc.Root.XPathSelectElement("/QDocRoot/model/internalModelName");
				if (element != null) {
					systemInfo.internalModelName = element.Value;
				}

                element = xdoc.Root.XPathSelectElement("/QDocRoot/model/displayModelName");
                if (element != null)
                {
                    systemInfo.modelName = element.Value;
                }

				element = xdoc.Root.XPathSelectElement("/QDocRoot/firmware/version");
				if (element != null) {
					systemInfo.fwVersion = element.Value;
				}

				element = xdoc.Root.XPathSelectElement("/QDocRoot/firmware/buildTime");
				if (element != null) {
					String tmpBuild = element.Value;
					// Slashes are removed, so "12/34/56" becomes "123456".
					systemInfo.fwBuild = tmpBuild.Replace("/", "");
				}
				if (systemInfo.internalModelName != null) {
					// fwType is derived from the upper-cased internal model name, and is skipped
					// when that name was absent.
					systemInfo.fwType = GetModelType(systemInfo.internalModelName.ToUpper());
				}
				

				systemInfo.controllers = new List<NAS.StructController>();
				NAS.StructController ctl1 = new NAS.StructController();
				NAS.StructController ctl2 = new NAS.StructController();

				// If sys_info is missing, element is null and the loop throws. The outer catch
				// then returns null.
				element = xdoc.Root.XPathSelectElement("/QDocRoot/func/ownContent/root/sys_info");				
				
				foreach (var e in element.Elements("info").Select(el => el)) {
					String descriptValue = e.XPathSelectElement("descript").Value;
					if (descriptValue == null) {
						continue;
					}
					// Each info entry is matched on its descript text. The sca value goes to ctl1
					// and the optional scb value to ctl2.
					switch(descriptValue) {
						case "Server name":
							ctl1.ctlName = e.XPathSelectElement("sca").Value;
							if (e.XPathSelectElement("scb") == null) {
								break;
							}
							ctl2.ctlName = e.XPathSelectElement("scb").Value;
							break;
						case "Serial number":
							ctl1.controllerId = e.XPathSelectElement("sca").Value;
							// The serial number is the controllerId without its last character, so
							// "ABC123X" becomes "ABC123". An empty controllerId makes Substring
							// throw, and the outer catch handles it.
							ctl1.ctlSerialNumber = ctl1.controllerId.Substring(0, ctl1.controllerId.Length - 1);
							if (e.XPathSelectElement("scb") != null) {
								ctl2.controllerId = e.XPathSelectElement("scb").Value;
								ctl2.ctlSerialNumber = ctl2.controllerId.Substring(0, ctl2.controllerId.Length - 1);
							}							
							break;
					}// end switch
				}

				// digest

				if (ctl1.ctlSerialNumber != null) {
					try {
						// The digest is Base64(MD5(serial + serial)), using the system default
						// encoding; serial "S1" hashes the text "S1S1". If this fails, only the
						// digest is left unset, because _resultMsg is overwritten with "n/a"
						// further down.
						string digestStr = ctl1.ctlSerialNumber;
						string concat_str = digestStr + digestStr;
						byte[] concat_str_bytes = Encoding.Default.GetBytes(concat_str);
                        byte[] hash_val_bytes = MD5.Create().ComputeHash(concat_str_bytes);
                        systemInfo.digest = Convert.ToBase64String(hash_val_bytes);
                    }
                    catch (Exception digestEx) {
						_resultMsg = digestEx.ToString();
					}
				}

				systemInfo.controllers.Add(ctl1);

				// The second controller is added only when node_count is exactly 2.
				if (systemInfo.nodeCount == 2) {
					systemInfo.controllers.Add(ctl2);
				}


				systemInfo.sharePathPrefix = "/share/";
				// The host name drops the last character of ctl1's name. If no "Server name" entry
				// was found, ctlName is null, this throws, and the method returns null.
				systemInfo.hostName = ctl1.ctlName.Substring(0,ctl1.ctlName.Length - 1);
				systemInfo.serialNumber = ctl1.ctlSerialNumber;
				_resultCode = 0;
				_resultMsg = "n/a";
				_nas.SystemInfo = systemInfo;

				return _nas.SystemInfo;
			} catch (Exception ex) {
				_log.Error(ex.ToString());
				_resultCode = ERROR_MISC_UNKNOWN;
				_resultMsg = ex.ToString();
				return null;
			} finally {
				if (res != null) res.Close();
			}
		}

		/// <summary>
		/// Folds basic info, pool, RAID, volume and network states into one NAS_STATUS by keeping
		/// the largest enum value seen. The comparisons treat a larger value as more severe. The
		/// result is returned as the numeric text of that value.
		/// </summary>
		public override String GetNasStatus(int timeout = DEFAULT_TIMEOUT) {
			NAS.NAS_STATUS nasStatus = NAS.NAS_STATUS.Unknow;

			// If any of the four lookups returns null, the method returns Error straight away
			// instead of a partial status.
			if (GetBasicInfo(false, DEFAULT_TIMEOUT) == null) {
				_resultCode = ERROR_MISC_GET_NAS_STATUS;
				_resultMsg = "Get basic info error";
				return ((Int16)NAS.NAS_STATUS.Error).ToString();
			}
				
			IList<NAS.StructPoolInfo> poolInfos = GetPoolList(true, DEFAULT_TIMEOUT);
			if (poolInfos == null) {
				_resultCode = ERROR_MISC_GET_NAS_STATUS;
				_resultMsg = "Get pool list error";
				return ((Int16)NAS.NAS_STATUS.Error).ToString();
			}

			foreach (var info in poolInfos) {
				try {
					
					NAS.NAS_STATUS poolStatus = _getPoolStatus(info.Status.ToString());
					// Get threshold
					Double usedPer = Double.Parse(info.Used);
					Double threshold = Double.Parse(info.Threshold);
					if (threshold > 0 && usedPer >= threshold && nasStatus < NAS.NAS_STATUS.Warning) {
						nasStatus = NAS.NAS_STATUS.Warning;
					}

					if (poolStatus > nasStatus) {
						nasStatus = poolStatus;
					}
					
					NAS.NAS_STATUS raidStatus = _getRaidStatus(info.RaidStatus);
					if (raidStatus > nasStatus) {
						nasStatus = raidStatus;
					}
				} catch (Exception ex) {
				}
			}

			// Volumes can only raise the status further. A volume whose status cannot be read is
			// skipped.
			IDictionary<int, NAS.StructVolSummary> volInfos = GetVolsInfo(new Object[] { 0 }, true, DEFAULT_TIMEOUT);
			if (volInfos == null) {
				_resultCode = ERROR_MISC_GET_NAS_STATUS;
				_resultMsg = "Get volumes Info error";
				return ((Int16)NAS.NAS_STATUS.Error).ToString();
			}
			foreach (var info in volInfos) {
				try {
					NAS.NAS_STATUS volStatus = _getVolumeStatus(info.Value.Status.ToString(), info.Value.EncryptedFs);
					if (volStatus > nasStatus) {
						nasStatus = volStatus;
					}
				} catch (Exception ex) {
				}
			}
			// With no pools and no volumes, the status is set to Warning.
			if (poolInfos.Count == 0 && volInfos.Count == 0) {
				nasStatus = NAS.NAS_STATUS.Warning;
			}

			NAS.NAS_STATUS networkStatus = NAS.NAS_STATUS.Unknow;
			NAS.StructNetwork networkInfo = GetNetworkInfo(true, DEFAULT_TIMEOUT);
			if (networkInfo == null) {
				_resultCode = ERROR_MISC_GET_NAS_STATUS;
				_resultMsg = "Get networkInfo error";
				return ((Int16)NAS.NAS_STATUS.Error).ToString();
			}
			foreach (var ipv4If in networkInfo.IpV4Interfaces) {
				if (ipv4If.BondingType == 1 && ipv4If.TrunkPortStatus == 0) { //no port is lined up in this port trunking group
					networkStatus = NAS.NAS_STATUS.Warning;
				}
			}
			// A trunk group with no linked port raises the status to Warning at most.
			if (networkStatus > nasStatus) {
				nasStatus = networkStatus;
			}			
			
			_resultCode = 0;
			_resultMsg = "n/a";
			return ((Int16)nasStatus).ToString();
		}


		
		/// <summary>
		/// Returns the cached _nas.NasPorts when allowed. Otherwise it reads the sys_setting ports
		/// and caches them.
		/// </summary>
		public override NAS.StructNasPorts GetNasPorts(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
			if (cacheUsed && _nas.NasPorts != null) {
				return _nas.NasPorts;
			}

			NAS.StructNasPorts nasPorts = new NAS.StructNasPorts();

			try {
				string body = "";
				using (HttpWebResponse res = GetResponseByPost("/cgi-bin/sys/sysRequest.cgi", "subfunc=sys_setting", body, timeout)) {
					using (XmlReader reader = XmlReader.Create(res.GetResponseStream())) {

						reader.ReadToFollowing("authPassed");
						if (reader.ReadString() == "1") {
							reader.ReadToFollowing("func");
							reader.ReadToFollowing("ownContent");
							// ReadSubtree limits the following reads to the system element. The
							// fields are read forward in the order port, SSLPort, Serviceport,
							// SSLForce, so the reply must list them in that order.
							reader.ReadToFollowing("system");
							XmlReader reader1 = reader.ReadSubtree();

							reader1.ReadToFollowing("port");
							// A missing element gives an empty string, so Int32.Parse throws and
							// the method returns null through the catch.
							nasPorts.systemPort = Int32.Parse(reader1.ReadString());

							reader1.ReadToFollowing("SSLPort");
							nasPorts.sslPort = Int32.Parse(reader1.ReadString());

							reader1.ReadToFollowing("Serviceport");
							nasPorts.servicePort = Int32.Parse(reader1.ReadString());

							reader1.ReadToFollowing("SSLForce");
							String sslForce = reader1.ReadString();
							// Only the text "1" turns SSL forcing on; any other value leaves it
							// false.
							nasPorts.sslForce = false;
							if (sslForce == "1") {
								nasPorts.sslForce = true;
							}

							_nas.NasPorts = nasPorts;
							_resultCode = 0;
							_resultMsg = "n/a";
							return _nas.NasPorts;
						}
					}
				}

				// If Login returns null, the method returns null without setting _resultCode.
				if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null) {
					return GetNasPorts(cacheUsed, timeout);
				}
				return null;
			}
			catch (Exception ex) {
				_log.Error(ex.ToString());
				_resultCode = ERROR_MISC_UNKNOWN;
				_resultMsg = ex.ToString();
				return null;
			}
		}

	}
	
}
