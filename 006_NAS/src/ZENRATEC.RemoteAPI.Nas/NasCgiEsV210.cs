/*
 * Wraps the storage device's CGI web interface for LUN creation, NFS share creation, iSCSI
 * initiator setup and QoS management, building on NasCgiEsV113. Each request method builds a
 * form-encoded body and sends it with the inherited GetResponseByPost or GetResponseByGet. It then
 * reads the XML reply with a forward-only XmlReader, checking authPassed before result. When
 * authPassed is not "1", the method logs in again with the credentials stored on _nas and calls
 * itself with the same arguments. Outcomes go into the inherited _resultCode and _resultMsg
 * fields, which callers read after the call, and some results are also cached on _nas. The
 * int-flag public overloads turn their flags into the device's string values and delegate to the
 * string overloads.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Net;
using log4net;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ZENRATEC.RemoteAPI.Nas
{
	/// <summary>
	/// Any operation not overridden here falls back to NasCgiEsV113, and NasCgiEsV211 derives from
	/// this class in turn.
	/// </summary>
	internal class NasCgiEsV210 : NasCgiEsV113
	{
		/// <summary>
		/// Used by the catch blocks of the initiator and QoS methods; the LUN path logs nothing and
		/// the NFS and edit paths write to the console.
		/// </summary>
		private static readonly ILog _log = LogManager.GetLogger(typeof(NasCgiEsV210));
		public NasCgiEsV210(NAS nas) : base (nas)
		{
		}

		/// <summary>
		/// Lets a caller build the wrapper with a result code and message already set, so
		/// _resultCode and _resultMsg hold these values until the first operation overwrites them.
		/// </summary>
		public NasCgiEsV210(NAS nas, int resultCode, string resultMsg)
			: base(nas)
		{
			_resultCode = resultCode;
			_resultMsg = resultMsg;
		}

		/// <summary>
		/// Builds a fixed capability set without contacting the device, stores it on
		/// _nas.FeatureSet and returns the stored value, so later reads of _nas.FeatureSet match
		/// what this call returned.
		/// </summary>
		public override NAS.StructFeatureSet GetFeatureSet()
		{
			NAS.StructFeatureSet fset = new NAS.StructFeatureSet();
			fset.hal = 1;
			fset.lvm = 1;
			// Only block-based iSCSI LUNs are advertised; file-based LUN support is reported as 0.
			fset.fileBasedIscsiLun = 0;
			fset.blockBasedIscsiLun = 1;
			fset.storagePool = 1;
			// Limits are constants: 256 storage pools and 1023 each for iSCSI LUNs and volumes.
			fset.maxStoragePool = 256;
			fset.maxIscsiLun = 1023;
			fset.maxVolume = 1023;
            fset.alua = 1;
            fset.dedupLun = 1;
			fset.compressLun = 1;
			fset.adminGroupAllow = 1;
			fset.ipv6ForSnapshotAgent = 1;
            // Advertises QoS support, which the QoS policy, group and enable methods further down
            // rely on.
            fset.isSupportQoS = 1;
            _nas.FeatureSet = fset;

			_resultCode = EVENT_SUCCESSFUL;
			_resultMsg = "n/a";
			
			return _nas.FeatureSet;
		}
		
		/// <summary>
		/// Maps the integer dedup flag to the device's dedup type and performance profile, then
		/// delegates to the string overload. A dedup of 1 gives "skein" and "customized"; 0 or any
		/// other value, e.g. 2, gives "off" and "generic".
		/// </summary>
		public override NAS.StructCreateLun CreateBlockBasedLunOnTarget(int lunAllocatedType, string lunName, int lunCapacity, string poolID, int targetIndex, int ssdCache, int compress, int dedup, int timeout = DEFAULT_TIMEOUT)
		{	
			HttpWebResponse response = null;
			XmlReader reader = null;
			
			NAS.StructCreateLun createLun = new NAS.StructCreateLun();
			string dedupType="";
			string profile="";
			
			switch (dedup)
			{
				case 0:
				{
					dedupType="off";
					profile="generic";
					break;
				}
				case 1:
				{
					dedupType="skein";
					profile="customized";
					break;
				}
				default:
				{
				    dedupType="off";
					profile="generic";
					break;
				}
			}
	
			// Any exception that escapes the delegated call is turned into ERROR_MISC_UNKNOWN with
			// a null result.
			try
			{
				return CreateBlockBasedLunOnTarget(lunAllocatedType, lunName, lunCapacity, poolID, targetIndex, ssdCache, compress, dedupType, profile, timeout);				
			}
			catch (Exception)
			{
				_resultCode = ERROR_MISC_UNKNOWN;
				_resultMsg = "unknow error";
			}
			finally
			{
				if (reader != null) reader.Close();
				if (response != null) response.Close();
			}
			return null;	
			
		}
		
		/// <summary>
		/// Creates a block-based LUN in one add_lun request and reads back the new LUN index. It
		/// then waits until the LUN is mapped before storing the result on _nas.CreateLunResult. It
		/// returns null on any failure, with the reason in _resultCode and _resultMsg.
		/// </summary>
		public override NAS.StructCreateLun CreateBlockBasedLunOnTarget(int lunAllocatedType, string lunName, int lunCapacity, string poolID, int targetIndex, int ssdCache, int compress, string dedupType, string profile, int timeout = DEFAULT_TIMEOUT)
		{
		
			HttpWebResponse response = null;
			XmlReader reader = null;
			
			NAS.StructCreateLun createLun = new NAS.StructCreateLun();

			try
			{
				// LUNName fills both LUNName and LUNPath, because {1} appears twice. Sector size
				// 512, threshold 80 and 64k block size are fixed, and compress is sent as its raw
				// integer. For example, ssdCache 1 with compress 1 gives
				// lv_ifssd=yes&compression=1, while ssdCache 0 or 2 gives lv_ifssd=no.
				string postData = String.Format("LUNThinAllocate={0}&LUNName={1}&LUNPath={1}&LUNCapacity={2}&poolID={3}&targetIndex={4}&LUNSectorSize=512&lv_threshold=80&lv_ifssd={5}&FileIO=no&compression={6}&dedup={7}&profile={8}&blocksize=64k",
				                                lunAllocatedType,
				                                lunName,
				                                lunCapacity,
				                                poolID,
				                                targetIndex,
				                                (ssdCache == 1) ? "yes" : "no",
				                                compress,
				                                dedupType,
				                                profile
				                               );
				
				// The func selector goes in the second argument, apart from the form body in the
				// third.
				response = GetResponseByPost("/cgi-bin/disk/iscsi_lun_setting.cgi", "func=add_lun", postData, timeout);
				if (response == null)
				{
					_resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
					_resultMsg = "null response of request.";					
					return null;
				}

				reader = XmlReader.Create(response.GetResponseStream());
				
				// authPassed must be read before result because the reader only moves forward; a
				// ReadToFollowing for result first would skip past the auth flag.
				reader.ReadToFollowing("authPassed");
				if (reader.ReadString() != "1") 
				{
					// The response is closed and nulled before the re-login, so the connection is
					// released before the retry opens a new one and the finally block does not
					// close it again.
					response.Close();
					response = null;
					// Logs in again with the stored credentials and retries with identical
					// arguments. If Login returns null, the method returns null without changing
					// the result fields.
					if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
						return CreateBlockBasedLunOnTarget(lunAllocatedType, lunName, lunCapacity, poolID, targetIndex, ssdCache, compress, dedupType, profile, timeout);	
					return null;
				}
				
				reader.ReadToFollowing("result");
				// int.Parse throws on empty or non-numeric text, which the catch below turns into
				// ERROR_MISC_UNKNOWN; a parsed negative index means the device refused the
				// creation.
				createLun.lunIndex = int.Parse(reader.ReadString());
				if (createLun.lunIndex < 0)
				{
					_resultCode = ERROR_ISCSI_LUN_INDEX;
					_resultMsg = "error LUN index.";
					return null;
				}
				// Creation counts as done only once WaitLunMapped returns true for the new index;
				// otherwise null is returned with whatever result state that call left.
				if (!WaitLunMapped(createLun.lunIndex))
				{
					return null;
				}
				
				_resultCode = EVENT_SUCCESSFUL;
				_resultMsg = "n/a";
				// The result is cached on _nas, and that cached value is what gets returned.
				_nas.CreateLunResult = createLun;
				return _nas.CreateLunResult;
			}
			catch (Exception)
			{
				_resultCode = ERROR_MISC_UNKNOWN;
				_resultMsg = "unknow error";
			}
			finally
			{
				if (reader != null) reader.Close();
				if (response != null) response.Close();
			}
			return null;
		}
		
		/// <summary>
		/// Turns the integer dedup flag into string values and delegates to the string overload.
		/// That call is virtual, so a subclass override of the string form is the one that runs.
		/// </summary>
		public override void CreateNfsShareOnPool(string shareName, string volcapacity, string poolname, int allocatedType, int ssdCache, int compress, int dedup, int timeout = DEFAULT_TIMEOUT)
		{
			string dataDedupType;
			string dataProfileType;
			
			// For example, dedup 1 gives "skein" and then "customized"; 0 or any other value gives
			// "off" and "generic".
			dataDedupType = (1 ==dedup ) ? "skein" : "off";
			dataProfileType = (dataDedupType == "skein") ? "customized" : "generic";
			
			try
			{
				//there is no thick lun in dedup mode
				CreateNfsShareOnPool(shareName, volcapacity, poolname, (allocatedType==2)? 0 : allocatedType, ssdCache, compress, dataDedupType, dataProfileType, DEFAULT_TIMEOUT);
			}
			catch (Exception e)
			{
				// The exception goes to the console rather than the logger, and the caller sees
				// only ERROR_MISC_UNKNOWN.
				Console.Write(e);
				_resultCode = ERROR_MISC_UNKNOWN;
				_resultMsg = "unknow error";
			}			
			
		}
		
		/// <summary>
		/// Creates a hidden NFS-only volume on a pool through the share-creation wizard endpoint.
		/// It first fetches fresh system info, because the compression field's format depends on
		/// the firmware build.
		/// </summary>
		public override void CreateNfsShareOnPool(string shareName, string volcapacity, string poolname, int allocatedType, int ssdCache, int compress, string dedupType, string profile, int timeout = DEFAULT_TIMEOUT)
		{
  
			try
			{
				// Thick allocation (0) combined with any dedup type other than "off" is rejected
				// by throwing; the catch at the end turns this into ERROR_MISC_UNKNOWN, and no
				// request is sent.
				if (allocatedType == 0 && !dedupType.Equals("off"))
					throw new Exception("Thick provision volumn is not allowed with dedup option");

				// GetSystemInfo(false, ...) bypasses any cached info, and fwBuild is parsed as an
				// integer and compared with a fixed build threshold. Builds at or above it get
				// compression as "on"/"off"; older builds get the raw integer. A non-numeric
				// fwBuild or a null info result throws and ends up in the catch.
				bool minOneDot11 = (int.Parse(GetSystemInfo(false, DEFAULT_TIMEOUT).fwBuild)>=20191125);					


				string dataCompressionType = (compress==1) ? "on" : "off";
				
				// Enables NFS only, with CIFS, AFP and FTP off. It also fixes the volume as
				// hidden, threshold 80, unencrypted, sync=always and recycle bin on, and sends the
				// chosen profile as performance_profile.
				string postData = String.Format("vol_name={0}&vol_size={1}&pool_name={2}&thin_pro={3}&hidden=1&threshold=80&dedup={4}&compression={5}&cache={6}&nfs_enable=1&cifs_enable=0&afp_enable=0&ftp_enable=0&encryption=0&password=&password_save=0&comment=&oplocks=1&sync=always&wizard_filter=&user_wizard_filter=&userd_len=0&userw_len=0&useno_len=0&access_r=setup_users&img_file_path=&path_type=auto&recycle_bin=1&recycle_bin_administrators_only=0&performance_profile={7}",
				                                shareName,
				                                volcapacity,
				                                poolname,
				                                allocatedType,
				                                dedupType,
					                            minOneDot11?dataCompressionType:compress.ToString(),
				                                ssdCache,
				                                profile
				                               );
				
				// The using blocks dispose the response and reader on every early return below, so
				// no manual close is needed here.
				using (HttpWebResponse response = GetResponseByPost("/cgi-bin/wizReq.cgi", "wiz_func=share_create&action=add_share", postData, timeout))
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
						if (reader.ReadString() != "1") 
						{
							// After a successful re-login the call repeats with DEFAULT_TIMEOUT,
							// and the retry's result fields are what the caller sees. If Login
							// returns null, the result fields are left unchanged.
							if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
								CreateNfsShareOnPool(shareName, volcapacity, poolname, allocatedType, ssdCache, compress, dedupType, profile, DEFAULT_TIMEOUT);
							return;
						}
						
						reader.ReadToFollowing("result");
						if (int.Parse(reader.ReadString()) < 0) // the new volume's number
						{
							_resultCode = ERROR_MISC;
							_resultMsg = "create nfs share failed!!";
							return;
						}

						_resultCode = EVENT_SUCCESSFUL;
						_resultMsg = "n/a";
					}						
				}
			}
			catch (Exception e)
			{
				Console.Write(e);
				_resultCode = ERROR_MISC_UNKNOWN;
				_resultMsg = "unknow error";
			}
		}
		
		/// <summary>
		/// Resolves a target index to its IQN through GetTargetInfo (uncached) and then adds the
		/// initiator to that IQN. Each failure message appends the previous _resultMsg after
		/// "Details:", which keeps the inner call's reason.
		/// </summary>
		public override void AddTargetInit(int targetIndex, string initIqn, string initAlias, int chap, string chapName, string chapSecret, int mChap, string mChapName, string mChapSecret, int timeout = DEFAULT_TIMEOUT)
		{
			try
			{
				NAS.StructTargetInfo target = GetTargetInfo(targetIndex, false, timeout);
				if (target == null)
				{
					_resultCode = ERROR_ISCSI_GET_TARGET_INFO;
					// For example, if GetTargetInfo left "null response of request.", the message
					// becomes "Fail to get target infomation. Details: null response of request.".
					_resultMsg = "Fail to get target infomation. Details: " + _resultMsg;	
					return;
				}
	        	if (AddInit(target.Iqn, initIqn, initAlias, chap, chapName, chapSecret, mChap, mChapName, mChapSecret, timeout) == false)
	       		{
	        		_resultCode = ERROR_ISCSI_ADD_INIT_IQN;
					_resultMsg = "Fail to add the initiator IQN. Details: " + _resultMsg;	
					return;	
	       		}
   				
	        	_resultCode = EVENT_SUCCESSFUL;
				_resultMsg = "n/a";	
	        }
			catch (Exception ex)
			{
				// Exceptions from the lookup or the add are logged in full, but callers get only
				// the generic unknown-error code.
				_log.Error(ex.ToString());
				_resultCode = ERROR_MISC_UNKNOWN;
				_resultMsg = "unknow error";	
        	}

		}
		
		/// <summary>
		/// Finds the target index by IQN prefix and edits that target's initiator CHAP settings
		/// through EditInit.
		/// </summary>
		public override void EditTargetInit(string targetIqn, string initIqn, int chap, string chapName, string chapSecret, int mChap, string mChapName, string mChapSecret, int timeout = DEFAULT_TIMEOUT)
		{
			int targetIndex = -1;
			List<NAS.StructTargetSummary> targetlist = GetTargetList(false, DEFAULT_TIMEOUT);
			// The prefix is the target IQN up to its last dot, so "a.b.c" gives "a.b". An IQN with
			// no dot makes Substring throw, and because this runs before the try block, that
			// exception reaches the caller.
			string groupNameTarget = targetIqn.Substring(0, targetIqn.LastIndexOf("."));
			// A null target list is treated as empty. When several targets share the prefix, the
			// last match in list order wins.
			foreach (NAS.StructTargetSummary eachTarget in targetlist ?? new List<NAS.StructTargetSummary>())
			{
				if(eachTarget.targetIqn.StartsWith(groupNameTarget))
				{
					targetIndex = eachTarget.targetIndex;
				}
			}

			// If no target matched, the method stops before any edit request, prefixing the
			// lookup's earlier message.
			if (targetIndex == -1)
			{
				_resultCode = ERROR_ISCSI_ADD_INIT_IQN;
				_resultMsg = "Fail to find the target. Details: " + _resultMsg;
				return;
			}
			
			try
			{
				// Failure detail from EditInit is kept by appending its _resultMsg.
				if (EditInit(targetIndex, chap, chapName, chapSecret, mChap, mChapName, mChapSecret, timeout) == false)
				{
					_resultCode = ERROR_ISCSI_ADD_INIT_IQN;
					_resultMsg = "Fail to edit the initiator IQN. Details: " + _resultMsg;	
					return;	
				}
				
				_resultCode = EVENT_SUCCESSFUL;
				_resultMsg = "n/a";	
			}
			catch (Exception e)
			{
				Console.Write(e);
				_resultCode = ERROR_MISC_UNKNOWN;
				_resultMsg = "unknow error";
			}

		}
		
		/// <summary>
		/// Adds the initiator directly to the given target IQN, with no index lookup.
		/// </summary>
		public override void AddTargetInit(string targetIqn, string initIqn, string initAlias, int chap, string chapName, string chapSecret, int mChap, string mChapName, string mChapSecret, int timeout = DEFAULT_TIMEOUT)
		{
			try
			{
	        	if (AddInit(targetIqn, initIqn, initAlias, chap, chapName, chapSecret, mChap, mChapName, mChapSecret, timeout) == false)
	       		{
	        		_resultCode = ERROR_ISCSI_ADD_INIT_IQN;
					_resultMsg = "Fail to add the initiator IQN. Details: " + _resultMsg;	
					return;	
	       		}
   				
	        	_resultCode = EVENT_SUCCESSFUL;
				_resultMsg = "n/a";	
	        }
			catch (Exception ex)
			{
				_log.Error(ex.ToString());
				_resultCode = ERROR_MISC_UNKNOWN;
				_resultMsg = "unknow error";	
        	}
		}
		
		/// <summary>
		/// Adds an initiator with both CHAP and mutual CHAP disabled, passing empty names and
		/// secrets to the full overload.
		/// </summary>
		protected bool AddInit(string targetIqn, string initIqn, string initAlias, int timeout = DEFAULT_TIMEOUT)
		{
			return AddInit(targetIqn, initIqn, initAlias, 0, "", "", 0, "", "", timeout);
		}		
		
		/// <summary>
		/// Posts add_init and succeeds only when authPassed is "1" and result is "0". IQNs, alias
		/// and CHAP names go into the body unescaped.
		/// </summary>
		protected bool AddInit(string targetIqn, string initIqn, string initAlias, int chap, string chapName, string chapSecret, int mChap, string mChapName, string mChapSecret, int timeout = DEFAULT_TIMEOUT)
		{
			HttpWebResponse response = null;
			XmlReader reader = null;
			
			// Secrets are ASCII-encoded and then Base64-encoded. This runs before the try block,
			// so a null secret makes GetBytes throw to the caller; the short overload passes ""
			// instead.
			string plainChapSecret = Convert.ToBase64String(Encoding.ASCII.GetBytes(chapSecret));
			string plainmChapSecret = Convert.ToBase64String(Encoding.ASCII.GetBytes(mChapSecret));
			
			
			try
			{												
				// Base64 output can hold '+', '/' and '=', which have meaning in a form body, so
				// they are percent-escaped. For example, "ab" becomes "YWI=" and then "YWI%3D".
				plainChapSecret = Uri.EscapeDataString(plainChapSecret);
				plainmChapSecret = Uri.EscapeDataString(plainmChapSecret);
				string postData = String.Format("targetIQN={0}&initiatorIQN={1}&initiatorAlias={2}&bCHAPEnable={3}&CHAPUserName={4}&CHAPPasswd={5}&bMutualCHAPEnable={6}&mutualCHAPUserName={7}&mutualCHAPPasswd={8}",
				                                targetIqn,
				                                initIqn,
				                                initAlias,
				                                chap,
				                                chapName,
				                                plainChapSecret,
				                                mChap,
				                                mChapName,
				                                plainmChapSecret
				                                );
				
				response = GetResponseByPost("/cgi-bin/disk/iscsi_target_setting.cgi", "func=add_init", postData, timeout);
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
					// Re-login and retry with identical arguments, including the original secrets,
					// which are encoded again by the retry.
					if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
						return AddInit(targetIqn, initIqn, initAlias, chap, chapName, chapSecret, mChap, mChapName, mChapSecret, timeout);	
					return false;
				}

				reader.ReadToFollowing("result");
				// Any result other than "0", including a missing result element, counts as
				// failure.
				if (reader.ReadString() != "0") 
				{
					response.Close();
					response = null;
					_resultCode = ERROR_ISCSI_ADD_INIT_IQN;
					_resultMsg = "Fail to add the initiator.";					
					return false;
				}
				
				_resultCode = EVENT_SUCCESSFUL;
				_resultMsg = "n/a";
				return true;
			}
			catch (Exception ex)
			{
				_log.Error(ex.ToString());
				_resultCode = ERROR_MISC_UNKNOWN;
				_resultMsg = "unknow error";
				return false;
			}
			finally
			{
				if (reader != null) reader.Close();
				if (response != null) response.Close();
			}
			
		}
		
		/// <summary>
		/// Changes CHAP and mutual CHAP settings on a target's initiator using the same secret
		/// encoding as AddInit. The target is given by index, and initiatorIndex is fixed at 0 in
		/// the body.
		/// </summary>
		protected bool EditInit(int targetIndex, int chap, string chapName, string chapSecret, int mChap, string mChapName, string mChapSecret, int timeout = DEFAULT_TIMEOUT)
		{
			HttpWebResponse response = null;
			XmlReader reader = null;
			
			// Encoded before the try block, so a null secret throws to the caller rather than
			// setting a result code.
			string plainChapSecret = Convert.ToBase64String(Encoding.ASCII.GetBytes(chapSecret));
			string plainmChapSecret = Convert.ToBase64String(Encoding.ASCII.GetBytes(mChapSecret));
			
			try
			{
				plainChapSecret = Uri.EscapeDataString(plainChapSecret);
				plainmChapSecret = Uri.EscapeDataString(plainmChapSecret);
				string postData = String.Format("targetIndex={0}&initiatorIndex=0&bCHAPEnable={1}&CHAPUserName={2}&CHAPPasswd={3}&bMutualCHAPEnable={4}&mutualCHAPUserName={5}&mutualCHAPPasswd={6}",
				                                targetIndex,
				                                chap,
				                                chapName,
				                                plainChapSecret,
				                                mChap,
				                                mChapName,
				                                plainmChapSecret
				                               );
				response = GetResponseByPost("/cgi-bin/disk/iscsi_target_setting.cgi", "func=edit_init", postData, timeout);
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
					// Re-login and retry with the original arguments.
					if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
						return EditInit(targetIndex, chap, chapName, chapSecret, mChap, mChapName, mChapSecret, timeout);	
					return false;
				}

				reader.ReadToFollowing("result");
				// Success requires result "0"; any other text fails the edit.
				if (reader.ReadString() != "0") 
				{
					response.Close();
					response = null;
					_resultCode = ERROR_ISCSI_ADD_INIT_IQN;
					_resultMsg = "Fail to add the initiator.";					
					return false;
				}
				
				_resultCode = EVENT_SUCCESSFUL;
				_resultMsg = "n/a";
				return true;
			}
			catch (Exception ex)
			{
				_log.Error(ex.ToString());
				_resultCode = ERROR_MISC_UNKNOWN;
				_resultMsg = "unknow error";
        		return false;
			}
			finally
			{
				if (reader != null) reader.Close();
				if (response != null) response.Close();
			}
		}

        /// <summary>
        /// Get the information of QoS
        /// </summary>
        /// <param name="cacheUsed"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public override NAS.StructQoSInfo GetQosInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
        {
            // Reads the QoS service status and the list of QoS policies with a single GET. On a
            // parse error it returns null and puts the full exception text in _resultMsg.
            HttpWebResponse response = null;
            XmlReader reader = null;

            NAS.StructQoSInfo qosInfo = new NAS.StructQoSInfo();

            try
            {
                response = GetResponseByGet("/cgi-bin/disk/disk_manage.cgi", "func=qos&action=get_all_info", timeout);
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
                    response.Close(); response = null;
                    if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
                        return GetQosInfo(cacheUsed, timeout);
                    return null;
                }

                // status is parsed as an integer, so a missing or non-numeric status throws and
                // leads to a null result.
                reader.ReadToFollowing("status");
                qosInfo.qosStatus= int.Parse(reader.ReadString());

                // An empty qos_policy element leaves qosPolicyInfo unassigned, so it keeps
                // whatever default StructQoSInfo gives it rather than an empty list.
                reader.ReadToFollowing("qos_policy");
                if (!reader.IsEmptyElement)
                {
                    // The subtree reader confines the row search to qos_policy, so
                    // ReadToFollowing("row") stops at its end instead of matching elements that
                    // come later.
                    XmlReader subReader = reader.ReadSubtree();
                    qosInfo.qosPolicyInfo = new List<NAS.StructQoSPolicyInfo>();
                    while (subReader.ReadToFollowing("row"))
                    {
                        NAS.StructQoSPolicyInfo qosPolicyInfo = new NAS.StructQoSPolicyInfo();

                        // Fields are read in the order policy_name, weight, io_type, max, min,
                        // burst, burst_time. A row missing one of them would make the search run
                        // into the next row, and the numeric fields throw if their text is not an
                        // integer.
                        subReader.ReadToFollowing("policy_name");
                        qosPolicyInfo.policyName = subReader.ReadString();

                        subReader.ReadToFollowing("weight");
                        qosPolicyInfo.weight = int.Parse(subReader.ReadString());

                        subReader.ReadToFollowing("io_type");
                        qosPolicyInfo.ioType = subReader.ReadString();

                        subReader.ReadToFollowing("max");
                        qosPolicyInfo.ioMax = int.Parse(subReader.ReadString());

                        subReader.ReadToFollowing("min");
                        qosPolicyInfo.ioMin = int.Parse(subReader.ReadString());

                        subReader.ReadToFollowing("burst");
                        qosPolicyInfo.ioBurst = int.Parse(subReader.ReadString());

                        subReader.ReadToFollowing("burst_time");
                        qosPolicyInfo.ioBurstTime = int.Parse(subReader.ReadString());

                        qosInfo.qosPolicyInfo.Add(qosPolicyInfo);
                    }
                    // Closing the subtree reader moves the main reader to the end of qos_policy.
                    subReader.Close();
                }

                _resultCode = EVENT_SUCCESSFUL;
                _resultMsg = "n/a";
                return qosInfo;
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                // Unlike the iSCSI methods, the QoS methods put the full exception text into
                // _resultMsg.
                _resultMsg =  ex.ToString();
                return null;
            }
            finally
            {
                if (reader != null) reader.Close();
                if (response != null) response.Close();
            }
        }

        /// <summary>
        /// Create QoS bandwidth limit policy
        /// </summary>
        /// <param name="policyName">Bandwidth limit policy name</param>
        /// <param name="weight">Policy weight</param>
        /// <param name="ioType">IO type</param>
        /// <param name="max">Maximum limit</param>
        /// <param name="min">Minimum limit</param>
        /// <param name="burst">Burst threshold</param>
        /// <param name="burstTime">Burst duration (time)</param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public override bool CreateQoSPolicy(string policyName, int weight,
                                                  string ioType, int max, int min,
                                                  int burst, int burstTime, int timeout = DEFAULT_TIMEOUT)
        {
            HttpWebResponse response = null;
            XmlReader reader = null;
            try
            {
                // io_size is fixed at 4k and desc is sent empty. Values go into the body
                // unescaped, so a name holding '&' or '=' would split into extra fields.
                string postData = String.Format("policy_name={0}&desc=&weight={1}&io_type={2}&io_size=4k&max={3}&min={4}&burst={5}&burst_time={6}",
                                                policyName,
                                                weight,
                                                ioType,
                                                max,
                                                min,
                                                burst,
                                                burstTime);

                response = GetResponseByPost("/cgi-bin/disk/disk_manage.cgi", "func=qos_policy&action=create", postData, timeout);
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
                        return CreateQoSPolicy(policyName, weight, ioType, max, min, burst, burstTime, timeout);
                    return false;
                }

                // The policy counts as created only when result is "0".
                reader.ReadToFollowing("result");
                if (reader.ReadString() != "0")
                {
                    response.Close();
                    response = null;
                    _resultCode = ERROR_QOS_POLICY_CREATE;
                    _resultMsg = "Fail to create the QoS policy.";
                    return false;
                }

                _resultCode = EVENT_SUCCESSFUL;
                _resultMsg = "success to create QoS policy!";
                return true;
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();
                return false;
            }
            finally
            {
                if (reader != null) reader.Close();
                if (response != null) response.Close();
            }
        }

        /// <summary>
        /// Create QoS bandwidth limit group
        /// </summary>
        /// <param name="groupName">Bandwidth limit group name</param>
        /// <param name="poolID">Pool ID</param>
        /// <param name="type">Group type</param>
        /// <param name="lunName">Group members</param>
        /// <param name="policyName">Bandwidth limit policy to be attached to group</param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public override bool CreateQoSGroup(string groupName, string poolID, string type, string lunName, string policyName, int timeout = DEFAULT_TIMEOUT)
        {
            HttpWebResponse response = null;
            XmlReader reader = null;
            try
            {
                // lunName is sent as the member field and desc is sent empty. Values go unescaped,
                // as for the policy body.
                string postData = String.Format("group_name={0}&pool_id={1}&type={2}&member={3}&desc=&policy_name={4}",
                                                groupName,
                                                poolID,
                                                type,
                                                lunName,
                                                policyName);

                response = GetResponseByPost("/cgi-bin/disk/disk_manage.cgi", "func=qos_group&action=create", postData, timeout);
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
                        return CreateQoSGroup(groupName, poolID, type, lunName, policyName, timeout);
                    return false;
                }

                // Only a result of "0" is taken as success.
                reader.ReadToFollowing("result");
                if (reader.ReadString() != "0")
                {
                    response.Close();
                    response = null;
                    _resultCode = ERROR_QOS_GROUP_CREATE;
                    _resultMsg = "Fail to create the QoS group.";
                    return false;
                }

                _resultCode = EVENT_SUCCESSFUL;
                _resultMsg = "success to create QoS group!";
                return true;
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();
                return false;
            }
            finally
            {
                if (reader != null) reader.Close();
                if (response != null) response.Close();
            }
        }

        /// <summary>
        /// Delete QoS bandwidth limit policy
        /// </summary>
        /// <param name="policyName">Bandwidth limit policy name</param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public override bool DeleteQoSPolicy(string policyName, int timeout = DEFAULT_TIMEOUT)
        {
            HttpWebResponse response = null;
            XmlReader reader = null;
            try
            {
                // Policies are addressed by name only.
                string postData = String.Format("policy_name={0}", policyName);

                response = GetResponseByPost("/cgi-bin/disk/disk_manage.cgi", "func=qos_policy&action=delete", postData, timeout);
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
                        return DeleteQoSPolicy(policyName, timeout);
                    return false;
                }

                reader.ReadToFollowing("result");
                // Failure here sets the general ERROR_QOS code rather than a create-specific one.
                if (reader.ReadString() != "0")
                {
                    response.Close();
                    response = null;
                    _resultCode = ERROR_QOS;
                    _resultMsg = "Fail to delete the QoS policy.";
                    return false;
                }

                _resultCode = EVENT_SUCCESSFUL;
                _resultMsg = "success to delete QoS policy!";
                return true;
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();
                return false;
            }
            finally
            {
                if (reader != null) reader.Close();
                if (response != null) response.Close();
            }
        }

        /// <summary>
        /// Delete QoS bandwidth limit group
        /// </summary>
        /// <param name="groupName">Group Name</param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public override bool DeleteQoSGroup(string groupName, int timeout = DEFAULT_TIMEOUT)
        {
            HttpWebResponse response = null;
            XmlReader reader = null;
            try
            {
                // Groups are addressed by name only.
                string postData = String.Format("group_name={0}", groupName);

                response = GetResponseByPost("/cgi-bin/disk/disk_manage.cgi", "func=qos_group&action=delete", postData, timeout);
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
                        return DeleteQoSGroup(groupName, timeout);
                    return false;
                }

                reader.ReadToFollowing("result");
                if (reader.ReadString() != "0")
                {
                    response.Close();
                    response = null;
                    _resultCode = ERROR_QOS_GROUP_CREATE;
                    _resultMsg = "Fail to create the QoS group.";
                    return false;
                }

                _resultCode = EVENT_SUCCESSFUL;
                _resultMsg = "success to create QoS group!";
                return true;
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();
                return false;
            }
            finally
            {
                if (reader != null) reader.Close();
                if (response != null) response.Close();
            }
        }

        /// <summary>
        /// Modify QoS bandwidth limit policy
        /// </summary>
        /// <param name="policyName">Bandwidth limit policy name</param>
        /// <param name="weight">Policy weight</param>
        /// <param name="ioType">IO type</param>
        /// <param name="max">Maximum limit</param>
        /// <param name="min">Minimum limit</param>
        /// <param name="burst">Burst threshold</param>
        /// <param name="burstTime">Burst duration (time)</param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public override bool ModifyQoSPolicy(string policyName, int weight,
                                                  string ioType, int max, int min,
                                                  int burst, int burstTime, int timeout = DEFAULT_TIMEOUT)
        {
            HttpWebResponse response = null;
            XmlReader reader = null;
            try
            {
                // The body is identical to the create request, with action=modify instead, so the
                // two must change together.
                string postData = String.Format("policy_name={0}&desc=&weight={1}&io_type={2}&io_size=4k&max={3}&min={4}&burst={5}&burst_time={6}",
                                                policyName,
                                                weight,
                                                ioType,
                                                max,
                                                min,
                                                burst,
                                                burstTime);

                response = GetResponseByPost("/cgi-bin/disk/disk_manage.cgi", "func=qos_policy&action=modify", postData, timeout);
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
                        return ModifyQoSPolicy(policyName, weight, ioType, max, min, burst, burstTime, timeout);
                    return false;
                }

                reader.ReadToFollowing("result");
                if (reader.ReadString() != "0")
                {
                    response.Close();
                    response = null;
                    _resultCode = ERROR_QOS;
                    _resultMsg = "Fail to modify the QoS policy.";
                    return false;
                }

                _resultCode = EVENT_SUCCESSFUL;
                _resultMsg = "success to modify QoS policy!";
                return true;
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();
                return false;
            }
            finally
            {
                if (reader != null) reader.Close();
                if (response != null) response.Close();
            }
        }

        /// <summary>
        /// Start bandwidth limit manager
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public override bool EnableQoS(int timeout = DEFAULT_TIMEOUT)
        {
            HttpWebResponse response = null;
            XmlReader reader = null;
            try
            {
                // Turns the QoS manager on with a GET that carries enable=1.
                response = GetResponseByGet("/cgi-bin/disk/disk_manage.cgi", "func=qos&action=set&enable=1", timeout);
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
                        return EnableQoS(timeout);
                    return false;
                }

                // Success is reported as soon as authPassed is "1"; no result element is read.
                _resultCode = EVENT_SUCCESSFUL;
                _resultMsg = "success to enable QoS service!";
                return true;
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();
                return false;
            }
            finally
            {
                if (reader != null) reader.Close();
                if (response != null) response.Close();
            }
        }
	}
}
