/*
 * Derives from NasCgiEsV210 with the same fixed feature set and its own NFS share creation on a
 * pool. That version always sends compression as "on"/"off" without querying the firmware build.
 * It allows at most one re-login retry, tracked by an instance flag. The inherited int-flag NFS
 * overload reaches this override through virtual dispatch.
 */
using System;
using System.Xml;
using System.Net;
using log4net;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace ZENRATEC.RemoteAPI.Nas
{
	internal class NasCgiEsV211 : NasCgiEsV210
	{
		private static readonly ILog _log = LogManager.GetLogger(typeof(NasCgiEsV211));
		/// <summary>
		/// True only while the single retry after a re-login is running. It stops a second auth
		/// failure during that retry from logging in and recursing again.
		/// </summary>
		private bool _nfsShareRetrying;
		public NasCgiEsV211(NAS nas) : base (nas)
		{
		}
		
		public NasCgiEsV211(NAS nas, int resultCode, string resultMsg)
			: base(nas)
		{
			_resultCode = resultCode;
			_resultMsg = resultMsg;
		}
		
		/// <summary>
		/// Returns the same constant capability values as the base class and caches them on
		/// _nas.FeatureSet.
		/// </summary>
		public override NAS.StructFeatureSet GetFeatureSet()
		{
			NAS.StructFeatureSet fset = new NAS.StructFeatureSet();
			fset.hal = 1;
			fset.lvm = 1;
			fset.fileBasedIscsiLun = 0;
			fset.blockBasedIscsiLun = 1;
			fset.storagePool = 1;
			fset.maxStoragePool = 256;
			fset.maxIscsiLun = 1023;
			fset.maxVolume = 1023;
            fset.alua = 1;
            fset.dedupLun = 1;
			fset.compressLun = 1;
			fset.adminGroupAllow = 1;
			fset.ipv6ForSnapshotAgent = 1;
            fset.isSupportQoS = 1;
            _nas.FeatureSet = fset;

			_resultCode = EVENT_SUCCESSFUL;
			_resultMsg = "n/a";
			
			return _nas.FeatureSet;
		}
                
		public override void CreateNfsShareOnPool(string shareName, string volcapacity, string poolname, int allocatedType, int ssdCache, int compress, string dedupType, string profile, int timeout = DEFAULT_TIMEOUT)
		{
  
			try
			{
				if (allocatedType == 0 && !dedupType.Equals("off"))
					throw new Exception("Thick provision volumn is not allowed with dedup option");
				
				// Compression is always sent as "on" when compress is 1 and "off" otherwise; no
				// firmware build query is made.
				string postData = String.Format("vol_name={0}&vol_size={1}&pool_name={2}&thin_pro={3}&hidden=1&threshold=80&dedup={4}&compression={5}&cache={6}&nfs_enable=1&cifs_enable=0&afp_enable=0&ftp_enable=0&encryption=0&password=&password_save=0&comment=&oplocks=1&sync=always&wizard_filter=&user_wizard_filter=&userd_len=0&userw_len=0&useno_len=0&access_r=setup_users&img_file_path=&path_type=auto&recycle_bin=1&recycle_bin_administrators_only=0&performance_profile={7}",
				                                shareName,
				                                volcapacity,
				                                poolname,
				                                allocatedType,
				                                dedupType,
				                                (compress==1) ? "on" : "off",
				                                ssdCache,
				                                profile
				                               );
				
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
							// During the retry, a further auth failure returns without another
							// login, leaving the result fields as they were.
							if (!_nfsShareRetrying && Login(_nas.LoginInfo.username, _nas.LoginInfo.password) != null)
							{
								_nfsShareRetrying = true;
								try
								{
									CreateNfsShareOnPool(shareName, volcapacity, poolname, allocatedType, ssdCache, compress, dedupType, profile, timeout);
								}
								finally
								{
									// Cleared in finally, so an exception in the retry cannot
									// leave later calls unable to retry.
									_nfsShareRetrying = false;
								}
							}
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
	}
}
