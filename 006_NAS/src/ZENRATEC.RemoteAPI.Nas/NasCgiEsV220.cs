/*
 * Targets a product line that adds a performance profile for NFS volume creation and a Fibre
 * Channel adapter port query. It reports QoS and IPv6 snapshot-agent support in its fixed feature
 * set. Both request methods wrap the HTTP response and XML reader in using blocks, check
 * authPassed first, and after a successful re-login with the NAS object's stored credentials call
 * themselves again. Results are reported through _resultCode and _resultMsg, and the adapter query
 * also returns its list.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Net;

namespace ZENRATEC.RemoteAPI.Nas
{
	using System.IO;
	using System.Xml.XPath;
	using log4net;

	internal class NasCgiEsV220 : NasCgiEsV211
	{


		public NasCgiEsV220(NAS nas)
			: base(nas)
		{ }
		/// <summary>
		/// Stores the given result code and message before any request runs.
		/// </summary>
		public NasCgiEsV220(NAS nas, int resultCode, string resultMsg)
			: base(nas)
		{
			this._resultCode = resultCode;
			this._resultMsg = resultMsg;
		}


        ////////////////////////////////////////////////////
        // static attributes
        ////////////////////////////////////////////////////
        private static readonly ILog _log = LogManager.GetLogger(typeof(NasCgiEsV220));


        /// <summary>
        /// The feature values are fixed in code and cached on the NAS object. Unlike the older
        /// classes, IPv6 for the snapshot agent and QoS are reported as 1.
        /// </summary>
        public override NAS.StructFeatureSet GetFeatureSet()
        {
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
            featureSet.ipv6ForSnapshotAgent = 1;
            featureSet.isSupportQoS = 1;
            this._nas.FeatureSet = featureSet;
            this._resultCode = 0;
            this._resultMsg = "n/a";
            return this._nas.FeatureSet;
        }

        /// <summary>
        /// Takes the dedup mode as a string instead of a number and adds a performance profile. It
        /// returns nothing, and the outcome is left in the result fields.
        /// </summary>
        public override void CreateNfsShareOnPool(string shareName, string volcapacity, string poolname, int allocatedType, int ssdCache, int compress, string dedupType, string profile, int timeout = DEFAULT_TIMEOUT)
        {
            try
            {
                // Only allocatedType 0 counts as thick here, because 2 is not remapped. Any dedup
                // mode other than "off", including "sha512", is rejected on it. A null dedupType
                // on a thick volume throws into the catch.
                if (allocatedType == 0 && !dedupType.Equals("off"))
                {
                    throw new Exception("Thick provision volumn is not allowed with dedup option");
                }

                // compress 1 is sent as "on" and anything else as "off", while ssdCache stays a
                // raw integer. profile is appended as performance_profile.
                string bodyContent = string.Format("vol_name={0}&vol_size={1}&pool_name={2}&thin_pro={3}&hidden=1&threshold=80&dedup={4}&compression={5}&cache={6}&nfs_enable=1&cifs_enable=0&afp_enable=0&ftp_enable=0&encryption=0&password=&password_save=0&comment=&oplocks=1&sync=always&wizard_filter=&user_wizard_filter=&userd_len=0&userw_len=0&useno_len=0&access_r=setup_users&img_file_path=&path_type=auto&recycle_bin=1&recycle_bin_administrators_only=0&performance_profile={7}",
                                                    shareName, volcapacity, poolname, allocatedType, dedupType, compress == 1 ? "on" : "off", ssdCache, profile);

                // The response and reader are disposed when their using blocks exit, including on
                // the early returns.
                using (System.Net.HttpWebResponse response = GetResponseByPost("/cgi-bin/wizReq.cgi", "wiz_func=share_create&action=add_share", bodyContent, timeout))
                {
                    if (response == null)
                    {
                        _resultCode = NasCGI.ERROR_MISC_CGI_NULL_RESPONSE;
                        _resultMsg = "null response of request.";
                        return;
                    }

                    using (XmlReader xmlReader = XmlReader.Create(response.GetResponseStream()))
                    {
                        xmlReader.ReadToFollowing("authPassed");
                        string authPassed = xmlReader.ReadString();
                        // The nested call runs while this response and reader are still open. They
                        // are disposed only after it returns.
                        if (authPassed != "1")
                        {
                            NAS.StructLoginInfo pStructLogin = Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT);
                            if (pStructLogin != null)
                            {
                                this.CreateNfsShareOnPool(shareName, volcapacity, poolname, allocatedType, ssdCache, compress, dedupType, profile, NasCGI.DEFAULT_TIMEOUT);
                            }
                            return;
                        }
                        else
                        {
                            xmlReader.ReadToFollowing("result");
                            // A negative number means the share was not created.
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
                }
            }
            catch (Exception e)
            {
                // The exception goes to standard output, and the stored message is generic.
                Console.Write(e);
                _resultCode = NasCGI.ERROR_MISC_UNKNOWN;
                _resultMsg = "unknow error";
                return;
            }

        }

        /// <summary>
        /// Reads every Fibre Channel adapter port from the fc_target CGI. Each AdptPortInfo element
        /// becomes one entry holding its controller, HBA, port, status, own WWPN and connected
        /// fabric WWPNs. It returns null on failure.
        /// </summary>
        public override List<NAS.FcAdapterPortInfo> GetFcAdapterList(int timeout = DEFAULT_TIMEOUT)
		{
			// This call logs at Error level every time the method is entered.
			_log.Error("GetFcAdapterList");
			// Sample return value<QDocRoot><authPassed>1</authPassed><being_modified>0</being_modified><scsi_target>
			// <AdptInfo><AdptPortInfo><AdptCtrl>sca</AdptCtrl><AdptHBA>0</AdptHBA><AdptPort>1</AdptPort>
			// <AdptPortStatus>0</AdptPortStatus>
			// <AdptWWPN>50:01:43:80:12:B7:EC:6C</AdptWWPN><AdptFabricWWPN>21:00:00:24:FF:6E:3D:8D</AdptFabricWWPN></AdptPortInfo>
			// <AdptPortInfo><AdptCtrl>scb</AdptCtrl><AdptHBA>0</AdptHBA><AdptPort>1</AdptPort><AdptPortStatus>0</AdptPortStatus>
			// <AdptWWPN>50:01:43:80:12:B7:EC:6E</AdptWWPN><AdptFabricWWPN>21:00:00:24:FF:6E:3D:3F</AdptFabricWWPN></AdptPortInfo>
			// <AdptPortInfo><AdptCtrl>sca</AdptCtrl><AdptHBA>0</AdptHBA><AdptPort>2</AdptPort><AdptPortStatus>0</AdptPortStatus>
			// <AdptWWPN>50:01:43:80:12:B7:EC:6D</AdptWWPN><AdptFabricWWPN>21:01:00:24:FF:6E:3D:8D</AdptFabricWWPN></AdptPortInfo>
			// <AdptPortInfo><AdptCtrl>scb</AdptCtrl><AdptHBA>0</AdptHBA><AdptPort>2</AdptPort><AdptPortStatus>0</AdptPortStatus>
			// <AdptWWPN>50:01:43:80:12:B7:EC:6F</AdptWWPN><AdptFabricWWPN>21:01:00:24:FF:6E:3D:3F</AdptFabricWWPN></AdptPortInfo>
			// <AdptPortInfo><AdptCtrl>sca</AdptCtrl><AdptHBA>1</AdptHBA><AdptPort>1</AdptPort><AdptPortStatus>-2</AdptPortStatus>
			// <AdptWWPN>50:01:43:80:12:B9:D8:54</AdptWWPN></AdptPortInfo>
			// <AdptPortInfo><AdptCtrl>scb</AdptCtrl><AdptHBA>1</AdptHBA><AdptPort>1</AdptPort><AdptPortStatus>-2</AdptPortStatus>
			// <AdptWWPN>50:01:43:80:12:B9:D8:56</AdptWWPN></AdptPortInfo><AdptPortInfo><AdptCtrl>sca</AdptCtrl><AdptHBA>1</AdptHBA>
			// <AdptPort>2</AdptPort><AdptPortStatus>0</AdptPortStatus>
			// <AdptWWPN>50:01:43:80:12:B9:D8:55</AdptWWPN><AdptFabricWWPN>21:05:00:24:FF:6E:3D:8D</AdptFabricWWPN></AdptPortInfo>
			// <AdptPortInfo><AdptCtrl>scb</AdptCtrl><AdptHBA>1</AdptHBA><AdptPort>2</AdptPort><AdptPortStatus>0</AdptPortStatus>
			// <AdptWWPN>50:01:43:80:12:B9:D8:57</AdptWWPN><AdptFabricWWPN>21:05:00:24:FF:6E:3D:3F</AdptFabricWWPN></AdptPortInfo>
			// </AdptInfo><result>0</result></scsi_target></QDocRoot>
			// Port Status : == 0 ? up : down
			try
			{
				string getStr = "/cgi-bin/disk/fc_target.cgi";
				string bodyContent = "store=adapterList";
				string requestStr = "func=get_fc_adapter_info";

				// The response is disposed when the using block ends, on every return path.
				using (HttpWebResponse response = GetResponseByPost(getStr, bodyContent, requestStr, timeout))
				{
					if (response == null)
					{
						_resultCode = NasCGI.ERROR_MISC_CGI_NULL_RESPONSE;
						_resultMsg = "null response of request.";
						return null;
					}
					using (XmlReader xmlReader = XmlReader.Create(response.GetResponseStream()))
					{
						xmlReader.ReadToFollowing("authPassed");
						string authPassed = xmlReader.ReadString();
						// After a successful re-login the method calls itself with the same
						// timeout. If Login returns null, it returns null.
						if (authPassed != "1")
						{
							// re-login
							NAS.StructLoginInfo pStructLogin = Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, NasCGI.DEFAULT_TIMEOUT);
							if (pStructLogin != null)
							{
								return GetFcAdapterList(timeout);
							}
							return null;
						}

						// The entries are read in document order. The two sub-readers isolate each
						// port element so its child fields cannot be confused with those of the
						// next port.
						xmlReader.ReadToFollowing("AdptInfo");
						List<NAS.FcAdapterPortInfo> listFcAdpapterInfo = new List<NAS.FcAdapterPortInfo>();
						XmlReader subReader = xmlReader.ReadSubtree();
						while (subReader.ReadToFollowing("AdptPortInfo"))
						{
							XmlReader grandsonReader = subReader.ReadSubtree();
							NAS.FcAdapterPortInfo portInfo = new NAS.FcAdapterPortInfo();
							// Only element nodes are handled. Child elements with unknown names
							// are skipped, and missing ones leave the entry's defaults.
							while (grandsonReader.Read())
							{
								if (grandsonReader.NodeType == XmlNodeType.Element)
								{
									switch (grandsonReader.Name)
									{
										case "AdptCtrl":
											portInfo.Controller = grandsonReader.ReadString();
											break;
										case "AdptHBA":
											portInfo.Hba = int.Parse(grandsonReader.ReadString());
											break;
										case "AdptPort":
											portInfo.Port = int.Parse(grandsonReader.ReadString());
											break;
										case "AdptPortStatus":
											portInfo.Status = int.Parse(grandsonReader.ReadString());
											break;
										case "AdptWWPN":
											portInfo.Wwpn = grandsonReader.ReadString();
											break;
										case "AdptFabricWWPN":
											// Fabric WWPNs are appended rather than assigned, so
											// repeated elements collect into the list. Ports
											// without one, as in the sample's status -2 entries,
											// keep the list as constructed.
											portInfo.ConnectedWwpns.Add(grandsonReader.ReadString());
											break;
									}
								}
							}
							listFcAdpapterInfo.Add(portInfo);
							grandsonReader.Close();
						}
						// Closing the sub-reader leaves the parent reader on the end of AdptInfo,
						// so the following search finds the result element after it.
						subReader.Close();

						// Result 0 returns the collected list. Any other value discards the list
						// and reports the FC adapter error code.
						xmlReader.ReadToFollowing("result");
						int result = int.Parse(xmlReader.ReadString());
						if (result == 0)
						{
							_resultCode = 0;
							_resultMsg = "N/A";
							return listFcAdpapterInfo;
						}
						else
						{
							_resultCode = NasCGI.ERROR_FC_GET_ADAPTER_PORT_LIST;
							_resultMsg = "Fail to get fc adapter port list.";
							_log.Error(_resultMsg);
						}
					}
				}
			}
			catch (Exception e)
			{
				// Exceptions, including int.Parse failures on port fields, are logged and mapped
				// to ERROR_MISC_UNKNOWN.
				_log.Error(e.ToString());
				_resultCode = NasCGI.ERROR_MISC_UNKNOWN;
				_resultMsg = "Unknown Error";
			}
			// Reached after a non-zero result or an exception, so the caller receives null.
			return null;
		}
	}
}
