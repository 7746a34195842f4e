/*
 * Talks to a storage device's web CGI endpoints. It creates block LUNs and NFS shares on a pool,
 * attaches or edits iSCSI initiators with CHAP settings, and reads, creates, modifies, deletes and
 * enables QoS policies and groups. Each operation builds a form-encoded body, sends it through the
 * inherited GetResponseByPost or GetResponseByGet, and reads the XML reply forward-only with
 * XmlReader. Every reply is checked for authPassed first; on any other value than 1 the method
 * logs in again with the credentials in _nas.LoginInfo and, if Login returns non-null, calls
 * itself again with the same arguments. Outcomes are reported through the shared _resultCode and
 * _resultMsg fields, which callers read after each call alongside any returned value.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Text;
using log4net;

namespace ZENRATEC.RemoteAPI.Nas
{
    /// <summary>
    /// Adds QoS operations on top of NasCgiBaseV113 and overrides its LUN, share and initiator
    /// calls. NasNfsShareCgiV211 derives from this class and replaces only the string-typed share
    /// creation.
    /// </summary>
    internal class NasIscsiQosCgiV210 : NasCgiBaseV113
    {
        /// <summary>
        /// Logger bound to this class by reflecting on the declaring type. Only some catch blocks
        /// here log through it; others write the exception to the console or do not record it at
        /// all.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    public NasIscsiQosCgiV210(NAS nas)
        : base(nas)
    {
    }

    /// <summary>
    /// Seeds the shared result fields, so a caller can read a preset status before any request has
    /// run on this instance.
    /// </summary>
    public NasIscsiQosCgiV210(NAS nas, int resultCode, String resultMsg)
        : base(nas)
    {
        _resultCode = resultCode;
        _resultMsg = resultMsg;
    }

    /// <summary>
    /// Returns a fixed capability set without contacting the device. Block-based LUNs, pools, ALUA,
    /// dedup, compression, admin groups, IPv6 for the snapshot agent and QoS are flagged 1 and
    /// file-based LUNs 0, with limits of 256 pools and 1023 LUNs and volumes. The set is stored on
    /// _nas.FeatureSet before being read back, so that property and the return value agree, and the
    /// result fields are reset to success.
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
    /// Front end for LUN creation that takes dedup as an integer flag. It maps the flag to the
    /// dedup type and profile strings the CGI expects and hands off to the string overload, which
    /// does the request, the auth retry and the result parsing.
    /// </summary>
    public override NAS.StructCreateLun
        CreateBlockBasedLunOnTarget(int lunAllocatedType,
                                    string lunName,
                                    int lunCapacity,
                                    string poolID,
                                    int targetIndex,
                                    int ssdCache,
                                    int compress,
                                    int dedup,
                                    int timeout = DEFAULT_TIMEOUT)
    {
        System.Net.HttpWebResponse aResponse = null;
        System.Xml.XmlReader aReader = null;
        NAS.StructCreateLun aCreateLun = new NAS.StructCreateLun();
        string dedupType = "";
        string profile = "";

        // Only 1 turns dedup on, sending dedupType skein with the customized profile. 0 and every
        // other value fall back to off with generic, so dedup=5 creates a LUN without dedup rather
        // than failing.
        switch (dedup)
        {
            case 0:
                {
                    dedupType = "off";
                    profile = "generic";
                    break;
                }
            case 1:
                {
                    dedupType = "skein";
                    profile = "customized";
                    break;
                }
            default:
                {
                    dedupType = "off";
                    profile = "generic";
                    break;
                }
        }
        try
        {
            
            // The string arguments select the other overload. That overload catches its own
            // exceptions, sets the result fields and returns null on failure, so its
            // StructCreateLun or null is passed straight back.
            return CreateBlockBasedLunOnTarget(lunAllocatedType, lunName, lunCapacity,
                        poolID, targetIndex, ssdCache, compress, dedupType, profile, timeout);
        }
        catch (Exception e)
        {
            _resultCode = ERROR_MISC_UNKNOWN;
            _resultMsg = "unknow error";
            return null;
        }
        finally
        {
            if (aReader != null) { aReader.Close(); }
            if (aResponse != null) { aResponse.Close(); }
        }
    }

    /// <summary>
    /// Creates a block-based LUN on the pool poolID, attaches it to the target at targetIndex, and
    /// waits until the device reports it mapped. On success it returns the new LUN index in a
    /// StructCreateLun, which is also stored in _nas.CreateLunResult. Every failure path returns
    /// null.
    /// </summary>
    public override NAS.StructCreateLun
        CreateBlockBasedLunOnTarget(int lunAllocatedType,
                                    string lunName,
                                    int lunCapacity,
                                    string poolID,
                                    int targetIndex,
                                    int ssdCache,
                                    int compress,
                                    string dedupType,
                                    string profile,
                                    int timeout = DEFAULT_TIMEOUT)
    {
        System.Net.HttpWebResponse aResponse = null;
        System.Xml.XmlReader aReader = null;
        NAS.StructCreateLun aCreateLun = new NAS.StructCreateLun();

        try
        {
              // LUNName and LUNPath both take lunName through the shared {1} placeholder. Sector
              // size, threshold, block size and FileIO are fixed, and lunAllocatedType goes to
              // LUNThinAllocate unchanged. ssdCache becomes yes only when it equals exactly 1, so
              // 2 or -1 send no, while compress is sent as the raw integer.
              string aPostContent = String.Format("LUNThinAllocate={0}" +
                                             "&LUNName={1}" +
                                             "&LUNPath={1}" +
                                             "&LUNCapacity={2}" +
                                             "&poolID={3}" +
                                             "&targetIndex={4}" +
                                             "&LUNSectorSize=512" +
                                             "&lv_threshold=80" +
                                             "&lv_ifssd={5}" +
                                             "&FileIO=no" +
                                             "&compression={6}" +
                                             "&dedup={7}" +
                                             "&profile={8}" +
                                             "&blocksize=64k",
                lunAllocatedType,
                lunName,
                lunCapacity,
                poolID,
                targetIndex,
                ssdCache == 1 ? "yes" : "no",
                compress,
                dedupType,
                profile);

            // The func selector is passed to the helper separately from the settings body; a null
            // response is treated as a transport failure of its own.
            aResponse = GetResponseByPost("/cgi-bin/disk/iscsi_lun_setting.cgi", "func=add_lun", aPostContent, timeout);
            if (aResponse == null)
            {
                _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                _resultMsg = "null response of request.";
                return null;
            }
            // ReadToFollowing only moves forward through the stream, so the authPassed check has
            // to come before result is looked up.
            aReader = System.Xml.XmlReader.Create(aResponse.GetResponseStream());

            //Check login successful
            aReader.ReadToFollowing("authPassed");
            if (aReader.ReadString() != "1") //authP1assed = 0
            {
                // Closing the response and nulling it before the retry keeps the finally block
                // from closing it a second time. The retry opens its own response and reader.
                aResponse.Close();
                aResponse = null;
                // Login uses the stored username and password with DEFAULT_TIMEOUT, while the
                // repeated call keeps the caller's timeout. If Login returns null, this method
                // returns null without setting the result fields itself.
                if (null != Login(_nas.LoginInfo.username ,_nas.LoginInfo.password, null, DEFAULT_TIMEOUT))
                {
                    return CreateBlockBasedLunOnTarget(lunAllocatedType, lunName, lunCapacity,
                        poolID, targetIndex, ssdCache, compress, dedupType, profile, timeout);
                }
                else
                {
                    return null;
                }
            }
            aReader.ReadToFollowing("result");
            // A non-numeric result makes Int32.Parse throw, which the catch turns into
            // ERROR_MISC_UNKNOWN. A negative number is the device's failure signal and gets
            // ERROR_ISCSI_LUN_INDEX.
            aCreateLun.lunIndex = Int32.Parse(aReader.ReadString());
            if (aCreateLun.lunIndex < 0)
            {
                _resultCode = ERROR_ISCSI_LUN_INDEX;
                _resultMsg = "error LUN index.";
                return null;
            }
            // Success is reported only after WaitLunMapped confirms the new index within
            // DEFAULT_TIMEOUT. A false return yields null, and this method does not set the result
            // fields on that path.
            if (!WaitLunMapped(aCreateLun.lunIndex, DEFAULT_TIMEOUT))
            {
                return null;
            }
            _resultCode = 0;
            _resultMsg = "n/a";
            // The result is cached on _nas before being returned, so the property and the return
            // value hold the same struct.
            _nas.CreateLunResult = aCreateLun;
            return _nas.CreateLunResult;
        }
        catch (Exception e)
        {
            // Network, XML and parse exceptions from any step above all end here with a fixed
            // message; the exception text is not kept in _resultMsg.
            _resultCode = ERROR_MISC_UNKNOWN;
            _resultMsg = "unknow error";
            return null;
        }
        finally
        {
            if (aReader != null) { aReader.Close(); }
            if (aResponse != null) { aResponse.Close(); }
        }
    }

    /// <summary>
    /// Front end for NFS share creation that takes dedup as an integer flag. It maps dedup the same
    /// way as the LUN overload and rewrites allocatedType 2 to 0 before delegating. The caller's
    /// timeout is not forwarded: the string overload is always called with DEFAULT_TIMEOUT.
    /// </summary>
    public override void CreateNfsShareOnPool(string shareName,
                                              string volcapacity,
                                              string poolname,
                                              int allocatedType,
                                              int ssdCache,
                                              int compress,
                                              int dedup,
                                              int timeout = DEFAULT_TIMEOUT)
    {
        string dedupType = "";
        string profile = "";

        switch (dedup)
        {
            case 0:
                {
                    dedupType = "off";
                    profile = "generic";
                    break;
                }
            case 1:
                {
                    dedupType = "skein";
                    profile = "customized";
                    break;
                }
            default:
                {
                    dedupType = "off";
                    profile = "generic";
                    break;
                }
        }

        try
        {
            // Worked case: allocatedType=2 with dedup=1 becomes thin_pro 0 with dedupType skein.
            // The string overload rejects that pair by throwing inside its own try, so the call
            // ends with ERROR_MISC_UNKNOWN. With allocatedType=1 the value passes through
            // unchanged. The call is virtual, so on a NasNfsShareCgiV211 instance it reaches that
            // class's override.
            CreateNfsShareOnPool(shareName, volcapacity, poolname,
                                    (allocatedType == 2) ? 0 : allocatedType,
                                    ssdCache,
                                    compress,
                                    dedupType,
                                    profile,
                                    DEFAULT_TIMEOUT);
        }
        catch (Exception ex)
        {
            Console.Write(ex);
            _resultCode = ERROR_MISC_UNKNOWN;
            _resultMsg = "unknow error";
        }
    }

    /// <summary>
    /// Creates a hidden volume on the named pool and shares it over NFS only, with CIFS, AFP, FTP
    /// and encryption off. Nothing is returned; success or failure is visible only in _resultCode
    /// and _resultMsg.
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
            // Thick provisioning (allocatedType 0) may only be combined with dedup off. The
            // exception is caught at the end of this method and turned into ERROR_MISC_UNKNOWN, so
            // it never reaches the caller. A null dedupType also throws here and ends the same
            // way.
            if (allocatedType == 0 && !dedupType.Equals("off"))
            {
                throw new Exception("Thick provision volumn is not allowed with dedup option");
            }

            // An extra request fetches system info only to choose the compression format. A null
            // result or a non-numeric fwBuild throws and ends in the catch, so no share is
            // created.
            bool is4030upVersion = Int32.Parse(GetSystemInfo(false, DEFAULT_TIMEOUT).fwBuild) >= 20191125; //firmware build 20191125 and later
            // Builds at or above the threshold get compression as on or off, older ones the raw
            // integer. For example, compress=1 is sent as on or as 1 depending on the device.
            string compressBoolean = (compress == 1) ? "on" : "off";

            // thin_pro takes allocatedType as given and cache takes ssdCache as an integer.
            // sync=always, the recycle bin, the oplocks flag and setup_users access are fixed for
            // every share created here.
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
                                                is4030upVersion ? compressBoolean : compress.ToString(),
                                                ssdCache,
                                                profile);

            // The using blocks dispose the response and the reader on every exit, including the
            // early returns and the retry branch.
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
                        // After a successful relogin the whole call is repeated with
                        // DEFAULT_TIMEOUT. Either way this frame then returns without setting the
                        // result fields itself, so they reflect the retry or Login.
                        if (null != Login(_nas.LoginInfo.username ,_nas.LoginInfo.password, null, DEFAULT_TIMEOUT))
                        {
                            CreateNfsShareOnPool(shareName, volcapacity, poolname,
                            allocatedType, ssdCache, compress, dedupType, profile,
                            DEFAULT_TIMEOUT);
                        }
                        return;
                    }

                    aReader.ReadToFollowing("result");
                    // A non-numeric result throws into the catch; zero or any positive number
                    // counts as success.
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
            // Failures here go to the console rather than to _log, and the caller sees only the
            // fixed message.
            Console.Write(ex);
            _resultCode = ERROR_MISC_UNKNOWN;
            _resultMsg = "unknow error";
        }
    }

    /// <summary>
    /// Attaches an initiator to a target known only by its index. GetTargetInfo first resolves the
    /// index to the target's IQN, then AddInit posts the initiator under that IQN.
    /// </summary>
    public override void AddTargetInit(int targetIndex,
                                       String initIqn,
                                       String initAlias,
                                       int chap,
                                       String chapName,
                                       String chapSecret,
                                       int mChap,
                                       String mChapName,
                                       String mChapSecret,
                                       int timeout = DEFAULT_TIMEOUT)
    {
        try
        {
            // A null target info means the lookup failed. The message set by that lookup is kept
            // after the Details: prefix, so the inner reason survives in the final _resultMsg.
            NAS.StructTargetInfo targetInfo = GetTargetInfo(targetIndex, false, timeout);
            if (targetInfo == null)
            {
                _resultCode = ERROR_ISCSI_GET_TARGET_INFO;
                _resultMsg = "Fail to get target information. Details: " + _resultMsg;
                return;
            }
            // AddInit has already written its own code and message on failure. This method
            // replaces the code and wraps the message, so callers see ERROR_ISCSI_ADD_INIT_IQN
            // with AddInit's reason appended.
            if (!AddInit(targetInfo.Iqn, initIqn, initAlias, chap, chapName, chapSecret,
                            mChap, mChapName, mChapSecret, timeout))
            {
                _resultCode = ERROR_ISCSI_ADD_INIT_IQN;
                _resultMsg = "Fail to add the initiator IQN. Details: " + _resultMsg;
                return;
            }
            _resultCode = 0;
            _resultMsg = "n/a";
            return;
        }
        catch (Exception exc)
        {
            _log.Error(exc.ToString());
            _resultCode = ERROR_MISC_UNKNOWN;
            _resultMsg = "unknow error";
        }
    }


    /// <summary>
    /// Changes CHAP settings for a target given by IQN. EditInit needs a target index rather than
    /// an IQN, so the index is found by scanning the target list for a matching IQN prefix.
    /// </summary>
    public override void EditTargetInit(string targetIqn,
                                       String initIqn,
                                       int chap,
                                       String chapName,
                                       String chapSecret,
                                       int mChap,
                                       String mChapName,
                                       String mChapSecret,
                                       int timeout = DEFAULT_TIMEOUT)
    {
        // -1 marks "not found"; real indexes from the list replace it.
        int targetIndex = -1;
        List<NAS.StructTargetSummary> targetList = GetTargetList(false, DEFAULT_TIMEOUT);
        // The prefix is everything before the last dot; for example, iqn.a:tgt.b1 gives iqn.a:tgt.
        // An IQN with no dot makes LastIndexOf return -1 and Substring throw, and because this
        // line runs before the try, that exception reaches the caller.
        string targetIqnPrefix = targetIqn.Substring(0, targetIqn.LastIndexOf("."));

        // A null list is treated as empty and so ends in the not-found branch. When several
        // targets share the prefix, the loop does not stop at the first hit, so the last match's
        // index is used.
        foreach (NAS.StructTargetSummary target in targetList ?? new List<NAS.StructTargetSummary>())
        {
            if(target.targetIqn.StartsWith(targetIqnPrefix))
            {
                targetIndex = target.targetIndex;
            }
        }

        // A target that cannot be found is reported with ERROR_ISCSI_ADD_INIT_IQN, and the
        // previous _resultMsg is appended after Details:.
        if (targetIndex == -1)
        {
            _resultCode = ERROR_ISCSI_ADD_INIT_IQN;
            _resultMsg = "Fail to find the target. Details: " + _resultMsg;
            return;
        }
        try
        {
            
            if (!EditInit(targetIndex, chap, chapName, chapSecret,
                            mChap, mChapName, mChapSecret, timeout))
            {   
                _resultCode = ERROR_ISCSI_ADD_INIT_IQN;
                _resultMsg = "Fail to edit the initiator IQN. Details: " + _resultMsg;
                return;
            }
            _resultCode = 0;
            _resultMsg = "n/a";
            return;
        }
        catch (Exception e)
        {
            Console.Write(e);
            _resultCode = ERROR_MISC_UNKNOWN;
            _resultMsg = "unknow error";
        }
    }

    /// <summary>
    /// IQN-based variant: it skips the index lookup, passes the target IQN straight to AddInit, and
    /// wraps a failure with the same code and Details: prefix as the index-based overload.
    /// </summary>
    public override void AddTargetInit(string targetIqn,
                                       String initIqn,
                                       String initAlias,
                                       int chap,
                                       String chapName,
                                       String chapSecret,
                                       int mChap,
                                       String mChapName,
                                       String mChapSecret,
                                       int timeout = DEFAULT_TIMEOUT)
    {
        try
        {
            if (!AddInit(targetIqn, initIqn, initAlias, chap, chapName, chapSecret,
                            mChap, mChapName, mChapSecret, timeout))
            {
                _resultCode = ERROR_ISCSI_ADD_INIT_IQN;
                _resultMsg = "Fail to add the initiator IQN. Details: " + _resultMsg;
                return;
            }
            _resultCode = 0;
            _resultMsg = "n/a";
            return;
        }
        catch (Exception exc)
        {
            _log.Error(exc.ToString());
            _resultCode = ERROR_MISC_UNKNOWN;
            _resultMsg = "unknow error";
        }
    }


    /// <summary>
    /// Posts one initiator to a target IQN with optional CHAP and mutual CHAP credentials. It
    /// returns true only when the device answers authPassed 1 and then result 0; every other
    /// outcome returns false with the reason in the result fields.
    /// </summary>
    public override bool AddInit(string targetIqn,
                                 String initIqn,
                                 String initAlias,
                                 int chap,
                                 String chapName,
                                 String chapSecret,
                                 int mChap,
                                 String mChapName,
                                 String mChapSecret,
                                 int timeout = DEFAULT_TIMEOUT)
    {
        System.Net.HttpWebResponse aResponse = null;
        System.Xml.XmlReader aReader = null;

        // Both secrets go out as Base64 of their ASCII bytes and are then URI-escaped, because
        // Base64 can contain +, / and =. For example, ab becomes YWI= and is sent as YWI%3D.
        // Non-ASCII characters are replaced with ? by the encoder, and a null secret throws on
        // this line, before the try, so the exception reaches the caller.
        string aEncChapSecret = Convert.ToBase64String(Encoding.ASCII.GetBytes(chapSecret));
        string aEncMChapSecret = Convert.ToBase64String(Encoding.ASCII.GetBytes(mChapSecret));
        
        try
        {
            // Only the two secrets are escaped; the IQNs, alias, user names and the 0/1 flags are
            // inserted into the body as given.
            string aPostContent = String.Format("targetIQN={0}" +
                                                "&initiatorIQN={1}" +
                                                "&initiatorAlias={2}" +
                                                "&bCHAPEnable={3}" +
                                                "&CHAPUserName={4}" +
                                                "&CHAPPasswd={5}" + 
                                                "&bMutualCHAPEnable={6}" +
                                                "&mutualCHAPUserName={7}" +
                                                "&mutualCHAPPasswd={8}",
                                                targetIqn,
                                                initIqn,
                                                initAlias,
                                                chap,
                                                chapName,
                                                Uri.EscapeDataString(aEncChapSecret),
                                                mChap,
                                                mChapName,
                                                Uri.EscapeDataString(aEncMChapSecret));

            aResponse = GetResponseByPost("/cgi-bin/disk/iscsi_target_setting.cgi", "func=add_init", aPostContent, timeout);
            if (aResponse == null)
            {
                _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                _resultMsg = "null response of request.";
                return false;
            }
            aReader = System.Xml.XmlReader.Create(aResponse.GetResponseStream());

            //Check login successful
            aReader.ReadToFollowing("authPassed");
            if (aReader.ReadString() != "1") //authP1assed = 0
            {
                aResponse.Close();
                aResponse = null;
                // The relogin uses DEFAULT_TIMEOUT, while the repeated post keeps the caller's
                // timeout and all original arguments.
                if (null != Login(_nas.LoginInfo.username ,_nas.LoginInfo.password, null, DEFAULT_TIMEOUT))
                {
                    return AddInit(targetIqn, initIqn, initAlias, chap, chapName,
                            chapSecret, mChap, mChapName, mChapSecret, timeout);
                }
                else
                {
                    return false;
                }
            }

            aReader.ReadToFollowing("result");
            // Any result text other than exactly 0 counts as failure and is reported as
            // ERROR_ISCSI_ADD_INIT_IQN.
            if (aReader.ReadString() != "0")
            {
                aResponse.Close();
                aResponse = null;
                _resultCode = ERROR_ISCSI_ADD_INIT_IQN;
                _resultMsg = "Fail to add the initiator.";
                return false;
            }
            _resultCode = 0;
            _resultMsg = "n/a";
            return true;

        }
        catch (Exception exc)
        {
            // Unlike the LUN and share calls, this catch logs the full exception through _log
            // before setting the fixed message.
            _log.Error(exc.ToString());
            _resultCode = ERROR_MISC_UNKNOWN;
            _resultMsg = "unknow error";
            return false;
        }
        finally
        {
            if (aReader != null) { aReader.Close(); }
            if (aResponse != null) { aResponse.Close(); }
        }
    }


    /// <summary>
    /// Edits CHAP settings on the initiator at index 0 of the target at targetIndex; the initiator
    /// index is fixed in the body. Secret encoding, the auth retry and the result 0 check follow
    /// the same steps as AddInit, and a rejected edit reports ERROR_ISCSI_ADD_INIT_IQN.
    /// </summary>
    protected bool EditInit(int targetIndex,
                                 int chap,
                                 String chapName,
                                 String chapSecret,
                                 int mChap,
                                 String mChapName,
                                 String mChapSecret,
                                 int timeout = DEFAULT_TIMEOUT)
    {
        System.Net.HttpWebResponse aResponse = null;
        System.Xml.XmlReader aReader = null;
        // The same Base64 and URI escaping as in AddInit applies, and a null secret throws here,
        // outside the try.
        string aEncChapSecret = Convert.ToBase64String(Encoding.ASCII.GetBytes(chapSecret));
        string aEncMChapSecret = Convert.ToBase64String(Encoding.ASCII.GetBytes(mChapSecret));

        try
        {
            string aPostContent = String.Format("targetIndex={0}" +
                                                "&initiatorIndex=0" +
                                                "&bCHAPEnable={1}" +
                                                "&CHAPUserName={2}" +
                                                "&CHAPPasswd={3}" + 
                                                "&bMutualCHAPEnable={4}" +
                                                "&mutualCHAPUserName={5}" +
                                                "&mutualCHAPPasswd={6}",
                                                targetIndex,
                                                chap,
                                                chapName,
                                                Uri.EscapeDataString(aEncChapSecret),
                                                mChap,
                                                mChapName,
                                                Uri.EscapeDataString(aEncMChapSecret));

            aResponse = GetResponseByPost("/cgi-bin/disk/iscsi_target_setting.cgi", "func=edit_init", aPostContent, timeout);
            if (aResponse == null)
            {
                _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                _resultMsg = "null response of request.";
                return false;
            }
            aReader = System.Xml.XmlReader.Create(aResponse.GetResponseStream());

            //Check login successful
            aReader.ReadToFollowing("authPassed");
            if (aReader.ReadString() != "1") //authP1assed = 0
            {
                aResponse.Close();
                aResponse = null;
                // After a successful relogin the edit is resent with the same index and
                // credentials; a failed login returns false.
                if (null != Login(_nas.LoginInfo.username ,_nas.LoginInfo.password, null, DEFAULT_TIMEOUT))
                {
                    return EditInit(targetIndex, chap, chapName, chapSecret,
                            mChap, mChapName, mChapSecret, timeout);
                }
                else
                {
                    return false;
                }
            }

            aReader.ReadToFollowing("result");
            if (aReader.ReadString() != "0")
            {
                aResponse.Close();
                aResponse = null;
                _resultCode = ERROR_ISCSI_ADD_INIT_IQN;
                _resultMsg = "Fail to add the initiator.";
                return false;
            }
            _resultCode = 0;
            _resultMsg = "n/a";
            return true;

        }
        catch (Exception exc)
        {
            _log.Error(exc.ToString());
            _resultCode = ERROR_MISC_UNKNOWN;
            _resultMsg = "unknow error";
            return false;
        }
        finally
        {
            if (aReader != null) { aReader.Close(); }
            if (aResponse != null) { aResponse.Close(); }
        }
    }

    /// <summary>
    /// Reads the QoS service status and every policy with its limits through a GET on
    /// disk_manage.cgi. Any exception returns null, and _resultMsg then holds the full exception
    /// text rather than a fixed message.
    /// </summary>
    public override NAS.StructQoSInfo GetQosInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT)
    {
        System.Net.HttpWebResponse aResponse = null;
        System.Xml.XmlReader aReader = null;
        NAS.StructQoSInfo qosInfo = new NAS.StructQoSInfo();

        try
        {
            aResponse = GetResponseByGet("/cgi-bin/disk/disk_manage.cgi", 
                                         "func=qos" +
                                         "&action=get_all_info", timeout);
            if (aResponse == null)
            {
                _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                _resultMsg = "null response of request.";
                return null;
            }
            aReader = System.Xml.XmlReader.Create(aResponse.GetResponseStream());

            //Check login successful
            aReader.ReadToFollowing("authPassed");
            if (aReader.ReadString() != "1") //authPassed = 0
            {
                aResponse.Close();
                aResponse = null;
                if (null != Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT))
                {
                    // After a successful relogin the whole read is repeated. The response is
                    // already closed, but the reader stays open until this frame's finally runs.
                    return GetQosInfo(cacheUsed, timeout);
                }
                else
                {
                    return null;
                }
            }

            aReader.ReadToFollowing("status");
            // A missing or non-numeric status makes Int32.Parse throw, which ends in the catch
            // with a null return.
            qosInfo.qosStatus = Int32.Parse(aReader.ReadString());
            aReader.ReadToFollowing("qos_policy");
            // An empty qos_policy element means there are no policies. In that case qosPolicyInfo
            // is left as the new struct set it, rather than being assigned an empty list.
            if (!aReader.IsEmptyElement)
            {
                // ReadSubtree confines the row search to the qos_policy element, so row elements
                // elsewhere in the reply are not collected. Closing the subtree reader afterwards
                // moves the outer reader past the element.
                System.Xml.XmlReader aSubReader = aReader.ReadSubtree();
                qosInfo.qosPolicyInfo = new List<NAS.StructQoSPolicyInfo>();
                // Within each row the fields are found with a forward-only reader, so the reply
                // must list policy_name, weight, io_type, max, min, burst and burst_time in that
                // order. Weight and the four limits must parse as integers, or the whole read
                // fails.
                while (aSubReader.ReadToFollowing("row"))
                {
                    NAS.StructQoSPolicyInfo qosPolicyInfo = new NAS.StructQoSPolicyInfo();
                    aSubReader.ReadToFollowing("policy_name");
                    qosPolicyInfo.policyName = aSubReader.ReadString();
                    aSubReader.ReadToFollowing("weight");
                    qosPolicyInfo.weight = Int32.Parse(aSubReader.ReadString());
                    aSubReader.ReadToFollowing("io_type");
                    qosPolicyInfo.ioType = aSubReader.ReadString();
                    aSubReader.ReadToFollowing("max");
                    qosPolicyInfo.ioMax = Int32.Parse(aSubReader.ReadString());
                    aSubReader.ReadToFollowing("min");
                    qosPolicyInfo.ioMin = Int32.Parse(aSubReader.ReadString());
                    aSubReader.ReadToFollowing("burst");
                    qosPolicyInfo.ioBurst = Int32.Parse(aSubReader.ReadString());
                    aSubReader.ReadToFollowing("burst_time");
                    qosPolicyInfo.ioBurstTime = Int32.Parse(aSubReader.ReadString());

                    qosInfo.qosPolicyInfo.Add(qosPolicyInfo);
                }
                aSubReader.Close();
            }

            return qosInfo;
        }
        catch (Exception generalException)
        {
            _log.Error(generalException.ToString());
            _resultCode = ERROR_MISC_UNKNOWN;
            _resultMsg = generalException.ToString();
            return null;
        }
        finally
        {
            if (aReader != null) { aReader.Close(); }
            if (aResponse != null) { aResponse.Close(); }
        }
    }

    /// <summary>
    /// Creates a named QoS policy. The body has the same form as in ModifyQoSPolicy; only the
    /// action differs. io_size is fixed at 4k and desc is sent empty, and none of the values are
    /// checked here before posting.
    /// </summary>
    public override bool CreateQoSPolicy(string policyName,
                                         int weight,
                                         string ioType,
                                         int max,
                                         int min,
                                         int burst,
                                         int burstTime,
                                         int timeout = DEFAULT_TIMEOUT)
    {
        System.Net.HttpWebResponse aResponse = null;
        System.Xml.XmlReader aReader = null;

        try
        {
            string aPostContent = string.Format("policy_name={0}"+
                                                "&desc="+
                                                "&weight={1}"+
                                                "&io_type={2}"+
                                                "&io_size=4k"+
                                                "&max={3}"+
                                                "&min={4}"+
                                                "&burst={5}"+
                                                "&burst_time={6}",
                                                policyName,
                                                weight,
                                                ioType,
                                                max,
                                                min,
                                                burst,
                                                burstTime);

            aResponse = GetResponseByPost("/cgi-bin/disk/disk_manage.cgi",
                                          "func=qos_policy&action=create",
                                          aPostContent, timeout);
            if (aResponse == null)
            {
                _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                _resultMsg = "null response of request.";
                return false;
            }
            aReader = System.Xml.XmlReader.Create(aResponse.GetResponseStream());

            //Check login successful
            aReader.ReadToFollowing("authPassed");
            if (aReader.ReadString() != "1") //authP1assed = 0
            {
                aResponse.Close();
                aResponse = null;
                if (null != Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT))
                {
                    // The retry resends the full policy definition with the caller's timeout after
                    // logging in with DEFAULT_TIMEOUT.
                    return CreateQoSPolicy(policyName, weight, ioType, max, min, burst, burstTime, timeout);
                }
                else
                {
                    return false;
                }
            }

            aReader.ReadToFollowing("result");
            // Any result text other than exactly 0 is reported as ERROR_QOS_POLICY_CREATE.
            if (aReader.ReadString() != "0")
            {
                aResponse.Close();
                aResponse = null;
                _resultCode = ERROR_QOS_POLICY_CREATE;
                _resultMsg = "Fail to create the QoS policy.";
                return false;
            }
            _resultCode = 0;
            _resultMsg = "success to create QoS policy!";
            return true;
        }
        catch (Exception exc)
        {
            // The QoS calls store the whole exception text in _resultMsg, so callers get the stack
            // trace instead of the fixed unknown-error message used by the LUN and share calls.
            _log.Error(exc.ToString());
            _resultCode = ERROR_MISC_UNKNOWN;
            _resultMsg = exc.ToString();
            return false;
        }
        finally
        {
            if (aReader != null) { aReader.Close(); }
            if (aResponse != null) { aResponse.Close(); }
        }

    }

    /// <summary>
    /// Creates a QoS group on a pool with lunName as its single member, bound to an existing policy
    /// by name. The type string and the names are inserted into the body as given.
    /// </summary>
    public override bool CreateQoSGroup(string groupName,
                                        string poolID,
                                        string type,
                                        string lunName,
                                        string policyName,
                                        int timeout = DEFAULT_TIMEOUT)
    {
        System.Net.HttpWebResponse aResponse = null;
        System.Xml.XmlReader aReader = null;

        try
        {
            string aPostContent = string.Format("group_name={0}"+
                                                "&pool_id={1}"+
                                                "&type={2}"+
                                                "&member={3}"+
                                                "&desc="+
                                                "&policy_name={4}",
                                                groupName,
                                                poolID,
                                                type,
                                                lunName,
                                                policyName);

            aResponse = GetResponseByPost("/cgi-bin/disk/disk_manage.cgi",
                                          "func=qos_group&action=create",
                                          aPostContent, timeout);
            if (aResponse == null)
            {
                _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                _resultMsg = "null response of request.";
                return false;
            }
            aReader = System.Xml.XmlReader.Create(aResponse.GetResponseStream());

            //Check login successful
            aReader.ReadToFollowing("authPassed");
            if (aReader.ReadString() != "1") //authP1assed = 0
            {
                aResponse.Close();
                aResponse = null;
                if (null != Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT))
                {
                    return CreateQoSGroup(groupName, poolID, type, lunName, policyName, timeout);
                }
                else
                {
                    return false;
                }
            }

            aReader.ReadToFollowing("result");
            // As with the other QoS calls, only the exact text 0 counts as success; anything else
            // yields ERROR_QOS_GROUP_CREATE.
            if (aReader.ReadString() != "0")
            {
                aResponse.Close();
                aResponse = null;
                _resultCode = ERROR_QOS_GROUP_CREATE;
                _resultMsg = "Fail to create the QoS group.";
                return false;
            }
            _resultCode = 0;
            _resultMsg = "success to create QoS group!";
            return true;
        }
        catch (Exception exc)
        {
            _log.Error(exc.ToString());
            _resultCode = ERROR_MISC_UNKNOWN;
            _resultMsg = exc.ToString();
            return false;
        }
        finally
        {
            if (aReader != null) { aReader.Close(); }
            if (aResponse != null) { aResponse.Close(); }
        }
    }

    /// <summary>
    /// Deletes a policy by name. Result 0 means success; any other value sets ERROR_QOS with a
    /// fixed message.
    /// </summary>
    public override bool DeleteQoSPolicy(String policyName, int timeout = DEFAULT_TIMEOUT)
    {
        System.Net.HttpWebResponse aResponse = null;
        System.Xml.XmlReader aReader = null;

        try
        {
            // The name is inserted into the body as given; it is the only field this action sends.
            string aPostContent = string.Format("policy_name={0}", policyName);

            aResponse = GetResponseByPost("/cgi-bin/disk/disk_manage.cgi",
                                          "func=qos_policy&action=delete",
                                          aPostContent, timeout);
            if (aResponse == null)
            {
                _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                _resultMsg = "null response of request.";
                return false;
            }
            aReader = System.Xml.XmlReader.Create(aResponse.GetResponseStream());

            //Check login successful
            aReader.ReadToFollowing("authPassed");
            if (aReader.ReadString() != "1") //authP1assed = 0
            {
                aResponse.Close();
                aResponse = null;
                if (null != Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT))
                {
                    return DeleteQoSPolicy(policyName, timeout);
                }
                else
                {
                    return false;
                }
            }

            aReader.ReadToFollowing("result");
            if (aReader.ReadString() != "0")
            {
                aResponse.Close();
                aResponse = null;
                _resultCode = ERROR_QOS;
                _resultMsg = "Fail to delete the QoS policy.";
                return false;
            }
            _resultCode = 0;
            _resultMsg = "success to delete QoS policy!";
            return true;
        }
        catch (Exception exc)
        {
            _log.Error(exc.ToString());
            _resultCode = ERROR_MISC_UNKNOWN;
            _resultMsg = exc.ToString();
            return false;
        }
        finally
        {
            if (aReader != null) { aReader.Close(); }
            if (aResponse != null) { aResponse.Close(); }
        }
    }

    /// <summary>
    /// Deletes a group by name with the same auth retry and result 0 check as the other QoS calls.
    /// </summary>
    public override bool DeleteQoSGroup(String groupName, int timeout = DEFAULT_TIMEOUT)
    {
        System.Net.HttpWebResponse aResponse = null;
        System.Xml.XmlReader aReader = null;

        try
        {
            string aPostContent = string.Format("group_name={0}", groupName);

            aResponse = GetResponseByPost("/cgi-bin/disk/disk_manage.cgi",
                                          "func=qos_group&action=delete",
                                          aPostContent, timeout);
            if (aResponse == null)
            {
                _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                _resultMsg = "null response of request.";
                return false;
            }
            aReader = System.Xml.XmlReader.Create(aResponse.GetResponseStream());

            //Check login successful
            aReader.ReadToFollowing("authPassed");
            if (aReader.ReadString() != "1") //authP1assed = 0
            {
                aResponse.Close();
                aResponse = null;
                if (null != Login(_nas.LoginInfo.username,_nas.LoginInfo.password, null, DEFAULT_TIMEOUT))
                {
                    return DeleteQoSGroup(groupName, timeout);
                }
                else
                {
                    return false;
                }
            }

            aReader.ReadToFollowing("result");
            if (aReader.ReadString() != "0")
            {
                aResponse.Close();
                aResponse = null;
                _resultCode = ERROR_QOS_GROUP_CREATE;
                _resultMsg = "Fail to delete the QoS group.";
                return false;
            }
            _resultCode = 0;
            _resultMsg = "success to delete QoS group!";
            return true;
        }
        catch (Exception exc)
        {
            _log.Error(exc.ToString());
            _resultCode = ERROR_MISC_UNKNOWN;
            _resultMsg = exc.ToString();
            return false;
        }
        finally
        {
            if (aReader != null) { aReader.Close(); }
            if (aResponse != null) { aResponse.Close(); }
        }
    }

    /// <summary>
    /// Updates a policy by name. Every field is sent on each call, in the same form as
    /// CreateQoSPolicy, so callers must pass the complete set of values.
    /// </summary>
    public override bool ModifyQoSPolicy(String policyName,
                                        int weight,
                                        String ioType,
                                        int max,
                                        int min,
                                        int burst,
                                        int burstTime,
                                        int timeout = DEFAULT_TIMEOUT)
    {
        System.Net.HttpWebResponse aResponse = null;
        System.Xml.XmlReader aReader = null;

        try
        {
            string aPostContent = string.Format("policy_name={0}"+
                                                "&desc="+
                                                "&weight={1}"+
                                                "&io_type={2}"+
                                                "&io_size=4k"+
                                                "&max={3}"+
                                                "&min={4}"+
                                                "&burst={5}"+
                                                "&burst_time={6}",
                                                policyName,
                                                weight,
                                                ioType,
                                                max,
                                                min,
                                                burst,
                                                burstTime);

            aResponse = GetResponseByPost("/cgi-bin/disk/disk_manage.cgi",
                                          "func=qos_policy&action=modify",
                                          aPostContent, timeout);
            if (aResponse == null)
            {
                _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                _resultMsg = "null response of request.";
                return false;
            }
            aReader = System.Xml.XmlReader.Create(aResponse.GetResponseStream());

            //Check login successful
            aReader.ReadToFollowing("authPassed");
            if (aReader.ReadString() != "1") //authP1assed = 0
            {
                aResponse.Close();
                aResponse = null;
                if (null != Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT))
                {
                    return ModifyQoSPolicy(policyName, weight, ioType, max, min, burst, burstTime, timeout);
                }
                else
                {
                    return false;
                }
            }

            aReader.ReadToFollowing("result");
            // A result other than 0 sets ERROR_QOS with a fixed message; only exceptions carry
            // their full text into _resultMsg.
            if (aReader.ReadString() != "0")
            {
                aResponse.Close();
                aResponse = null;
                _resultCode = ERROR_QOS;
                _resultMsg = "Fail to modify the QoS policy.";
                return false;
            }
            _resultCode = 0;
            _resultMsg = "success to modify QoS policy!";
            return true;
        }
        catch (Exception exc)
        {
            _log.Error(exc.ToString());
            _resultCode = ERROR_MISC_UNKNOWN;
            _resultMsg = exc.ToString();
            return false;
        }
        finally
        {
            if (aReader != null) { aReader.Close(); }
            if (aResponse != null) { aResponse.Close(); }
        }
    }

    /// <summary>
    /// Turns the QoS service on with a GET. Only authPassed is checked: once it is 1, the call
    /// reports success without reading any result element from the reply.
    /// </summary>
    public override bool EnableQoS(int timeout = DEFAULT_TIMEOUT)
    {
        System.Net.HttpWebResponse aResponse = null;
        System.Xml.XmlReader aReader = null;

        try
        {
            aResponse = GetResponseByGet("/cgi-bin/disk/disk_manage.cgi",
                                         "func=qos"+
                                         "&action=set" +
                                         "&enable=1",
                                         timeout);
            if (aResponse == null)
            {
                _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                _resultMsg = "null response of request.";
                return false;
            }
            aReader = System.Xml.XmlReader.Create(aResponse.GetResponseStream());

            //Check login successful
            aReader.ReadToFollowing("authPassed");
            if (aReader.ReadString() != "1") //authP1assed = 0
            {
                aResponse.Close();
                aResponse = null;
                if (null != Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT))
                {
                    // After a successful relogin the enable request is sent again with the
                    // caller's timeout.
                    return EnableQoS(timeout);
                }
                else
                {
                    return false;
                }
            }

            _resultCode = 0;
            _resultMsg = "success to enable QoS service!";
            return true;
        }
        catch (Exception exc)
        {
            _log.Error(exc.ToString());
            _resultCode = ERROR_MISC_UNKNOWN;
            _resultMsg = exc.ToString();
            return false;
        }
        finally
        {
            if (aReader != null) { aReader.Close(); }
            if (aResponse != null) { aResponse.Close(); }
        }
    }
}
}
