/*
 * Extends NasCgiTsSmbV441 with a polling wait that blocks until an iSCSI LUN reports itself
 * mapped. It stops early on a negative index or a failed lookup, and gives up after about ten
 * minutes. Success comes back as a bool, while failure detail goes into the inherited _resultCode
 * and _resultMsg fields.
 */
#region

using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using CookComputing.XmlRpc;
using log4net;

#endregion

namespace ZENRATEC.RemoteAPI.Nas
{
    internal class NasCgiTsSmbV450 : NasCgiTsSmbV441
    {
        #region Static Variables

        private static readonly ILog _log = LogManager.GetLogger(typeof (NasCgiTsSmbV450));

        #endregion

        #region Constructors

        public NasCgiTsSmbV450(NAS nas) : base(nas)
        {
        }

        /// <summary>
        /// Lets a caller carry an earlier result code and message into the new instance.
        /// </summary>
        public NasCgiTsSmbV450(NAS nas, int resultCode, string resultMsg) : base(nas)
        {
            _resultCode = resultCode;
            _resultMsg = resultMsg;
        }

        #endregion

        /// <summary>
        /// Polls GetLunInfo every 3 seconds and returns true only when it reports IsMapped.
        /// </summary>
        public override bool WaitLunMapped(int lunIndex, int timeout = DEFAULT_TIMEOUT)
        {
            var isMapped = false;
            if (lunIndex < 0)
            {
                _resultCode = ERROR_ISCSI_LUN_INDEX;
                // Prepends to the current _resultMsg, so earlier detail is kept behind the new
                // text.
                _resultMsg = "LUN index is illegal. iLLEGE Details: " + _resultMsg;
                return false;
            }

            try
            {
                var startTime = DateTime.Now;

                //wait for LUN getting mapped
                do
                {
                    // The sleep runs before the first check, so even an already-mapped LUN takes
                    // at least 3 seconds.
                    Thread.Sleep(3000);

                    var structLunInfo = GetLunInfo(lunIndex, false, DEFAULT_TIMEOUT); //Get the latest LUN information
                    if (structLunInfo == null)
                    {
                        _resultCode = ERROR_ISCSI_GET_LUN_INFO;
                        _resultMsg = "Fail to get LUN information. Details: " + _resultMsg;
                        isMapped = false;
                        break;
                    }

                    if (structLunInfo.IsMapped)
                    {
                        isMapped = true;
                        break;
                    }
                    var now = DateTime.Now;
                    var tsDiff = now.Subtract(startTime);
                    // Polling continues while elapsed time is at most 600 seconds, so with
                    // 3-second sleeps the last poll lands near 603 seconds.
                    if (tsDiff.TotalSeconds <= 600)
                        continue;

                    _resultCode = ERROR_ISCSI_MAP_LUN;
                    _resultMsg = "Fail to map iSCSI lun due to taking too long: " + _resultMsg;
                    isMapped = false;
                    break;
                } while (true);
            }
            catch (Exception ex)
            {
                _resultCode = ERROR_MISC_UNKNOWN;
                // The message reports the code set on the line above, which is ERROR_MISC_UNKNOWN.
                _resultMsg = string.Format("Unknow error: Result code: {0}, Exception: {1}", _resultCode, ex.ToString());
                isMapped = false;
            }
            return isMapped;
        }
    }
}
