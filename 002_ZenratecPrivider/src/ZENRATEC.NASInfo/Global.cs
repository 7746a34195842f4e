/*
 * Holds process-wide settings as public static fields: firmware version bounds in two start/end
 * pairs, user-facing status, prompt and error messages, and one timeout value. No member is const
 * or readonly, so any code can reassign a field, and every later read anywhere in the process sees
 * the new value. The class has no methods, so any meaning these values carry comes only from the
 * code that reads them.
 */
namespace ZENRATEC.NASInfo
{
    public class Global
    {
        /// <summary>
        /// All members are static, so an instance carries no state and creating one does not touch
        /// any field.
        /// </summary>
        public Global()
        { }
        /// <summary>
        /// These bounds are plain strings, so comparing them as text gives wrong orderings, for
        /// example "10.0" sorts before "3.9" ordinally. Code that checks a firmware version against
        /// them needs to parse each dotted part as a number.
        /// </summary>
        public static string firmwareTsSmbStart = "3.9.9999";
        public static string firmwareTsSmbEnd = "4.5.9999";
        public static string firmwareEsStart = "1.0.9999";
        public static string firmwareEsEnd = "2.1.9999";
        public static string connectionOK = "OK";
        public static string modelNotSupport = "Model Not Supported";
        public static string connectionTimeout = "Connection Timeout: NAS could be busy now.";
        public static string modelNotSupport1 = "(not support)";
        public static string tryConnect = "Try to Connect";
        public static string firmwareNotSupport = "Firmware Not Supported";
        public static string firmwareNotSupport1 = "(not support)";
        public static string notFixedIP = "Not Fixed IP";
        public static string sslUsing = "Using";
        public static string sslNotUsing = "Not using";
        public static string authError = "Authentication failed";
        public static string connectionERROR = "Connection ERROR";
        public static string enterPORT = "Please enter port";
        public static string errorIPFormat = "IP format error";
        public static string errorPortFormat = "Port should be between 1~65535";
        public static string enterIP = "Please enter IP";
        public static string enterUserName = "Please enter user name";
        public static string bISCSIService = "The iSCSI service is disabled, you must enable the service and then continue the operation. Do you want to enable it or cancel the operation?";
        public static string iSCSIServiceFailed = "The iSCSI service is failed to be enable";
        public static string NASExist = "The NAS is exist!! Do you want to change it?";
        public static string qSMISMessage = "Message";
        public static string modifyError = "Modify error";
        public static string removeError = "Remove error";
        public static string changeError = "Change error";
        public static string serviceRunning = "ZENRATEC SMI-S Provider is running!";
        public static string serviceNotRunning = "ZENRATEC SMI-S Provider is not running!";
        public static string documentationMSG = "ZENRATEC SMIS-S Provider Manager helps to add ZENRATEC Turbo NAS to SMI-S Provider. Find more information  in the documentation:";
        public static string noNetworkInterface = "The Network port(8097 or 9500) are not available, please check and turn off the other application which using the 8097 or 9500 port";
        public static string noNetwork = "There is no network interface available, please check it";
        public static string partialNetworkInterfaceAccept = "The provider manager is scanning network interface: ";
        public static string partialNetworkInterfaceDeny = "The provider manager can not scan network interface: ";
        public static string partialNetworkInterfaceCheck = "Please check port(8097 and 9500) which other application is using";
        public static string checkPDFReader = "Can't open the file, please check there is any kind of PDF Reader installed";
        public static string registerServicePort = "Please register with Service Port!";
        public static string nasForceSSL = "NAS forced secure connection";

        /// <summary>
        /// This is the one numeric setting here. Like the strings, it is a mutable static, so
        /// changing it affects every later read.
        /// </summary>
        public static int CGI_TIMEOUT = 60;
    }
}
