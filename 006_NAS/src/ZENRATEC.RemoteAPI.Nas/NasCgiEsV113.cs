/*
 * Issues CGI requests to a storage device for this product line. It returns a fixed capability
 * set, creates block-based iSCSI LUNs and NFS-only shared volumes, and reads system and controller
 * details. Each request method checks authPassed in the XML reply and, when it is not "1", logs in
 * again with the credentials on the shared NAS object and repeats the call. Results go into the
 * inherited _resultCode and _resultMsg fields, and successful values are also stored on the NAS
 * object. Here the LUN retry carries no guard flag, and the host name is the controller A name
 * without its last character.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace ZENRATEC.RemoteAPI.Nas
{
	using System.Net;
	using System.IO;
	using System.Xml.XPath;
	using System.Xml.Linq;
	using log4net;

	internal class NasCgiEsV113 : NasCgiEsV111
	{
		////////////////////////////////////////////////////
		// static attributes
		////////////////////////////////////////////////////
		private static readonly ILog _log = LogManager.GetLogger(typeof(NasCgiEsV113));


		public NasCgiEsV113(NAS nas)
			: base(nas)
		{
		}
		/// <summary>
		/// Pre-sets the result fields, so they read as given until the first request overwrites
		/// them.
		/// </summary>
		public NasCgiEsV113(NAS nas, int resultCode, string resultMsg)
			: base(nas)
		{
			this._resultCode = resultCode;
			this._resultMsg = resultMsg;
		}


		///////////////////////////////////////////////////////////
		// public API
		///////////////////////////////////////////////////////////
		#region public

		public override NAS.StructFeatureSet GetFeatureSet()
		{
			// The capabilities are fixed in code, and no request is sent. The set is cached on the
			// NAS object, with file-based LUNs, IPv6 for the snapshot agent and QoS all reported
			// as 0.
			NAS.StructFeatureSet featureSet = new NAS.StructFeatureSet();
			featureSet.hal = 1;
			featureSet.lvm = 1;
			featureSet.fileBasedIscsiLun = 0;
			featureSet.blockBasedIscsiLun = 1;
			featureSet.storagePool = 1;
			featureSet.maxStoragePool = 256;
			featureSet.maxIscsiLun = 1023;
			featureSet.maxVolume = 1023;
			featureSet.alua = 1;
			featureSet.dedupLun = 1;
			featureSet.compressLun = 1;
			featureSet.adminGroupAllow = 1;
			featureSet.ipv6ForSnapshotAgent = 0;
			featureSet.isSupportQoS = 0;
			this._nas.FeatureSet = featureSet;
			this._resultCode = 0;
			this._resultMsg = "n/a";
			return this._nas.FeatureSet;
		}

		/// <summary>
		/// Creates a block-based LUN on a target through add_lun, parses the new index, and waits
		/// until it is mapped. It returns null on failure, with the reason left in the result
		/// fields.
		/// </summary>
		public override NAS.StructCreateLun CreateBlockBasedLunOnTarget(int lunAllocatedType,
			string lunName, int lunCapacity,
			string poolID, int targetIndex, int ssdCache, int compress, int dedup,
			int timeout = DEFAULT_TIMEOUT)
		{
			HttpWebResponse response = null;
			XmlReader xmlReader = null;
			NAS.StructCreateLun createLunResult = new NAS.StructCreateLun();

			// Deduplication is sent as "sha256" only for dedup 1. The values 0, 2, 3 and anything
			// else are sent as "off".
			string dedupType = "";

			//0: off
			//1: sha256
			//2: time/content
			//3: content/time
			switch (dedup)
			{
				case 0:
					dedupType = "off";
					break;
				case 1:
					dedupType = "sha256";
					break;
				default:
					//no support dedup level
					dedupType = "off";
					break;
			}

			try
			{
				// The same name is used for LUNName and LUNPath. Sector size 512 and threshold 80
				// are fixed. ssdCache 1 maps to "yes" and every other value to "no".
				string bodyContent = string.Format("LUNThinAllocate={0}&LUNName={1}&LUNPath={1}&LUNCapacity={2}&"
							+ "poolID={3}&targetIndex={4}&LUNSectorSize=512&lv_threshold=80&"
							+ "lv_ifssd={5}&FileIO=no&compression={6}&dedup={7}",
							lunAllocatedType.ToString(), lunName,
							lunCapacity.ToString(), poolID, targetIndex,
							(ssdCache == 1) ? "yes" : "no", compress, dedupType);
				response = GetResponseByPost("/cgi-bin/disk/iscsi_lun_setting.cgi", "func=add_lun", bodyContent, timeout);
				if (response == null)
				{
					_resultCode = NasCGI.ERROR_MISC_CGI_NULL_RESPONSE;
					_resultMsg = "null response of request.";
					return null;
				}
				xmlReader = XmlReader.Create(response.GetResponseStream());

				xmlReader.ReadToFollowing("authPassed");
				string authPassed = xmlReader.ReadString();
				// No flag limits this retry: every time authPassed is not "1" and Login returns a
				// non-null value, the method calls itself again with the caller's timeout.
				if (authPassed != "1")
				{
					response.Close();
					response = null;
					// re-login and try again
					NAS.StructLoginInfo pStructLogin = Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT);
					if (pStructLogin != null)
					{
						return this.CreateBlockBasedLunOnTarget(lunAllocatedType, lunName, lunCapacity,
							poolID, targetIndex, ssdCache, compress, dedup, timeout);
					}
					// When Login returns null, this path returns null without setting the result
					// fields.
					return null;
				}
				xmlReader.ReadToFollowing("result");
				// A missing or non-numeric result throws into the catch. A negative index is
				// reported with its own code.
				createLunResult.lunIndex = int.Parse(xmlReader.ReadString());
				if (createLunResult.lunIndex < 0)
				{
					_resultCode = NasCGI.ERROR_ISCSI_LUN_INDEX;
					_resultMsg = "error LUN index.";
					return null;
				}
				// The mapping wait uses DEFAULT_TIMEOUT. On failure, no result fields are set in
				// this method.
				if (!this.WaitLunMapped(createLunResult.lunIndex, NasCGI.DEFAULT_TIMEOUT))
				{
					return null;
				}
				_resultCode = 0;
				_resultMsg = "n/a";
				_nas.CreateLunResult = createLunResult;
				return _nas.CreateLunResult;
			}
			catch (Exception)
			{
				// Every exception becomes ERROR_MISC_UNKNOWN with a fixed message.
				_resultCode = NasCGI.ERROR_MISC_UNKNOWN;
				_resultMsg = "unknow error";
				return null;
			}
			finally
			{
				// The response is null here after a re-login, so only the reader is closed on that
				// path.
				if (xmlReader != null)
					xmlReader.Close();
				if (response != null)
					response.Close();

			}
		}


		/// <summary>
		/// Creates a hidden volume on the pool with only NFS enabled, through the share_create
		/// wizard. It returns nothing, and success or failure lands in the result fields.
		/// </summary>
		public override void CreateNfsShareOnPool(string shareName, string volcapacity,
			string poolname, int allocatedType, int ssdCache, int compress, int dedup,

			int timeout = DEFAULT_TIMEOUT)
		{
			HttpWebResponse response = null;
			XmlReader xmlReader = null;

			// Shares use sha512 for dedup 1. Any other value is sent as "off".
			string dedupType = "";

			//0: off
			//1: sha512
			//2: time/content
			//3: content/time
			switch (dedup)
			{
				case 0:
					dedupType = "off";
					break;

				case 1:
					dedupType = "sha512";
					break;

				default:
					//no support dedup level
					dedupType = "off";
					break;
			}


			try
			{
				// The value 2 is treated as thick and becomes 0 before the dedup check and the
				// body are built.
				if (allocatedType == 2)
				{
					allocatedType = 0;
				}

				// Only raw dedup 1 is rejected on a thick volume. The thrown exception is caught
				// below and reported as an unknown error.
				if (allocatedType == 0 && dedup == 1)
				{
					throw new Exception("Thick provision volumn is not allowed with dedup option");
				}

				// compress and ssdCache are inserted as raw integers. For example, compress=1 and
				// ssdCache=0 produce "compression=1&cache=0".
				string bodyContent = string.Format("vol_name={0}&vol_size={1}&pool_name={2}&thin_pro={3}&hidden=1&threshold=80&"
						+ "dedup={4}&compression={5}&cache={6}&nfs_enable=1&cifs_enable=0&afp_enable=0&ftp_enable=0&encryption=0"
						+ "&password=&password_save=0&comment=&oplocks=1&sync=always&wizard_filter=&user_wizard_filter=&"
						+ "userd_len=0&userw_len=0&useno_len=0&access_r=setup_users&img_file_path=&path_type=auto&recycle_bin=1&recycle_bin_administrators_only=0",
						shareName, volcapacity, poolname, allocatedType, dedupType, compress, ssdCache);

				// The caller's timeout is used for the first request. A re-login retry below uses
				// DEFAULT_TIMEOUT instead.
				response = GetResponseByPost("/cgi-bin/wizReq.cgi", "wiz_func=share_create&action=add_share", bodyContent, timeout);
				if (response == null)
				{
					_resultCode = NasCGI.ERROR_MISC_CGI_NULL_RESPONSE;
					_resultMsg = "null response of request.";
					return;
				}

				xmlReader = XmlReader.Create(response.GetResponseStream());

				xmlReader.ReadToFollowing("authPassed");
				string authPassed = xmlReader.ReadString();
				// The response is closed before re-login, and the nested call sets the final
				// result fields.
				if (authPassed != "1")
				{
					response.Close();
					response = null;
					// re-login and try again
					NAS.StructLoginInfo pStructLogin = Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT);
					if (pStructLogin != null)
					{
						this.CreateNfsShareOnPool(shareName, volcapacity, poolname, allocatedType, ssdCache, compress, dedup, NasCGI.DEFAULT_TIMEOUT);
					}
					return;
				}
				else
				{
					xmlReader.ReadToFollowing("result");
					// A negative volume number in the result is a failure. Zero and above count as
					// success.
					if (int.Parse(xmlReader.ReadString()) < 0) // the new volume's number
					{
						_resultCode = NasCGI.ERROR_MISC;
						_resultMsg = "create nfs share failed!!";
						return;
					}

					_resultCode = 0;
					_resultMsg = "n/a";
					return;
				}
			}
			catch (Exception e)
			{
				// The exception is printed to standard output, and the result message stays
				// generic.
				Console.Write(e);
				_resultCode = NasCGI.ERROR_MISC_UNKNOWN;
				_resultMsg = "unknow error";
				return;
			}
			finally
			{
				if (xmlReader != null)
					xmlReader.Close();
				if (response != null)
					response.Close();

			}

		}


		/// <summary>
		/// Follows the same steps as NasCgiBaseV113.GetSystemInfo: cache check, sysinfo request,
		/// authentication retry, model and firmware fields, controller rows, and the serial-number
		/// digest. The host name is derived differently here.
		/// </summary>
		public override NAS.StructSystemInfo GetSystemInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
		{
			// A cached value is returned without any request when cacheUsed is true.
			if (cacheUsed && _nas.SystemInfo != null)
			{
				return _nas.SystemInfo;
			}

			HttpWebResponse response = null;
			XmlDocument docNasSysinfo = new XmlDocument();
			XDocument doc = null;
			NAS.StructSystemInfo systemInfo = new NAS.StructSystemInfo();
			try
			{
				response = GetResponseByGet("/cgi-bin/management/manaRequest.cgi", "subfunc=sysinfo", timeout);
				if (response == null)
				{
					_resultCode = NasCGI.ERROR_MISC_CGI_NULL_RESPONSE;
					_resultMsg = "null response of request.";
					return null;
				}
				// The XmlDocument is converted to an XDocument so XPath selections can be made on
				// LINQ to XML elements.
				docNasSysinfo.Load(response.GetResponseStream());
				doc = XDocument.Load(docNasSysinfo.CreateNavigator().ReadSubtree());
				XElement elem = null;

				// An absent authPassed element is an error with no retry. A value other than "1"
				// triggers re-login and a full repeat.
				elem = doc.Root.XPathSelectElement("/QDocRoot/authPassed");
				if (elem == null)
				{
					_resultCode = NasCGI.ERROR_MISC_AUTHENTICATION;
					_resultMsg = "authentication failed!!";
					return null;
				}
				if (elem.Value != "1")
				{
					response.Close();
					response = null;
					// Re-login and try again
					NAS.StructLoginInfo pStructLogin = Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT);
					if (pStructLogin != null)
					{
						return this.GetSystemInfo(cacheUsed, timeout);
					}
					return null;
				}
				// storage_v2 is true only for the exact text "1".
				elem = doc.Root.XPathSelectElement("/QDocRoot/model/storage_v2");
				if (elem != null)
				{
					if (elem.Value.Equals("1"))
					{
						systemInfo.isStorageV2 = true;
					}
					else
					{
						systemInfo.isStorageV2 = false;
					}
				}

				elem = doc.Root.XPathSelectElement("/QDocRoot/model/node_count");
				if (elem != null)
				{
					// int.Parse throws on non-numeric text, which leads to a null return through
					// the outer catch.
					systemInfo.nodeCount = int.Parse(elem.Value);
				}

				elem = doc.Root.XPathSelectElement("/QDocRoot/model/internalModelName");
				if (elem != null)
				{
					systemInfo.internalModelName = elem.Value;
				}

				elem = doc.Root.XPathSelectElement("/QDocRoot/model/displayModelName");
				if (elem != null)
				{
					systemInfo.modelName = elem.Value;
				}

				elem = doc.Root.XPathSelectElement("/QDocRoot/firmware/version");
				if (elem != null)
				{
					systemInfo.fwVersion = elem.Value;
				}

				elem = doc.Root.XPathSelectElement("/QDocRoot/firmware/buildTime");
				if (elem != null)
				{
					string rawBuild = elem.Value;
					// Slashes are stripped from the build time, so "1/2" becomes "12".
					systemInfo.fwBuild = rawBuild.Replace("/", "");
				}

				if (systemInfo.internalModelName != null)
				{
					// The model type lookup receives the internal model name in upper case.
					systemInfo.fwType = GetModelType(systemInfo.internalModelName.ToUpper(), NasCGI.DEFAULT_TIMEOUT);
				}

				systemInfo.controllers = new List<NAS.StructController>();
				NAS.StructController scA, scB;
				scA = new NAS.StructController();
				scB = new NAS.StructController();
				// If sys_info is missing, the null element throws and the whole call returns null.
				// For each info row, descript picks the field, sca fills controller A, and scb
				// fills controller B only when present.
				elem = doc.Root.XPathSelectElement("/QDocRoot/func/ownContent/root/sys_info");
				IEnumerable<XElement> root = elem.Elements("info").Select(el => el);
				foreach (XElement scInfo in root)
				{
					string itemName = scInfo.XPathSelectElement("descript").Value;

					if (itemName != null)
						switch (itemName)
						{
							case "Server name":
								scA.ctlName = scInfo.XPathSelectElement("sca").Value;
								if (scInfo.XPathSelectElement("scb") != null)
									scB.ctlName = scInfo.XPathSelectElement("scb").Value;
								break;
							case "Serial number":
								scA.ctlSerialNumber = scInfo.XPathSelectElement("sca").Value;
								if (scInfo.XPathSelectElement("scb") != null)
									scB.ctlSerialNumber = scInfo.XPathSelectElement("scb").Value;
								break;
							case "Controller id":
								scA.controllerId = scInfo.XPathSelectElement("sca").Value;
								if (scInfo.XPathSelectElement("scb") != null)
									scB.controllerId = scInfo.XPathSelectElement("scb").Value;
								break;
							default:
								break;
						}
				}

				// MD5 of the serial number written twice, converted to Base64. A hashing error
				// stores its text but does not stop the method.
				if (scA.ctlSerialNumber != null)
				{
					try
					{
						String serialNumber = scA.ctlSerialNumber;
						String snDouble = serialNumber + serialNumber;
						byte[] sn = System.Text.Encoding.Default.GetBytes(snDouble);
						byte[] digestedSN = System.Security.Cryptography.MD5.Create().ComputeHash(sn);
						systemInfo.digest = Convert.ToBase64String(digestedSN);
					}
					catch (Exception e)
					{
						_resultMsg = e.ToString();
					}

				}
				systemInfo.controllers.Add(scA);
				// Controller B is listed only for a node count of exactly 2.
				if (systemInfo.nodeCount == 2)
				{
					systemInfo.controllers.Add(scB);
				}

				systemInfo.sharePathPrefix = "/share/";
				// The final character of controller A's name is dropped, so "NAS1X" becomes
				// "NAS1". A null name throws NullReferenceException and an empty one
				// ArgumentOutOfRangeException, and both end in the catch with nothing cached.
				systemInfo.hostName = scA.ctlName.Substring(0, scA.ctlName.Length - 1);
				systemInfo.serialNumber = scA.ctlSerialNumber;

				// A successful parse resets the message, replacing any text left by the digest
				// catch.
				_resultCode = 0;
				_resultMsg = "n/a";
				_nas.SystemInfo = systemInfo;
				return _nas.SystemInfo;
			}
			catch (Exception e)
			{
				// The full exception text is kept in the result message.
				Console.Write(e);
				_resultCode = NasCGI.ERROR_MISC_UNKNOWN;
				_resultMsg = e.ToString();
				return null;
			}
			finally
			{
				if (response != null)
				{
					response.Close();
				}
			}
		}
		#endregion
	}
}
