/*
 * Keeps every request inherited from NasIscsiQosCgiV210 but replaces the string-typed NFS share
 * creation, so compression is always sent as on or off and no system-info request is made first.
 * The feature set is republished with the same fixed values. The int-flag CreateNfsShareOnPool
 * inherited from the parent reaches the override here through virtual dispatch, so its dedup
 * mapping and its rewrite of allocatedType 2 to 0 still apply.
 */
using System;
using System.Net;
using System.Reflection;
using log4net;

namespace ZENRATEC.RemoteAPI.Nas
{
    internal class NasNfsShareCgiV211 : NasIscsiQosCgiV210
    {
        /// <summary>
        /// This class has its own logger, though the override below reports failures to the
        /// console.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    public NasNfsShareCgiV211(NAS nas)
        : base(nas)
    {
    }

    /// <summary>
    /// Presets the result fields, like the parent's matching constructor.
    /// </summary>
    public NasNfsShareCgiV211(NAS nas, int resultCode, String resultMsg)
        : base(nas)
    {
        _resultCode = resultCode;
        _resultMsg = resultMsg;
    }

    /// <summary>
    /// Returns and stores on _nas.FeatureSet the same fixed capability values as the parent,
    /// resetting the result fields to success.
    /// </summary>
    public override NAS.StructFeatureSet GetFeatureSet()
    {
        NAS.StructFeatureSet aFeatureSet = new NAS.StructFeatureSet();
        aFeatureSet.hal = 1;
        aFeatureSet.lvm = 1;
        aFeatureSet.fileBasedIscsiLun = 0;
        aFeatureSet.blockBasedIscsiLun = 1;
        aFeatureSet.storagePool = 1;
        aFeatureSet.maxStoragePool = 256;
        aFeatureSet.maxIscsiLun = 1023;
        aFeatureSet.maxVolume = 1023;
        aFeatureSet.alua = 1;
        aFeatureSet.dedupLun = 1;
        aFeatureSet.compressLun = 1;
        aFeatureSet.adminGroupAllow = 1;
        aFeatureSet.ipv6ForSnapshotAgent = 1;
        aFeatureSet.isSupportQoS = 1;
        _nas.FeatureSet = aFeatureSet;
        _resultCode = 0;
        _resultMsg = "n/a";
        return _nas.FeatureSet;
    }

    /// <summary>
    /// Builds the same NFS-only hidden share body as the parent, minus the system-info lookup. A
    /// device whose firmware build cannot be read still gets a share, and compress=1 sends on while
    /// any other value sends off.
    /// </summary>
    public override void CreateNfsShareOnPool(string shareName,
                                              string volcapacity,
                                              string poolname,
                                              int allocatedType,
                                              int ssdCache,
                                              int compress,
                                              string dedupType,
                                              string profile,
                                              int timeout = DEFAULT_TIMEOUT)
    {
        try
        {
            // Thick provisioning with any dedup type other than off throws here and is turned into
            // ERROR_MISC_UNKNOWN by the catch below.
            if (allocatedType == 0 && !dedupType.Equals("off"))
            {
                throw new Exception("Thick provision volumn is not allowed with dedup option");
            }
            string aPostContent = String.Format("vol_name={0}" +
                                                "&vol_size={1}" +
                                                "&pool_name={2}" +
                                                "&thin_pro={3}" +
                                                "&hidden=1" +
                                                "&threshold=80" +
                                                "&dedup={4}" +
                                                "&compression={5}" +
                                                "&cache={6}" +
                                                "&nfs_enable=1" +
                                                "&cifs_enable=0" +
                                                "&afp_enable=0" +
                                                "&ftp_enable=0" +
                                                "&encryption=0" +
                                                "&password=" +
                                                "&password_save=0" +
                                                "&comment=" +
                                                "&oplocks=1" +
                                                "&sync=always" +
                                                "&wizard_filter=" +
                                                "&user_wizard_filter=" +
                                                "&userd_len=0" +
                                                "&userw_len=0" +
                                                "&useno_len=0" +
                                                "&access_r=setup_users" +
                                                "&img_file_path=" +
                                                "&path_type=auto" +
                                                "&recycle_bin=1" +
                                                "&recycle_bin_administrators_only=0" +
                                                "&performance_profile={7}",
                                                shareName,
                                                volcapacity,
                                                poolname,
                                                allocatedType,
                                                dedupType,
                                                (compress == 1) ? "on" : "off",
                                                ssdCache,
                                                profile);

            // The using blocks dispose the response and reader on every exit, including the early
            // returns and the retry.
            using (HttpWebResponse aResponse = GetResponseByPost("/cgi-bin/wizReq.cgi",
                                                                 "wiz_func=share_create&action=add_share",
                                                                 aPostContent,
                                                                 timeout))
            {
                if (aResponse == null)
                {
                    _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";
                    return;
                }
                using (System.Xml.XmlReader aReader = System.Xml.XmlReader.Create(aResponse.GetResponseStream()))
                {
                            //Check login successful
                    aReader.ReadToFollowing("authPassed");
                    if (aReader.ReadString() != "1") //authP1assed = 0
                    {
                        if (null != Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT))
                        {
                            // The retry runs with DEFAULT_TIMEOUT, and this frame then returns
                            // without setting the result fields itself.
                            CreateNfsShareOnPool(shareName, volcapacity, poolname,
                            allocatedType, ssdCache, compress, dedupType, profile,
                            DEFAULT_TIMEOUT);
                        }
                        return;
                    }

                    aReader.ReadToFollowing("result");
                    // A non-numeric result throws into the catch; zero or a positive number counts
                    // as success.
                    if (int.Parse(aReader.ReadString()) < 0) // the new volume's number
                    {
                        _resultCode = ERROR_MISC;
                        _resultMsg = "create nfs share failed!!";
                        return;
                    }

                    _resultCode = 0;
                    _resultMsg = "n/a";
                }
            }
        }
        catch (Exception ex)
        {
            Console.Write(ex);
            _resultCode = ERROR_MISC_UNKNOWN;
            _resultMsg = "unknow error";
        }
    }
}
}
