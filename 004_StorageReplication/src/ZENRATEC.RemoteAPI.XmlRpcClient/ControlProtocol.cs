namespace ZENRATEC.RemoteAPI.XmlRpcClient
{
    // The result code reverseReplication checks; no other piece names it. The server's code for "already" is ERROR_MISC_ALREADY_EXECUTED.
    internal class ControlProtocol
    {
        internal enum nas_result
        {
            /// <summary>
            /// Must keep the client's numeric value, or comparisons against server results stop
            /// matching.
            /// </summary>
            RES_ERR_ALREADY_EXIST = QRemoteApiClient.ERROR_MISC_ALREADY_EXECUTED,
        }
    }
}
