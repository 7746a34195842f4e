using System;

namespace ZENRATEC.RemoteAPI.Nas
{
    internal partial class NasCgiTsSmbV400 : NasCgiBasic
    {
        public NasCgiTsSmbV400(NAS nas) : base(nas)
        {
        }

        public NasCgiTsSmbV400(NAS nas, int resultCode, String resultMsg)
            : base(nas)
        {
            _resultCode = resultCode;
            _resultMsg = resultMsg;
        }
    }
}
