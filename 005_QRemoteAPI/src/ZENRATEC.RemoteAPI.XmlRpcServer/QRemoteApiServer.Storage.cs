/*
 * Exposes NAS storage operations as XML-RPC methods, each keyed by a clientID: iSCSI LUNs and
 * targets, volumes, NFS shares and ACLs, file clones, LUN snapshots and QoS. Most methods follow
 * one pattern. They look up the NasCGI registered under clientID in _registeredNASs and call the
 * NasCGI method of the same name. They then copy that object's GetResultCode and GetResultMessage
 * into a new XmlRpcStruct, adding any ID the call returned. Any exception, whether from the
 * lookup, the NAS call or building the reply, is caught and returned as the struct built by
 * unknownQapiException. CreateLun is the exception to the pattern: it unpacks a parameter struct
 * and hands off to the block-based or file-based creator.
 */
using CookComputing.XmlRpc;
using log4net;
using ZENRATEC.RemoteAPI.Nas;
using System;
using System.Collections;
using System.Diagnostics;
using System.Resources;

namespace ZENRATEC.RemoteAPI.XmlRpcServer
{
    public partial class QRemoteApiServer : MarshalByRefObject, IQRemoteAPI
    {
        /// <summary>
        /// Creates a file-based LUN through the client's NasCGI. The reply always has resultCode
        /// and resultMessage, and has lunIndex only when NasCGI returned LUN data, so callers must
        /// check for the lunIndex key before reading it.
        /// </summary>
        public XmlRpcStruct CreateFileBasedLun(int clientID, int lunAllocatedType, string lunName, int lunCapacity,
            string lunPath, int timeout)
        {
            XmlRpcStruct result;
            try
            {
                result = new XmlRpcStruct();

                // The clientID selects the NasCGI registered for that NAS. A failure in this
                // lookup is handled by the catch below like any other error, not reported as a
                // separate code.
                NasCGI n = _registeredNASs[clientID];
                NAS.StructCreateLun lun = n.CreateFileBasedLun(lunAllocatedType, lunName, lunCapacity,
                    lunPath, timeout);
        
                // The status is read from the NasCGI object rather than from the call's return
                // value, so it is taken right after the operation it describes.
                result["resultCode"] = n.GetResultCode();
                result["resultMessage"] = n.GetResultMessage();
                if (lun != null)
                {
                    result["lunIndex"] = lun.lunIndex;
                }
                
            }
            catch (Exception ex)
            {
                // The exception is turned into the reply here instead of propagating to the
                // XML-RPC layer. This is the pattern every method in this class repeats.
                result = unknownQapiException(ex);
            }

            return result;
        }

        /// <summary>
        /// Maps the LUN at lunIndex to the target at targetIndex. When NasCGI returns mapping data,
        /// its lunNumber is added to the reply; otherwise only the two status keys are present.
        /// </summary>
        public XmlRpcStruct MapLuntoTarget(int clientID, int lunIndex, int targetIndex, int timeout)
        {
            XmlRpcStruct result;
            try
            {
                _log.Info("===== MapLuntoTarget method(" + clientID.ToString() + ") begin...");

                result = new XmlRpcStruct();

                NasCGI n = _registeredNASs[clientID];
                NAS.StructMapLuntoTarget mapLuntotarget = n.MapLuntoTarget(lunIndex, targetIndex, timeout);

                result["resultCode"] = n.GetResultCode();
                result["resultMessage"] = n.GetResultMessage();
                if (mapLuntotarget != null)
                {
                    result["lunNumber"] = mapLuntotarget.lunNumber;
                }

            }
            catch (Exception ex)
            {
                result = unknownQapiException(ex);
            }

            return result;
        }

        /// <summary>
        /// Generic LUN creation, where lunParam carries the fields by name and lunType picks the
        /// path. For example, lunType 0 reads lunAllocatedType, lunName, lunCapacity and poolID and
        /// creates a block-based LUN. A lunType of 1, or any other nonzero value, reads lunPath in
        /// place of poolID and creates a file-based one.
        /// </summary>
        public XmlRpcStruct CreateLun(int clientID, int lunType, XmlRpcStruct lunParam, int timeout)
        {
            XmlRpcStruct result;
            try
            {
                _log.Info("===== CreateLun method(" + clientID.ToString() + ") begin...");

                result = new XmlRpcStruct();
                if (lunType == 0)
                {
                    // Each field is unboxed with a direct cast. A missing key, or a value sent as
                    // another XML-RPC type (for example lunCapacity as a string), throws here and
                    // is reported by this method's catch, and the creator is never called.
                    result = CreateBlockBasedLun(clientID,
                        (int)(((Hashtable)lunParam)["lunAllocatedType"]),
                        (string)(((Hashtable)lunParam)["lunName"]),
                        (int)(((Hashtable)lunParam)["lunCapacity"]),
                        (string)(((Hashtable)lunParam)["poolID"]), timeout);
                }
                else
                {
                    // Every lunType other than 0 lands here, so an unexpected type value still
                    // produces a file-based LUN request as long as lunPath is present.
                    result = CreateFileBasedLun(clientID,
                        (int)(((Hashtable)lunParam)["lunAllocatedType"]),
                        (string)(((Hashtable)lunParam)["lunName"]),
                        (int)(((Hashtable)lunParam)["lunCapacity"]),
                        (string)(((Hashtable)lunParam)["lunPath"]), timeout);
                }

            }
            catch (Exception ex)
            {
                result = unknownQapiException(ex);
            }

            return result;
        }

        /// <summary>
        /// Creates an NFS share named shareName on volume volNo. The value NasCGI returns is not
        /// used, so the reply holds only resultCode and resultMessage.
        /// </summary>
        public XmlRpcStruct CreateNfsShare(int clientID, string shareName, int volNo, int timeout)
        {
            XmlRpcStruct result;
            try
            {
                _log.Info("===== CreateNfsShare method(" + clientID.ToString() + ") begin...");

                result = new XmlRpcStruct();

                NasCGI n = _registeredNASs[clientID];
                n.CreateNfsShare(shareName, volNo, timeout);

                result["resultCode"] = n.GetResultCode();
                result["resultMessage"] = n.GetResultMessage();

            }
            catch (Exception ex)
            {
                result = unknownQapiException(ex);
            }

            return result;
        }

        /// <summary>
        /// Creates an NFS share on the named pool. volcapacity travels as a string, and
        /// allocatedType, ssdCache, compress and dedup travel as ints. All of them are forwarded
        /// unchanged, so their valid ranges are decided by NasCGI, not here.
        /// </summary>
        public XmlRpcStruct CreateNfsShareOnPool(int clientID, string shareName, string volcapacity, string poolname,
            int allocatedType, int ssdCache, int compress, int dedup, int timeout)
        {
            XmlRpcStruct result;
            try
            {
                _log.Info("===== CreateNfsShareOnPool method(" + clientID.ToString() + ") begin...");

                result = new XmlRpcStruct();

                NasCGI n = _registeredNASs[clientID];
                n.CreateNfsShareOnPool(shareName, volcapacity, poolname, allocatedType, ssdCache, compress, dedup, timeout);

                result["resultCode"] = n.GetResultCode();
                result["resultMessage"] = n.GetResultMessage();

            }
            catch (Exception ex)
            {
                result = unknownQapiException(ex);
            }

            return result;
        }

        /// <summary>
        /// Creates a volume in poolID from a label, allocation type and capacity string. When
        /// NasCGI returns creation data, volNo is added to the reply. CreateNfsShare and
        /// WaitVolReadyAfterCreating take parameters of the same name.
        /// </summary>
        public XmlRpcStruct CreateVolume(int clientID, string volLabel, string poolID, int volAllocatedType, string volCapacity, int timeout)
        {
            XmlRpcStruct rpcResult;
            try
            {
                _log.Info("===== CreateVol method(" + clientID.ToString() + ") begin...");
                rpcResult = new XmlRpcStruct();

                NasCGI n = _registeredNASs[clientID];
                NAS.StructCreateVolume createVolume = n.CreateVolume(volLabel, poolID, volAllocatedType, volCapacity, timeout);

                rpcResult["resultCode"] = n.GetResultCode();
                rpcResult["resultMessage"] = n.GetResultMessage();
                if (createVolume != null)
                {
                    // volNo is absent from the reply when NasCGI returned no data, even if
                    // resultCode reports a result.
                    rpcResult["volNo"] = createVolume.volNo;
                }
            }
            catch (Exception ex)
            {
                rpcResult = unknownQapiException(ex);
            }

            return rpcResult;
        }

        /// <summary>
        /// Removes the volume at remotePath. Unlike the create methods, the boolean from NasCGI is
        /// returned under result next to resultCode and resultMessage, so a caller has two outcome
        /// signals to check.
        /// </summary>
        public XmlRpcStruct RemoveVolume(int clientID, string remotePath, int timeout)
        {
            XmlRpcStruct rpcResult;
            try
            {
                _log.Info("===== RemoveVolume method(" + clientID.ToString() + ") begin...");
                rpcResult = new XmlRpcStruct();

                NasCGI n = _registeredNASs[clientID];
                bool result = n.RemoveVolume(remotePath, timeout);

                rpcResult["resultCode"] = n.GetResultCode();
                rpcResult["resultMessage"] = n.GetResultMessage();
                rpcResult["result"] = result;
            }
            catch (Exception ex)
            {
                rpcResult = unknownQapiException(ex);
            }

            return rpcResult;
        }

        /// <summary>
        /// Removes the folder behind shareName. The reply carries the boolean NasCGI returned under
        /// result, alongside the status pair.
        /// </summary>
        public XmlRpcStruct RemoveFolder(int clientID, string shareName, int timeout)
        {
            XmlRpcStruct rpcResult;
            try
            {
                _log.Info("===== RemoveFolder method(" + clientID.ToString() + ") begin...");
                rpcResult = new XmlRpcStruct();

                NasCGI n = _registeredNASs[clientID];

                bool result = n.RemoveFolder(shareName, timeout);

                rpcResult["resultCode"] = n.GetResultCode();
                rpcResult["resultMessage"] = n.GetResultMessage();
                rpcResult["result"] = result;
            }
            catch (Exception ex)
            {
                rpcResult = unknownQapiException(ex);
            }

            return rpcResult;
        }

        /// <summary>
        /// Resizes a volume named by both volID and shareName. volCapacity is a string forwarded
        /// together with sizeUnit, and the boolean outcome is returned under result.
        /// </summary>
        public XmlRpcStruct ResizeVolume(int clientID, int volID, string shareName, string sizeUnit, string volCapacity, int timeout)
        {
            XmlRpcStruct rpcResult;
            try
            {
                _log.Info("===== ResizeVol method(" + clientID.ToString() + ") begin...");
                rpcResult = new XmlRpcStruct();

                NasCGI n = _registeredNASs[clientID];
                bool result = n.ResizeVolume(volID, shareName, sizeUnit, volCapacity, timeout);

                rpcResult["resultCode"] = n.GetResultCode();
                rpcResult["resultMessage"] = n.GetResultMessage();
                rpcResult["result"] = result;
            }
            catch (Exception ex)
            {
                rpcResult = unknownQapiException(ex);
            }

            return rpcResult;
        }

        /// <summary>
        /// Sets the NFS access list of a share from access and five string arrays, passed to NasCGI
        /// as they are. This method does not compare the array lengths or validate entries; null
        /// arrays are passed on unchanged.
        /// </summary>
        public XmlRpcStruct SetNfsAcl(int clientID, string shareName, string access, string[] allowIP, string[] permission, string[] squashOption, string[] anonymousGroup, string[] anonymousUser, int timeout)
        {
            XmlRpcStruct result;
            try
            {
                _log.Info("===== SetNfsAcl method(" + clientID.ToString() + ") begin...");

                result = new XmlRpcStruct();

                NasCGI n = _registeredNASs[clientID];
                n.SetNfsAcl(shareName, access, allowIP, permission, squashOption, anonymousGroup, anonymousUser, timeout);

                result["resultCode"] = n.GetResultCode();
                result["resultMessage"] = n.GetResultMessage();
            }
            catch (Exception ex)
            {
                result = unknownQapiException(ex);
            }

            return result;

        }

        /// <summary>
        /// Removes NFS ACL entries for the allowIP addresses. It takes sharePath, whereas SetNfsAcl
        /// takes shareName, so callers must supply the path form here.
        /// </summary>
        public XmlRpcStruct DeleteNfsAcl(int clientID, string sharePath, string[] allowIP, int timeout)
        {
            XmlRpcStruct result;
            try
            {
                _log.Info("===== DeleteNfsAcl method(" + clientID.ToString() + ") begin...");

                result = new XmlRpcStruct();

                NasCGI n = _registeredNASs[clientID];
                n.DeleteNfsAcl(sharePath, allowIP, timeout);

                result["resultCode"] = n.GetResultCode();
                result["resultMessage"] = n.GetResultMessage();
            }
            catch (Exception ex)
            {
                result = unknownQapiException(ex);
            }

            return result;

        }

        /// <summary>
        /// Forwards the caller's timeout to NasCGI.WaitVolReadyAfterCreating for volume volNo. The
        /// boolean it returns goes back under result, so a caller can tell a ready volume from a
        /// call that merely completed.
        /// </summary>
        public XmlRpcStruct WaitVolReadyAfterCreating(int clientID, int volNo, int timeout)
        {
            XmlRpcStruct rpcResult;
            try
            {
                _log.Info("===== WaitVolReadyAfterCreating method(" + clientID.ToString() + ") begin...");
                rpcResult = new XmlRpcStruct();

                NasCGI n = _registeredNASs[clientID];
                bool result = n.WaitVolReadyAfterCreating(volNo, timeout);

                rpcResult["resultCode"] = n.GetResultCode();
                rpcResult["resultMessage"] = n.GetResultMessage();
                rpcResult["result"] = result;
            }
            catch (Exception ex)
            {
                rpcResult = unknownQapiException(ex);
            }

            return rpcResult;
        }

        /// <summary>
        /// Creates a block-based LUN in poolID for target targetIndex in a single NasCGI call,
        /// forwarding the ssdCache, compress and dedup ints. lunIndex is added only when LUN data
        /// came back.
        /// </summary>
        public XmlRpcStruct CreateBlockBasedLunOnTarget(int clientID, int lunAllocatedType, string lunName, int lunCapacity,
            string poolID, int targetIndex, int ssdCache, int compress, int dedup, int timeout)
        {
            XmlRpcStruct result;
            try
            {
                _log.Info("===== CreateBlockBasedLunOnTarget method(" + clientID.ToString() + ") begin...");

                result = new XmlRpcStruct();

                NasCGI n = _registeredNASs[clientID];
                NAS.StructCreateLun lun = n.CreateBlockBasedLunOnTarget(lunAllocatedType, lunName, lunCapacity,
                    poolID, targetIndex, ssdCache, compress, dedup, timeout);

                result["resultCode"] = n.GetResultCode();
                result["resultMessage"] = n.GetResultMessage();
                if (lun != null)
                {
                    result["lunIndex"] = lun.lunIndex;
                }

            }
            catch (Exception ex)
            {
                result = unknownQapiException(ex);
            }

            return result;
        }

        /// <summary>
        /// File-based counterpart of CreateBlockBasedLunOnTarget: lunPath takes the place of poolID
        /// and there are no cache or compression options. lunIndex is added only when LUN data came
        /// back.
        /// </summary>
        public XmlRpcStruct CreateFileBasedLunOnTarget(int clientID, int lunAllocatedType, string lunName, int lunCapacity,
            string lunPath, int targetIndex, int timeout)
        {
            XmlRpcStruct result;
            try
            {
                _log.Info("===== CreateFileBasedLunOnTarget method(" + clientID.ToString() + ") begin...");

                result = new XmlRpcStruct();

                NasCGI n = _registeredNASs[clientID];
                NAS.StructCreateLun lun = n.CreateFileBasedLunOnTarget(lunAllocatedType, lunName, lunCapacity,
                    lunPath, targetIndex, timeout);

                result["resultCode"] = n.GetResultCode();
                result["resultMessage"] = n.GetResultMessage();
                if (lun != null)
                {
                    result["lunIndex"] = lun.lunIndex;
                }

            }
            catch (Exception ex)
            {
                result = unknownQapiException(ex);
            }

            return result;
        }

        /// <summary>
        /// Deletes the iSCSI target at targetIndex. Only the status pair is returned.
        /// </summary>
        public XmlRpcStruct DeleteTarget(int clientID, int targetIndex, int timeout)
        {
            XmlRpcStruct result;
            try
            {
                _log.Info("===== DeleteTarget method(" + clientID.ToString() + ") begin...");

                result = new XmlRpcStruct();

                NasCGI n = _registeredNASs[clientID];
                n.DeleteTarget(targetIndex, NasCGI.DEFAULT_TIMEOUT);

                result["resultCode"] = n.GetResultCode();
                result["resultMessage"] = n.GetResultMessage();

            }
            catch (Exception ex)
            {
                result = unknownQapiException(ex);
            }

            return result;
        }

        /// <summary>
        /// Deletes the iSCSI LUN at lunIndex. Callers may need UnmapLunFromTarget first; this
        /// method itself does no unmapping.
        /// </summary>
        public XmlRpcStruct DeleteIscsiLun(int clientID, int lunIndex, int timeout)
        {
            XmlRpcStruct result;
            try
            {
                _log.Info("===== DeleteIscsiLun method(" + clientID.ToString() + ") begin...");

                result = new XmlRpcStruct();

                NasCGI n = _registeredNASs[clientID];
                n.DeleteIscsiLun(lunIndex, NasCGI.DEFAULT_TIMEOUT);

                result["resultCode"] = n.GetResultCode();
                result["resultMessage"] = n.GetResultMessage();

            }
            catch (Exception ex)
            {
                result = unknownQapiException(ex);
            }

            return result;
        }

        /// <summary>
        /// Removes the ACL entry pairing initiatorIQN with targetIQN. Both are IQN strings rather
        /// than indexes, unlike the other target methods in this class.
        /// </summary>
        public XmlRpcStruct DeleteIscsiAcl(int clientID, string targetIQN, string initiatorIQN, int timeout)
        {
            XmlRpcStruct result;
            try
            {
                _log.Info("===== DeleteIscsiAcl method(" + clientID.ToString() + ") begin...");

                result = new XmlRpcStruct();

                NasCGI n = _registeredNASs[clientID];
                n.DeleteIscsiAcl(targetIQN, initiatorIQN, NasCGI.DEFAULT_TIMEOUT);

                result["resultCode"] = n.GetResultCode();
                result["resultMessage"] = n.GetResultMessage();
            }
            catch (Exception ex)
            {
                result = unknownQapiException(ex);
            }

            return result;
        }

        /// <summary>
        /// Handled by NasCGI.EnableIscsiAndFc. No iSCSI-only call exists here, so whatever that
        /// method enables is what this entry point enables.
        /// </summary>
        public XmlRpcStruct EnableIscsi(int clientID, int timeout)
        {
            XmlRpcStruct result;
            try
            {
                _log.Info("===== EnableIscsi method(" + clientID.ToString() + ") begin...");

                result = new XmlRpcStruct();

                NasCGI n = _registeredNASs[clientID];
                n.EnableIscsiAndFc(NasCGI.DEFAULT_TIMEOUT);

                result["resultCode"] = n.GetResultCode();
                result["resultMessage"] = n.GetResultMessage();
            }
            catch (Exception ex)
            {
                result = unknownQapiException(ex);
            }

            return result;
        }

        /// <summary>
        /// Both service switches, nfsService and nfs4Service, are forwarded on every call, so a
        /// caller changing one must still send the value it wants for the other.
        /// </summary>
        public XmlRpcStruct EnableNfs(int clientID, bool nfsService, bool nfs4Service, int timeout)
        {
            XmlRpcStruct result;
            try
            {
                _log.Info("===== EnableNfs method(" + clientID.ToString() + ") begin...");

                result = new XmlRpcStruct();

                NasCGI n = _registeredNASs[clientID];
                n.EnableNfs(nfsService, nfs4Service, NasCGI.DEFAULT_TIMEOUT);

                result["resultCode"] = n.GetResultCode();
                result["resultMessage"] = n.GetResultMessage();
            }
            catch (Exception ex)
            {
                result = unknownQapiException(ex);
            }

            return result;
        }

        /// <summary>
        /// Asks NasCGI to clone srcPath to dstPath. Only the status pair is returned.
        /// </summary>
        public XmlRpcStruct CreateFileClone(int clientID, string srcPath, string dstPath, int timeout)
        {
            XmlRpcStruct result;
            try
            {
                _log.Info("===== CreateFileClone method(" + clientID.ToString() + ") begin...");

                result = new XmlRpcStruct();

                NasCGI n = _registeredNASs[clientID];
                n.CreateFileClone(srcPath, dstPath, NasCGI.DEFAULT_TIMEOUT);

                result["resultCode"] = n.GetResultCode();
                result["resultMessage"] = n.GetResultMessage();
            }
            catch (Exception ex)
            {
                result = unknownQapiException(ex);
            }

            return result;
        }

        /// <summary>
        /// Queries clone progress for filePath and procId. Whatever NasCGI returns is not placed in
        /// the reply, so the outcome is visible only through resultCode and resultMessage.
        /// </summary>
        public XmlRpcStruct GetFileCloneStatus(int clientID, string filePath, int procId, int timeout)
        {
            XmlRpcStruct result;
            try
            {
                _log.Info("===== GetFileCloneStatus method(" + clientID.ToString() + ") begin...");

                result = new XmlRpcStruct();

                NasCGI n = _registeredNASs[clientID];
                n.GetFileCloneStatus(filePath, procId, NasCGI.DEFAULT_TIMEOUT);
                result["resultCode"] = n.GetResultCode();
                result["resultMessage"] = n.GetResultMessage();
            }
            catch (Exception ex)
            {
                result = unknownQapiException(ex);
            }

            return result;
        }

        /// <summary>
        /// Enables or disables an iSCSI target according to targetEnable. targetAlias, targetName
        /// and targetIndex are all forwarded together.
        /// </summary>
        public XmlRpcStruct EditIscsiTargetStatus(int clientID, string targetAlias, string targetName, int targetIndex, bool targetEnable, int timeout)
        {
            XmlRpcStruct result;
            try
            {
                _log.Info("==== EditIscsiTargetStatus method(" + clientID.ToString() + ") begin...");

                result = new XmlRpcStruct();

                NasCGI n = _registeredNASs[clientID];
                n.EditIscsiTargetStatus(targetAlias, targetName, targetIndex, targetEnable, NasCGI.DEFAULT_TIMEOUT);

                result["resultCode"] = n.GetResultCode();
                result["resultMessage"] = n.GetResultMessage();
            }
            catch (Exception ex)
            {
                result = unknownQapiException(ex);
            }

            return result;
        }

        /// <summary>
        /// Enables or disables one LUN on one target, identified by the lunIndex and targetIndex
        /// pair.
        /// </summary>
        public XmlRpcStruct EditIscsiLunStatus(int clientID, int lunIndex, int targetIndex, bool lunEnable, int timeout)
        {
            XmlRpcStruct result;
            try
            {
                _log.Info("==== EditIscsiLunStatus method(" + clientID.ToString() + ") begin...");

                result = new XmlRpcStruct();

                NasCGI n = _registeredNASs[clientID];
                n.EditIscsiLunStatus(lunIndex, targetIndex, lunEnable, NasCGI.DEFAULT_TIMEOUT);
                result["resultCode"] = n.GetResultCode();
                result["resultMessage"] = n.GetResultMessage();

            }
            catch (Exception ex)
            {
                result = unknownQapiException(ex);
            }

            return result;
        }

        /// <summary>
        /// Changes a LUN's capacity. lunCapacity is a double and editLunUnitSelector is forwarded
        /// alongside it. The LUN's name, path, status and thin-allocation flag are sent with it as
        /// well.
        /// </summary>
        public XmlRpcStruct EditIscsiLunCapacity(int clientID, string lunName, double lunCapacity, int lunIndex, string lunPath,
            int lunStatus, int lunThinAllocate, string editLunUnitSelector, int timeout)
        {
            XmlRpcStruct result;
            try
            {
                _log.Info("==== EditIscsiLunCapacity method(" + clientID.ToString() + ") begin...");

                result = new XmlRpcStruct();

                NasCGI n = _registeredNASs[clientID];
                n.EditIscsiLunCapacity(lunName, lunCapacity, lunIndex, lunPath, lunStatus, lunThinAllocate, 
                    editLunUnitSelector, NasCGI.DEFAULT_TIMEOUT);

                result["resultCode"] = n.GetResultCode();
                result["resultMessage"] = n.GetResultMessage();
            }
            catch (Exception ex)
            {
                result = unknownQapiException(ex);
            }

            return result;
        }

        /// <summary>
        /// Reverses MapLuntoTarget for the same lunIndex and targetIndex pair. Only the status pair
        /// is returned.
        /// </summary>
        public XmlRpcStruct UnmapLunFromTarget(int clientID, int lunIndex, int targetIndex, int timeout)
        {
            XmlRpcStruct result;
            try
            {
                _log.Info("==== UnmapLunFromTarget method(" + clientID.ToString() + ") begin...");

                result = new XmlRpcStruct();

                NasCGI n = _registeredNASs[clientID];
                n.UnmapLunFromTarget(lunIndex, targetIndex, NasCGI.DEFAULT_TIMEOUT);
                result["resultCode"] = n.GetResultCode();
                result["resultMessage"] = n.GetResultMessage();
            }
            catch (Exception ex)
            {
                result = unknownQapiException(ex);
            }

            return result;
        }

        /// <summary>
        /// Snapshots LUN lunID under snapshotName. Unlike its neighbours, it writes its progress
        /// lines to the console with a timestamp prefix instead of through _log.
        /// </summary>
        public XmlRpcStruct CreateLunSnapshot(int clientID, int lunID, string snapshotName, int timeout)
        {
            XmlRpcStruct result;

            try
            {
                System.Console.WriteLine(System.DateTime.Now.ToString(@"yyyy/MM/dd HH:mm:ss") 
                    + "==== CreateLunSnapshot method(" + clientID.ToString() + ") begin...");
                System.Console.WriteLine(System.DateTime.Now.ToString(@"yyyy/MM/dd HH:mm:ss")
                    + "====    LunID: " + lunID.ToString() + " Snapshot Name: " + snapshotName);
                
                result = new XmlRpcStruct();

                NasCGI n = _registeredNASs[clientID];
                
                NAS.StructSnapshotInfo snapshot = n.CreateLunSnapshot(lunID, snapshotName, NasCGI.DEFAULT_TIMEOUT);

                // Copies the snapshot's fields into the reply first. resultCode and resultMessage
                // are written afterwards, so they replace any same-named field taken from the
                // snapshot.
                ConvertSimple2XMLRpcStruct(result, snapshot);

                result["resultCode"] = n.GetResultCode();
                result["resultMessage"] = n.GetResultMessage();

            }
            catch (Exception ex)
            {
                result = unknownQapiException(ex);
            }

            return result;
        }

        /// <summary>
        /// Creates a LUN named clonedLunName from snapshotID, handing targetIndex to NasCGI with
        /// it. The clone's identifiers are not returned; only the status pair is.
        /// </summary>
        public XmlRpcStruct CloneLunFromSnapshot(int clientID, string snapshotID, string clonedLunName,
            int targetIndex, int timeout)
        {
            XmlRpcStruct result;
            try
            {
                _log.Info("==== CloneLunFromSnapshot method(" + clientID.ToString() + ") begin...");
                // Logs the request parameters at Debug level so a failed clone can be matched to
                // its inputs.
                _log.Debug("====    SnapshotID: " + snapshotID
                            + " Cloned Lun Name Name: " + clonedLunName
                            + " Mapped Taregt Index: " + targetIndex);

                result = new XmlRpcStruct();

                NasCGI n = _registeredNASs[clientID];
                n.CloneLunFromSnapshot(snapshotID, clonedLunName, 
                    targetIndex, NasCGI.DEFAULT_TIMEOUT);
                result["resultCode"] = n.GetResultCode();
                result["resultMessage"] = n.GetResultMessage();
            }
            catch (Exception ex)
            {
                result = unknownQapiException(ex);
            }

            return result;
        }

        /// <summary>
        /// Switches QoS on for the NAS. The only inputs are the client and the timeout argument.
        /// </summary>
        public XmlRpcStruct EnableQoS(int clientID, int timeout)
        {
            XmlRpcStruct result;
            try
            {
                _log.Info("==== EnableQoS method(" + clientID.ToString() + ") begin...");

                result = new XmlRpcStruct();

                NasCGI n = _registeredNASs[clientID];
                n.EnableQoS(NasCGI.DEFAULT_TIMEOUT);

                result["resultCode"] = n.GetResultCode();
                result["resultMessage"] = n.GetResultMessage();
            }
            catch (Exception ex)
            {
                result = unknownQapiException(ex);
            }

            return result;
        }

        /// <summary>
        /// Defines a QoS policy named policyName from weight, ioType and the max, min, burst and
        /// burstTime values, all forwarded unchanged. CreateQoSGroup and DeleteQoSPolicy refer to
        /// the policy by this same name.
        /// </summary>
        public XmlRpcStruct CreateQoSPolicy(int clientID, string policyName, int weight, string ioType,
            int max, int min, int burst, int burstTime, int timeout)
        {
            XmlRpcStruct result;
            try
            {
                _log.Info("==== createQoSPolicy method(" + clientID.ToString() + ") begin...");

                result = new XmlRpcStruct();

                NasCGI n = _registeredNASs[clientID];
                n.CreateQoSPolicy(policyName, weight, ioType, max, min, burst, burstTime, NasCGI.DEFAULT_TIMEOUT);

                result["resultCode"] = n.GetResultCode();
                result["resultMessage"] = n.GetResultMessage();
            }
            catch (Exception ex)
            {
                result = unknownQapiException(ex);
            }

            return result;
        }

        /// <summary>
        /// Builds a QoS group from groupName, poolID, type and lunName. It links the group to a
        /// policy through the policyName string that CreateQoSPolicy takes.
        /// </summary>
        public XmlRpcStruct CreateQoSGroup(int clientID, string groupName, string poolID, string type, 
            string lunName, string policyName, int timeout)
        {
            XmlRpcStruct result;
            try
            {
                _log.Info("==== createQoSGroup method(" + clientID.ToString() + ") begin...");

                result = new XmlRpcStruct();

                NasCGI n = _registeredNASs[clientID];
                n.CreateQoSGroup(groupName, poolID, type, lunName, policyName, NasCGI.DEFAULT_TIMEOUT);

                result["resultCode"] = n.GetResultCode();
                result["resultMessage"] = n.GetResultMessage();
            }
            catch (Exception ex)
            {
                result = unknownQapiException(ex);
            }

            return result;
        }

        /// <summary>
        /// Deletes the QoS policy named policyName. Only the status pair is returned.
        /// </summary>
        public XmlRpcStruct DeleteQoSPolicy(int clientID, string policyName, int timeout)
        {
            XmlRpcStruct result;
            try
            {
                _log.Info("==== deleteQoSPolicy method(" + clientID.ToString() + ") begin...");

                result = new XmlRpcStruct();

                NasCGI n = _registeredNASs[clientID];
                n.DeleteQoSPolicy(policyName, NasCGI.DEFAULT_TIMEOUT);

                result["resultCode"] = n.GetResultCode();
                result["resultMessage"] = n.GetResultMessage();
            }
            catch (Exception ex)
            {
                result = unknownQapiException(ex);
            }

            return result;
        }

        /// <summary>
        /// Deletes the QoS group named groupName, the counterpart of CreateQoSGroup. Only the
        /// status pair is returned.
        /// </summary>
        public XmlRpcStruct DeleteQoSGroup(int clientID, string groupName, int timeout)
        {
            XmlRpcStruct result;
            try
            {
                _log.Info("==== deleteQoSGroup method(" + clientID.ToString() + ") begin...");

                result = new XmlRpcStruct();

                NasCGI n = _registeredNASs[clientID];
                n.DeleteQoSGroup(groupName, NasCGI.DEFAULT_TIMEOUT);

                result["resultCode"] = n.GetResultCode();
                result["resultMessage"] = n.GetResultMessage();
            }
            catch (Exception ex)
            {
                result = unknownQapiException(ex);
            }

            return result;
        }
    }
}
