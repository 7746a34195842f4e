/*
 * GetInstance creates one shared WindowsUtil on its first call; the protected constructor blocks
 * other construction but allows subclasses.
 */
namespace ZENRATEC.Util
{
    using System.Runtime.CompilerServices;

    public class WindowsUtil
    {
        protected static WindowsUtil _this;

        protected WindowsUtil()
        {
        }

        public static WindowsUtil GetInstance()
        {
            if (_this == null)
            {
                _this = new WindowsUtil();
            }
            return _this;
        }
    }
}
