/*
 * Declares a two-member enum whose values are fixed at zero and one.
 */
namespace ZENRATEC.RemoteAPI.XmlRpcServer
{
    public enum URI_TYPE
    {
        /// <summary>
        /// An unassigned URI_TYPE defaults to this member, since it equals zero.
        /// </summary>
        VSPHERE_WEB_CLIENT = 0x0,
        VASA = 0x1
    }
}
