/*
 * Runs test-failover start and stop, failover, replication-settings lookup and data-port lookup
 * against a storage device. Each method posts XML or a query to a CGI endpoint and reads the XML
 * reply into NAS structures. The methods share one path: return the result cached on _nas if
 * asked, build a request from the XmlRpcStruct arguments, post it with GetResponseByPostXml, save
 * the reply through SaveCgiResponse, and walk it with a forward-only XmlReader. If the reply's
 * authPassed is not 1, the method calls Login with the credentials in _nas.LoginInfo and then
 * calls itself again. Outcomes go into the shared _resultCode and _resultMsg fields, every failure
 * returns null, and each success is stored back on _nas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

using log4net.Config;
using log4net;
using CookComputing.XmlRpc;

namespace ZENRATEC.RemoteAPI.Nas
{
    internal partial class NasCgiEsV111 : NasCgiTsSmbV420
    {
        /// <summary>
        /// Starts a test failover for the listed target devices and returns, for each device, its
        /// path and type, its snapshot identity and path, and its recovery point id and time.
        /// datastoreIPs must hold XmlRpcStruct items with dsType and dsIP. parameters needs array,
        /// accessGroups (each with agId and initiators of type and id) and targetDevices (each with
        /// tdPath and an array of access-group id strings). A missing or non-array list entry makes
        /// a foreach throw, and the catch turns that into null with ERROR_MISC_UNKNOWN.
        /// </summary>
        public override NAS.StructStartTestFailoverInfo StartTestFailover(object[] datastoreIPs, CookComputing.XmlRpc.XmlRpcStruct parameters, bool cacheUsed = false, int timeout = DEFAULT_TIMEOUT)
        {
            // check cache
            if (cacheUsed && _nas.StartTestFailoverInfo != null)
            {
                // The cache holds the last successful result on _nas whatever arguments produced
                // it, so a cached call ignores datastoreIPs and parameters entirely.
                return _nas.StartTestFailoverInfo;
            }

            // the return result of Web request as stream
            HttpWebResponse _responseWeb = null;

            // reader over the CGI response
            XmlReader reader = null;

            // Filled only after the reply parses, and returned only when no device in the reply
            // carries a non-zero error code.
            NAS.StructStartTestFailoverInfo _structStartTestFailoverInfo = new NAS.StructStartTestFailoverInfo();

            // Everything from building the request to parsing the reply runs inside one try, so
            // any exception ends as a null return rather than reaching the caller.
            try
            {
                // build XML
                StringBuilder _stbXML = new StringBuilder();
                // Request layout: DatastoreIPs first, then Parameters holding Array, AccessGroups
                // with their initiators, and TargetDevices, each of which names the access-group
                // ids it maps to.
                _stbXML.AppendLine("<Request xmlns=\"http://www.zenratec.com/sra/v1\">");
                _stbXML.AppendLine("<DatastoreIPs>");

                // The foreach casts each item to XmlRpcStruct and throws on an item of another
                // type; the values are written into the XML as given.
                foreach (XmlRpcStruct datastoreIP in datastoreIPs)
                {
                    string dsType = (string)datastoreIP["dsType"];
                    string dsIP = (string)datastoreIP["dsIP"];
                    _stbXML.AppendFormat("<DatastoreIP type=\"{0}\">{1}</DatastoreIP>\n", dsType, dsIP);
                }
                _stbXML.AppendLine("</DatastoreIPs>");

                _stbXML.AppendLine("<Parameters>");

                string arrayId = (string)parameters["array"];
                _stbXML.AppendFormat("<Array>{0}</Array>\n", arrayId);

                _stbXML.AppendLine("<AccessGroups>");
                // The as cast yields null for a missing or non-array entry, and foreach over null
                // throws NullReferenceException, which ends in the catch below.
                foreach (XmlRpcStruct accessGroup in parameters["accessGroups"] as object[])
                {
                    string agId = (string)accessGroup["agId"];
                    _stbXML.AppendFormat("<AccessGroup id=\"{0}\">\n", agId);
                    // Initiators are nested inside their access group, so the group's closing tag
                    // is written only after all of its initiators.
                    foreach (XmlRpcStruct initiator in accessGroup["initiators"] as object[])
                    {
                        string initType = (string)initiator["type"];
                        string initId = (string)initiator["id"];
                        _stbXML.AppendFormat("<Initiator id=\"{0}\" type=\"{1}\" />\n", initId, initType);
                    }
                    _stbXML.AppendLine("</AccessGroup>");
                }
                _stbXML.AppendLine("</AccessGroups>");

                // targetDevice
                _stbXML.AppendLine("<TargetDevices>");
                // A direct cast here means a non-array value throws InvalidCastException instead
                // of yielding null; both cases end in the catch.
                foreach (XmlRpcStruct targetDevice in (object[])parameters["targetDevices"])
                {
                    string tdPath = (string)targetDevice["tdPath"];
                    _stbXML.AppendFormat("<TargetDevice path=\"{0}\">\n", tdPath);
                    _stbXML.AppendLine("<AccessGroups>");
                    // The foreach casts every element of a target device's accessGroups to string,
                    // so an element that is not a string throws.
                    foreach (string agId in targetDevice["accessGroups"] as object[])
                    {
                        // These ids are meant to refer to agId values sent in the AccessGroups
                        // block above; nothing here checks that they match.
                        _stbXML.AppendFormat("<AccessGroup id=\"{0}\" />\n", agId);
                    }
                    _stbXML.AppendLine("</AccessGroups>");
                    _stbXML.AppendLine("</TargetDevice>");
                }
                _stbXML.AppendLine("</TargetDevices>");

                _stbXML.AppendLine("</Parameters>");
                _stbXML.AppendLine("</Request>");

                // run cgi
                _responseWeb = GetResponseByPostXml("/cgi-bin/sra/sraRequest.cgi", "func=startTestFailover", _stbXML.ToString(), timeout);

                // checking the response
                if (_responseWeb == null)
                {
                    // A null from GetResponseByPostXml is reported with its own result code before
                    // any reading is attempted.
                    _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";

                    return null;
                }

                // save response as a file
                Stream resStream = _responseWeb.GetResponseStream();
                // The name starts with the local time formatted HHmmssffff (two digits each for
                // hour, minute and second, then four fraction digits) and ends with a per-method
                // suffix, so saved replies from different methods can be told apart.
                string fileNameSave = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\QAgent\\" + DateTime.Now.ToString("HHmmssffff") + "startTestFailover.xml";

                // check XML 
                reader = XmlReader.Create(SaveCgiResponse(resStream, fileNameSave));

                // checking the ZENRATEC specific declaration
                if (!reader.ReadToFollowing("QDocRoot"))
                {
                    // ReadToFollowing returns false only after reaching the end of the document
                    // without finding QDocRoot, so a reply with no such element anywhere fails
                    // here.
                    _resultCode = ERROR_MISC_CGI_RESPONSE_NOT_SPECIFIC;
                    _resultMsg = "Fail to get the ZENRATEC specific response.";

                    return null;
                }


                // checking the authPassed value
                reader.ReadToFollowing("authPassed");

                // If authPassed is absent, the reader sits at end of document and ReadString gives
                // an empty string, so that case also takes the re-login path.
                if (reader.ReadString() != "1")
                {
                    // dispose the webStream
                    _responseWeb.Close();
                    // Cleared so the finally block does not close the response again. The retry
                    // that follows passes cacheUsed false so it cannot return the cache, and it
                    // uses DEFAULT_TIMEOUT rather than the caller's timeout.
                    _responseWeb = null;

                    // try to login
                    if ((Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT)) != null)
                    {
                        // call it again.
                        return StartTestFailover(datastoreIPs, parameters, false, DEFAULT_TIMEOUT);
                    }
                    else
                    {
                        // When Login returns null, this method returns null and writes no
                        // _resultCode or _resultMsg of its own on this path.
                        return null;
                    }
                }

                // The search moves forward from authPassed to the first TargetDevices element;
                // everything before it in the reply has already been passed.
                reader.ReadToFollowing("TargetDevices");

                _structStartTestFailoverInfo.targetDevices = new List<NAS.StructTargetDevice>();

                // ReadSubtree limits the device loop to this TargetDevices element, so any
                // TargetDevice outside it is not read.
                XmlReader xrSubtree = reader.ReadSubtree();
                // An empty TargetDevices block gives an empty list, and the call still counts as a
                // success.
                while (xrSubtree.ReadToFollowing("TargetDevice"))
                {
                    int _returnVal = 0;
                    NAS.StructTargetDevice _structTargetDevice = new NAS.StructTargetDevice();

                    // The attributes are read while the reader sits on the TargetDevice start tag;
                    // GetAttribute returns null for an attribute that is absent.
                    _structTargetDevice.tdPath = xrSubtree.GetAttribute("path");
                    _structTargetDevice.tdType = xrSubtree.GetAttribute("type");

                    // A self-closing TargetDevice carries neither a snapshot nor an error, and it
                    // fails the whole call rather than only this device.
                    if (xrSubtree.IsEmptyElement)
                    {
                        _resultCode = ERROR_ISCSI_CLONE_SNAPSHOT;
                        _resultMsg = "Fail to clone snapshot to LUN/VOL";

                        return null;
                    }
                    else
                    {
                        // The inner subtree covers one TargetDevice. Reading it to its end moves
                        // the shared position past this device, so the outer ReadToFollowing then
                        // finds the next one.
                        XmlReader xrSubtree2 = xrSubtree.ReadSubtree();

                        while (xrSubtree2.Read())
                        {
                            if (xrSubtree2.NodeType == XmlNodeType.Element)
                            {
                                switch (xrSubtree2.Name)
                                {
                                    case "Error":
                                        // int.Parse throws on a missing or non-numeric code, which
                                        // the catch reports as ERROR_MISC_UNKNOWN. If several
                                        // Error elements appear, the last one read wins.
                                        _returnVal = int.Parse(xrSubtree2.GetAttribute("code"));
                                        break;
                                    case "Snapshot":
                                        _structTargetDevice.snapshotIdentity = xrSubtree2.GetAttribute("identity");
                                        _structTargetDevice.snapshotPath = xrSubtree2.GetAttribute("path");

                                        // ReadToFollowing only moves forward, so RecoveryPoint and
                                        // then Time must follow the Snapshot start tag in that
                                        // order. A missing one leaves the fields after it null or
                                        // empty.
                                        xrSubtree2.ReadToFollowing("RecoveryPoint");

                                        _structTargetDevice.recoveryPointId = xrSubtree2.GetAttribute("id");

                                        xrSubtree2.ReadToFollowing("Time");

                                        _structTargetDevice.recoveryPointTime = xrSubtree2.ReadString();
                                        break;
                                }
                            }
                        }
                    }

                    // Error codes are checked only after the whole device has been read. Any
                    // non-zero code aborts the call and discards the devices already parsed.
                    if (_returnVal != 0)
                    {
                        switch (_returnVal)
                        {
                            case -603202: // Failover test on %s already executed.
                                _resultCode = ERROR_FAILOVER_ALREADY_EXECUTE;
                                _resultMsg = "Failover test on " + _structTargetDevice.tdPath + " already executed.";

                                return null;
                            case -200005: // %s doesn't exist.
                                _resultCode = ERROR_FAILOVER_TARGETPATH_NOT_EXIST;
                                _resultMsg = _structTargetDevice.tdPath + " doesn't exist.";

                                return null;
                            // Any other non-zero code becomes ERROR_MISC_UNKNOWN, and the numeric
                            // code itself is not kept in _resultMsg.
                            default:
                                _resultCode = ERROR_MISC_UNKNOWN;
                                _resultMsg = "Unknown error!";

                                return null;
                        }
                    }

                    _structStartTestFailoverInfo.targetDevices.Add(_structTargetDevice);
                }

                // Success is signalled by a _resultCode of 0 and a placeholder message.
                _resultCode = 0;
                _resultMsg = "n/a";

                // Stored so that a later call with cacheUsed true returns this same object without
                // contacting the device.
                _nas.StartTestFailoverInfo = _structStartTestFailoverInfo;

                return _nas.StartTestFailoverInfo;
            }
            catch (Exception ex)
            {
                // The full exception text, stack trace included, becomes the message; parse, cast,
                // index and I/O failures all land here.
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();

                return null;
            }
            finally
            {
                // Runs on every exit, including the early returns and the retry path; the reader
                // is closed first, then the response.
                if (reader != null)
                {
                    reader.Close();
                }

                if (_responseWeb != null)
                {
                    _responseWeb.Close();
                }
            }
        }

        /// <summary>
        /// Stops a test failover for the listed devices. The request carries only the array id and
        /// the target device paths, with no access groups. The reply gives each device's path and
        /// type, plus the text read at its Success element, stored in sanpshotState. An Error code
        /// on any device aborts the call with null.
        /// </summary>
        public override NAS.StructStopTestFailoverInfo StopTestFailover(object[] datastoreIPs, CookComputing.XmlRpc.XmlRpcStruct parameters, bool cacheUsed = false, int timeout = DEFAULT_TIMEOUT)
        {
            // check cache
            if (cacheUsed && _nas.StopTestFailoverInfo != null)
            {
                // The cache works as in StartTestFailover, ignoring the arguments, and is kept in
                // its own field on _nas.
                return _nas.StopTestFailoverInfo;
            }

            // the return result of Web request as stream
            HttpWebResponse _responseWeb = null;

            // reader over the CGI response
            XmlReader reader = null;

            NAS.StructStopTestFailoverInfo _structStopTestFailoverInfo = new NAS.StructStopTestFailoverInfo();

            try
            {
                // build XML
                StringBuilder _stbXML = new StringBuilder();
                // A smaller request than StartTestFailover's: DatastoreIPs, then Parameters with
                // Array and self-closing TargetDevice entries that hold only the path.
                _stbXML.AppendLine("<Request xmlns=\"http://www.zenratec.com/sra/v1\">");
                _stbXML.AppendLine("<DatastoreIPs>");

                foreach (XmlRpcStruct datastoreIP in datastoreIPs)
                {
                    string dsType = (string)datastoreIP["dsType"];
                    string dsIP = (string)datastoreIP["dsIP"];
                    _stbXML.AppendFormat("<DatastoreIP type=\"{0}\">{1}</DatastoreIP>\n", dsType, dsIP);
                }
                _stbXML.AppendLine("</DatastoreIPs>");

                _stbXML.AppendLine("<Parameters>");

                string arrayId = (string)parameters["array"];
                _stbXML.AppendFormat("<Array>{0}</Array>\n", arrayId);

                _stbXML.AppendLine("<TargetDevices>");
                foreach (XmlRpcStruct targetDevice in (object[])parameters["targetDevices"])
                {
                    string tdPath = (string)targetDevice["tdPath"];
                    // Only tdPath is read from each target device struct; any other keys it holds
                    // are ignored.
                    _stbXML.AppendFormat("<TargetDevice path=\"{0}\" />\n", tdPath);
                }
                _stbXML.AppendLine("</TargetDevices>");

                _stbXML.AppendLine("</Parameters>");
                _stbXML.AppendLine("</Request>");

                // run cgi
                _responseWeb = GetResponseByPostXml("/cgi-bin/sra/sraRequest.cgi", "func=stopTestFailover", _stbXML.ToString(), timeout);

                // checking the response
                if (_responseWeb == null)
                {
                    _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";

                    return null;
                }

                // save response as a file
                Stream resStream = _responseWeb.GetResponseStream();
                // The suffix differs from the other methods', so saved stop replies can be told
                // apart by name.
                string fileNameSave = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\QAgent\\" + DateTime.Now.ToString("HHmmssffff") + "stopTestFailover.xml";

                // check XML 
                reader = XmlReader.Create(SaveCgiResponse(resStream, fileNameSave));

                // checking the ZENRATEC specific declaration
                if (!reader.ReadToFollowing("QDocRoot"))
                {
                    _resultCode = ERROR_MISC_CGI_RESPONSE_NOT_SPECIFIC;
                    _resultMsg = "Fail to get the ZENRATEC specific response.";

                    return null;
                }

                // checking the authPassed value
                reader.ReadToFollowing("authPassed");

                // An absent authPassed, or any value other than 1, takes the same re-login and
                // recursive retry path as StartTestFailover.
                if (reader.ReadString() != "1")
                {
                    // dispose the webStream
                    _responseWeb.Close();
                    _responseWeb = null;

                    // try to login
                    if ((Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT)) != null)
                    {
                        // call it again.
                        return StopTestFailover(datastoreIPs, parameters, false, DEFAULT_TIMEOUT);
                    }
                    else
                    {
                        // A failed Login returns null without setting a result code here.
                        return null;
                    }
                }

                // The search moves forward to the first TargetDevices element; device parsing
                // starts from there.
                reader.ReadToFollowing("TargetDevices");

                XmlReader xrSubtree = reader.ReadSubtree();

                _structStopTestFailoverInfo.targetDevices = new List<NAS.StructTestFailover>();

                while (xrSubtree.ReadToFollowing("TargetDevice"))
                {
                    int _returnVal = 0;
                    NAS.StructTestFailover _structTestFailover = new NAS.StructTestFailover();

                    _structTestFailover.tdPath = xrSubtree.GetAttribute("path");
                    _structTestFailover.tdType = xrSubtree.GetAttribute("type");

                    // There is no empty-element check here: a self-closing TargetDevice is added
                    // with only its path and type filled in.
                    XmlReader xrSubtree2 = xrSubtree.ReadSubtree();
                    while (xrSubtree2.Read())
                    {
                        if (xrSubtree2.NodeType == XmlNodeType.Element)
                        {
                            switch (xrSubtree2.Name)
                            {
                                case "Error":
                                    _returnVal = int.Parse(xrSubtree2.GetAttribute("code"));
                                    break;
                                case "Success":
                                    // The Success text is read through the device-level reader,
                                    // not through the inner element reader.
                                    _structTestFailover.sanpshotState = xrSubtree.ReadString();
                                    break;
                            }
                        }

                        // The error check sits inside the read loop, so the call returns as soon
                        // as an Error element is seen, before the rest of the device is read.
                        if (_returnVal != 0)
                        {
                            switch (_returnVal)
                            {
                                case -603303: // Failover test on %s not executed.
                                    _resultCode = ERROR_FAILOVER_TARGETPATH_NOT_EXECUTE;
                                    _resultMsg = "Failover test on " + _structTestFailover.tdPath + " not executed.";
                                    return null;
                                case -200005: // %s doesn't exist.
                                    _resultCode = ERROR_FAILOVER_TARGETPATH_NOT_EXIST;
                                    _resultMsg = _structTestFailover.tdPath + " doesn't exist.";
                                    return null;
                                // Any other code is reported as ERROR_MISC_UNKNOWN without its
                                // numeric value.
                                default:
                                    _resultCode = ERROR_MISC_UNKNOWN;
                                    _resultMsg = "Unknown error!";
                                    return null;
                            }
                        }
                    }

                    _structStopTestFailoverInfo.targetDevices.Add(_structTestFailover);
                }

                _resultCode = 0;
                _resultMsg = "n/a";

                // Cached on _nas so that calls with cacheUsed true can return it.
                _nas.StopTestFailoverInfo = _structStopTestFailoverInfo;

                return _nas.StopTestFailoverInfo;
            }
            catch (Exception ex)
            {
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();

                return null;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }

                if (_responseWeb != null)
                {
                    _responseWeb.Close();
                }
            }
        }

        /// <summary>
        /// Runs the actual failover. The request has the same layout as StartTestFailover's and
        /// differs only in func=failover. Each returned device carries path, type, state, identity,
        /// and recovery point id and time. Only the not-exist error code gets its own result code.
        /// </summary>
        public override NAS.StructFailoverInfo Failover(object[] datastoreIPs, CookComputing.XmlRpc.XmlRpcStruct parameters, bool cacheUsed = false, int timeout = DEFAULT_TIMEOUT)
        {
            // check cache
            if (cacheUsed && _nas.FailoverInfo != null)
            {
                return _nas.FailoverInfo;
            }

            // the return result of Web request as stream
            HttpWebResponse _responseWeb = null;

            // reader over the CGI response
            XmlReader reader = null;

            NAS.StructFailoverInfo _structFailoverInfo = new NAS.StructFailoverInfo();

            try
            {
                // build XML
                StringBuilder _stbXML = new StringBuilder();
                // The request layout matches StartTestFailover: datastore IPs, then array, access
                // groups with initiators, and target devices with their access-group ids.
                _stbXML.AppendLine("<Request xmlns=\"http://www.zenratec.com/sra/v1\">");
                _stbXML.AppendLine("<DatastoreIPs>");

                foreach (XmlRpcStruct datastoreIP in datastoreIPs)
                {
                    string dsType = (string)datastoreIP["dsType"];
                    string dsIP = (string)datastoreIP["dsIP"];
                    _stbXML.AppendFormat("<DatastoreIP type=\"{0}\">{1}</DatastoreIP>\n", dsType, dsIP);
                }
                _stbXML.AppendLine("</DatastoreIPs>");

                _stbXML.AppendLine("<Parameters>");

                string arrayId = (string)parameters["array"];
                _stbXML.AppendFormat("<Array>{0}</Array>\n", arrayId);

                _stbXML.AppendLine("<AccessGroups>");
                foreach (XmlRpcStruct accessGroup in parameters["accessGroups"] as object[])
                {
                    string agId = (string)accessGroup["agId"];
                    _stbXML.AppendFormat("<AccessGroup id=\"{0}\">\n", agId);
                    foreach (XmlRpcStruct initiator in accessGroup["initiators"] as object[])
                    {
                        string initType = (string)initiator["type"];
                        string initId = (string)initiator["id"];
                        _stbXML.AppendFormat("<Initiator id=\"{0}\" type=\"{1}\" />\n", initId, initType);
                    }
                    _stbXML.AppendLine("</AccessGroup>");
                }
                _stbXML.AppendLine("</AccessGroups>");

                _stbXML.AppendLine("<TargetDevices>");
                foreach (XmlRpcStruct targetDevice in (object[])parameters["targetDevices"])
                {
                    string tdPath = (string)targetDevice["tdPath"];
                    _stbXML.AppendFormat("<TargetDevice path=\"{0}\">\n", tdPath);
                    _stbXML.AppendLine("<AccessGroups>");
                    foreach (string agId in targetDevice["accessGroups"] as object[])
                    {
                        _stbXML.AppendFormat("<AccessGroup id=\"{0}\" />\n", agId);
                    }
                    _stbXML.AppendLine("</AccessGroups>");
                    _stbXML.AppendLine("</TargetDevice>");
                }
                _stbXML.AppendLine("</TargetDevices>");

                _stbXML.AppendLine("</Parameters>");
                _stbXML.AppendLine("</Request>");

                // run cgi
                _responseWeb = GetResponseByPostXml("/cgi-bin/sra/sraRequest.cgi", "func=failover", _stbXML.ToString(), timeout);

                // checking the response
                if (_responseWeb == null)
                {
                    _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";

                    return null;
                }

                // save response as a file
                Stream resStream = _responseWeb.GetResponseStream();
                // The suffix sets failover replies apart from the test-failover files saved by the
                // other methods.
                string fileNameSave = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\QAgent\\" + DateTime.Now.ToString("HHmmssffff") + "failover.xml";

                // check XML 
                reader = XmlReader.Create(SaveCgiResponse(resStream, fileNameSave));

                // checking the ZENRATEC specific declaration
                if (!reader.ReadToFollowing("QDocRoot"))
                {
                    _resultCode = ERROR_MISC_CGI_RESPONSE_NOT_SPECIFIC;
                    _resultMsg = "Fail to get the ZENRATEC specific response.";

                    return null;
                }

                // checking the authPassed value
                reader.ReadToFollowing("authPassed");

                // A failed auth check closes the reply, logs in again and calls Failover again
                // with cacheUsed false.
                if (reader.ReadString() != "1")
                {
                    // dispose the webStream
                    _responseWeb.Close();
                    _responseWeb = null;

                    // try to login
                    if ((Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT)) != null)
                    {
                        // call it again.
                        return Failover(datastoreIPs, parameters, false, DEFAULT_TIMEOUT);
                    }
                    else
                    {
                        return null;
                    }
                }

                reader.ReadToFollowing("TargetDevices");

                XmlReader xrSubtree = reader.ReadSubtree();

                _structFailoverInfo.targetDevices = new List<NAS.StructTargetDevice>();

                while (xrSubtree.ReadToFollowing("TargetDevice"))
                {
                    int _returnVal = 0;
                    NAS.StructTargetDevice _structTargetDevice = new NAS.StructTargetDevice();

                    _structTargetDevice.tdPath = xrSubtree.GetAttribute("path");
                    _structTargetDevice.tdType = xrSubtree.GetAttribute("type");
                    // state and identity are read only in this method; they stay null if the reply
                    // omits them.
                    _structTargetDevice.tdState = xrSubtree.GetAttribute("state");
                    _structTargetDevice.tdIdentity = xrSubtree.GetAttribute("identity");

                    // There is no empty-element check here: a self-closing TargetDevice is added
                    // with only its attributes filled in.
                    XmlReader xrSubtree2 = xrSubtree.ReadSubtree();
                    while (xrSubtree2.Read())
                    {
                        if (xrSubtree2.NodeType == XmlNodeType.Element)
                        {
                            switch (xrSubtree2.Name)
                            {
                                case "Error":
                                    _returnVal = int.Parse(xrSubtree2.GetAttribute("code"));
                                    break;
                                // RecoveryPoint is matched directly, not through a Snapshot
                                // element, and its Time child must come after it for the time to
                                // be read.
                                case "RecoveryPoint":
                                    _structTargetDevice.recoveryPointId = xrSubtree2.GetAttribute("id");
                                    xrSubtree2.ReadToFollowing("Time");
                                    _structTargetDevice.recoveryPointTime = xrSubtree2.ReadString();
                                    break;
                            }
                        }
                    }

                    // As in StartTestFailover, errors are evaluated after the device is fully
                    // read, and any non-zero code aborts the whole call.
                    if (_returnVal != 0)
                    {
                        switch (_returnVal)
                        {
                            case -200005: // %s doesn't exist.
                                _resultCode = ERROR_FAILOVER_TARGETPATH_NOT_EXIST;
                                _resultMsg = _structTargetDevice.tdPath + " doesn't exist.";

                                return null;
                            // Every other code becomes ERROR_MISC_UNKNOWN, including the
                            // already-executed code that StartTestFailover maps to its own result.
                            default:
                                _resultCode = ERROR_MISC_UNKNOWN;
                                _resultMsg = "Unknown error!";

                                return null;
                        }
                    }

                    _structFailoverInfo.targetDevices.Add(_structTargetDevice);
                }

                _resultCode = 0;
                _resultMsg = "n/a";

                // Cached on _nas for later calls with cacheUsed true, whatever their arguments.
                _nas.FailoverInfo = _structFailoverInfo;

                return _nas.FailoverInfo;
            }
            catch (Exception ex)
            {
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();

                return null;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }

                if (_responseWeb != null)
                {
                    _responseWeb.Close();
                }
            }
        }


        /// <summary>
        /// Reads the replication settings for the listed devices between array and peerArray. For
        /// each TargetDevice in the reply it takes the path and type, the replicated and source
        /// device names, and the schedule's days of month, days of week, hours, minutes and type.
        /// Unlike the failover methods, it does not look for Error elements in the reply.
        /// </summary>
        public override NAS.StructReplicationSettingsInfo GetReplicationSettings(object[] datastoreIPs, CookComputing.XmlRpc.XmlRpcStruct parameters, bool cacheUsed = false, int timeout = DEFAULT_TIMEOUT)
        {
            // check cache
            if (cacheUsed && _nas.ReplicationSettingsInfo != null)
            {
                return _nas.ReplicationSettingsInfo;
            }

            // the return result of Web request as stream
            HttpWebResponse _responseWeb = null;

            // reader over the CGI response
            XmlReader reader = null;

            NAS.StructReplicationSettingsInfo _structReplicationSettingsInfo = new NAS.StructReplicationSettingsInfo();

            try
            {
                // build XML
                StringBuilder _stbXML = new StringBuilder();
                _stbXML.AppendLine("<Request xmlns=\"http://www.zenratec.com/sra/v1\">");
                _stbXML.AppendLine("<DatastoreIPs>");

                foreach (XmlRpcStruct datastoreIP in datastoreIPs)
                {
                    string dsType = (string)datastoreIP["dsType"];
                    string dsIP = (string)datastoreIP["dsIP"];
                    _stbXML.AppendFormat("<DatastoreIP type=\"{0}\">{1}</DatastoreIP>\n", dsType, dsIP);
                }
                _stbXML.AppendLine("</DatastoreIPs>");

                _stbXML.AppendLine("<Parameters>");

                string arrayId = (string)parameters["array"];
                // peerArray is read like array; a missing key gives null, which String.Format
                // writes as an empty PeerArray element.
                string peerArrayId = (string)parameters["peerArray"];
                _stbXML.AppendFormat("<Array>{0}</Array>\n", arrayId);
                _stbXML.AppendFormat("<PeerArray>{0}</PeerArray>\n", peerArrayId);

                _stbXML.AppendLine("<TargetDevices>");
                foreach (XmlRpcStruct targetDevice in (object[])parameters["targetDevices"])
                {
                    string tdPath = (string)targetDevice["tdPath"];
                    // Only the path of each device is sent; the reply supplies the rest.
                    _stbXML.AppendFormat("<TargetDevice path=\"{0}\" />\n", tdPath);
                }
                _stbXML.AppendLine("</TargetDevices>");

                _stbXML.AppendLine("</Parameters>");
                _stbXML.AppendLine("</Request>");

                // run cgi
                _responseWeb = GetResponseByPostXml("/cgi-bin/sra/sraRequest.cgi", "func=getReplicationSettings", _stbXML.ToString(), timeout);

                // checking the response
                if (_responseWeb == null)
                {
                    _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";

                    return null;
                }

                // save response as a file
                Stream resStream = _responseWeb.GetResponseStream();
                string fileNameSave = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\QAgent\\" + DateTime.Now.ToString("HHmmssffff") + "getReplicationSettings.xml";

                // check XML 
                reader = XmlReader.Create(SaveCgiResponse(resStream, fileNameSave));

                // checking the ZENRATEC specific declaration
                if (!reader.ReadToFollowing("QDocRoot"))
                {
                    _resultCode = ERROR_MISC_CGI_RESPONSE_NOT_SPECIFIC;
                    _resultMsg = "Fail to get the ZENRATEC specific response.";

                    return null;
                }

                // checking the authPassed value
                reader.ReadToFollowing("authPassed");

                if (reader.ReadString() != "1")
                {
                    // dispose the webStream
                    _responseWeb.Close();
                    _responseWeb = null;

                    // try to login
                    if ((Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT)) != null)
                    {
                        // call it again.
                        return GetReplicationSettings(datastoreIPs, parameters, false, DEFAULT_TIMEOUT);
                    }
                    else
                    {
                        return null;
                    }
                }

                // Parsing starts at the first TargetDevices element after authPassed.
                reader.ReadToFollowing("TargetDevices");

                XmlReader xrSubtree = reader.ReadSubtree();

                _structReplicationSettingsInfo.targetDevices = new List<NAS.StructTargetDevice>();

                while (xrSubtree.ReadToFollowing("TargetDevice"))
                {

                    NAS.StructTargetDevice _structTargetDevice = new NAS.StructTargetDevice();

                    _structTargetDevice.tdPath = xrSubtree.GetAttribute("path");
                    _structTargetDevice.tdType = xrSubtree.GetAttribute("type");

                    // This search is bounded by the TargetDevices subtree, not by the current
                    // device. If a device has no ReplicationSettings, the reader moves on into the
                    // next device's elements.
                    xrSubtree.ReadToFollowing("ReplicationSettings");

                    XmlReader xrSubtree2 = xrSubtree.ReadSubtree();

                    // A new StructSnapSyncSchedule is created for each device, so devices do not
                    // share settings.
                    _structTargetDevice.rpSets = new NAS.StructSnapSyncSchedule();

                    // The three lookups only move forward, so ReplicatedDevice, SourceDevice and
                    // Schedule must appear in that order. An element that is missing or out of
                    // place is not found, and the lookups after it may miss too.
                    xrSubtree2.ReadToFollowing("ReplicatedDevice");
                    _structTargetDevice.rpSets.rpDevice = xrSubtree2.ReadString();

                    xrSubtree2.ReadToFollowing("SourceDevice");
                    _structTargetDevice.rpSets.srDevice = xrSubtree2.ReadString();

                    xrSubtree2.ReadToFollowing("Schedule");
                    // The schedule values are stored as the raw attribute strings, null when
                    // absent; nothing here parses them into numbers.
                    _structTargetDevice.rpSets.DperM = xrSubtree2.GetAttribute("days_of_month");
                    _structTargetDevice.rpSets.DperW = xrSubtree2.GetAttribute("days_of_week");
                    _structTargetDevice.rpSets.hrs = xrSubtree2.GetAttribute("hours");
                    _structTargetDevice.rpSets.mins = xrSubtree2.GetAttribute("minutes");
                    _structTargetDevice.rpSets.scheduleType = xrSubtree2.GetAttribute("type");

                    _structReplicationSettingsInfo.targetDevices.Add(_structTargetDevice);
                }

                _resultCode = 0;
                _resultMsg = "n/a";

                // Cached on _nas for calls with cacheUsed true.
                _nas.ReplicationSettingsInfo = _structReplicationSettingsInfo;

                return _nas.ReplicationSettingsInfo;
            }
            catch (Exception ex)
            {
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();

                return null;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }

                if (_responseWeb != null)
                {
                    _responseWeb.Close();
                }
            }
        }

        /// <summary>
        /// Finds the network ports on the same slot as the first datastore IP. It asks the device
        /// for all Ethernet IP settings and records each IPConfig's device, slot id, IP type and
        /// IP. It takes the slot of the entry whose IP equals dsIP of datastoreIPs[0] and returns
        /// every entry on that slot.
        /// </summary>
        public override List<NAS.StructEthernetIp> GetCorrespondingDataPorts(object[] datastoreIPs, bool cacheUsed = false, int timeout = DEFAULT_TIMEOUT)
        {
            // check cache
            if (cacheUsed && _nas.CorrespondingDataPortsInfo != null)
            {
                // The cached List instance itself is returned, so a caller that changes it also
                // changes the cache.
                return _nas.CorrespondingDataPortsInfo;
            }

            // the return result of Web request as stream
            HttpWebResponse _responseWeb = null;

            // reader over the CGI response
            XmlReader reader = null;

            List<NAS.StructEthernetIp> _lstCorrespondingDataPortsInfo = new List<NAS.StructEthernetIp>();

            try
            {
                // build XML
                StringBuilder _stbXML = new StringBuilder();
                // AppendLine("") leaves the body as a bare line break; the query string alone
                // selects the action.
                _stbXML.AppendLine("");

                // Uses the system CGI instead of the replication CGI, so no Request document is
                // sent.
                _responseWeb = GetResponseByPostXml("/cgi-bin/sys/sysRequest.cgi", "subfunc=net_setting&action=get_all_eth_ip", _stbXML.ToString(), timeout);

                // checking the response
                if (_responseWeb == null)
                {
                    _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
                    _resultMsg = "null response of request.";

                    return null;
                }

                // save response as a file
                Stream resStream = _responseWeb.GetResponseStream();
                // Unlike the other methods, the name carries no timestamp, so every call uses the
                // same CorPort.xml path under the common application data folder.
                string fileNameSave = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\QAgent\\" + "CorPort" + ".xml";

                // check XML 
                reader = XmlReader.Create(SaveCgiResponse(resStream, fileNameSave));

                // checking the ZENRATEC specific declaration
                if (!reader.ReadToFollowing("QDocRoot"))
                {
                    _resultCode = ERROR_MISC_CGI_RESPONSE_NOT_SPECIFIC;
                    _resultMsg = "Fail to get the ZENRATEC specific response.";

                    return null;
                }

                // checking the authPassed value
                reader.ReadToFollowing("authPassed");

                if (reader.ReadString() != "1")
                {
                    // dispose the webStream
                    _responseWeb.Close();
                    _responseWeb = null;

                    // try to login
                    if ((Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT)) != null)
                    {
                        // call it again.
                        return GetCorrespondingDataPorts(datastoreIPs, false, DEFAULT_TIMEOUT);
                    }
                    else
                    {
                        return null;
                    }
                }

                // The IP list is expected under func and then ownContent; both searches only move
                // forward.
                reader.ReadToFollowing("func");
                reader.ReadToFollowing("ownContent");

                XmlReader xrSubtree = reader.ReadSubtree();

                // Holds every parsed entry before the slot filter is applied.
                List<NAS.StructEthernetIp> _lstMyDsEthernetIp = new List<NAS.StructEthernetIp>();

                // Only the first datastore entry is used. An empty array throws
                // IndexOutOfRangeException, which the catch reports as ERROR_MISC_UNKNOWN.
                string myDataStoreIP = (string)((XmlRpcStruct)datastoreIPs[0])["dsIP"];
                // Stays null if no IPConfig has a matching IP.
                string slotId = null;

                while (xrSubtree.ReadToFollowing("IPConfig"))
                {
                    XmlReader xrSubtree2 = xrSubtree.ReadSubtree();

                    NAS.StructEthernetIp _structEthernetIp = new NAS.StructEthernetIp();

                    // The fields are read in the order ethdev, ethSlotid, IPType, IP, each search
                    // going forward within this IPConfig only.
                    xrSubtree2.ReadToFollowing("ethdev");
                    _structEthernetIp.ethDev = xrSubtree2.ReadString();
                    xrSubtree2.ReadToFollowing("ethSlotid");
                    _structEthernetIp.ethSlotid = xrSubtree2.ReadString();
                    xrSubtree2.ReadToFollowing("IPType");
                    _structEthernetIp.type = xrSubtree2.ReadString();
                    xrSubtree2.ReadToFollowing("IP");
                    _structEthernetIp.ip = xrSubtree2.ReadString();

                    _lstMyDsEthernetIp.Add(_structEthernetIp);

                    // The string comparison is exact, so the reply's IP text must match dsIP
                    // character for character. If several entries match, the last one sets slotId.
                    if (_structEthernetIp.ip == myDataStoreIP)
                    {
                        slotId = _structEthernetIp.ethSlotid;
                    }
                }

                // Example: entries A and B on slot 1 and C on slot 2; if B's IP equals dsIP,
                // slotId is 1 and A and B are returned in reply order. With no match, slotId is
                // null and only entries whose slot id is also null pass, yet the call still
                // reports success.
                foreach (NAS.StructEthernetIp mine in _lstMyDsEthernetIp.ToArray())
                {
                    if (mine.ethSlotid == slotId)
                    {
                        _lstCorrespondingDataPortsInfo.Add(mine);
                    }
                }

                _resultCode = 0;
                _resultMsg = "n/a";

                // Stored on _nas so that calls with cacheUsed true skip the request.
                _nas.CorrespondingDataPortsInfo = _lstCorrespondingDataPortsInfo;

                return _nas.CorrespondingDataPortsInfo;
            }
            catch (Exception ex)
            {
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = ex.ToString();

                return null;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }

                if (_responseWeb != null)
                {
                    _responseWeb.Close();
                }
            }
        }

    }
}
