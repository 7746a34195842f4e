/*
 * Reads and changes the settings of a storage device through its CGI web interface, and extends
 * the parent client class. Each method that sends a request works the same way. It sends a GET or
 * POST, reads the XML reply forward only, and checks the authPassed element; if that is not "1",
 * it logs in again with the stored credentials and repeats the same call. Outcomes are reported
 * both as the return value and through the shared _resultCode/_resultMsg fields, with 0 and "n/a"
 * on success. GetNetInfo makes a second request through GetNfs41NetInfo, and GetVolsInfo calls
 * GetRAIDStatus for each RAID row and caches volumes on the NAS object.
 */
#region New
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml;
using log4net;

namespace ZENRATEC.RemoteAPI.Nas
{
    internal class NasCgiTsSmbV430 : NasCgiTsSmbV420
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(NasCgiTsSmbV430));

        public NasCgiTsSmbV430(NAS nas) : base(nas)
        {
        }
        /// <summary>
        /// Lets the caller create the client with result fields already set, instead of the
        /// defaults the parent constructor leaves.
        /// </summary>
        public NasCgiTsSmbV430(NAS nas, int resultCode, string resultMsg) : base(nas)
        {
            this._resultCode = resultCode;
            this._resultMsg = resultMsg;
        }

        /// <summary>
        /// Builds fixed capability values without contacting the device, stores them on
        /// _nas.FeatureSet and returns that stored copy. Flags use 1 and 0, as the adminGroupAllow
        /// note shows.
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

        public override NAS.StructNetInfo GetNetInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            // With cacheUsed true, any earlier result is returned unchanged; pass false to force a
            // fresh query.
            if (cacheUsed && _nas.NetInfo != null)
            {
                return _nas.NetInfo;
            }

            HttpWebResponse response = null;
            XmlReader reader = null;
            var netInfo = new NAS.StructNetInfo();
            try
            {
                response = GetResponseByGet("/cgi-bin/management/manaRequest.cgi", "subfunc=netinfo", timeout);
                if (response == null)
                {
                    _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return null;
                }

                reader = XmlReader.Create(response.GetResponseStream());

                // ReadToFollowing only moves forward, so the elements must be read in the order
                // the reply lists them: authPassed, then nfsEnabled, then bServiceEnable.
                reader.ReadToFollowing("authPassed");
                if (reader.ReadString() != "1")
                {
                    // The response is closed and nulled so that the finally block skips it while
                    // the retry opens its own request.
                    response.Close();
                    response = null;
                    // After a successful login the whole method runs again with the same
                    // arguments; if Login returns null, the method gives up with null.
                    if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
                    {
                        return GetNetInfo(cacheUsed, timeout);
                    }
                    return null;
                }

                reader.ReadToFollowing("nfsEnabled");
                netInfo.nfsProtocolEnabled = ConvertBoolString(reader.ReadString());

                reader.ReadToFollowing("bServiceEnable");
                netInfo.iscsiProtocolEnabled = ConvertBoolString(reader.ReadString());

                // A second request with the default timeout, not the caller's. A result of -1
                // means that request failed or the element was empty; the whole call then returns
                // null, and _nas.NetInfo is left unchanged.
                int enableNfv4 = GetNfs41NetInfo(DEFAULT_TIMEOUT);
                if (enableNfv4 == -1)
                {
                    return null;
                }
                else if (enableNfv4 == 1)
                {
                    netInfo.nfs41ProtocolEnabled = 1;
                }
                else
                {
                    netInfo.nfs41ProtocolEnabled = 0;
                }

                _resultCode = 0;
                _resultMsg = "n/a";
                // The cache is written only here, after both requests have succeeded.
                _nas.NetInfo = netInfo;
                return _nas.NetInfo;
            }
            catch (Exception ex)
            {
                // Any exception, including one from XML parsing, becomes ERROR_MISC_UNKNOWN with a
                // null result.
                Console.Write(ex);
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "unknow error";
                return null;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
                if (response != null)
                {
                    response.Close();
                }
            }
        }

        /// <summary>
        /// Returns 1 when nfsServerEnabledV4 is "1", 0 for any other non-empty text, and -1 for a
        /// null response, a failed re-login, an exception, or an empty or missing element. For
        /// example, "1" gives 1, "0" gives 0, and "" gives -1.
        /// </summary>
        public int GetNfs41NetInfo(int timeout = DEFAULT_TIMEOUT)
        {
            HttpWebResponse response = null;
            XmlReader reader = null;
            var netInfo = new NAS.StructNetInfo();
            try
            {
                response = GetResponseByPost("/cgi-bin/net/networkRequest.cgi", "subfunc=nfs_srv", timeout);
                if (response == null)
                {
                    _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return -1;
                }

                reader = XmlReader.Create(response.GetResponseStream());

                reader.ReadToFollowing("authPassed");
                if (reader.ReadString() != "1")
                {
                    response.Close();
                    response = null;
                    if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
                    {
                        return GetNfs41NetInfo(timeout);
                    }
                    return -1;
                }

                reader.ReadToFollowing("nfsServerEnabledV4");
                string eanbled = reader.ReadString();
                // If the element is missing, ReadToFollowing reaches the end of the reply and
                // ReadString gives an empty string, so that case also returns -1.
                if (eanbled == "")
                {
                    return -1;
                }
                else if (eanbled == "1")
                {
                    return 1;
                }
                else
                {
                    return 0;
                }
            }
            catch (Exception ex)
            {
                Console.Write(ex);
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "unknow error";
                return -1;
            }
            finally
            {
                if (reader != null) {
                    reader.Close();
                }
			    if(response != null){
				    response.Close();
			    }
            }
        }

        /// <summary>
        /// Sends a single apply request. Each flag adds its checkbox field only when true, so a
        /// false service is simply left out of the form. For example, (true, false) posts
        /// "subfunc=nfs_srv&amp;apply=1&amp;chk_nfsserver=1". Success is reported as soon as
        /// authPassed is "1"; the rest of the reply is not read, and the cached NetInfo is not
        /// updated.
        /// </summary>
        public override bool EnableNfs(bool nfsService, bool nfs4Service, int timeout = DEFAULT_TIMEOUT)
        {
            HttpWebResponse response = null;
            XmlReader reader = null;
            try
            {
                // either one or both of them
                string postData = "subfunc=nfs_srv&apply=1";
                if (nfsService)
                {
                    postData += "&chk_nfsserver=1"; // nfsService
                }
                if (nfs4Service)
                {
                    postData += "&chk_nfsserver_v4=1"; // nfs4Service
                }
                response = GetResponseByPost("/cgi-bin/net/networkRequest.cgi", postData, timeout);
                if (response == null)
                {
                    _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return false;
                }

                reader = XmlReader.Create(response.GetResponseStream());
                reader.ReadToFollowing("authPassed");
                if (reader.ReadString() != "1")
                {
                    response.Close();
                    response = null;
                    if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
                    {
                        return EnableNfs(nfsService, nfs4Service, timeout);
                    }
                    return false;
                }

                _resultCode = 0;
                _resultMsg = "success to enable NFS service!";
                return true;
            }
            catch (Exception ex)
            {
                Console.Write(ex);
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "unknow error";
                return false;
            }
            finally
            {
				if (reader != null) {
					reader.Close();
				}
                if (response != null)
                {
                    response.Close();
                }
            }
        }

        public override Dictionary<int, NAS.StructVolSummary> GetVolsInfo(object[] volNo, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            // The cached path answers from _nas.VolsInfo where it can. If it throws
            // KeyNotFoundException, the empty catch lets control fall through to a full query of
            // the device.
            if (cacheUsed && _nas.VolsInfo != null) {
				try {
					Dictionary <int, NAS.StructVolSummary> result = new Dictionary <int, NAS.StructVolSummary> ();
					List <Object> toGetVolNo = new List <Object> ();
					// A request for volume 0, given as the string "0" or the int 0, returns every
					// cached volume except key 0, whatever other numbers are requested.
					if (volNo.Contains ((Object)"0") || volNo.Contains ((Object)0)) {
                        // NAS v4.0.0 + HAL will have vol0 which is root vol for HAL only.
						foreach (KeyValuePair < int, NAS.StructVolSummary > p in _nas.VolsInfo) {
                            if (p.Key != 0) {
                                result.Add (p.Key, p.Value);
                            }
						}
						return result;
					}
					foreach (Object o in volNo) {
						// Convert.ToInt32 lets the array mix ints and numeric strings. For
						// example, with {1, "2"} and only 1 cached, 1 comes from the cache and 2
						// is fetched.
						int no = Convert.ToInt32 (o);
						if (!_nas.VolsInfo.ContainsKey (no)) {
							toGetVolNo.Add (o);
						} else {
							result.Add (no, _nas.VolsInfo [no]);
						}
					}
					// Uncached numbers are fetched with cacheUsed false and merged in. Entries
					// already taken from the cache win on duplicate keys.
					Dictionary <int, NAS.StructVolSummary> fetched = GetVolsInfo (toGetVolNo.ToArray (), false, timeout);
					if (fetched == null) {
						return null;
					}
					foreach (KeyValuePair < int, NAS.StructVolSummary > p in fetched) {
						if (!result.ContainsKey (p.Key)) {
							result.Add (p.Key, p.Value);
						}
					}
					return result;
				} catch (KeyNotFoundException) {
				}
			}
            else
            {
                // The non-cache path makes sure the dictionary exists, and adds an empty
                // placeholder under key 0 when volume 0 is requested.
                if (_nas.VolsInfo == null)
                {
                    // add vol0 for root volume
                    _nas.VolsInfo = new Dictionary<int, NAS.StructVolSummary>();
                }
                if (volNo.Contains((Object)"0") || volNo.Contains((Object)0))
                {
                    if (!_nas.VolsInfo.ContainsKey(0)) {
					    _nas.VolsInfo.Add(0, new NAS.StructVolSummary()); 
				    }
                }
            }

			HttpWebResponse response = null;
			XmlReader reader = null;

			Dictionary<int, NAS.StructVolSummary> responseVolInfos = new Dictionary<int, NAS.StructVolSummary>();
			try {							
				// Volume numbers are joined with commas. For example, {1, "3"} becomes
				// "volumeID=1,3&Volume_Info=1".
				string[] volNoStringArray = volNo.Select(o => o.ToString()).ToArray();
				string strVolNo = string.Join(",",volNoStringArray);
				
				string data = string.Format ("volumeID={0}&Volume_Info=1", strVolNo);
				response = GetResponseByPost ("/cgi-bin/disk/disk_manage.cgi", "func=extra_get&store=volumeInfo", data, timeout);
				if (response == null) {
					_resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
					_resultMsg = "null response of request.";
					return null;
				}

				reader = XmlReader.Create (response.GetResponseStream ());
				
				reader.ReadToFollowing ("authPassed");
				if (reader.ReadString () != "1") {
					response.Close ();
					response = null;
					if (Login (_nas.LoginInfo.username, _nas.LoginInfo.password) != null) {
						// The retry passes the original cacheUsed, so with true it may now be
						// answered from the cache.
						return GetVolsInfo (volNo, cacheUsed, timeout);
					}
					return null;
				}
				
				reader.ReadToFollowing ("Volume_Info");

				// The subtree reader keeps the search for row elements inside Volume_Info.
				XmlReader subTreeReader = reader.ReadSubtree ();

				// Read each entry for each volume
				while (subTreeReader.ReadToFollowing("row")){
					NAS.StructVolSummary vi = new NAS.StructVolSummary(subTreeReader.ReadSubtree());
                    // An Id of -1 from the row parser aborts the call with null. Volumes already
                    // cached earlier in this loop stay in _nas.VolsInfo.
                    if (vi.Id == -1)
                    {
                        return null;
                    }

                    // Each raid_row triggers a separate status request. Every answer overwrites
                    // RaidStatus, so the volume keeps the status of its last RAID row.
                    if (vi.OpReserveRowReader != null)
                    {
                        while (vi.OpReserveRowReader.ReadToFollowing("raid_row"))
                        {
                            vi.OpReserveRowReader.ReadToFollowing("raidID");
                            string raidID = vi.OpReserveRowReader.ReadString();
                            string raidStatus = GetRAIDStatus(raidID, true, DEFAULT_TIMEOUT);
                            vi.RaidStatus = raidStatus;
                        }
                        vi.OpReserveRowReader.Close();
                    }

					// replace the cached volume info with the fresh one
					if(_nas.VolsInfo.ContainsKey(vi.Id)){
						_nas.VolsInfo.Remove(vi.Id);
					}
					// Removing before Add replaces a stale cache entry; Add alone would throw on a
					// duplicate key.
					_nas.VolsInfo.Add(vi.Id, vi);
					
					responseVolInfos.Add(vi.Id, vi);
				}
					
				_resultCode = 0;
				_resultMsg = "n/a";
				return responseVolInfos;
			} catch (Exception ) {
				// Parsing errors and any exception raised by GetRAIDStatus end up here as a null
				// result.
				_resultCode = ERROR_MISC_UNKNOWN;
				_resultMsg = "GetVolsInfo error";
				return null;
			} finally {
				if (reader != null) {
					reader.Close();
				}
				if (response != null){
					response.Close();
				}
			}
        }

        /// <summary>
        /// Returns the status text of the last row, an empty string when there are no rows, and
        /// null for a null response or a failed re-login. It has no catch, so exceptions reach the
        /// caller. cacheUsed is only passed on to the retry.
        /// </summary>
        public string GetRAIDStatus(string raidID, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            string status = "";
            HttpWebResponse response = null;
            XmlReader reader = null;

            string data = string.Format("Raid_Info=1&raidID={0}", raidID);
            try
            {
                response = GetResponseByPost("/cgi-bin/disk/disk_manage.cgi", "func=extra_get", data, timeout);
                if (response == null)
                {
                    _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return null;
                }

                reader = XmlReader.Create(response.GetResponseStream());

                reader.ReadToFollowing("authPassed");
                if (reader.ReadString() != "1")
                {
                    response.Close();
                    response = null;
                    if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
                    {
                        return GetRAIDStatus(raidID, cacheUsed, timeout);
                    }
                    return null;
                }

                reader.ReadToFollowing("Raid_Info");
                XmlReader subTreeReader = reader.ReadSubtree();
                // Read each entry for each RAID
                while (subTreeReader.ReadToFollowing("row"))
                {
                    reader.ReadToFollowing("status");
                    status = reader.ReadString();
                }

                return status;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
                if (response != null)
                {
                    response.Close();
                }
            }
        }
    }
}
#endregion
