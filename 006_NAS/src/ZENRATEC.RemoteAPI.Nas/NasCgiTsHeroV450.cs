/*
 * Administers a NAS over its CGI web endpoints: pools, shared folders, iSCSI targets, LUNs,
 * initiator ACLs, and system and model details. Most operations build a form body, send it with
 * the inherited GetResponseByPost, and read the XML reply in one forward pass with XmlReader. When
 * the reply's authPassed value is not "1", the operation logs in again with the stored credentials
 * and calls itself. Success and failure go into the shared _resultCode and _resultMsg fields, with
 * 0 and "n/a" meaning success. Many getters store their result on the shared _nas object and
 * return that copy when cacheUsed is true. Some operations chain others: creating a LUN on a
 * target waits through WaitLunMapped, and creating a share waits through
 * WaitVolReadyAfterCreating.
 */
using System;
using System.Text;
using System.Net;
using System.Xml;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace ZENRATEC.RemoteAPI.Nas
{
	/// <summary>
	/// Overrides the inherited CGI operations; most iSCSI requests here carry prod=hero. Several
	/// methods return void, so the only way to learn their outcome is to read _resultCode and
	/// _resultMsg after the call.
	/// </summary>
	internal class NasCgiTsHeroV450 : NasCgiTsSmbV441
	{
		public NasCgiTsHeroV450(NAS nas)
			: base(nas)
		{
		}
		/// <summary>
		/// Sets the result fields at construction, so _resultCode and _resultMsg report these
		/// values before any operation runs.
		/// </summary>
		public NasCgiTsHeroV450(NAS nas, int resultCode, String resultMsg)
			: base(nas)
		{
			_resultCode = resultCode;
			_resultMsg = resultMsg;
		}
		/// <summary>
		/// Builds a fixed capability set without contacting the device and replaces _nas.FeatureSet
		/// with it on every call. Block-based LUNs, storage pools, dedup and compression are
		/// reported as available; file-based LUNs, ALUA and QoS are reported as not available.
		/// </summary>
		public override NAS.StructFeatureSet GetFeatureSet()
		{
			NAS.StructFeatureSet featureSet = new NAS.StructFeatureSet();
			featureSet.hal = 1;
			featureSet.lvm = 1;
			featureSet.fileBasedIscsiLun = 0;
			featureSet.blockBasedIscsiLun = 1;
			featureSet.storagePool = 1;
			featureSet.maxStoragePool = 128;
			featureSet.maxIscsiLun = 128;
			featureSet.maxVolume = -1;
			featureSet.alua = 0;
			featureSet.dedupLun = 1;
			featureSet.compressLun = 1;
			featureSet.adminGroupAllow = 1;
			featureSet.ipv6ForSnapshotAgent = 1;
			featureSet.isSupportQoS = 0;

			_nas.FeatureSet = featureSet;
			_resultCode = 0;
			_resultMsg = "n/a";
			return _nas.FeatureSet;
		}

		/// <summary>
		/// Polls the LUN every 3 seconds until it reports IsMapped or until about 600 seconds have
		/// passed. The 600-second deadline is fixed and does not depend on the timeout argument.
		/// </summary>
		public override bool WaitLunMapped(int lunIndex, int timeout = DEFAULT_TIMEOUT)
		{
			// A negative index is rejected before any request is sent. The message appends
			// whatever _resultMsg held from the previous call.
			if (lunIndex < 0)
			{
				_resultCode = ERROR_ISCSI_LUN_INDEX;
				_resultMsg = "LUN index is illegal. iLLEGE Details: " + _resultMsg;
				return false;
			}
			
			try
			{
				DateTime start = DateTime.Now;
				// Check the LUN is ready or not.
				while (true)
				{
					// The sleep runs before the first query, so even a LUN that is already mapped
					// takes at least 3 seconds to return true.
					System.Threading.Thread.Sleep(3 * 1000);
					// cacheUsed is false here because a cached entry would never change between
					// iterations and the loop would spin until the deadline.
					NAS.StructLunInfo lunInfo = GetLunInfo(lunIndex, false, DEFAULT_TIMEOUT);
					// GetLunInfo has already set its own code and message. The code is replaced
					// with ERROR_ISCSI_GET_LUN_INFO, and the earlier message is kept as details.
					if (lunInfo == null)
					{
						_resultCode = ERROR_ISCSI_GET_LUN_INFO;
						_resultMsg = "Fail to get LUN information. Details: " + _resultMsg;
						return false;
					}

					if (lunInfo.IsMapped)
						return true;

					DateTime now = DateTime.Now;
					TimeSpan waitTime = now.Subtract(start);
					// The elapsed time is checked after each query, so the last poll can finish a
					// little after 600 seconds. For example, 200 cycles of 3-second sleeps reach
					// the limit before request time is even counted.
					if (waitTime.TotalSeconds > 600)
						break;
				}

				// Finish to wait
				_resultCode = ERROR_ISCSI_MAP_LUN;
				_resultMsg = "Fail to map iSCSI lun due to taking too long: " + _resultMsg;
				return false;
			}
			catch (Exception ex)
			{
				_resultCode = ERROR_MISC_UNKNOWN;
				// The formatted text includes _resultCode, which at this point has just been set
				// to ERROR_MISC_UNKNOWN.
				_resultMsg = String.Format("Unknow error: Result code: {0}, Exception: {1}", _resultCode, ex.ToString());
			}
			return false;
		}

		/// <summary>
		/// Creates a shared folder in a pool through the wizard CGI, then blocks until the new
		/// volume reports ready. The method returns nothing, so callers must read the outcome from
		/// _resultCode.
		/// </summary>
		public override void CreateNfsShareOnPool(
			String shareName, String volcapacity, String poolname,
			int allocatedType, int ssdCache, int compress, int dedup, int timeout = DEFAULT_TIMEOUT)
		{
			try
			{
				String url = "/cgi-bin/wizReq.cgi";
				String subReqXml = "wiz_func=share_create&action=add_snapshot_share";
				// The fields appear in a different order from the parameters: volcapacity goes to
				// vol_size, poolname to poolID, allocatedType to vol_type and ssdCache to
				// vol_read_cache. Values are inserted as they are, so a name containing & or =
				// would split into extra form fields.
				String requestXml = String.Format("share_name={0}&poolID={1}&vol_type={2}&vol_size={3}&vol_dedup={4}&vol_compress={5}&vol_read_cache={6}",
					shareName, poolname, allocatedType, volcapacity, dedup, compress, ssdCache);
				// These fixed share options are appended on every call: hidden, guest access
				// denied, recycle bin on, and WORM off. To change share defaults, edit this
				// string.
				requestXml += "&" + "comment=&guest=deny&hidden=1&oplocks=1" +
							 "&wizard_filter=&user_wizard_filter=" +
							 "&userd_len=0&userw_len=1&useno_len=0&access_r=setup_users" +
							 "&img_file_path=&path_type=auto&recycle_bin=1&recycle_bin_administrators_only=0" +
							 "&vol_fast_copy=0&vol_sync=0" +
							 "&vol_worm_type=0&vol_worm_ret_year=0";
				using (HttpWebResponse response =
					GetResponseByPost(url, subReqXml, requestXml, timeout))
				{
					if (response == null)
					{
						_resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
						_resultMsg = "null response of request.";
						return;
					}

					using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
					{
						// ReadToFollowing only moves forward. authPassed must come before result
						// in the reply; otherwise the later search for result would run past it.
						reader.ReadToFollowing("authPassed");
						String authPassed = reader.ReadString();

						if (!authPassed.Equals("1"))
						{
							// After a failed authorization, this logs in and retries with
							// DEFAULT_TIMEOUT instead of the caller's timeout. If Login returns
							// null, the method returns without setting the result fields here.
							if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
								CreateNfsShareOnPool(
									shareName, volcapacity, poolname, allocatedType,
									ssdCache, compress, dedup, DEFAULT_TIMEOUT);
							return;
						}

						reader.ReadToFollowing("result");
						// The result element holds the new volume number. Non-numeric text makes
						// int.Parse throw, which ends in the catch block with ERROR_MISC_UNKNOWN.
						int volNo = int.Parse(reader.ReadString());
						// Because of short-circuit evaluation, the wait only runs when volNo is 0
						// or greater, and it uses the default timeout. A negative number and a
						// volume that never becomes ready both report ERROR_VOLUME_CREATE.
						if (volNo < 0 || !WaitVolReadyAfterCreating(volNo))
						{
							_resultCode = ERROR_VOLUME_CREATE;
							_resultMsg = "Fail to Create Shared Folder";
							return;
						}
						_resultCode = 0;
						_resultMsg = "n/a";
						return;
					}
				}
			}
			catch (Exception ex)
			{
				Console.Write(ex);
				_resultCode = ERROR_MISC_UNKNOWN;
				_resultMsg = "Unknow Error";
			}
			return;
		}

		/// <summary>
		/// Removes a volume by its numeric id, posting action=remove with stop_service=no. Success
		/// requires the reply's result to be exactly "0"; any other value sets ERROR_VOLUME_REMOVE
		/// and returns false.
		/// </summary>
		private bool RemoveVolume(int volumeId, int timeout = DEFAULT_TIMEOUT)
		{
			try
			{
				String url = "/cgi-bin/disk/disk_manage.cgi";
				String reqType = "action=remove";
				String subReqXml = String.Format("vol_remove=1&volumeID={0}&stop_service=no&func=volume_mgmt", volumeId);

				using (HttpWebResponse response =
					GetResponseByPost(url, reqType, subReqXml, timeout))
				{
					if (response == null)
					{
						_resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
						_resultMsg = "null response of request.";
						return false;
					}
					using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
					{
						reader.ReadToFollowing("authPassed");
						string authPassed = reader.ReadString();

						if (!authPassed.Equals("1"))
						{
							// After re-login the method retries with the default timeout. If login
							// fails it returns false without setting the result fields here.
							if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
								return RemoveVolume(volumeId, DEFAULT_TIMEOUT);

							return false;
						}

						reader.ReadToFollowing("result");
						string result = reader.ReadString();
						if (result.Equals("0"))
						{
							_resultCode = 0;
							_resultMsg = "n/a";
							return true;
						}

						_resultCode = ERROR_VOLUME_REMOVE;
						_resultMsg = "remove volume failed!!";
					}
				}
			}
			catch (Exception ex)
			{
                // Errors go to the class logger here, while several other methods write them to
                // the console instead.
                _log.Error(ex.ToString());
				_resultCode = ERROR_MISC_UNKNOWN;
				_resultMsg = "Unknow Error";
			}

			return false;
		}

		/// <summary>
		/// Turns a remote path into a volume id by matching the folder part of the path against
		/// each volume's Label, then removes the first match by id. For example, "/share/data" and
		/// "/data" both look for label "data", "/share/a/b" looks for "a/b", and "/share" on its
		/// own looks for "share".
		/// </summary>
		public override bool RemoveVolume(string remotePath, int timeout = DEFAULT_TIMEOUT)
		{
			// The whole volume summary is fetched first because the path only gives a label, and
			// removal needs the numeric key.
			Dictionary<int, NAS.StructVolSummary> vol_info = GetVolsInfo(new object[] { 0 });

			if (vol_info == null)
			{
				_resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
				_resultMsg = "null response of request.";
				return false;
			}

			// The /share prefix is optional. When it is absent, everything after the first slash
			// becomes folderName.
			var match = System.Text.RegularExpressions.Regex.Match(remotePath, @"^(?<fullName>(?<share>/share)?/(?<folderName>.+))$");
			// A path that does not start with "/" fails the match and returns false without
			// touching the result fields.
			if (!match.Success)
				return false;

			String LabelName = match.Groups["folderName"].Value;

			foreach (var pair in vol_info)
			{
				// String.Equals compares ordinally, so the label must match exactly, including
				// case. Only the first matching volume is removed.
				if (pair.Value.Label.Equals(LabelName))
					return RemoveVolume(pair.Key, timeout);
			}

			// When no label matches, the result fields still hold whatever GetVolsInfo set.
			return false;
		}

		/// <summary>
		/// Polls the volume's status once per second until a deadline set timeout milliseconds from
		/// now. A vol_status of 0 returns true; any other status keeps polling. A timeout, a
		/// missing-status limit or an exception returns false without setting the result fields.
		/// </summary>
		public override bool WaitVolReadyAfterCreating(int volNo, int timeout = DEFAULT_TIMEOUT)
		{
			// Counts replies that carry no vol_status. The counter goes up on misses 1 through 10,
			// and the 11th miss returns false.
			var error404Count = 0;
			var deadline = DateTime.Now.AddMilliseconds(timeout);

			try
			{
				while (DateTime.Now < deadline)
				{
					System.Threading.Thread.Sleep(1 * 1000);

					String url = "/cgi-bin/disk/disk_manage.cgi";
					String subReqXml = "store=volumeInfo&func=extra_get&Volume_Info=1&qpkg_list=0";
					String requestXml = "volumeID=" + volNo.ToString();

					// Each request is given the full timeout as well, so a single slow request can
					// run past the overall deadline.
					using (HttpWebResponse response = GetResponseByPost(url,
						subReqXml, requestXml, timeout))
					{
						if (response == null)
						{
							_resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
							_resultMsg = "null response of request.";
							return false;
						}

						using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
						{
							reader.ReadToFollowing("authPassed");
							String authPassed = reader.ReadString();

							if (!authPassed.Equals("1"))
							{
								// After re-login the whole wait restarts with DEFAULT_TIMEOUT, a
								// fresh deadline and a zeroed miss counter.
								if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
									return WaitVolReadyAfterCreating(volNo, DEFAULT_TIMEOUT);

								return false;
							}

							// ReadToFollowing returns false and leaves the reader at the end when
							// the element is absent. That reply counts as a miss and the loop
							// tries again after the next sleep.
							if (!reader.ReadToFollowing("vol_status"))
							{
								if (error404Count >= 10)
									return false;

								error404Count++;
								continue;
							}
							var status = int.Parse(reader.ReadString());

							// Status 0 is the only case that ends the wait early. Statuses 1 and
							// 41 are listed but behave exactly like any other value, so polling
							// continues.
							switch (status)
							{
								case 0:
									return true;
								case 1:
								case 41:
									break;
								default:
									break;
							}
						}
					}
                }
			}
			catch (Exception ex)
			{
				// Exceptions, including int.Parse on a non-numeric status, end the wait with
				// false. The result fields keep their previous values.
				Console.Write(ex);
			}

			return false;
		}

        /// <summary>
        /// Builds the protocol flags from two other calls. The iSCSI service state comes from
        /// GetIscsiPortalInfo, which may use its cache, and the NFS flags come from
        /// GetNfsServiceInfo. If either call returns null, the dereference throws and the catch
        /// block reports an unknown error.
        /// </summary>
        public override NAS.StructNetInfo GetNetInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
		{
			// The cache check ignores timeout, so a cached value is returned even when the caller
			// asks for a short timeout.
			if (cacheUsed && _nas.NetInfo != null)
				return _nas.NetInfo;

			try
			{
                NAS.StructNetInfo netInfo = new NAS.StructNetInfo();
                NAS.StructIscsiPortalInfo portalInfo = GetIscsiPortalInfo(true, DEFAULT_TIMEOUT);
				netInfo.iscsiProtocolEnabled = portalInfo.bServiceEnable;
				NAS.NfsServiceInfo nfsInfo = GetNfsServiceInfo(DEFAULT_TIMEOUT);
				netInfo.nfsProtocolEnabled = nfsInfo.IsEnableV3;
				// The NFS v4 flag is stored as 1 or 0, while the v3 flag is copied as it is from
				// NfsServiceInfo.
				netInfo.nfs41ProtocolEnabled = nfsInfo.IsEnableV4 ? 1 : 0;
				_resultCode = 0;
				_resultMsg = "n/a";
				_nas.NetInfo = netInfo;
				return _nas.NetInfo;
			}
			catch (Exception ex)
			{
				Console.Write(ex);
				_resultCode = ERROR_MISC_UNKNOWN;
				_resultMsg = "Unknow Error";
			}
			return null;
		}

        /// <summary>
        /// Reads every element after the auth check and picks fields by element name, so their
        /// order in the reply does not matter. Unknown elements are skipped, and fields missing
        /// from the reply keep their default values.
        /// </summary>
        public override NAS.StructModelLimit GetModelLimit(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
		{
			//check cache
			if (cacheUsed && _nas.ModelLimit != null)
				return _nas.ModelLimit;

			try
			{
				String url = "/cgi-bin/disk/disk_manage.cgi";
				String subReqXml = "func=model_get_limitation";
				String requestXml = "";

				using (HttpWebResponse response = GetResponseByPost(url,
					subReqXml, requestXml, timeout))
				{
					if (response == null)
					{
						_resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
						_resultMsg = "null response of request.";
						return null;
					}

					using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
					{
						reader.ReadToFollowing("authPassed");
						String authPassed = reader.ReadString();

						if (!authPassed.Equals("1"))
						{
							// The retry passes through the caller's cacheUsed and timeout, so the
							// recursive call checks the cache again before sending.
							if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
								return GetModelLimit(cacheUsed, timeout);

							return null;
						}

						NAS.StructModelLimit Limit = new NAS.StructModelLimit();
						// Snapshot support is set to true without asking the device.
						Limit.isSnapshotSupport = true;
						while (reader.Read())
						{
							if (reader.NodeType == XmlNodeType.Element)
							{
								string node_name = reader.Name;
								switch (node_name)
								{
									case "SAMBA4_SUPPORT":
										// Only the exact text "1" counts as true; "true" or "yes"
										// would give false.
										Limit.isSambaA4Support = (reader.ReadString() == "1") ? true : false;
										break;
									case "MAX_DISK_NUM_PER_RAID5":
										// TryParse writes 0 into the field when the text is not
										// numeric. The int.Parse fields below instead throw in
										// that case, which abandons the whole limit set and
										// returns null.
										int.TryParse(reader.ReadString(), out Limit.maxDiskNumPerRaid5);
										break;
									case "MAX_RAID_PER_POOL":
										Limit.maxRaidPerPool = int.Parse(reader.ReadString());
										break;
									case "MAX_POOL_NUM":
										Limit.maxPoolNum = int.Parse(reader.ReadString());
										break;
									case "MAX_POOL_SIZE":
										Limit.maxPoolSize = NasCGI.FormatToByte(reader.ReadString());
										break;
									case "MAX_VOLUME_NUM":
										Limit.maxVolNum = int.Parse(reader.ReadString());
										break;
									case "MAX_VOLUME_SIZE":
										Limit.maxVolSize = NasCGI.FormatToByte(reader.ReadString());
										break;
									case "MIN_VOLUME_SIZE":
										Limit.minVolSize = NasCGI.FormatToByte(reader.ReadString());
										break;
									case "IS_CACHE_VOLUME_SUPPORT":
										int.TryParse(reader.ReadString(), out Limit.cacheVolSupport);
										break;
									case "MAX_CACHE_VOLUME_SIZE":
										Limit.maxCacheVolSize = NasCGI.FormatToByte(reader.ReadString());
										// The two cache volume sizes are normalised from null to
										// an empty string. The other size fields get no such
										// substitution.
										Limit.maxCacheVolSize = (Limit.maxCacheVolSize == null) ? "" : Limit.maxCacheVolSize;
										break;
									case "MIN_CACHE_VOLUME_SIZE":
										Limit.minCacheVolSize = NasCGI.FormatToByte(reader.ReadString());
										Limit.minCacheVolSize = (Limit.minCacheVolSize == null) ? "" : Limit.minCacheVolSize;
										break;
									case "FILE_BASED_SUPPORT":
										int.TryParse(reader.ReadString(), out Limit.fileBasedSupport);
										break;
									case "IS_FLEXIBLE_VOLUME_SUPPORT":
										Limit.isFlexibleVolumeSupport = NasCGI.ConvertBoolString(reader.ReadString());
										break;
								}

							}

						}

						_resultCode = 0;
						_resultMsg = "n/a";
						// The parsed limits are stored in _nas.ModelLimit, which later calls with
						// cacheUsed true return without a request.
						_nas.ModelLimit = Limit;

						return _nas.ModelLimit;
					}
				}
			}
			catch (Exception ex)
			{
                _log.Error(ex.ToString());
				_resultCode = ERROR_MISC_UNKNOWN;
				_resultMsg = "Unknow Error";
			}
            return null;
		}

        /// <summary>
        /// Lists iSCSI targets by walking each targetInfo with ReadToDescendant and
        /// ReadToNextSibling. The reply must therefore list targetIndex, targetName, targetIQN,
        /// targetAlias and targetStatus in that order, because a sibling search never moves
        /// backwards.
        /// </summary>
        public override List<NAS.StructTargetSummary> GetTargetList(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
		{
			//check cache
			if (cacheUsed && _nas.TargetList != null)
				return _nas.TargetList;

			try
			{
				String url = "/cgi-bin/disk/iscsi_portal_setting.cgi";
				String requestType = "prod=hero&func=extra_get";
				String subReqXml = "targetList=1";

				using (HttpWebResponse response = GetResponseByPost(url,
					requestType, subReqXml, timeout))
				{
					if (response == null)
					{
						_resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
						_resultMsg = "null response of request.";
						return null;
					}

					using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
					{
						reader.ReadToFollowing("authPassed");
						String authPassed = reader.ReadString();

						if (!authPassed.Equals("1"))
						{
							if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
								return GetTargetList(cacheUsed, timeout);

							return null;
						}

						List<NAS.StructTargetSummary> targets = new List<NAS.StructTargetSummary>();

						reader.ReadToFollowing("iSCSITargetList");
						// ReadSubtree limits the loop to the iSCSITargetList element, so
						// targetInfo elements elsewhere in the reply are not picked up.
						var subIRead = reader.ReadSubtree();
						while (subIRead.ReadToFollowing("targetInfo"))
						{
							var target = new NAS.StructTargetSummary();
							subIRead.ReadToDescendant("targetIndex");
							target.targetIndex = int.Parse(subIRead.ReadString());
							subIRead.ReadToNextSibling("targetName");
							target.targetName = subIRead.ReadString();
							subIRead.ReadToNextSibling("targetIQN");
							target.targetIqn = subIRead.ReadString();
							// These fields have no source in the reply and are filled with
							// constants: the first controller is marked active, the second has an
							// empty IQN and is inactive, and the owner is empty.
							target.activeSCA = 1;
							target.targetIqn_scb = "";
							target.activeSCB = 0;
							subIRead.ReadToNextSibling("targetAlias");
							target.targetAlias = subIRead.ReadString();
							subIRead.ReadToNextSibling("targetStatus");
							target.targetStatus = int.Parse(subIRead.ReadString());
							target.targetOwner = "";

							targets.Add(target);
						}
						subIRead.Close();

						_resultCode = 0;
						_resultMsg = "n/a";
						// Replaces the cached list; other methods such as EditTargetInit refresh
						// it by calling this with cacheUsed false.
						_nas.TargetList = targets;

						return _nas.TargetList;
					}
				}
			}
			catch (Exception ex)
			{
				Console.Write(ex);
				_resultCode = ERROR_MISC_UNKNOWN;
				_resultMsg = "Unknow Error";
			}
			return null;
		}

		/// <summary>
		/// Removes a LUN and then waits until it no longer appears in the device's LUN index list.
		/// A "0" result only means the request was accepted, so ComfirmToDelete is what decides
		/// success.
		/// </summary>
		public override bool DeleteIscsiLun(int lunIndex, int timeout = DEFAULT_TIMEOUT)
		{
			try
			{
				// Negative indexes are rejected before any request, inside the try block but
				// without throwing.
				if (lunIndex < 0)
				{
					_resultCode = ERROR_MISC_INVALID_OPERATION;
					_resultMsg = "lunIndex error: " + lunIndex.ToString();
					return false;
				}

				String url = "/cgi-bin/disk/iscsi_lun_setting.cgi";
				String requestType = "prod=hero&func=remove_lun";
				String subReqXml = "LUNIndex=" + lunIndex.ToString();

				using (HttpWebResponse response = GetResponseByPost(url,
					requestType, subReqXml, timeout))
				{
					if (response == null)
					{
						_resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
						_resultMsg = "null response of request.";
						return false;
					}

					using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
					{
						reader.ReadToFollowing("authPassed");
						String authPassed = reader.ReadString();

						if (!authPassed.Equals("1"))
						{
							if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
								return DeleteIscsiLun(lunIndex, DEFAULT_TIMEOUT);

							return false;
						}

						reader.ReadToFollowing("result");
						String result = reader.ReadString();
						if (!result.Equals("0"))
						{
							_resultCode = ERROR_ISCSI_DELETE_LUN;
							_resultMsg = "delete the LUN failed!!";
							return false;
						}

						// Confirmation polling can take up to MAX_RETRY_COUNT passes with
						// 10-second sleeps before it gives up.
						if (!ComfirmToDelete(lunIndex.ToString()))
						{
							_resultCode = ERROR_ISCSI_DELETE_LUN;
							_resultMsg = "delete the LUN failed!!";
							return false;
						}

						_resultCode = 0;
						// The success message here is descriptive text rather than the "n/a" used
						// by most other methods.
						_resultMsg = "success to delete the LUN!";
						return true;
					}
				}
			}
			catch (Exception ex)
			{
				Console.Write(ex);
				_resultCode = ERROR_MISC_UNKNOWN;
				_resultMsg = "Unknow Error";
			}
			return false;
		}

		/// <summary>
		/// Makes up to MAX_RETRY_COUNT attempts. Each attempt fetches the LUN index list and scans
		/// every row for a LUNIndex equal to the given string, and the method returns true on the
		/// first attempt where the LUN is absent. The comparison is on exact strings, so "5" and
		/// "05" would not match.
		/// </summary>
		public override bool ComfirmToDelete(String lunIndex)
		{
			for (int count = 0; count < MAX_RETRY_COUNT; count++)
			{
				try
				{
					String url = "/cgi-bin/disk/iscsi_portal_setting.cgi";
					String requestType = "prod=hero&func=extra_get";
					String subReqXml = "extra_lun_index=1";

					using (HttpWebResponse response = GetResponseByPost(url,
						requestType, subReqXml, DEFAULT_TIMEOUT))
					{
						if (response == null)
						{
							_resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
							_resultMsg = "null response of request.";
							// A null response ends the confirmation right away instead of trying
							// the next attempt.
							return false;
						}

						using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
						{
							reader.ReadToFollowing("authPassed");
							String authPassed = reader.ReadString();

							if (!authPassed.Equals("1"))
							{
								// After re-login the confirmation restarts with a full retry
								// budget.
								if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
									return ComfirmToDelete(lunIndex);

								return false;
							}

							reader.ReadToFollowing("LUNInfo");
							using (XmlReader listReader = reader.ReadSubtree())
							{
								bool findLun = false;

								// The search stops at the first matching row; reaching the end of
								// the subtree without a match means the LUN is gone.
								while (listReader.ReadToFollowing("row"))
								{
									listReader.ReadToDescendant("LUNIndex");
									if (listReader.ReadString() == lunIndex)
									{
										findLun = true;
										break;
									}
								}

								if (!findLun)
								{
									_resultCode = 0;
									_resultMsg = "confirm to delete the LUN!";
									return true;
								}
							}
						}
					}

					// The sleep only runs after an attempt in which the LUN was still listed. An
					// exception skips it, so failed attempts follow one another without delay.
					System.Threading.Thread.Sleep(10 * 1000);
				}
				catch (Exception ex)
				{
                    _log.Error(ex.ToString());
					_resultCode = ERROR_MISC_UNKNOWN;
					_resultMsg = "Unknow Error";
				}
			}
			return false;
		}


		/// <summary>
		/// Converts terabytes to gigabytes and sends only the name, the converted capacity and the
		/// index. For example, 2 with "TB" is sent as 2048. Any other unit text, including "tb",
		/// passes the capacity on unchanged.
		/// </summary>
		public override void EditIscsiLunCapacity(String lunName, double lunCapacity, int lunIndex,
			String lunPath, int lunStatus, int lunThinAllocate, String editLunUnitSelector = "GB",
			int timeout = DEFAULT_TIMEOUT)
		{
			double capacity = lunCapacity;
            if(editLunUnitSelector.Equals("TB"))
            {
                capacity = lunCapacity * 1024;
            }
            EditIscsiLunCapacity(lunName, capacity, lunIndex, timeout);
        }

		private void EditIscsiLunCapacity(String name, double capacity, int index, int timeout)
		{
			try
			{
				String prod = "prod=hero&func=edit_lun";
				// The double is formatted with String.Format, so 2048.0 is sent as "2048".
				String req = String.Format("LUNName={0}&LUNCapacity={1}&LUNIndex={2}", name, capacity, index);

				using (HttpWebResponse response = GetResponseByPost("/cgi-bin/disk/iscsi_lun_setting.cgi", prod, req, timeout))
				{
					if (response == null)
					{
						_resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
						_resultMsg = "null response of request.";
						return;
					}

					using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
					{
						reader.ReadToFollowing("authPassed");
						if (reader.ReadString() != "1" && Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
						{
							EditIscsiLunCapacity(name, capacity, index, timeout);
							return;
						}

						reader.ReadToFollowing("result");
						// A negative result means failure; zero or any positive value counts as
						// success.
						int ret = int.Parse(reader.ReadString());
						if (ret < 0)
						{
							_resultCode = ERROR_ISCSI_EDIT_LUN_CAPACITY;
							_resultMsg = "Edit iscsi lun capacity fail";
							return;
						}
						_resultCode = 0;
						_resultMsg = "n/a";
						return;
					}
				}
			}
			catch (Exception ex)
			{
                _log.Error(ex.ToString());
				// Failures here report ERROR_MISC, while most methods in this class use
				// ERROR_MISC_UNKNOWN, so callers that compare codes should expect both.
				_resultCode = ERROR_MISC;
				_resultMsg = "Unknow Error";
			}

		}
		/// <summary>
		/// Creates a block-based LUN in a pool and returns the new LUN index from the reply, or -1.
		/// Dedup can only be requested for a non-thick allocation. The sector size is passed
		/// through, SSD cache 1 becomes "yes" and anything else "no", and the profile is fixed at
		/// 128k.
		/// </summary>
		public override int CreateBlockBasedLun(
			int allocatedType, String name, int capacity, String poolId, String sectorSize,
			int ssdCache, int compress, int dedup, int timeout = DEFAULT_TIMEOUT)
		{
			String dedupType = "off";

			if (dedup == 1)
			{
				dedupType = "on";

				// 0:thick, 1:thin, 2:square thick
				if (allocatedType == 0)
				{
					_resultCode = ERROR_MISC_INVALID_OPERATION;
					_resultMsg = "dedup is only supported on thin type";
					// -1 is returned both when the dedup combination is rejected and when the
					// request fails. Callers must read _resultCode to tell these cases apart.
					return -1;
				}
			}


			try
			{
				String url = "/cgi-bin/disk/iscsi_lun_setting.cgi";
				String requestType = "prod=hero&func=add_lun";
				var profile = "128k";
				String subRequest = String.Format("LUNThinAllocation={0}&LUNName={1}" +
										  "&LUNCapacity={2}&poolID={3}&LUNSectorSize={4}" +
										  "&ssd_cache={5}&compression={6}&dedup={7}&profile={8}",
                                          allocatedType, name, capacity, poolId, sectorSize,
										  ((ssdCache == 1) ? "yes" : "no"), compress, dedupType, profile);

				using (HttpWebResponse response = GetResponseByPost(url, requestType, subRequest, timeout))
				{
					if (response == null)
					{
						_resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
						_resultMsg = "null response of request.";
						return -1;
					}

					using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
					{
						reader.ReadToFollowing("authPassed");
						String authPassed = reader.ReadString();


						if (!authPassed.Equals("1"))
						{
							if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
								return CreateBlockBasedLun(allocatedType, name, capacity,
									poolId, sectorSize, ssdCache, compress, dedup, timeout);
							return -1;
						}

						reader.ReadToFollowing("result");
						// The index is returned exactly as the device sent it, with _resultCode
						// set to 0.
						int index = int.Parse(reader.ReadString());

						_resultCode = 0;
						_resultMsg = "n/a";
						return index;
					}
				}
			}
			catch (Exception ex)
			{
				_log.Error(ex);
				_resultCode = ERROR_MISC_UNKNOWN;
				_resultMsg = "Unknown Error";
			}

			return -1;
		}

        /// <summary>
        /// Always sends sector size "512", whatever sectorSize holds. It also turns off SSD cache,
        /// compression and dedup, and uses target index 0, which adds no target parameter.
        /// </summary>
        public override NAS.StructCreateLun CreateBlockBasedLun(int lunAllocatedType, String lunName, int lunCapacity,
            String poolID, String sectorSize, int timeout = DEFAULT_TIMEOUT)
        {
            return CreateBlockBasedLun(lunAllocatedType, lunName, lunCapacity, poolID, "512", 0, 0, 0, "off", "128k", timeout);
        }

        /// <summary>
        /// Sends the same add_lun request as the public overload and can also attach the LUN to a
        /// target. The parsed index is stored in _nas.CreateLunResult as well as returned.
        /// </summary>
        private NAS.StructCreateLun CreateBlockBasedLun(int allocatedType, String name, int capacity, String poolID, String sectorSize, int targetIndex
			, int ssdCache, int compress, String dedupType, String profile, int timeout = DEFAULT_TIMEOUT)
		{
			try
			{
				String url = "/cgi-bin/disk/iscsi_lun_setting.cgi";

				String requestType = "prod=hero&func=add_lun";
				String subRequest = String.Format("LUNThinAllocation={0}&LUNName={1}" +
										  "&LUNCapacity={2}&poolID={3}&LUNSectorSize={4}" +
										  "&ssd_cache={5}&compression={6}&dedup={7}&profile={8}",
										allocatedType, name, capacity, poolID, sectorSize,
										((ssdCache == 1) ? "yes" : "no"), compress, dedupType, profile);
				// Target index 0 is treated as "no target", so the targetIndex field is left out
				// of the request.
				if (targetIndex != 0)
					subRequest += "&targetIndex=" + targetIndex.ToString();

				using (HttpWebResponse response = GetResponseByPost(url, requestType, subRequest, timeout))
				{
					if (response == null)
					{
						_resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
						_resultMsg = "null response of request.";
						return null;
					}

					using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
					{
						reader.ReadToFollowing("authPassed");
						String authPassed = reader.ReadString();

						if (!authPassed.Equals("1"))
						{
							if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
								return CreateBlockBasedLun(allocatedType, name, capacity, poolID, sectorSize, targetIndex, ssdCache, compress, dedupType, profile, timeout);
							return null;
						}
						NAS.StructCreateLun result = new NAS.StructCreateLun();

						reader.ReadToFollowing("result");
						result.lunIndex = int.Parse(reader.ReadString());

						_resultCode = 0;
						_resultMsg = "n/a";

						_nas.CreateLunResult = result;
						return _nas.CreateLunResult;
					}
				}
			}
			catch (Exception )
			{
				// The exception is discarded without logging; only the result fields record the
				// failure.
				_resultCode = ERROR_MISC_UNKNOWN;
				_resultMsg = "Unknown Error";
			}

			return null;
		}
		/// <summary>
		/// Validates that dedup is only combined with a non-thick allocation, converts the dedup
		/// flag to "on" or "off", and delegates with profile 128k.
		/// </summary>
		public override NAS.StructCreateLun CreateBlockBasedLunOnTarget(int lunAllocatedType, String lunName, int lunCapacity, String poolID, int targetIndex
			, int ssdCache, int compress, int dedup, int timeout = DEFAULT_TIMEOUT)
		{
			String dedupType = "off";

			if (dedup == 1)
			{
				dedupType = "on";

				// 0:thick, 1:thin, 2:square thick
				if (lunAllocatedType == 0)
				{
					_resultCode = ERROR_MISC_INVALID_OPERATION;
					_resultMsg = "dedup is only supported on thin type";
					return null;
				}
			}

			return CreateBlockBasedLunOnTarget(lunAllocatedType, lunName, lunCapacity, poolID, targetIndex, ssdCache, compress, dedupType, "128k", timeout);
		}

		/// <summary>
		/// Creates the LUN with a 512 sector size, then blocks in WaitLunMapped for up to about 600
		/// seconds. If creation fails or mapping never completes it returns null, and a LUN that
		/// was created but never mapped is not removed here.
		/// </summary>
		public override NAS.StructCreateLun CreateBlockBasedLunOnTarget(int lunAllocatedType, String lunName, int lunCapacity, String poolID, int targetIndex      
			, int ssdCache, int compress, String dedupType, String profile, int timeout = DEFAULT_TIMEOUT)
		{
			// When WaitLunMapped fails, its own code and message stay in the result fields.
			NAS.StructCreateLun createLunResult = CreateBlockBasedLun(lunAllocatedType, lunName, lunCapacity, poolID, "512", targetIndex, ssdCache, compress, dedupType, profile, timeout);

			if (createLunResult == null || !WaitLunMapped(createLunResult.lunIndex, DEFAULT_TIMEOUT))
			{
				return null;
			}

			_resultCode = 0;
			_resultMsg = "n/a";

			_nas.CreateLunResult = createLunResult;
			return _nas.CreateLunResult;
		}

        /// <summary>
        /// Fetches one LUN's details. The cache holds a single LUN, and a cached entry is returned
        /// only when its Index equals the requested one; each fetch replaces it.
        /// </summary>
        public override NAS.StructLunInfo GetLunInfo(int lunIndex, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
		{
			if (cacheUsed && _nas.LunInfo != null && _nas.LunInfo.Index == lunIndex)
				return _nas.LunInfo;

			try
			{
				String url = "/cgi-bin/disk/iscsi_portal_setting.cgi";
				String requestType = "prod=hero&func=extra_get";
				String subReqXml = "lun_info=1&lunID=" + lunIndex.ToString();

				using (HttpWebResponse response = GetResponseByPost(
					url, requestType, subReqXml, timeout))
				{
					if (response == null)
					{
						_resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
						_resultMsg = "null response of request.";
						return null;
					}

					using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
					{
						reader.ReadToFollowing("authPassed");
						String authPassed = reader.ReadString();

						if (!authPassed.Equals("1"))
						{
							if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
								return GetLunInfo(lunIndex, cacheUsed, timeout);

							return null;
						}

						// A reply without a LUNInfo element is reported as
						// ERROR_ISCSI_LUN_NOT_FOUND rather than as a parse error.
						if (!reader.ReadToFollowing("LUNInfo"))
						{
							_resultCode = ERROR_ISCSI_LUN_NOT_FOUND;
							_resultMsg = "LUN: " + lunIndex.ToString() + " is not found.";
							return null;
						}

						// StructLunInfo builds itself from the LUNInfo subtree, so the fields it
						// can fill depend on that constructor.
						_nas.LunInfo = new NAS.StructLunInfo(reader.ReadSubtree());
						_resultCode = 0;
						_resultMsg = "n/a";
						return _nas.LunInfo;
					}
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex);
				_resultCode = ERROR_MISC_UNKNOWN;
				_resultMsg = "Unknow Error";
			}
			return null;
		}

        /// <summary>
        /// Fetches one target's details into a dictionary cache keyed by target index. The
        /// dictionary is created on first use. A cached entry is returned only when cacheUsed is
        /// true and its Iqn is not null; otherwise the target is fetched again and the entry
        /// overwritten.
        /// </summary>
        public override NAS.StructTargetInfo GetTargetInfo(int targetIndex, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
		{
			if (_nas.TargetInfo == null)
			{
                _nas.TargetInfo = new Dictionary<int, NAS.StructTargetInfo>();
			}
			else if (cacheUsed && _nas.TargetInfo.ContainsKey(targetIndex))
			{
                var t = _nas.TargetInfo[targetIndex];
				if (t.Iqn != null)
					return t;	// _tgtInfo always change. Need to use cached value if the iqn is not empty. 
			}


			try
			{
				String url = "/cgi-bin/disk/iscsi_portal_setting.cgi";
				String requestType = "prod=hero&func=extra_get";
				String subReqXml = "targetInfo=1&targetIndex=" + targetIndex.ToString();
				using (HttpWebResponse response = GetResponseByPost(
					url, requestType, subReqXml, timeout))
				{
					if (response == null)
					{
						_resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
						_resultMsg = "null response of request.";
						return null;
					}

					using (var xmlReader = XmlReader.Create(response.GetResponseStream()))
					{
						xmlReader.ReadToFollowing("authPassed");
						var authPassed = xmlReader.ReadString();

						if (!authPassed.Equals("1"))
						{
							if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
								return GetTargetInfo(targetIndex, cacheUsed, timeout);

							return null;
						}

						// Only the first row under targetInfo is parsed, so one target per request
						// is expected.
						xmlReader.ReadToFollowing("targetInfo");
						xmlReader.ReadToFollowing("row");
						_nas.TargetInfo[targetIndex] = new NAS.StructTargetInfo(xmlReader.ReadSubtree());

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
				// On InvalidOperationException the method returns the previously cached entry if
				// there is one, even one whose Iqn is null, and the result fields still report the
				// failure.
				return _nas.TargetInfo.ContainsKey(targetIndex) ? _nas.TargetInfo[targetIndex] : null;
			}
			catch (Exception ex)
			{
                _log.Error(ex.ToString());
				_resultCode = ERROR_MISC_UNKNOWN;
				// The message holds the full exception text here, not a fixed phrase.
				_resultMsg = ex.ToString();
			}
			return null;
		}

		/// <summary>
		/// Removes one initiator IQN from a target's access list. Both IQNs are inserted without
		/// URL encoding, and success requires the result to be exactly "0".
		/// </summary>
		public override bool DeleteIscsiAcl(String targetIQN, String initiatorIQN, int timeout = DEFAULT_TIMEOUT)
		{
			try
			{
				String url = "/cgi-bin/disk/iscsi_target_setting.cgi";
				String requestType = "prod=hero&func=remove_init";
				String subReqXml = String.Format("targetIQN={0}&initiatorIQN={1}", targetIQN, initiatorIQN);

				using (HttpWebResponse response = GetResponseByPost(
					url, requestType, subReqXml, timeout))
				{
					if (response == null)
					{
						_resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
						_resultMsg = "null response of request.";
						return false;
					}

					using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
					{
						reader.ReadToFollowing("authPassed");
						String authPassed = reader.ReadString();

						if (!authPassed.Equals("1"))
						{
							if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
								return DeleteIscsiAcl(targetIQN, initiatorIQN, timeout);

							return false;
						}

						reader.ReadToFollowing("result");
						String result = reader.ReadString();
						if (!result.Equals("0"))
						{
							_resultCode = ERROR_ISCSI_DELETE_ACL;
							_resultMsg = "delete the iSCSI ACL failed!!";
							return false;
						}

						_resultCode = 0;
						_resultMsg = "success to delete iSCSI the ACL!";
						return true;
					}
				}
			}
			catch (Exception ex)
			{
				Console.Write(ex);
				_resultCode = ERROR_MISC_UNKNOWN;
				_resultMsg = "unknow error";
			}
			return false;
		}

		/* edit target status */
		public override void EditIscsiTargetStatus(String targetAlias, String targetName, int targetIndex,
			bool targetEnable, int timeout = DEFAULT_TIMEOUT)
		{
			// Enables or disables a target by sending its alias, name and index together with the
			// new status.
			try
			{
				String url = "/cgi-bin/disk/iscsi_target_setting.cgi";
				String requestType = "prod=hero&func=edit_target";
				// An enabled target is sent status 0 and a disabled one -1. Header and data
				// digests are always requested as 1.
				String subReqXml = String.Format(
					"bTargetDataDigest=1&bTargetHeaderDigest=1&targetAlias={0}&targetIndex={1}&targetName={2}&targetStatus={3}",
					targetAlias, targetIndex, targetName, (targetEnable ? 0 : -1));

				using (HttpWebResponse response = GetResponseByPost(
					url, requestType, subReqXml, timeout))
				{
					if (response == null)
					{
						_resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
						_resultMsg = "null response of request.";
						return;
					}

					using (var xmlReader = XmlReader.Create(response.GetResponseStream()))
					{
						xmlReader.ReadToFollowing("authPassed");
						String authPassed = xmlReader.ReadString();

						if (!authPassed.Equals("1"))
						{
							if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
								EditIscsiTargetStatus(
									targetAlias, targetName,
									targetIndex, targetEnable, timeout);
							return;
						}

						xmlReader.ReadToFollowing("result");
						var ret = int.Parse(xmlReader.ReadString());
						// Success requires the reply to echo the target index. For example,
						// targetIndex 3 succeeds only when result is 3; a result of 0 for that
						// target fails.
						if (ret != targetIndex || ret < 0)
						{
							_resultCode = ERROR_ISCSI_EDIT_TAREGT_STATUS;
							_resultMsg = "Edit iscsi target status fail";
							return;
						}
						_resultCode = 0;
						_resultMsg = "n/a";
						return;
					}
				}
			}
			catch (Exception ex)
			{
                _log.Error(ex.ToString());
				_resultCode = ERROR_MISC;
				_resultMsg = "Unknown Error";
			}
		}

		/* edit lun status */
		public override void EditIscsiLunStatus(int lunIndex, int targetIndex, bool lunEnable, int timeout = DEFAULT_TIMEOUT)
		{
			// Enables or disables one LUN on a target, sending LUNEnable as 1 or 0. The result
			// must be exactly 0.
			try
			{
				var lunEnableValue = lunEnable ? 1 : 0;
				String url = "/cgi-bin/disk/iscsi_target_setting.cgi";
				String requestType = "prod=hero&func=edit_lun";
				String subReqXml = string.Format("LUNIndex={0}&targetIndex={1}&LUNEnable={2}", lunIndex, targetIndex, lunEnableValue);
				using (HttpWebResponse response = GetResponseByPost(
					url, requestType, subReqXml, timeout))
				{
					if (response == null)
					{
						_resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
						_resultMsg = "null response of request.";
						return;
					}

					using (var xmlReader = XmlReader.Create(response.GetResponseStream()))
					{
						xmlReader.ReadToFollowing("authPassed");
						var authPassed = xmlReader.ReadString();

						if (!authPassed.Equals("1"))
						{
							if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
								EditIscsiLunStatus(lunIndex, targetIndex, lunEnable, timeout);
							return;
						}

						xmlReader.ReadToFollowing("result");
						var ret = int.Parse(xmlReader.ReadString());
						if (ret != 0)
						{
							_resultCode = ERROR_ISCSI_EDIT_LUN_STATUS;
							_resultMsg = "Edit iscsi lun status fail";
							return;
						}
						_resultCode = 0;
						_resultMsg = "n/a";
						return;
					}
				}
			}
			catch (Exception ex)
			{
                _log.Error(ex.ToString());
				_resultCode = ERROR_MISC;
				_resultMsg = "Unknown Error";
			}
		}

        /// <summary>
        /// Attaches an existing LUN to a target. The parsed result becomes lunNumber without a sign
        /// check and is cached in _nas.MapLuntoTargetResult.
        /// </summary>
        public override NAS.StructMapLuntoTarget MapLuntoTarget(int lunIndex, int targetIndex, int timeout = DEFAULT_TIMEOUT)
		{
			try
			{
				String url = "/cgi-bin/disk/iscsi_target_setting.cgi";
				String requestType = "prod=hero&func=add_lun";
				String subReqXml = String.Format("LUNIndex={0}&targetIndex={1}", lunIndex, targetIndex);

				using (HttpWebResponse response = GetResponseByPost(
					url, requestType, subReqXml, timeout))
				{
					if (response == null)
					{
						_resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
						_resultMsg = "null response of request.";
						return null;
					}

					using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
					{
						reader.ReadToFollowing("authPassed");
						String authPassed = reader.ReadString();

						if (!authPassed.Equals("1"))
						{
							if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
								return MapLuntoTarget(lunIndex, targetIndex, DEFAULT_TIMEOUT);

							return null;
						}

						NAS.StructMapLuntoTarget result = new NAS.StructMapLuntoTarget();
						reader.ReadToFollowing("result");
						result.lunNumber = int.Parse(reader.ReadString());
						
						_resultCode = 0;
						_resultMsg = "n/a";

						_nas.MapLuntoTargetResult = result;
						return _nas.MapLuntoTargetResult;
					}
				}
			}
			catch (Exception ex)
			{
				Console.Write(ex);
				_resultCode = ERROR_MISC_UNKNOWN;
				_resultMsg = "Unknow Error";
			}
			return null;
		}

		/// <summary>
		/// Detaches a LUN from a target through the target-setting CGI. This is different from
		/// DeleteIscsiLun, which removes the LUN through the LUN-setting CGI.
		/// </summary>
		public override void UnmapLunFromTarget(int lunIndex, int targetIndex, int timeout = DEFAULT_TIMEOUT)
		{
			try
			{
				String url = "/cgi-bin/disk/iscsi_target_setting.cgi";
				String requestType = "prod=hero&func=remove_lun";
				String subReqXml = String.Format("LUNIndex={0}&targetIndex={1}", lunIndex, targetIndex);

				using (HttpWebResponse response = GetResponseByPost(
					url, requestType, subReqXml, timeout))
				{
					if (response == null)
					{
						_resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
						_resultMsg = "null response of request.";
						return;
					}

					using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
					{
						reader.ReadToFollowing("authPassed");
						String authPassed = reader.ReadString();

						if (!authPassed.Equals("1"))
						{
							if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
								UnmapLunFromTarget(lunIndex, targetIndex, DEFAULT_TIMEOUT);

							return;
						}

						reader.ReadToFollowing("result");
						var ret = int.Parse(reader.ReadString());
						if (ret != 0)
						{
							_resultCode = ERROR_ISCSI_UNMAP_LUN;
							// The code is ERROR_ISCSI_UNMAP_LUN while the text reuses the
							// status-edit wording, so callers should rely on the code.
							_resultMsg = "Edit iscsi lun status fail";
							return;
						}
						_resultCode = 0;
						_resultMsg = "n/a";
						return;
					}
				}
			}
			catch (Exception ex)
			{
                _log.Error(ex.ToString());
				_resultCode = ERROR_MISC;
				_resultMsg = "Unknown Error";
			}
			return;
		}

		/// <summary>
		/// Updates CHAP settings for an initiator on a target that is named by IQN. The target
		/// index is looked up from a fresh target list, then EditInit is called with that index.
		/// </summary>
		public override void EditTargetInit(String targetIqn, String initIqn,
			int chap, String chapName, String chapSecret,
			int mChap, String mChapName, String mChapSecret, int timeout = DEFAULT_TIMEOUT)
		{
			int targetIndex = -1;
			// cacheUsed false forces a new request and also replaces _nas.TargetList. A null list
			// counts as empty, which leads to the target-not-found branch.
			foreach (var target in GetTargetList(false) ?? new List<NAS.StructTargetSummary>())
			{
				// The IQN comparison is ordinal and case-sensitive, and the first match wins.
				if (target.targetIqn.Equals(targetIqn))
				{
					targetIndex = target.targetIndex;
					break;
				}
			}

			if (targetIndex == -1)
			{
				_resultCode = ERROR_ISCSI_ADD_INIT_IQN;
				_resultMsg = "Fail to find the target. Details: " + _resultMsg;
				return;
			}

			try
			{
				if (!EditInit(targetIndex, initIqn,
					chap, chapName, chapSecret,
					mChap, mChapName, mChapSecret,
					timeout))
				{
					// Edit failures report ERROR_ISCSI_ADD_INIT_IQN, the same code used when
					// adding an initiator.
					_resultCode = ERROR_ISCSI_ADD_INIT_IQN;
					_resultMsg = "Fail to edit the initiator IQN. Details: " + _resultMsg;
					return;
				}

				_resultCode = 0;
				_resultMsg = "n/a";
				return;
			}
			catch (Exception ex)
			{
				Console.Write(ex);
				_resultCode = ERROR_MISC_UNKNOWN;
				_resultMsg = "Unknow Error";
			}
			return;
		}

        /// <summary>
        /// Reads the portal settings and the volume list from one reply. The reads are sequential,
        /// so the reply must list the service flag, port, iSNS flag, IQN prefix, IQN postfix and
        /// VolumeList in that order.
        /// </summary>
        public override NAS.StructIscsiPortalInfo GetIscsiPortalInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
		{
			//check cache
			if (cacheUsed && _nas.IscsiPortalInfo != null)
				return _nas.IscsiPortalInfo;

			try
			{
				String url = "/cgi-bin/disk/iscsi_portal_setting.cgi";
				String requestType = "prod=hero&func=extra_get";
				String subReqXml = "iSCSI_portal=1";

				using (HttpWebResponse response = GetResponseByPost(url, requestType, subReqXml, timeout))
				{
					if (response == null)
					{
						_resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
						_resultMsg = "null response of request.";
						return null;
					}

					using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
					{
						reader.ReadToFollowing("authPassed");
						String authPassed = reader.ReadString();

						if (!authPassed.Equals("1"))
						{
							if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
								return GetIscsiPortalInfo(cacheUsed, timeout);

							return null;
						}

						NAS.StructIscsiPortalInfo portalInfo = new NAS.StructIscsiPortalInfo();
                
						reader.ReadToFollowing("bServiceEnable");
						portalInfo.bServiceEnable = NasCGI.ConvertBoolString(reader.ReadString());
						reader.ReadToFollowing("servicePort");
						portalInfo.servicePort = int.Parse(reader.ReadString());
						reader.ReadToFollowing("bISNSEnable");
						portalInfo.bISNSEnable = NasCGI.ConvertBoolString(reader.ReadString());
						// ISNSIP is only read when iSNS is enabled, so it stays at its default
						// value otherwise.
						if (portalInfo.bISNSEnable)
						{
							reader.ReadToFollowing("ISNSIP");
							portalInfo.ISNSIP = reader.ReadString();
						}

						reader.ReadToFollowing("targetIQNPrefix");
						portalInfo.targetIQNPrefix = reader.ReadString();
						reader.ReadToFollowing("targetIQNPostfix");
						portalInfo.targetIQNPostfix = reader.ReadString();

						reader.ReadToFollowing("VolumeList");
						// Only volumeInfo elements inside VolumeList are read; each one must list
						// vol_no, volumeName, volumePath and volumeSize in that order.
						var subIReader = reader.ReadSubtree();
						var volList = new List<NAS.StructVolInfo>();
						while (subIReader.ReadToFollowing("volumeInfo"))
						{
							var vol = new NAS.StructVolInfo();
							subIReader.ReadToFollowing("vol_no");
							vol.volNo = int.Parse(subIReader.ReadString());
							subIReader.ReadToFollowing("volumeName");
							vol.volName = subIReader.ReadString();
							subIReader.ReadToFollowing("volumePath");
							vol.volPath = subIReader.ReadString();
							subIReader.ReadToFollowing("volumeSize");
							vol.volSize = NasCGI.FormatToByte(subIReader.ReadString());

							volList.Add(vol);
						}
						subIReader.Close();
						portalInfo.volList = volList;

						_resultCode = 0;
						_resultMsg = "n/a";
						_nas.IscsiPortalInfo = portalInfo;
						return _nas.IscsiPortalInfo;
					}
				}
			}
			catch (Exception ex)
			{
                _log.Error(ex.ToString());
				Console.Write(ex);
				_resultCode = ERROR_MISC_UNKNOWN;
				_resultMsg = "Unknow Error";
			}
			return null;
		}

        /// <summary>
        /// Lists targets together with their LUN indexes from the get_all reply. Target fields are
        /// read in the same fixed sibling order as in GetTargetList, and the result replaces
        /// _nas.TargetListWithLunIDList.
        /// </summary>
        public override List<NAS.StructTargetWithLunIDListSummary> GetTargetListWithLunIDList(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
		{
			//check cache
			if (cacheUsed && _nas.TargetListWithLunIDList != null)
				return _nas.TargetListWithLunIDList;

			try
			{
				String url = "/cgi-bin/disk/iscsi_portal_setting.cgi";
                String requestType = "prod=hero&func=get_all";
				String subReqXml = "";


				using (HttpWebResponse response = GetResponseByPost(url,
					requestType, subReqXml, timeout))
				{
					if (response == null)
					{
						_resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
						_resultMsg = "null response of request.";
						return null;
					}

					using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
					{
						reader.ReadToFollowing("authPassed");
						String authPassed = reader.ReadString();

						if (!authPassed.Equals("1"))
						{
							if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
								return GetTargetListWithLunIDList(cacheUsed, timeout);

							return null;
						}
                

						var targets = new List<NAS.StructTargetWithLunIDListSummary>();

						reader.ReadToFollowing("iSCSITargetList");
						var subIRead = reader.ReadSubtree();
						while (subIRead.ReadToFollowing("targetInfo"))
						{
							var target = new NAS.StructTargetWithLunIDListSummary();
							subIRead.ReadToDescendant("targetIndex");
							target.target.targetIndex = int.Parse(subIRead.ReadString());
							subIRead.ReadToNextSibling("targetName");
							target.target.targetName = subIRead.ReadString();
							subIRead.ReadToNextSibling("targetIQN");
							target.target.targetIqn = subIRead.ReadString();
							target.target.activeSCA = 1;
							target.target.targetIqn_scb = "";
							target.target.activeSCB = 0;
							subIRead.ReadToNextSibling("targetAlias");
							target.target.targetAlias = subIRead.ReadString();
							subIRead.ReadToNextSibling("targetStatus");
							target.target.targetStatus = int.Parse(subIRead.ReadString());
							target.target.targetOwner = "";
							
							// LUN indexes are kept as strings. A target without a targetLUNList
							// gets an empty list rather than null.
							List<string> lunList = new List<string>();

							if (subIRead.ReadToNextSibling("targetLUNList"))
							{
								var subIRead_LunList = reader.ReadSubtree();

								while (subIRead_LunList.ReadToFollowing("LUNIndex"))
								{
									var lun = subIRead_LunList.ReadString();
									lunList.Add(lun);
								}
							}
							
							target.lunIDList = lunList;
							targets.Add(target);
						}
						subIRead.Close();

						_resultCode = 0;
						_resultMsg = "n/a";
						_nas.TargetListWithLunIDList = targets;

						return _nas.TargetListWithLunIDList;
					}
				}
			}
			catch (Exception ex)
			{
				Console.Write(ex);
				_resultCode = ERROR_MISC_UNKNOWN;
				_resultMsg = "Unknow Error";
			}
			return null;
		}

        /// <summary>
        /// Lists all LUNs, building each entry from its own LUNInfo subtree, and replaces
        /// _nas.LunList. AddLunFcAcl relies on that field after calling this.
        /// </summary>
        public override List<NAS.StructLunInfo> GetLunList(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
		{
			//check cache
			if (cacheUsed && _nas.LunList != null)
				return _nas.LunList;

			try
			{
				String url = "/cgi-bin/disk/iscsi_portal_setting.cgi";
				String requestType = "prod=hero&func=extra_get";
				String subReqXml = "lunList=1";

				using (HttpWebResponse response = GetResponseByPost(url, requestType, subReqXml, timeout))
				{
					if (response == null)
					{
						_resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
						_resultMsg = "null response of request.";
						return null;
					}

					using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
					{
						reader.ReadToFollowing("authPassed");
						String authPassed = reader.ReadString();

						if (!authPassed.Equals("1"))
						{
							if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
								return GetLunList(cacheUsed, timeout);

							return null;
						}

						var luns = new List<NAS.StructLunInfo>();
						reader.ReadToFollowing("iSCSILUNList");
						using (XmlReader subIReader = reader.ReadSubtree())
						{
							while (subIReader.ReadToFollowing("LUNInfo"))
							{
								luns.Add(new NAS.StructLunInfo(subIReader.ReadSubtree()));
							}
						}

						_resultCode = 0;
						_resultMsg = "n/a";
						_nas.LunList = luns;

						return _nas.LunList;
					}
				}
			}
			catch (Exception ex)
			{
				Console.Write(ex);
				_resultCode = ERROR_MISC_UNKNOWN;
				_resultMsg = "Unknow Error";
			}
			return null;
		}
        /// <summary>
        /// Parses the single get_all reply into portal settings, targets with their connections,
        /// ACLs and LUN indexes, and all LUNs, then caches the result. ReadToNextSibling requires
        /// iSCSIPortal, iSCSITargetList and iSCSILUNList to be siblings of the current node, in
        /// that order.
        /// </summary>
        public override NAS.StructIscsiAllInfo GetIscsiAllInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
		{
			//check cache
			if (cacheUsed && _nas.IscsiAllInfo != null)
				return _nas.IscsiAllInfo;

			try
			{
				String url = "/cgi-bin/disk/iscsi_portal_setting.cgi";
				String requestType = "prod=hero&func=get_all";
				String subReqXml = "";


				using (HttpWebResponse response = GetResponseByPost(url,
					requestType, subReqXml, timeout))
				{
					if (response == null)
					{
						_resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
						_resultMsg = "null response of request.";
						return null;
					}

					using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
					{
						reader.ReadToFollowing("authPassed");
						String authPassed = reader.ReadString();

						if (!authPassed.Equals("1"))
						{
							if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
								return GetIscsiAllInfo(cacheUsed, timeout);

							return null;
						}
                
						var allInfo = new NAS.StructIscsiAllInfo();
              

						// The reader still sits on the authPassed content, so the portal section
						// is looked for among its following siblings.
						reader.ReadToNextSibling("iSCSIPortal");
						var portalInfo = new NAS.StructIscsiPortalInfo();
						using (XmlReader subReader = reader.ReadSubtree())
						{
							subReader.ReadToFollowing("bServiceEnable");
							portalInfo.bServiceEnable = NasCGI.ConvertBoolString(subReader.ReadString());
							subReader.ReadToFollowing("servicePort");
							portalInfo.servicePort = int.Parse(subReader.ReadString());
							subReader.ReadToFollowing("bISNSEnable");
							portalInfo.bISNSEnable = NasCGI.ConvertBoolString(subReader.ReadString());
							if (portalInfo.bISNSEnable)
							{
								subReader.ReadToFollowing("ISNSIP");
								portalInfo.ISNSIP = subReader.ReadString();
							}

							subReader.ReadToFollowing("targetIQNPrefix");
							portalInfo.targetIQNPrefix = subReader.ReadString();
							subReader.ReadToFollowing("targetIQNPostfix");
							portalInfo.targetIQNPostfix = subReader.ReadString();

							subReader.ReadToFollowing("VolumeList");
							using (XmlReader subIReader = subReader.ReadSubtree())
							{
								var volList = new List<NAS.StructVolInfo>();
								while (subIReader.ReadToFollowing("volumeInfo"))
								{
									var vol = new NAS.StructVolInfo();
									subIReader.ReadToFollowing("vol_no");
									vol.volNo = int.Parse(subIReader.ReadString());
									subIReader.ReadToFollowing("volumeName");
									vol.volName = subIReader.ReadString();
									subIReader.ReadToFollowing("volumePath");
									vol.volPath = subIReader.ReadString();
									subIReader.ReadToFollowing("volumeSize");
									vol.volSize = NasCGI.FormatToByte(subIReader.ReadString());

									volList.Add(vol);
								}
								portalInfo.volList = volList;
							}
						}
                
						allInfo.iscsiPortalInfo = portalInfo;

						reader.ReadToNextSibling("iSCSITargetList");
						var targetSummaries = new List<NAS.StructTargetWithLunIDListSummary>();
						using (XmlReader subIReader = reader.ReadSubtree())
						{
							while (subIReader.ReadToFollowing("targetInfo"))
							{
								// Each target is read through its own subtree and a name switch,
								// so its child elements can appear in any order, unlike in
								// GetTargetList.
								using (var subItarget = subIReader.ReadSubtree())
								{
									var targetSummary = new NAS.StructTargetWithLunIDListSummary();
								
									List<NAS.StructIscsiConnectHost>	connectHosts = new List<NAS.StructIscsiConnectHost>();
									List<string> lunList = new List<string>();

									while (subItarget.Read())
										if (subItarget.NodeType == XmlNodeType.Element)
										{
											string n = subItarget.Name;
											switch (n)
											{
												case "targetIndex":
													targetSummary.target.targetIndex = int.Parse(subItarget.ReadString());
													break;
												case "targetName":
													targetSummary.target.targetName = subItarget.ReadString();
													break;
												case "targetIQN":
													targetSummary.target.targetIqn = subItarget.ReadString();
													break;
												case "targetAlias":
													targetSummary.target.targetAlias = subItarget.ReadString();
													break;
												case "targetStatus":
													targetSummary.target.targetStatus = int.Parse(subItarget.ReadString());
													break;
												case "initiatorConnList":
													// Each initiatorConnInfo must list initiatorIQN
													// before IP, because IP is located with a sibling
													// search.
													using (var subTargetInitiatorList = subItarget.ReadSubtree())
													while (subTargetInitiatorList.ReadToFollowing("initiatorConnInfo"))
													{
														var connect_host = new NAS.StructIscsiConnectHost();
														subTargetInitiatorList.ReadToDescendant("initiatorIQN");
														connect_host.Iqn = subTargetInitiatorList.ReadString();
														subTargetInitiatorList.ReadToNextSibling("IP");
														connect_host.Ip = subTargetInitiatorList.ReadString();
														connectHosts.Add(connect_host);
													}
													break;
												case "targetInitList":
													using (var subTargetInitiatorList = subItarget.ReadSubtree())
													while (subTargetInitiatorList.ReadToFollowing("initiatorIQN"))
													{
														// ReadElementContentAsString moves past the element,
														// which lets the next ReadToFollowing find the next
														// IQN. The IQNs are added to the acl list the target
														// structure already holds.
														targetSummary.target.acl.Add(subTargetInitiatorList.ReadElementContentAsString());
													}
													break;
												case "targetLUNList":
													using (var subTargetInitiatorList = subItarget.ReadSubtree())
													while (subTargetInitiatorList.ReadToFollowing("LUNIndex"))
													{
														var lun = subTargetInitiatorList.ReadString();
														lunList.Add(lun);
													}
													break;
												default:
													break;
											}
										}

									// The second-controller fields and the owner are constants, as
									// in GetTargetList.
									targetSummary.target.activeSCA = 1;
									targetSummary.target.targetIqn_scb = "";
									targetSummary.target.activeSCB = 0;
									targetSummary.ConnectedHostList = connectHosts;
									targetSummary.lunIDList = lunList;
									targetSummary.target.targetOwner = "";
									targetSummaries.Add(targetSummary);
								}
							}
						}
						allInfo.targetInfoList = targetSummaries;

						reader.ReadToNextSibling("iSCSILUNList");
						var luns = new List<NAS.StructLunInfo>();
						using (XmlReader subIReader = reader.ReadSubtree())
						{
							while (subIReader.ReadToFollowing("LUNInfo"))
							{
								luns.Add(new NAS.StructLunInfo(subIReader.ReadSubtree()));
							}
						}
						allInfo.lunInfoList = luns;

						_nas.IscsiAllInfo = allInfo;
						_resultCode = 0;
						_resultMsg = "n/a";
						return _nas.IscsiAllInfo;
					}
				}
			}
			catch (Exception ex)
			{
				// Failures are not logged; the full exception text goes into _resultMsg.
				_resultCode = ERROR_MISC_UNKNOWN;
				_resultMsg = ex.ToString();
			}
			return null;
		}
        
		/* Enable iSCSI and FC service */
		public override bool EnableIscsiAndFc(int timeout = DEFAULT_TIMEOUT)
		{
			// Turns on the iSCSI service on port 3260 and keeps the current iSNS setting and
			// address taken from the portal info. Success depends only on authPassed, because no
			// result element is read.
			try
			{
                NAS.StructIscsiPortalInfo portalInfo = GetIscsiPortalInfo(true, DEFAULT_TIMEOUT);
				// This reads _nas.IscsiPortalInfo, which the call above has just filled or
				// confirmed. If that call returns null, the dereference throws and the request is
				// never sent.
				String iSNSEnable = (_nas.IscsiPortalInfo.bISNSEnable) ? "1" : "0";
				String ISNSIP = portalInfo.ISNSIP;

				String url = "/cgi-bin/disk/iscsi_portal_setting.cgi";
				String requestType = "prod=hero&func=set";
				// The port is always 3260, so a different port in the current settings is
				// replaced. A null ISNSIP formats as an empty value.
				String subReqXml = String.Format(				
					"servicePort=3260&bServiceEnable=1&biSNSEnable={0}&ISNSIP={1}",
                    iSNSEnable, ISNSIP);

				using (HttpWebResponse response = GetResponseByPost(url,
					requestType, subReqXml, timeout))
				{
					if (response == null)
					{
						_resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
						_resultMsg = "null response of request.";
						return false;
					}

					using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
					{
						reader.ReadToFollowing("authPassed");
						String authPassed = reader.ReadString();

						if (!authPassed.Equals("1"))
						{
							if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
								return EnableIscsiAndFc(timeout);

							return false;
						}

						_resultCode = 0;
						_resultMsg = "success to enable iSCSI service!";
						return true;
					}
				}
			}
			catch (Exception ex)
			{
				Console.Write(ex);
				_resultCode = ERROR_MISC_UNKNOWN;
				// An exception message containing "No Http Response" is reported as "Request
				// timeout"; any other exception as an unknown error.
				if(ex.Message.IndexOf("No Http Response")>=0)
					_resultMsg = "Request timeout";
				else 
					_resultMsg = "Unknow Error";
			}
			return false;
		}
		/// <summary>
		/// Reads model, firmware, host and serial details by sequential search. The reply must list
		/// internalModelName, displayModelName, storage_v2, is_zfs, firmware/version, build,
		/// hostname, eth_mac1 and serial_number in that order. The device is always described as a
		/// single node with one controller.
		/// </summary>
		public override NAS.StructSystemInfo GetSystemInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
		{
			//check cache
			if (cacheUsed && _nas.SystemInfo != null)
				return _nas.SystemInfo;

			try
			{
				String url = "/cgi-bin/management/manaRequest.cgi";
				String requestType = "subfunc=sysinfo";
				String subReqXml = "";

				using (HttpWebResponse response = GetResponseByPost(url, requestType, subReqXml, timeout))
				{
					if (response == null)
					{
						_resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
						_resultMsg = "null response of request.";
						return null;
					}

					using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
					{
						reader.ReadToFollowing("authPassed");
						String authPassed = reader.ReadString();

						if (!authPassed.Equals("1"))
						{
							if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
								return GetSystemInfo(cacheUsed, timeout);

							return null;
						}

						NAS.StructSystemInfo Info = new NAS.StructSystemInfo();
						reader.ReadToFollowing("internalModelName");
						Info.internalModelName = reader.ReadString();
						reader.ReadToFollowing("displayModelName");
						Info.modelName = reader.ReadString();
						reader.ReadToFollowing("storage_v2");
						Info.isStorageV2 = NasCGI.ConvertBoolString(reader.ReadString());
						reader.ReadToFollowing("is_zfs");
						Info.isZfs = NasCGI.ConvertBoolString(reader.ReadString());
						Info.nodeCount = 1;
						reader.ReadToFollowing("firmware");
						reader.ReadToFollowing("version");
						Info.fwVersion = reader.ReadString();
						// GetModelType makes its own request, so it does not move this reader,
						// which continues with build next.
						Info.fwType = GetModelType(Info.internalModelName.ToUpper(), DEFAULT_TIMEOUT);
						reader.ReadToFollowing("build");
						Info.fwBuild = reader.ReadString();
						Info.controllers = new List<NAS.StructController>();
						var controller = new NAS.StructController();
						reader.ReadToFollowing("hostname");
						Info.hostName = reader.ReadString();
						controller.ctlName = Info.hostName;
						reader.ReadToFollowing("eth_mac1");
						var mac = reader.ReadString();
						reader.ReadToFollowing("serial_number");
						Info.serialNumber = reader.ReadString();
						controller.ctlSerialNumber = Info.serialNumber;
						// When the serial number is empty or "--", the controller's serial number
						// and id fall back to the eth_mac1 value.
						if (controller.ctlSerialNumber.Length == 0 || controller.ctlSerialNumber == "--")
							controller.ctlSerialNumber = mac;
						controller.controllerId = controller.ctlSerialNumber;

						Info.controllers.Add(controller);

						Info.sharePathPrefix = "/";

						try
						{
							NAS.StructBasicInfo basicInfo = GetBasicInfo(
								false, DEFAULT_TIMEOUT);

							// The digest is the Base64 of MD5 over suid followed by the serial
							// number. Encoding.Default depends on the platform, so non-ASCII input
							// can hash differently on different hosts.
							StringBuilder digest = new StringBuilder();
							digest.Append(basicInfo.suid);
							digest.Append(Info.serialNumber);

							Byte[] inputBytes = System.Text.Encoding.Default.GetBytes(digest.ToString());
							var md5 = MD5.Create();
							byte[] hashed = md5.ComputeHash(inputBytes);
							Info.digest = Convert.ToBase64String(hashed);
						}
						catch (Exception ex)
						{
							// A digest failure is not fatal: this message is overwritten with
							// "n/a" just below, and Info.digest stays unset.
							_resultMsg = ex.ToString();
						}

						_resultCode = 0;
						_resultMsg = "n/a";

						_nas.SystemInfo = Info;
						return _nas.SystemInfo;
					}
				}
			}
			catch (Exception ex)
			{
				Console.Write(ex);
				_resultCode = ERROR_MISC_UNKNOWN;
				_resultMsg = ex.ToString();
			}
			return null;
		}
		/// <summary>
		/// Only the target name and timeout are passed on; controllerName and clusterEnabled do not
		/// reach the request.
		/// </summary>
		public override int AddTarget(String targetName, String controllerName,
			int clusterEnabled, int timeout = DEFAULT_TIMEOUT)
		{
			return AddTarget(targetName, timeout);
		}

		/// <summary>
		/// Deletes a target by index after rejecting negative values. Success requires the result
		/// to be exactly "0".
		/// </summary>
		public override bool DeleteTarget(int targetIndex, int timeout = DEFAULT_TIMEOUT)
		{
			if (targetIndex < 0)
			{
				_resultCode = ERROR_MISC_INVALID_OPERATION;
				_resultMsg = "targetIndex error: " + targetIndex.ToString();
				return false;
			}

			try
			{
				String url = "/cgi-bin/disk/iscsi_target_setting.cgi";
				String requestType = "prod=hero&func=remove_target";
				String subReqXml = "targetIndex=" + targetIndex.ToString();

				using (HttpWebResponse response = GetResponseByPost(
					url, requestType, subReqXml, timeout))
				{
					if (response == null)
					{
						_resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
						_resultMsg = "null response of request.";
						return false;
					}

					using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
					{
						reader.ReadToFollowing("authPassed");
						String authPassed = reader.ReadString();

						if (!authPassed.Equals("1"))
						{
							if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
								return DeleteTarget(targetIndex, DEFAULT_TIMEOUT);

							return false;
						}

						reader.ReadToFollowing("result");
						String result = reader.ReadString();
						if (!result.Equals("0"))
						{
							_resultCode = ERROR_ISCSI_DELETE_TARGET;
							_resultMsg = "delete target failed!!";
							return false;
						}

						_resultCode = 0;
						_resultMsg = "success to delete the target!";
						return true;
					}
				}
			}
			catch (Exception ex)
			{
				Console.Write(ex);
				_resultCode = ERROR_MISC_UNKNOWN;
				_resultMsg = "Unknow Error";
			}
			return false;
		}

		/// <summary>
		/// Adds the default initiator entry, index 0 with CHAP off, to a target.
		/// </summary>
		public override bool AddInit(int targetIndex, int timeout = DEFAULT_TIMEOUT)
		{
			try
			{
				String url = "/cgi-bin/disk/iscsi_target_setting.cgi";
				String requestType = "prod=hero&func=add_init";
				String subReqXml = String.Format("targetIndex={0}&initiatorIndex=0&bCHAPEnable=0", targetIndex);

				using (HttpWebResponse response = GetResponseByPost(
					url, requestType, subReqXml, timeout))
				{
					if (response == null)
					{
						_resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
						_resultMsg = "null response of request.";
						return false;
					}

					using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
					{
						reader.ReadToFollowing("authPassed");
						String authPassed = reader.ReadString();

						if (!authPassed.Equals("1"))
						{
							if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
								return AddInit(targetIndex, timeout);

							return false;
						}

						reader.ReadToFollowing("result");
						String result = reader.ReadString();
						if (!result.Equals("0"))
						{
							_resultCode = ERROR_ISCSI_ADD_INIT_IQN;
							_resultMsg = "Fail to add the default initiator.";
							return false;
						}

						_resultCode = 0;
						_resultMsg = "n/a";
						return true;
					}
				}
			}
			catch (Exception ex)
			{
				Console.Write(ex);
				_resultCode = ERROR_MISC_UNKNOWN;
				_resultMsg = "unknow error";
			}
			return false;
		}

		/// <summary>
		/// Adds a named initiator to a target identified by IQN. The alias and all CHAP names and
		/// secrets are URL-encoded, while the two IQNs are inserted as they are.
		/// </summary>
		public override bool AddInit(String targetIqn, String initIqn, String initAlias,
			int chap, String chapName, String chapSecret,
			int mChap, String mChapName, String mChapSecret,
			int timeout = DEFAULT_TIMEOUT)
		{
			try
			{
				String url = "/cgi-bin/disk/iscsi_target_setting.cgi";
				String requestType = "prod=hero&func=add_init";
				String subReqXml = String.Format("targetIQN={0}&initiatorIQN={1}&initiatorAlias={2}&bCHAPEnable={3}" +
					"&CHAPUserName={4}&CHAPPasswd={5}" +
					"&bMutualCHAPEnable={6}&mutualCHAPUserName={7}&mutualCHAPPasswd={8}",
					targetIqn, initIqn, WebUtility.UrlEncode(initAlias), chap, WebUtility.UrlEncode(chapName), WebUtility.UrlEncode(chapSecret),
					mChap, WebUtility.UrlEncode(mChapName), WebUtility.UrlEncode(mChapSecret));

				using (HttpWebResponse response = GetResponseByPost(
					url, requestType, subReqXml, timeout))
				{
					if (response == null)
					{
						_resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
						_resultMsg = "null response of request.";
						return false;
					}

					using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
					{
						reader.ReadToFollowing("authPassed");
						String authPassed = reader.ReadString();

						if (!authPassed.Equals("1"))
						{
							if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
								return AddInit(targetIqn, initIqn, initAlias,
									chap, chapName, chapSecret, mChap, mChapName, mChapSecret,
									timeout);

							return false;
						}

						reader.ReadToFollowing("result");
						String result = reader.ReadString();
						if (!result.Equals("0"))
						{
							_resultCode = ERROR_ISCSI_ADD_INIT_IQN;
							_resultMsg = "Fail to add the initiator.";
							return false;
						}

						_resultCode = 0;
						_resultMsg = "n/a";
						return true;
					}
				}
			}
			catch (Exception ex)
			{
                _log.Error(ex.ToString());
				_resultCode = ERROR_MISC_UNKNOWN;
				_resultMsg = "unknow error";
			}
			return false;
		}

		/// <summary>
		/// Creates a target, using the name as both name and alias, and returns the reply's result
		/// as the new target index. -1 means the request itself failed.
		/// </summary>
		private int AddTarget(String name, int timeout = DEFAULT_TIMEOUT)
		{
			try
			{
				String url = "/cgi-bin/disk/iscsi_target_setting.cgi";
				String requestType = "prod=hero&func=add_target";
				String subReqXml = String.Format(
					"targetName={0}&targetAlias={0}", name);

				using (HttpWebResponse response = GetResponseByPost(
					url, requestType, subReqXml, timeout))
				{
					if (response == null)
					{
						_resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
						_resultMsg = "null response of request.";
						return -1;
					}

					using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
					{
						reader.ReadToFollowing("authPassed");
						String authPassed = reader.ReadString();

						if (!authPassed.Equals("1"))
						{
							if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
								return AddTarget(name, timeout);

							return -1;
						}

						reader.ReadToFollowing("result");
						int ret = int.Parse(reader.ReadString());

						_resultCode = 0;
						_resultMsg = "n/a";
						return ret;
					}
				}
			}
			catch (Exception ex)
			{
				Console.Write(ex);
				_resultCode = ERROR_MISC_UNKNOWN;
				_resultMsg = "Unknow Error";
			}
			return -1;
		}

		/// <summary>
		/// Updates an existing initiator's CHAP and mutual CHAP settings on a target found by
		/// index. The CHAP names and secrets are URL-encoded, and the result must be exactly "0".
		/// </summary>
		protected Boolean EditInit(int targetIndex, String initiatorIqn,
			int chap, String chapName, String chapSecret,
			int mChap, String mChapName, String mChapSecret, int timeout = DEFAULT_TIMEOUT)
		{
			try
			{
				String url = "/cgi-bin/disk/iscsi_target_setting.cgi";
				String requestType = "prod=hero&func=edit_init";
				String subReqXml = String.Format("targetIndex={0}&initiatorIQN={1}&bCHAPEnable={2}" +
					"&CHAPUserName={3}&CHAPPasswd={4}" +
					"&bMutualCHAPEnable={5}&mutualCHAPUserName={6}&mutualCHAPPasswd={7}",
					targetIndex, initiatorIqn, chap, WebUtility.UrlEncode(chapName), WebUtility.UrlEncode(chapSecret),
					mChap, WebUtility.UrlEncode(mChapName), WebUtility.UrlEncode(mChapSecret));

				using (HttpWebResponse response = GetResponseByPost(
					url, requestType, subReqXml, timeout))
				{
					if (response == null)
					{
						_resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
						_resultMsg = "null response of request.";
						return false;
					}

					using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
					{
						reader.ReadToFollowing("authPassed");
						String authPassed = reader.ReadString();

						if (!authPassed.Equals("1"))
						{
							if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
								return EditInit(targetIndex, initiatorIqn,
									chap, chapName, chapSecret, mChap, mChapName, mChapSecret, timeout);

							return false;
						}

						reader.ReadToFollowing("result");
						String result = reader.ReadString();
						if (!result.Equals("0"))
						{
							_resultCode = ERROR_ISCSI_ADD_INIT_IQN;
							_resultMsg = "Fail to edit the initiator form target.";
							return false;
						}

						_resultCode = 0;
						_resultMsg = "n/a";
						return true;
					}
				}
			}
			catch (Exception ex)
			{
				Console.Write(ex);
				_resultCode = ERROR_MISC_UNKNOWN;
				_resultMsg = "Unknow Error";
			}
			return false;
		}
        
		/// <summary>
		/// Reads the NFS service state from the ownContent subtree. Nothing is cached, and on
		/// success the result fields are left unchanged.
		/// </summary>
		private NAS.NfsServiceInfo GetNfsServiceInfo(int timeout = DEFAULT_TIMEOUT)
		{
			try
			{
				String url = "/cgi-bin/net/networkRequest.cgi";
				String requestType = "subfunc=nfs_srv";
				String subReqXml = "";

				using (HttpWebResponse response = GetResponseByPost(url, requestType,
					subReqXml, timeout))
				{
					if (response == null)
					{
						_resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
						_resultMsg = "null response of request.";
						return null;
					}

					using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
					{
						reader.ReadToFollowing("authPassed");
						String authPassed = reader.ReadString();

						if (!authPassed.Equals("1"))
						{
							if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
								return GetNfsServiceInfo(timeout);

							return null;
						}

						reader.ReadToFollowing("ownContent");
						return new NAS.NfsServiceInfo(reader.ReadSubtree());
					}
				}
			}
			catch (Exception ex)
			{
				Console.Write(ex);
				_resultCode = ERROR_MISC_UNKNOWN;
				_resultMsg = "Unknow Error";
			}
			return null;
		}
        /// <summary>
        /// Removes a storage pool with safe_remove=1, not_remove_conf=1 and stop_service=no. The
        /// login password is sent as Base64 of its ASCII bytes and then URI-escaped; ASCII encoding
        /// turns any non-ASCII character into '?' first.
        /// </summary>
        public override void RemovePool(String poolId, int timeout)
        {
            try
            {
                String url = "/cgi-bin/disk/disk_manage.cgi";
                String reqType = "func=pool_roaming";
                String subReqXml = String.Format("safe_remove=1&not_remove_conf=1&stop_service=no&poolID={0}&pwd={1}",
                    poolId, Uri.EscapeDataString(Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(_nas.LoginInfo.password)))
                    );

                using (HttpWebResponse response =
                    GetResponseByPost(url, reqType, subReqXml, timeout))
                {
                    if (response == null)
                    {
                        _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                        _resultMsg = "null response of request.";
                        return;
                    }

                    using (XmlReader reader = XmlReader.Create(response.GetResponseStream()))
                    {
                        reader.ReadToFollowing("authPassed");
                        String authPassed = reader.ReadString();

                        if (!authPassed.Equals("1"))
                        {
                            if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
                                RemovePool(poolId, timeout);

                            return;
                        }

                        reader.ReadToFollowing("result");
                        String result = reader.ReadString();
                        if (result.Equals("0"))
                        {
                            _resultCode = 0;
                            _resultMsg = "n/a";
                            return;
                        }
                        else
                        {
                            _resultCode = ERROR_POOL_REMOVE;
                            _resultMsg = "Fail to remove storage pool.";
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "Unknow Error";
            }
        }

        /// <summary>
        /// Grants an FC initiator WWPN access to a LUN named by lunName. Fresh LUN data is loaded
        /// first, and the method returns success without a request when the WWPN is already in the
        /// LUN's FcAcl. Otherwise the inherited implementation does the work.
        /// </summary>
        public override void AddLunFcAcl(string lunName, string initiatorWwpn, int timeout = DEFAULT_TIMEOUT)
        {
            try
            {
                GetLunList(false, DEFAULT_TIMEOUT);
                // This relies on GetLunList setting _resultCode to 0 on success. A failure keeps
                // the getter's message and only replaces the code.
                if (_resultCode != 0)
                {
                    _resultCode = ERROR_FC_ADD_LUN_FC_ACL;
                    return;
                }

                int lunIndex = -1;
                // The LUN name comparison is ordinal and case-sensitive, and the first LUN with
                // that name wins.
                foreach (var lunInfo in _nas.LunList)
                {
                    if (lunInfo.Name.Equals(lunName))
                    {
                        lunIndex = lunInfo.Index;
                        break;
                    }
                }

                if (lunIndex == -1)
                {
                    _resultCode = ERROR_FC_ADD_LUN_FC_ACL;
                    _resultMsg = "LUN is not found.";
                    return;
                }

                GetLunInfo(lunIndex, false, DEFAULT_TIMEOUT);
                if (_resultCode != 0)
                {
                    _resultCode = ERROR_FC_ADD_LUN_FC_ACL;
                    return;
                }
                // GetLunInfo with cacheUsed false has just replaced _nas.LunInfo with this LUN,
                // which is why its FcAcl can be read from there.
                foreach (var wwpn in _nas.LunInfo.FcAcl)
                {
                    if (wwpn.Equals(initiatorWwpn))
                    {
                        _resultCode = 0;
                        _resultMsg = "N/A";
                        return;
                    }
                }

                base.AddLunFcAcl(lunName, initiatorWwpn, timeout);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "unknow error";
            }
        }
        /// <summary>
        /// A single static logger is shared by every instance of this class.
        /// </summary>
        static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(NasCgiTsHeroV450));

    }
}
