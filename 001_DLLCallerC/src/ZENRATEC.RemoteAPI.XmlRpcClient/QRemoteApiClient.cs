/*
 * Wraps a remote API that is reached over HTTP through .NET Remoting with XML-RPC formatting. The
 * first instance registers an HttpChannel with an XML-RPC client formatter and gets an IQRemoteAPI
 * proxy for a fixed localhost URL; all instances then call through that static proxy. Each
 * instance keeps its own session handle, _clientID, which Init sets from the server's reply and
 * which most wrappers send as their first argument, and a separate _qapClientID, set by QapInit,
 * for the QAP calls. The usual order is to construct, call Init, call the wrappers, then call
 * Release or Dispose. Results come back as XmlRpcStruct, and the class also publishes method-name
 * strings and negative error-code constants.
 */
using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using CookComputing.XmlRpc;
using ZENRATEC.RemoteAPI.XmlRpcServer;

namespace ZENRATEC.RemoteAPI.XmlRpcClient {
    
    /// <summary>
    /// Dispose and the finalizer both go through Release, which returns at once once _clientID is
    /// -1, so a finalizer that runs after a successful Dispose sends nothing.
    /// </summary>
    public class QRemoteApiClient : IDisposable {

        #region QAP 
        
        // Qap API
        public const string QAPI_GET_ISCSI_PROTAL_INFO = "qRemoteAPI.getIscsiProtalInfo";
        /// <summary>
        /// These are XML-RPC method names for the QAP group; the wrappers below reach the server
        /// through the IQRemoteAPI proxy and do not pass these strings themselves.
        /// </summary>
        public const string QAPI_ENABLE_ISCSI = "qRemoteAPI.enableIscsi";
        public const string QAPI_GET_NETWORK_INFO = "qRemoteAPI.getNetworkInfo";
        public const string QAPI_QAP_INIT = "qRemoteAPI.qapInit";
        public const string QAPI_QAP_GET_TOKEN = "qRemoteAPI.qapGetToken";
        public const string QAPI_QAP_REVOKE_TOKEN = "qRemoteAPI.qapRevokeToken";
        public const string QAPI_QAP_SEND_RECORD = "qRemoteAPI.qapSendRecord";
        /// <summary>
        /// QapInit stores this flag and QapRelease, which takes no flag of its own, sends whatever
        /// value the last QapInit stored; the token and record calls take their own flag per call
        /// instead.
        /// </summary>
        private bool _qapProduction = false;
        /// <summary>
        /// -1 means there is no QAP session; QapInit sets it from the server reply, and QapRelease
        /// and Release reset it to -1.
        /// </summary>
        private int _qapClientID = -1;

        /// <summary>
        /// QapSendRecord takes uriType as a plain int, so a member is passed cast, e.g.
        /// (int)URI_TYPE.VASA sends 1.
        /// </summary>
        public enum URI_TYPE {
            VSPHERE_WEB_CLIENT = 0,
            VASA = 1
        };

        /// <summary>
        /// Sends the general _clientID, not the QAP handle, so without a prior Init it sends -1;
        /// cacheUsed and timeout are forwarded unchanged.
        /// </summary>
        public XmlRpcStruct GetIscsiProtalInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.GetIscsiPortalInfo(_clientID, cacheUsed, timeout);
        }

        /// <summary>
        /// Sends only the general session handle and the timeout; no local state changes.
        /// </summary>
        public XmlRpcStruct EnableIscsi(int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.EnableIscsi(_clientID, timeout);
        }

        /// <summary>
        /// This shortcut asks for both NFS services by forwarding true for nfsService and
        /// nfs4Service.
        /// </summary>
        public XmlRpcStruct EnableNfs(int timeout = DEFAULT_TIMEOUT) {
            return EnableNfs(true, true, timeout);
        }

        /// <summary>
        /// Both service flags go to the proxy as given, with the general session handle in front.
        /// </summary>
        public XmlRpcStruct EnableNfs(bool nfsService, bool nfs4Service, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.EnableNfs(_clientID, nfsService, nfs4Service, timeout);
        }

        /// <summary>
        /// Like GetIscsiProtalInfo, it defaults cacheUsed to true and sends the general handle.
        /// </summary>
        public XmlRpcStruct GetNetworkInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.GetNetworkInfo(_clientID, cacheUsed, timeout);
        }

        /// <summary>
        /// Opens a QAP session without needing Init, since only appID, appSecret and the flag are
        /// sent. The flag is assigned before any earlier QAP session is released, so that
        /// QapRelease call sends the new value.
        /// </summary>
        public XmlRpcStruct QapInit(string appID, string appSecret, bool qapProduction, int timeout = DEFAULT_TIMEOUT) {
            _qapProduction = qapProduction;
            // Releasing first keeps at most one QAP handle per instance; without it the old handle
            // would be overwritten and this instance could no longer release it.
            if (_qapClientID >= 0) {
                QapRelease();
            }

            // XML-RPC.NET derives XmlRpcStruct from Hashtable, hence the cast used to read the
            // qapClientID entry below.
            XmlRpcStruct ret = _remoteApi.QapInit(appID, appSecret, _qapProduction, timeout);
            // A missing key yields null, and unboxing null or a non-int value throws; either way
            // the handle falls back to -1 and the reply is still returned so the caller can
            // inspect it.
            try {
                _qapClientID = (int)((Hashtable)ret)["qapClientID"];
            } catch (Exception) {
                _qapClientID = -1;
            }
            return ret;
        }

        /// <summary>
        /// Idempotent: it returns at once while no QAP session exists.
        /// </summary>
        public void QapRelease(int timeout = DEFAULT_TIMEOUT) {
            if (_qapClientID < 0) {
                return;
            }

            // Uses the flag stored by the last QapInit; if the proxy throws, the next line is
            // skipped and _qapClientID keeps its value, so a later call tries again.
            _remoteApi.QapRelease(_qapClientID, _qapProduction, timeout);
            _qapClientID = -1;
        }

        /// <summary>
        /// Unlike QapRelease, the token calls take the production flag per call rather than reading
        /// _qapProduction; with no QAP session they send -1.
        /// </summary>
        private XmlRpcStruct QapGetToken(bool qapProduction, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.QapGetToken(_qapClientID, qapProduction, timeout);
        }

        private XmlRpcStruct QapRevokeToken(bool qapProduction, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.QapRevokeToken(_qapClientID, qapProduction, timeout);
        }

        /// <summary>
        /// Sends uriType as an int (see URI_TYPE) plus two caller-built structs under the current
        /// QAP handle.
        /// </summary>
        public XmlRpcStruct QapSendRecord(int uriType, XmlRpcStruct recordContext, XmlRpcStruct recordData, bool qapProduction, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.QapSendRecord(_qapClientID, uriType, recordContext, recordData, qapProduction, timeout);
        }

        /// <summary>
        /// Needs neither session handle; only the timeout is sent.
        /// </summary>
        public XmlRpcStruct QapGetOSVersion(int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.QapGetOSVersion(timeout);
        }
        #endregion

        #region VSS
        // VSS API
        public const string QRAPI_VSS_CREATE_SNAPSHOT_TASK = "qRemoteAPI.vssCreateSnapshotTask";
        /// <summary>
        /// Method names for the VSS group; the VSS wrappers call the proxy directly rather than
        /// using these strings.
        /// </summary>
        public const string QRAPI_VSS_GET_SNAPSHOT_TASK_STATUS = "qRemoteAPI.vssGetSnapshotTaskStatus";
        public const string QRAPI_VSS_DELETE_SNAPSHOT = "qRemoteAPI.vssDeleteSnapshot";
        public const string QRAPI_VSS_MAP_SNAPSHOT = "qRemoteAPI.vssMapSnapshot";
        public const string QRAPI_VSS_RECOVER_SNAPSHOT = "qRemoteAPI.vssRecoverSnapshot";
        public const string QRAPI_VSS_GET_LUN_TYPE = "qRemoteAPI.vssGetLunType";
        public const string QRAPI_VSS_SENT_EVENT_LOG_MESSAGE = "qRemoteAPI.vssSentEventLogMessage";

        /// <summary>
        /// The VSS wrappers have no default timeout, so each caller must pass one; every one of
        /// them sends the general _clientID.
        /// </summary>
        public XmlRpcStruct VssCreateSnapshotTask(string vssID, string lunNaa, int timeout) {
            return _remoteApi.VssCreateSnapshotTask(_clientID, vssID, lunNaa, timeout);
        }

        /// <summary>
        /// taskID and snapAgent are forwarded untouched; nothing is cached locally between task
        /// creation and status polling.
        /// </summary>
        public XmlRpcStruct VssGetSnapshotTaskStatus(string taskID, int snapAgent, int timeout) {
            return _remoteApi.VssGetSnapshotTaskStatus(_clientID, taskID, snapAgent, timeout);
        }

        public XmlRpcStruct VssDeleteSnapshot(string vssID, string lunNaa, int timeout) {
            return _remoteApi.VssDeleteSnapshot(_clientID, vssID, lunNaa, timeout);
        }

        /// <summary>
        /// Mapping takes the snapshot NAA and initiator IQN, and recovery adds the LUN NAA as well.
        /// </summary>
        public XmlRpcStruct VssMapSnapshot(string vssID, string snapshotNaa, string initiatorIqn, int timeout) {
            return _remoteApi.VssMapSnapshot(_clientID, vssID, snapshotNaa, initiatorIqn, timeout);
        }

        /// <summary>
        /// Arguments go in the same order as the parameters, after the session handle.
        /// </summary>
        public XmlRpcStruct VssRecoverSnapshot(string vssID, string snapshotNaa, string initiatorIqn, string lunNaa, int timeout) {
            return _remoteApi.VssRecoverSnapshot(_clientID, vssID, snapshotNaa, initiatorIqn, lunNaa, timeout);
        }

        public XmlRpcStruct VssGetLunType(string vssID, string lunNaa, bool cacheUsed, int timeout) {
            return _remoteApi.VssGetLunType(_clientID, vssID, lunNaa, cacheUsed, timeout);
        }

        public XmlRpcStruct VssSentEventLogMessage(string type, string severity, string message, int timeout) {
            return _remoteApi.VssSentEventLogMessage(_clientID, type, severity, message, timeout);
        }

        /// <summary>
        /// The @ prefix lets the parameter be named async; it is sent as an ordinary bool.
        /// </summary>
        public XmlRpcStruct VssPrepareSnapshot(string vssID, string lunNaa, bool @async, int timeout) {
            return _remoteApi.VssPrepareSnapshot(_clientID, vssID, lunNaa, @async, timeout);
        }
        #endregion

        #region Error Code
        // General error
        public const int ERROR_INIT = -1; // QRemoteAPI not initialize
        /// <summary>
        /// Hex literals above int.MaxValue have type uint, so unchecked((int)...) keeps the bit
        /// pattern and makes every code negative: 0x80000000 becomes -2147483648, which is
        /// int.MinValue.
        /// </summary>
        public const int ERROR_MISC = unchecked((int)0x80000000);
        /// <summary>
        /// Group bases differ only in the third hex digit from the right (2 pool, 3 volume, 4
        /// iSCSI, 5 snap sync, 6 failover, 8 model), so clearing the low eight bits of a specific
        /// code gives its base, e.g. 0x8000040A becomes 0x80000400.
        /// </summary>
        public const int ERROR_POOL = unchecked((int)0x80000200);
        public const int ERROR_VOLUME = unchecked((int)0x80000300);
        public const int ERROR_ISCSI = unchecked((int)0x80000400);
        public const int ERROR_SNAPSYNC = unchecked((int)0x80000500);
        public const int ERROR_FAILOVER = unchecked((int)0x80000600);
        /// <summary>
        /// No specific codes are listed under this base.
        /// </summary>
        public const int ERROR_MODEL_NOT_SUPPORT = unchecked((int)0x80000800);

        // ERROR_MISC
        public const int ERROR_MISC_UNKNOWN = unchecked((int)0x80000001); // unknow error
        /// <summary>
        /// Specific codes add a small index to their group base; 0x8000000A, for example, is
        /// -2147483648 + 10 = -2147483638.
        /// </summary>
        public const int ERROR_MISC_AUTHENTICATION = unchecked((int)0x80000002);  // not login or is not administrator
        public const int ERROR_MISC_INVALID_OPERATION = unchecked((int)0x80000003); // not support by device type or OS function error
        public const int ERROR_MISC_CGI_NULL_RESPONSE = unchecked((int)0x80000004); // response from CGI is null
        public const int ERROR_MISC_ERROR_INPUT = unchecked((int)0x80000005); // input parameter error
        public const int ERROR_MISC_STANDBY_CONCTROLLER = unchecked((int)0x80000006); // system is standby
        public const int ERROR_MISC_CGI_RESPONSE_NOT_SPECIFIC = unchecked((int)0x80000007); // the response from CGI is null
        public const int ERROR_MISC_ALREADY_EXECUTED = unchecked((int)0x80000008); // the follow action is error for already execute 
        public const int ERROR_MISC_CONNECT_TYPE = unchecked((int)0x80000009); // connect type is not equals
        public const int ERROR_MISC_CONNECTION = unchecked((int)0x8000000A); // connection error
        public const int ERROR_MISC_SERVER_PROTOCOL_VIOLATION = unchecked((int)0x8000000B); // protocol violation


        // Pool(Storage Pool) 
        public const int ERROR_POOL_GET_LIST = unchecked((int)0x80000200); // Get pool list fail

        // Volume(Share Folder)
        public const int ERROR_VOLUME_CREATE = unchecked((int)0x80000300); // Create volume fial
        /// <summary>
        /// This group runs from 0x80000300 to 0x80000306, and its first entry, ERROR_VOLUME_CREATE,
        /// has the same value as ERROR_VOLUME, so a comparison with one also matches the other.
        /// </summary>
        public const int ERROR_VOLUME_CREATE_NFS_SHARE = unchecked((int)0x80000301); //Crate Nfs share fail
        public const int ERROR_VOLUME_GET_NFS_ALLOW_IP = unchecked((int)0x80000302); // Get Nfs allow IP fail
        public const int ERROR_VOLUME_STATUS = unchecked((int)0x80000303); // Volume can not get status
        public const int ERROR_VOLUME_WAIT_CREATING = unchecked((int)0x80000304); // Wait volume create to ready at fail
        public const int ERROR_VOLUME_GET_INFO = unchecked((int)0x80000305); //  Get volume info fail
        public const int ERROR_VOLUME_CREATE_NFS_SHARE_ACL = unchecked((int)0x80000306); // Create NFS ACL fail

        // iSCSI 
        public const int ERROR_ISCSI_REMOVE_INIT_IQN = unchecked((int)0x80000400); // Remove target init IQN File
        /// <summary>
        /// iSCSI codes run from 0x80000400 to 0x80000411, and ERROR_ISCSI_REMOVE_INIT_IQN shares
        /// its value with the ERROR_ISCSI base; 0x80000401 is -2147482623 as an int.
        /// </summary>
        public const int ERROR_ISCSI_ADD_INIT_IQN = unchecked((int)0x80000401); // Add target init IQN fail
        public const int ERROR_ISCSI_ADD_TARGET = unchecked((int)0x80000402); // Add target fail
        public const int ERROR_ISCSI_GET_TARGET_INFO = unchecked((int)0x80000403); // Get target info fail
        public const int ERROR_ISCSI_GET_LUN_INFO = unchecked((int)0x80000404); // Get lun info fail
        public const int ERROR_ISCSI_LUN_INDEX = unchecked((int)0x80000405); // Lun index is not in 0~256
        public const int ERROR_ISCSI_CREATE_SNAPSHOT = unchecked((int)0x80000406); // Create iscsi snapshot fail
        public const int ERROR_ISCSI_DELETE_SNAPSHOT = unchecked((int)0x80000407); // Delete iscsi snapshot fail
        public const int ERROR_ISCSI_MAP_SNAPSHOT = unchecked((int)0x80000408); // Map iscsi snapshot fail
        public const int ERROR_ISCSI_RECOVER_SNAPSHOT = unchecked((int)0x80000409); // Recover iscsi snapshot fail
        public const int ERROR_ISCSI_DELETE_TARGET = unchecked((int)0x8000040A); // Remove target fail
        public const int ERROR_ISCSI_DELETE_LUN = unchecked((int)0x8000040B); // Remove Lun fail
        public const int ERROR_ISCSI_DELETE_ACL = unchecked((int)0x8000040C); // Remove ACL fail
        public const int ERROR_ISCSI_CLONE_SNAPSHOT = unchecked((int)0x8000040D); // Clone iscsi lun from snapshot fail
        public const int ERROR_ISCSI_SNAPSHOT_LUN_CREATING = unchecked((int)0x8000040E); // snapshot lun is not ready
        public const int ERROR_ISCSI_CREATING_LUN = unchecked((int)0x8000040F); // some lun is creating
        /// <summary>
        /// After 0x8000040F the sequence carries on in hex at 0x80000410, which is decimal offset
        /// 16 from the base.
        /// </summary>
        public const int ERROR_ISCSI_ADD_TARGET_EXISTED = unchecked((int)0x80000410); // Create Target that is exist
        public const int ERROR_ISCSI_EDIT_TAREGT_STATUS = unchecked((int)0x80000411); // Edit target status fail

        // Replication(Snap Sync)
        public const int ERROR_SNAPSYNC_NO_JOB_FOR_DEVICE = unchecked((int)0x80000500); // Not create jobs for this device yet
        /// <summary>
        /// ERROR_SNAPSYNC_NO_JOB_FOR_DEVICE has the same value as the ERROR_SNAPSYNC base.
        /// </summary>
        public const int ERROR_SNAPSYNC_SOURCE_DISCONNECT = unchecked((int)0x80000501); // The source NAS is d isconnected.
        public const int ERROR_SNAPSYNC_JOB_RUNNING = unchecked((int)0x80000502); // The job was currently running.

        // Test & Real Failover API
        public const int ERROR_FAILOVER_ALREADY_EXECUTE = unchecked((int)0x80000600); // Failover is already auto execute
        /// <summary>
        /// ERROR_FAILOVER_ALREADY_EXECUTE has the same value as the ERROR_FAILOVER base.
        /// </summary>
        public const int ERROR_FAILOVER_TARGETPATH_NOT_EXIST = unchecked((int)0x80000601); // Target path is not exist
        public const int ERROR_FAILOVER_TARGETPATH_NOT_EXECUTE = unchecked((int)0x80000602); // Target path site don't have execute Failover
        public const int ERROR_FAILOVER_SNAPSYNC_JOB_ENABLE = unchecked((int)0x80000603); // Sanp sync job schedule is diebled
        #endregion

        /// <summary>
        /// This is the per-instance session handle, where -1 means none, the same number as
        /// ERROR_INIT. Init sets it, Release resets it, and most wrappers send it without checking
        /// it first.
        /// </summary>
        private int _clientID = -1;

        #region Constructors
        /// <summary>
        /// The channel and proxy are static, so only a construction that finds _chnl null registers
        /// the channel and creates the proxy; later instances reuse both, and constructing makes no
        /// remote call.
        /// </summary>
        public QRemoteApiClient() {
            if(_chnl == null) {
                // The XML-RPC client formatter sink makes remoting send calls as XML-RPC over HTTP
                // instead of using the channel's default SOAP formatter.
                _chnl = new HttpChannel(null, new XmlRpcClientFormatterSinkProvider(), null);
                // Registers the channel process-wide with ensureSecurity set to false.
                ChannelServices.RegisterChannel(_chnl, false);
                // GetObject returns a proxy for IQRemoteAPI at QREMOTEAPI_URL; each method call on
                // it becomes an HTTP request.
                _remoteApi = (IQRemoteAPI)Activator.GetObject(typeof(IQRemoteAPI), QREMOTEAPI_URL);
            }
        }

        /// <summary>
        /// The finalizer discards exceptions from Release because an exception escaping a finalizer
        /// would end the process.
        /// </summary>
        ~QRemoteApiClient() {
            try {
                Release();
            } catch (Exception) {
            }
        }
        #endregion

        #region General Methods
        /// <summary>
        /// multipleCall forwards the whole methods array in a single proxy call under the current
        /// session handle.
        /// </summary>
        public const string QAPI_MULTIPLE_CALL = "qRemoteAPI.multipleCall";
        public const string QAPI_INIT = "qRemoteAPI.init";
        public const string QAPI_RELEASE = "qRemoteAPI.release";
        public XmlRpcStruct multipleCall(object[] methods, bool cacheUsed=true, int timeout=DEFAULT_TIMEOUT) { return _remoteApi.MultipleCall(_clientID, methods, cacheUsed,timeout); }

        /// <summary>
        /// The timeout used by the wrappers when the caller omits one; it is sent to the server as
        /// is.
        /// </summary>
        public const int DEFAULT_TIMEOUT = 30000;
        /// <summary>
        /// Same number as the port in QREMOTEAPI_URL; RegisterSnapAgent uses it as the default
        /// agentPort.
        /// </summary>
        public const int DEFAULT_AGENTPORT = 11169;
        public const string DEFAULT_SESSION_ID = "";

        /// <summary>
        /// Init sends the member as its int value, so HTTP is sent as 0 and HTTPS as 1.
        /// </summary>
        public enum CONNECTION_TYPE {
            HTTP,
            HTTPS
        };

        /// <summary>
        /// Opens a new session, first releasing any existing one so the instance does not drop a
        /// live handle.
        /// </summary>
        public XmlRpcStruct Init(string server, int port, CONNECTION_TYPE protocolType, int timeout = DEFAULT_TIMEOUT) {
            if (_clientID >= 0) {
                Release();
            }

            // Only the enum's int value is sent, together with server, port and timeout.
            XmlRpcStruct ret = _remoteApi.Init(server, port, (int)protocolType, timeout);
            // Unlike QapInit, this cast is not guarded, so a reply without an int clientID makes
            // Init throw after the server call and leaves _clientID as Release left it.
            _clientID = (int)((Hashtable)ret)["clientID"];
            return ret;
        }

        /// <summary>
        /// Every instance's proxy points at this fixed local endpoint on port 11169.
        /// </summary>
        public const string QREMOTEAPI_URL = "http://localhost:11169/qremoteapi.rem";
		/// <summary>
		/// Both statics are shared by all instances and set only by the first constructor that
		/// finds _chnl null.
		/// </summary>
		private static HttpChannel _chnl = null;
        private static IQRemoteAPI _remoteApi = null;

        public const string QAPI_GET_NAS_FROM_DATABASE_BY_IP = "qRemoteAPI.getNasFromDatabaseByIp";
        /// <summary>
        /// Needs no session, since only the IP string is sent.
        /// </summary>
        public XmlRpcStruct GetNasFromDatabaseByIp(string nasIp) {
            return _remoteApi.GetNasFromDatabaseByIp(nasIp);
        }

        /// <summary>
        /// Does nothing when there is no general session.
        /// </summary>
        public void Release() {
            if (_clientID < 0) {
                return;
            }

            // The handle is cleared only when the server returns zero or more; on a negative
            // return _clientID keeps its value, so a later Release sends it again.
            if (_remoteApi.Release(_clientID) >= 0) {
                _clientID = -1;
            }

            // The QAP session is released here as well, but only when a general session existed,
            // because of the early return above.
            if(_qapClientID >= 0) {
                QapRelease();
            }
        }

        /// <summary>
        /// Returns -1 when no session is open.
        /// </summary>
        public int getClientId() {
            return _clientID;
        }

        /// <summary>
        /// Sends the current handle, which is -1 if Init has not run.
        /// </summary>
        public XmlRpcStruct GetSessionId() {
            return _remoteApi.GetSessionId(_clientID);
        }

        /// <summary>
        /// Dispose is simply Release, so once the first release succeeds a second call returns at
        /// once.
        /// </summary>
        public void Dispose() {
            Release();
        }
        #endregion

        #region QRemoteAPI methods
        /// <summary>
        /// The replication wrappers below send the session handle, the datastore IPs as an object
        /// array, an optional parameters struct, the cache flag and the timeout.
        /// </summary>
        public const string QAPI_GET_PEER_ARRAYS = "qRemoteAPI.getPeerArrays";
        public XmlRpcStruct GetPeerArrays(Object[] datastoreIPs, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.GetPeerArrays(_clientID, datastoreIPs, cacheUsed, timeout);
        }

        public const string QAPI_GET_REPLICATED_DEVICES = "qRemoteAPI.getReplicatedDevices";
        public XmlRpcStruct GetReplicatedDevices(Object[] datastoreIPs, XmlRpcStruct parameters, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.GetReplicatedDevices(_clientID, datastoreIPs, parameters, cacheUsed, timeout);
        }

        public const string QAPI_SYNC_ONCE = "qRemoteAPI.syncOnce";
        public XmlRpcStruct SyncOnce(Object[] datastoreIPs, XmlRpcStruct parameters, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.SyncOnce(_clientID, datastoreIPs, parameters, cacheUsed, timeout);
        }

        public const string QAPI_GET_SYNC_STATUS = "qRemoteAPI.getSyncStatus";
        public XmlRpcStruct GetSyncStatus(Object[] datastoreIPs, XmlRpcStruct parameters, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.GetSyncStatus(_clientID, datastoreIPs, parameters, cacheUsed, timeout);
        }

        public const string QAPI_START_TEST_FAILOVER = "qRemoteAPI.startTestFailover";
        public XmlRpcStruct StartTestFailover(Object[] datastoreIPs, XmlRpcStruct parameters, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.StartTestFailover(_clientID, datastoreIPs, parameters, cacheUsed, timeout);
        }

        public const string QAPI_STOP_TEST_FAILOVER = "qRemoteAPI.stopTestFailover";
        public XmlRpcStruct StopTestFailover(Object[] datastoreIPs, XmlRpcStruct parameters, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.StopTestFailover(_clientID, datastoreIPs, parameters, cacheUsed, timeout);
        }

        public enum Action {
            PUT,
            FLUSH
        };
        public const string QAPI_FAILOVER = "qRemoteAPI.failover";
        public XmlRpcStruct Failover(Object[] datastoreIPs, XmlRpcStruct parameters, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.Failover(_clientID, datastoreIPs, parameters, cacheUsed, timeout);
        }

        public const string QAPI_GET_REPLICATION_SETTINGS = "qRemoteAPI.getRplicationSettings";
        public XmlRpcStruct GetReplicationSettings(Object[] datastoreIPs, XmlRpcStruct parameters, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.GetReplicationSettings(_clientID, datastoreIPs, parameters, cacheUsed, timeout);
        }

        /// <summary>
        /// Same shape as GetPeerArrays: datastoreIPs without a parameters struct.
        /// </summary>
        public XmlRpcStruct GetCorrespondingDataPorts(Object[] datastoreIPs, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.GetCorrespondingDataPorts(_clientID, datastoreIPs, cacheUsed, timeout);
        }

        /// <summary>
        /// Prepare and perform calls for reverse and restore replication are separate requests, and
        /// this class keeps no state between them, so the caller sequences them.
        /// </summary>
        public XmlRpcStruct PrepareReverseReplication(Object[] datastoreIPs, XmlRpcStruct parameters, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.PrepareReverseReplication(_clientID, datastoreIPs, parameters, cacheUsed, timeout);
        }

        public XmlRpcStruct ReverseReplication(Object[] datastoreIPs, XmlRpcStruct parameters, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.ReverseReplication(_clientID, datastoreIPs, parameters, cacheUsed, timeout);
        }

        public XmlRpcStruct PrepareRestoreReplication(Object[] datastoreIPs, XmlRpcStruct parameters, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.PrepareRestoreReplication(_clientID, datastoreIPs, parameters, cacheUsed, timeout);
        }

        public XmlRpcStruct RestoreReplication(Object[] datastoreIPs, XmlRpcStruct parameters, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.RestoreReplication(_clientID, datastoreIPs, parameters, cacheUsed, timeout);
        }

        public const string QAPI_GET_API_INFO = "qRemoteAPI.getApiInfo";
        /// <summary>
        /// Needs no session; no arguments are sent.
        /// </summary>
        public XmlRpcStruct GetApiInfo() {
            return _remoteApi.GetApiInfo();
        }

        public const string QAPI_LOGIN = "qRemoteAPI.login";
        /// <summary>
        /// Runs under the handle from Init, so Init comes first; sid defaults to
        /// DEFAULT_SESSION_ID, and username and password are sent as given.
        /// </summary>
        public XmlRpcStruct Login(string username, string password, string sid = DEFAULT_SESSION_ID, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.Login(_clientID, username, password, sid, timeout);
        }

        public const string QAPI_LOGOUT = "qRemoteAPI.logout";
        public XmlRpcStruct Logout(int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.Logout(_clientID, timeout);
        }

        public const string QAPI_CLEAR_CACHE = "qRemoteAPI.clearCache";
        /// <summary>
        /// ClearCache and GetFeatureSet take no timeout, so only the handle is sent.
        /// </summary>
        public XmlRpcStruct ClearCache() {
            return _remoteApi.ClearCache(_clientID);
        }

        public const string QAPI_GET_FEATURE_SET = "qRemoteAPI.getFeatureSet";
        public XmlRpcStruct GetFeatureSet() {
            return _remoteApi.GetFeatureSet(_clientID);
        }

        public const string QAPI_GET_BASIC_INFO = "qRemoteAPI.getBasicInfo";
        /// <summary>
        /// cacheUsed defaults to true here, as it does in the other getters.
        /// </summary>
        public XmlRpcStruct GetBasicInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.GetBasicInfo(_clientID, cacheUsed, timeout);
        }

        public const string QAPI_GET_MODEL_TYPE = "qRemoteAPI.getModelType";
        public XmlRpcStruct GetModelType(string modelName, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.GetModelType(_clientID, modelName, timeout);
        }

        public const string QAPI_GET_AES_DECRYPT = "qRemoteAPI.getAesDecrypt";
        /// <summary>
        /// The password string is sent with the handle, and the reply struct is returned unchanged.
        /// </summary>
        public XmlRpcStruct GetAesDecrypt(string password, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.GetAesDecrypt(_clientID, password, cacheUsed, timeout);
        }

        public const string QAPI_GET_SYSTEM_INFO = "qRemoteAPI.getSystemInfo";
        public XmlRpcStruct GetSystemInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.GetSystemInfo(_clientID, cacheUsed, timeout);
        }

        public const string QAPI_GET_CAPACITY_LIMIT = "qRemoteAPI.getCapacityLimit";
        /// <summary>
        /// volSize is optional and is sent as a string, not a number.
        /// </summary>
        public XmlRpcStruct GetCapacityLimit(bool isThin, bool isLUN, string poolID, string volSize="", int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.GetCapacityLimit(_clientID, isThin, isLUN, poolID, volSize, timeout);
        }

        public const string QAPI_GET_NAS_PORTS = "qRemoteAPI.getNasPorts";
        public XmlRpcStruct GetNasPorts(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.GetNasPorts(_clientID, cacheUsed, timeout);
        }

        public XmlRpcStruct GetHostList(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.GetHostList(_clientID, cacheUsed, timeout);
        }

        public const string QAPI_GET_NAS_STATUS = "qRemoteAPI.getNasStatus";
        public XmlRpcStruct GetNasStatus(int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.GetNasStatus(_clientID, timeout);
        }

        public const string QAPI_GET_SERVICE_BINDING = "qRemoteAPI.getServiceBinding";
        public XmlRpcStruct GetServiceBinding(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.GetServiceBinding(_clientID, cacheUsed, timeout);
        }

        public const string QAPI_GET_POOL_LIST = "qRemoteAPI.getPoolList";
        public XmlRpcStruct GetPoolList(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.GetPoolList(_clientID, cacheUsed, timeout);
        }

        public const string QAPI_GET_POOL_INFO = "qRemoteAPI.getPoolInfo";
        public XmlRpcStruct GetPoolInfo(string poolID, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.GetPoolInfo(_clientID, poolID, cacheUsed, timeout);
        }

        public const string QAPI_GET_VOLS_INFO = "qRemoteAPI.getVolsInfo";
        /// <summary>
        /// volNo is an object array, so several volume numbers go in one call.
        /// </summary>
        public XmlRpcStruct GetVolsInfo(object[] volNo, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.GetVolsInfo(_clientID, volNo, cacheUsed, timeout);
        }

        public const string QAPI_GET_VOLS_INFO_BY_SHARES = "qRemoteAPI.getVolsInfoByShares";
        public XmlRpcStruct GetVolsInfoByShares(string remotePath, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.GetVolsInfoByShares(_clientID, remotePath, cacheUsed, timeout);
        }

        public const string QAPI_IS_DATASTORE_DESTROYABLE = "qRemoteAPI.isDatastoreDestroyable";
        /// <summary>
        /// Despite its name, it forwards to the proxy's IsDatastoreDestroyable, the call named by
        /// QAPI_IS_DATASTORE_DESTROYABLE.
        /// </summary>
        public XmlRpcStruct IsVolumeDestroyable(string remotePath, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.IsDatastoreDestroyable(_clientID, remotePath, cacheUsed, timeout);
        }

        public const string QAPI_IS_FORCED_ENABLE_SECURITY = "qRemoteAPI.isForcedEnableSecurity";
        public XmlRpcStruct IsForcedEnableSecurity(int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.IsForcedEnableSecurity(_clientID, timeout);
        }

        public const string QAPI_GET_POOL_VOLUME_LIST = "qRemoteAPI.getPoolVolumeList";
        public XmlRpcStruct GetPoolVolumeList(string poolID, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.GetPoolVolumeList(_clientID, poolID, cacheUsed, timeout);
        }

        public const string QAPI_GET_SHARES_INFO = "qRemoteAPI.getSharesInfo";
        public XmlRpcStruct GetSharesInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.GetSharesInfo(_clientID, cacheUsed, timeout);
        }

        public const string QAPI_GET_MODEL_LIMIT = "qRemoteAPI.getModelLimit";
        public XmlRpcStruct GetModelLimit(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.GetModelLimit(_clientID, cacheUsed, timeout);
        }

        public XmlRpcStruct GetCacheVolInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.GetCacheVolInfo(_clientID, cacheUsed, timeout);
        }

        public const string QAPI_CREATE_TARGET = "qRemoteAPI.createTarget";
        /// <summary>
        /// Forwards to the proxy's CreateTarget; clusterEnabled is sent as an int, not a bool.
        /// </summary>
        public XmlRpcStruct CreateTargert(string targetName, string controllerName, int clusterEnabled, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.CreateTarget(_clientID, targetName, controllerName, clusterEnabled, timeout);
        }

        /// <summary>
        /// This short overload sends 0 for chap and mChap and empty strings for the four name and
        /// secret fields, using the same remote call as the full overload.
        /// </summary>
        public XmlRpcStruct AddTargetInitByIndex(int targetIndex, string initIqn, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.AddTargetInitByIndex(_clientID, targetIndex, initIqn, 0, "", "", 0, "", "", timeout);
        }

        /// <summary>
        /// The full overload forwards every CHAP and mutual-CHAP field unchanged.
        /// </summary>
        public XmlRpcStruct AddTargetInitByIndex(int targetIndex, string initIqn,
            int chap, string chapName, string chapSecret, int mChap, string mChapName, string mChapSecret, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.AddTargetInitByIndex(_clientID, targetIndex, initIqn, chap, chapName, chapSecret, mChap, mChapName, mChapSecret, timeout);
        }

        /// <summary>
        /// Uses the same zero-and-empty defaults as the by-index form, but picks the target by IQN.
        /// </summary>
        public XmlRpcStruct AddTargetInitByIqn(string targetIqn, string initIqn, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.AddTargetInitByIqn(_clientID, targetIqn, initIqn, 0, "", "", 0, "", "", timeout);
        }

        public XmlRpcStruct AddTargetInitByIqn(string targetIqn, string initIqn,
            int chap, string chapName, string chapSecret, int mChap, string mChapName, string mChapSecret, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.AddTargetInitByIqn(_clientID, targetIqn, initIqn, chap, chapName, chapSecret, mChap, mChapName, mChapSecret, timeout);
        }

        /// <summary>
        /// lunCapacity is an int here, while EditIscsiLunCapacity takes a double.
        /// </summary>
        public XmlRpcStruct CreateBlockBasedLun(int lunAllocatedType, string lunName, int lunCapacity, string poolID, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.CreateBlockBasedLun(_clientID, lunAllocatedType, lunName, lunCapacity, poolID, timeout);
        }

        /// <summary>
        /// The file-based form takes lunPath where the block-based form takes poolID.
        /// </summary>
        public XmlRpcStruct CreateFileBasedLun(int lunAllocatedType, string lunName, int lunCapacity, string lunPath, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.CreateFileBasedLun(_clientID, lunAllocatedType, lunName, lunCapacity, lunPath, timeout);
        }

        public XmlRpcStruct DeleteTarget(int targetIndex, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.DeleteTarget(_clientID, targetIndex, timeout);
        }

        public XmlRpcStruct DeleteIscsiLun(int lunIndex, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.DeleteIscsiLun(_clientID, lunIndex, timeout);
        }

        /// <summary>
        /// Forwards to the proxy method spelled MapLuntoTarget.
        /// </summary>
        public XmlRpcStruct MapLunToTarget(int lunIndex, int targetIndex, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.MapLuntoTarget(_clientID, lunIndex, targetIndex, timeout);
        }

        /// <summary>
        /// Generic creation call that takes lunType plus a caller-built parameter struct.
        /// </summary>
        public XmlRpcStruct CreateLun(int lunType, XmlRpcStruct lunParam, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.CreateLun(_clientID, lunType, lunParam, timeout);
        }

        public XmlRpcStruct CreateNfsShare(string shareName, int volNo, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.CreateNfsShare(_clientID, shareName, volNo, timeout);
        }

        /// <summary>
        /// volCapacity is a string, while ssdCache, compress and dedup are sent as ints.
        /// </summary>
        public XmlRpcStruct CreateNfsShareOnPool(string shareName, string volCapacity, string poolName, int allocatedType, int ssdCache, int compress, int dedup, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.CreateNfsShareOnPool(_clientID, shareName, volCapacity, poolName, allocatedType, ssdCache, compress, dedup, timeout);
        }

        public XmlRpcStruct GetTargetInfo(int targetIndex, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.GetTargetInfo(_clientID, targetIndex, cacheUsed, timeout);
        }

        /// <summary>
        /// Takes no timeout, so only the handle, the IQN and the slot ID are sent.
        /// </summary>
        public XmlRpcStruct GetTargetIqnByOtherTargetIqn(string targetIqn, int interfaceSlotID) {
            return _remoteApi.GetTargetIqnByOtherTargetIqn(_clientID, targetIqn, interfaceSlotID);
        }

        public XmlRpcStruct GetTargetList(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.GetTargetList(_clientID, cacheUsed, timeout);
        }

        public XmlRpcStruct GetTargetListWithLunIDList(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.GetTargetListWithLunIDList(_clientID, cacheUsed, timeout);
        }

        public const string QAPI_GET_ISCSI_ALL_INFO = "qRemoteAPI.getIscsiAllInfo";
        public XmlRpcStruct GetIscsiAllInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.GetIscsiAllInfo(_clientID, cacheUsed, timeout);
        }

        public const string QAPI_GET_LUN_LIST = "qRemoteAPI.getLunList";
        public XmlRpcStruct GetLunList(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.GetLunList(_clientID, cacheUsed, timeout);
        }

        public XmlRpcStruct GetNetInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.GetNetInfo(_clientID, cacheUsed, timeout);
        }

        public XmlRpcStruct GetFreeCapacityAlertInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.GetFreeCapacityAlertInfo(_clientID, cacheUsed, timeout);
        }

        public XmlRpcStruct GetLunInfo(int lunIndex, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.GetLunInfo(_clientID, lunIndex, cacheUsed, timeout);
        }

        public const string QAPI_EDIT_ISCSI_TARGET_STATUS = "qRemoteAPI.editIscsiTargetStatus";
        public XmlRpcStruct EditIscsiTargetStatus(string targetAlias, string targetName, int targetIndex, bool targetEnable, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.EditIscsiTargetStatus(_clientID, targetAlias, targetName, targetIndex, targetEnable, timeout);
        }

        public const string QAPI_EDIT_ISCSI_LUN_STATUS = "qRemoteAPI.editIscsiLunStatus";
        public XmlRpcStruct EditIscsiLunStatus(int lunIndex, int targetIndex, bool lunEnable, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.EditIscsiLunStatus(_clientID, lunIndex, targetIndex, lunEnable, timeout);
        }

        public const string QAPI_EDIT_ISCSI_LUN_CAPACITY = "qRemoteAPI.editIscsiLunCapacity";
        /// <summary>
        /// Takes the capacity as a double, with a separate unit-selector string alongside the
        /// status and thin-allocation ints.
        /// </summary>
        public XmlRpcStruct EditIscsiLunCapacity(string lunName, double lunCapacity, int lunIndex, string lunPath, int lunStatus, int lunThinAllocate, string editLunUnitSelector, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.EditIscsiLunCapacity(_clientID, lunName, lunCapacity, lunIndex, lunPath, lunStatus, lunThinAllocate, editLunUnitSelector, timeout);
        }

        public const string QAPI_UNMAP_LUN_FROM_TARGET = "qRemoteAPI.unmapLunFromTarget";
        public XmlRpcStruct UnmapLunFromTarget(int lunIndex, int targetIndex, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.UnmapLunFromTarget(_clientID, lunIndex, targetIndex, timeout);
        }

        public const string QAPI_CREATR_LUN_SNAPSHOT = "qRemoteAPI.createLunSnapshot";
        public XmlRpcStruct CreateLunSnapshot(int lunID, string snapshotName, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.CreateLunSnapshot(_clientID, lunID, snapshotName, timeout);
        }

        public const string QAPI_CLONE_LUN_FROM_SNAPSHOT = "qRemoteAPI.cloneLunFromSnapshot";
        /// <summary>
        /// snapshotID is a string here, while CreateLunSnapshot identifies its LUN by an int lunID.
        /// </summary>
        public XmlRpcStruct CloneLunFromSnapshot(string snapshotID, string clonedLunName, int targetIndex, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.CloneLunFromSnapshot(_clientID, snapshotID, clonedLunName, targetIndex, timeout);
        }

        public const string QAPI_CREATE_VOLUME = "qRemoteAPI.createVolume";
        public XmlRpcStruct CreateVolume(string volLabel, string poolID, int volAllocatedType, string volCapacity, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.CreateVolume(_clientID, volLabel, poolID, volAllocatedType, volCapacity, timeout);
        }

        public const string QAPI_REMOVE_VOLUME = "qRemoteAPI.removeVolume";
        public XmlRpcStruct RemoveVolume(string remotePath, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.RemoveVolume(_clientID, remotePath, timeout);
        }

        public const string QAPI_REMOVE_FOLDER = "qRemoteAPI.removeFolder";
        public XmlRpcStruct RemoveFolder(string shareName, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.RemoveFolder(_clientID, shareName, timeout);
        }

        /// <summary>
        /// The size is sent as two strings, the unit and the capacity.
        /// </summary>
        public XmlRpcStruct ResizeVolume(int volID, string shareName, string sizeUnit, string volCapacity, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.ResizeVolume(_clientID, volID, shareName, sizeUnit, volCapacity, timeout);
        }

        /// <summary>
        /// The five string arrays are sent as separate XML-RPC arrays, with no local check that
        /// their lengths match.
        /// </summary>
        public XmlRpcStruct SetNfsAcl(string shareName, string access, string[] allowIP, string[] permission, string[] squashOption, string[] anonymousGroup, string[] anonymousUser, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.SetNfsAcl(_clientID, shareName, access, allowIP, permission, squashOption, anonymousGroup, anonymousUser, timeout);
        }

        /// <summary>
        /// DeleteNfsAcl names the share by path, where SetNfsAcl uses shareName.
        /// </summary>
        public XmlRpcStruct DeleteNfsAcl(string sharePath, string[] allowIP, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.DeleteNfsAcl(_clientID, sharePath, allowIP, timeout);
        }

        public XmlRpcStruct WaitVolReadyAfterCreating(int volNo, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.WaitVolReadyAfterCreating(_clientID, volNo, timeout);
        }

        /// <summary>
        /// Block-based LUN creation already bound to a target, taking the same ssdCache, compress
        /// and dedup ints as CreateNfsShareOnPool.
        /// </summary>
        public XmlRpcStruct CreateBlockBasedLunOnTarget(int lunAllocatedType, string lunName, int lunCapacity, string poolID, int targetIndex, int ssdCache, int compress, int dedup, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.CreateBlockBasedLunOnTarget(_clientID, lunAllocatedType, lunName, lunCapacity, poolID, targetIndex, ssdCache, compress, dedup, timeout);
        }

        public XmlRpcStruct CreateFileBasedLunOnTarget(int lunAllocatedType, string lunName, int lunCapacity, string lunPath, int targetIndex, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.CreateFileBasedLunOnTarget(_clientID, lunAllocatedType, lunName, lunCapacity, lunPath, targetIndex, timeout);
        }

        public XmlRpcStruct DeleteIscsiAcl(string targetIQN, string initiatorIQN, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.DeleteIscsiAcl(_clientID, targetIQN, initiatorIQN, timeout);
        }

        public XmlRpcStruct CheckLunHasSyncJob(string naa, bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.CheckLunHasSyncJob(_clientID, naa, cacheUsed, timeout);
        }

        public XmlRpcStruct GetQoSInfo(bool cacheUsed = true, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.GetQoSInfo(_clientID, timeout);
        }

        public const string QAPI_GET_QOS_INFO = "qRemoteAPI.getQosInfo";

        #endregion

        #region SnapAgent methods

        public const string QAPI_REGISTER_SNAPAGENT = "qRemoteAPI.registerSnapAgent";
        /// <summary>
        /// agentPort defaults to DEFAULT_AGENTPORT, 11169, the same port as QREMOTEAPI_URL.
        /// </summary>
        public XmlRpcStruct RegisterSnapAgent(string agentId, string securityKey, int agentPort = DEFAULT_AGENTPORT, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.RegisterSnapAgent(_clientID, agentId, securityKey, agentPort, timeout);
        }

        public const string QAPI_UNREGISTER_SNAPAGENT = "qRemoteAPI.unregisterSnapAgent";
        public XmlRpcStruct UnregisterSnapAgent(string agentId, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.UnregisterSnapAgent(_clientID, agentId, timeout);
        }

        public const string QAPI_TAKE_NAS_SNAPSHOT = "qRemoteAPI.takeNasSnapshot";
        /// <summary>
        /// taskId and lunNaa are strings and groupId is an int, all sent after the session handle.
        /// </summary>
        public XmlRpcStruct TakeNasSnapshot(string taskId, string lunNaa, int groupId, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.TakeNasSnapshot(_clientID, taskId, lunNaa, groupId, timeout); 
        }

        public const string QAPI_POST_TAKE_NAS_SNAPSHOT = "qRemoteAPI.postTakeNasSnapshot";
        public XmlRpcStruct PostTakeNasSnapshot(int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.PostTakeNasSnapshot(_clientID, timeout);
        }

        public const string QAPI_REVERT_NAS_SNAPSHOT = "qRemoteAPI.revertNasSnapshot";
        public XmlRpcStruct RevertNasSnapshot(string taskId, string lunNaa, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.RevertNasSnapshot(_clientID, taskId, lunNaa, timeout);
        }

        public const string QAPI_UPDATE_SNAPAGENT_INFO = "qRemoteAPI.updateSnapAgentInfo";
        public XmlRpcStruct UpdateSnapAgentInfo(string agentId, string agentVersion, int timeout = DEFAULT_TIMEOUT) {
            return _remoteApi.UpdateSnapAgentInfo(_clientID, agentId, agentVersion, timeout);
        }

        public const string QAPI_SA_GET_BASIC_INFO = "snapAgent.getBasicInfo";
        /// <summary>
        /// The snapAgent.* wrappers send no session handle; GetSaSystemInfo and GetSaLunStatus send
        /// a securityKey instead.
        /// </summary>
        public XmlRpcStruct GetSaBasicInfo() {
            return _remoteApi.GetSaBasicInfo();
        }

        public const string QAPI_SA_GET_SYSTEM_INFO = "snapAgent.getSystemInfo";
        public XmlRpcStruct GetSaSystemInfo(string securityKey) {
            return _remoteApi.GetSaSystemInfo(securityKey);
        }

        /// <summary>
        /// Takes no arguments, and the reply struct is returned as is.
        /// </summary>
        public XmlRpcStruct GetZENRATECVolumes() {
            return _remoteApi.GetZENRATECVolumes();
        }

        public XmlRpcStruct GetHostVolumePathAndUUID() {
            return _remoteApi.GetHostVolumePathAndUUID();
        }

        public const string QAPI_SA_GET_LUN_STATUS = "snapAgent.getLunStatus";
        public XmlRpcStruct GetSaLunStatus(string securityKey, string lunNaa) {
            return _remoteApi.GetSaLunStatus(securityKey, lunNaa);
        }

        public const string QAPI_SA_GET_SNAPSHOT_TASK_INFO = "snapAgent.getSnapshotTaskInfo";
        public XmlRpcStruct GetSaSnapshotTaskInfo(string snapshotSetID) {
            return _remoteApi.GetSaSnapshotTaskInfo(snapshotSetID);
        }

        public const string QAPI_SA_RELOAD_DATABASE = "snapAgent.reloadDatabase";
        /// <summary>
        /// Returns nothing, so the caller learns of a failure only from an exception the proxy
        /// throws.
        /// </summary>
        public void ReloadDataase() {
            _remoteApi.ReloadDatabase();
        }
        #endregion
    }
}
