/*
 * Sends storage replication and snapshot requests to the NAS's CGI endpoints over HTTP and turns
 * the XML replies into result objects. Each method reports its outcome through the shared
 * _resultCode and _resultMsg fields, which callers read whenever a method returns null. The four
 * replication methods share one flow: escape the caller's XML-RPC structs into an XML request,
 * post it to sraRequest.cgi with an operation-specific func value, save the reply to a timestamped
 * file, check QDocRoot and authPassed, and collect one StructReverseDeviceInfo per Device element
 * into a list kept on _nas for later cached calls. When authPassed is not 1, each method logs in
 * again with the stored credentials and calls itself. VssCreateSnapshotTask instead posts form
 * parameters to snapshot.cgi, reads the reply with XmlDocument and, when the NAS answers result 1,
 * waits and retries, counting attempts in the haRetryCount field that persists between calls.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Web;
using System.Xml;
using System.IO;
using System.Threading;
using System.Net.Security;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using log4net;
using CookComputing.XmlRpc;

namespace ZENRATEC.RemoteAPI.Nas
{
  internal partial class NasCgiEsV111:NasCgiTsSmbV420
  {
    /// <summary>
    /// D-Rep Prepare Reverse Replication
    /// </summary>
    /// <param name="datastoreIPs">iSCSI targets information of datastore</param>
    /// <param name="parameters">Parameters</param>
    /// <returns>return List<StructReverseDeviceInfo></returns>


    public override List<NAS.StructReverseDeviceInfo> PrepareReverseReplication(object[] datastoreIPs, XmlRpcStruct parameters, bool cacheUsed = false, int timeout = DEFAULT_TIMEOUT)
    {
      // A cached list is returned only when the caller asks for it and an earlier successful call
      // stored one. In that case no request is sent and _resultCode and _resultMsg keep whatever
      // the previous call left in them.
      if (cacheUsed && _nas.PrepareReverseReplicationInfo != null)
      {
        return _nas.PrepareReverseReplicationInfo;
      }

      // Both are declared outside the try so the finally block can close whichever one was opened,
      // including on the early returns inside the try.
      HttpWebResponse httpResponse = null;
      XmlReader reader = null;
      List<NAS.StructReverseDeviceInfo> resultList = new List<NAS.StructReverseDeviceInfo>();

      try
      {
        // Every value taken from the caller passes through SecurityElement.Escape before it is
        // concatenated, so characters such as <, & or quotes in a name or address cannot break the
        // element structure of the request.
        string reqString = "<Request xmlns=\"http://www.zenratec.com/sra/v1\">" + Environment.NewLine;
        reqString += "<DatastoreIPs>" + Environment.NewLine;

        //Set iSCSI targets of datastore
        foreach (XmlRpcStruct datastoreIP in datastoreIPs)
        {
          // Each entry of datastoreIPs must be an XmlRpcStruct. Any other element type, or a null
          // array, throws and ends in the catch block with ERROR_MISC_UNKNOWN. An empty array
          // yields an empty DatastoreIPs element.
          string dsType = (string)datastoreIP["dsType"];
          string dsIP = (string)datastoreIP["dsIP"];
          // Example: dsType "iSCSI" and dsIP "a&b" produce <DatastoreIP
          // type="iSCSI">a&amp;b</DatastoreIP>.
          reqString += string.Format("<DatastoreIP type=\"{0}\">{1}</DatastoreIP>\n", SecurityElement.Escape(dsType), SecurityElement.Escape(dsIP));
        }
        reqString += "</DatastoreIPs>" + Environment.NewLine;

        reqString += "<Parameters>" + Environment.NewLine;


        //Set other parameters
        string array = (string)parameters["array"];
        // The values are cast to string, so a value of any other type throws InvalidCastException
        // and the call fails through the catch block.
        string peerArray = (string)parameters["peerArray"];
        reqString += string.Format("<Array>{0}</Array>\n", SecurityElement.Escape(array));
        reqString += string.Format("<PeerArray>{0}</PeerArray>\n", SecurityElement.Escape(peerArray));
        reqString += "<Devices>" + Environment.NewLine;

        // devices must be an object[] of XmlRpcStruct, each holding dPath and an rpSets struct.
        // One Device element is written per entry, in input order.
        foreach (XmlRpcStruct device in (object[])parameters["devices"])
        {
          string dPath = (string)device["dPath"];
          reqString += string.Format("<Device path =\"{0}\">" + "\n", SecurityElement.Escape(dPath));

          // rpSets is required for every device. If it is missing, replicationSettings is null and
          // the next lookup throws.
          XmlRpcStruct replicationSettings = (XmlRpcStruct)device["rpSets"];
          reqString += "<ReplicationSettings>" + Environment.NewLine;

          string rpDevice = (string)replicationSettings["rpDevice"];
          string srDevice = (string)replicationSettings["srDevice"];
          reqString += string.Format("<ReplicatedDevice>{0}</ReplicatedDevice>\n", SecurityElement.Escape(rpDevice));
          reqString += string.Format("<SourceDevice>{0}</SourceDevice>\n", SecurityElement.Escape(srDevice));

          string scheduleType = (string)replicationSettings["scheduleType"];
          // The Schedule element is written only when scheduleType is non-null. Otherwise
          // ReplicationSettings carries just the two device names.
          if (scheduleType != null)
          {
            string DperM = (string)replicationSettings["DperM"];
            string DperW = (string)replicationSettings["DperW"];
            string hrs = (string)replicationSettings["hrs"];
            string mins = (string)replicationSettings["mins"];
            // Example: DperM "1", DperW "", hrs "2", mins "30" and scheduleType "daily" give
            // <Schedule days_of_month="1" days_of_week="" hours="2" minutes="30" type="daily" />.
            reqString += string.Format("<Schedule " + "days_of_month=\"{0}\" " + "days_of_week=\"{1}\" " + "hours=\"{2}\" " + "minutes=\"{3}\" " + "type=\"{4}\" " + "/>\n", SecurityElement.Escape(DperM), SecurityElement.Escape(DperW), SecurityElement.Escape(hrs), SecurityElement.Escape(mins), SecurityElement.Escape(scheduleType));
          }
          reqString += "</ReplicationSettings>" + Environment.NewLine;
          reqString += "</Device>" + Environment.NewLine;
        }
        reqString += "</Devices>" + Environment.NewLine;

        reqString += "</Parameters>" + Environment.NewLine;
        reqString += "</Request>" + Environment.NewLine;

        // The func query value selects the operation on the NAS. The other replication methods
        // below differ from this one mainly in this value, their cache field, their response file
        // name and the error codes they accept.
        httpResponse = GetResponseByPostXml("/cgi-bin/sra/sraRequest.cgi", "func=prepareReverseReplication", reqString, timeout);

        // A null response fails the call without touching the cached list.
        if (httpResponse == null)
        {
          _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
          _resultMsg = "null response of request.";
          return null;
        }

        Stream stream = httpResponse.GetResponseStream();

        //Write CGI response to file
        string logPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\QAgent\\" + DateTime.Now.ToString("HHmmssffff") + "prepareReverseReplication.xml";
        // The response file sits under CommonApplicationData\QAgent and is named by time of day
        // only. At 14:03:27.1234 the name is 1403271234prepareReverseReplication.xml. The reader
        // parses what SaveCgiResponse returns.
        reader = XmlReader.Create(SaveCgiResponse(stream, logPath));
        // Without a QDocRoot element, the reply is not in the NAS's own response format, and
        // nothing further is read from it.
        if (!reader.ReadToFollowing("QDocRoot"))
        {
          _resultCode = ERROR_MISC_CGI_RESPONSE_NOT_SPECIFIC;
          _resultMsg = "Fail to get the ZENRATEC specific response.";
          return null;
        }

        // If authPassed is absent, ReadToFollowing leaves the reader at the end of input and
        // ReadString returns an empty string, so that case is handled like a failed login.
        reader.ReadToFollowing("authPassed");
        if (reader.ReadString() != "1")
        {
          // The response is closed and set to null first, so the finally block does not close it a
          // second time. On a successful Login, the whole request is rebuilt and sent again with
          // cacheUsed false and DEFAULT_TIMEOUT rather than the caller's timeout. The recursion
          // has no count: it repeats as long as Login succeeds and authPassed stays other than 1.
          httpResponse.Close();
          httpResponse = null;
          if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT) != null)
          {
            return PrepareReverseReplication(datastoreIPs, parameters, false, DEFAULT_TIMEOUT);
          }
          return null;
        }

        // Prepare Reverse Phase Summary
        reader.ReadToFollowing("Devices");
        // ReadSubtree limits the Device search to the Devices element, so the loop stops at its
        // closing tag.
        XmlReader allDevice = reader.ReadSubtree();
        while (allDevice.ReadToFollowing("Device"))
        {
          int resultCode = 0;
          NAS.StructReverseDeviceInfo s = new NAS.StructReverseDeviceInfo();
          s.dPath = allDevice.GetAttribute("path");
          s.dType = allDevice.GetAttribute("type");
          // ReadString skips any text directly inside Device and stops at the first markup. This
          // moves the reader onto the child element that the check below inspects. A Device with
          // no child element ends on its end tag and is not added to the list.
          allDevice.ReadString();

          if (allDevice.NodeType == XmlNodeType.Element)
          {
            switch (allDevice.Name)
            {
              case "Error":
                // A missing or non-numeric code attribute makes int.Parse throw, and the whole
                // call then fails in the catch block.
                resultCode = int.Parse(allDevice.GetAttribute("code"));
                break;
              case "Success":
                // The text of Success becomes reverseState. resultCode keeps its initial 0 here
                // and for any child with another name.
                s.reverseState = allDevice.ReadString();
                break;
            }

            // Only a code that differs from EVENT_SUCCESSFUL takes the branches below.
            if (resultCode != EVENT_SUCCESSFUL)
            {
              // Code -603601 does not fail the call. The device is kept with reverseState set to
              // "1".
              if (resultCode == -603601)
              {
                s.reverseState = "1";
              }
              else if (resultCode == ERROR_FAILOVER_TARGETPATH_NOT_EXIST)
              {
                // Any other error code ends the call with null. Devices gathered so far are
                // dropped, and the cached list keeps its previous value.
                _resultCode = ERROR_FAILOVER_TARGETPATH_NOT_EXIST;
                _resultMsg = s.dPath + " doesn't exist.";
                return null;
              }
              else
              {
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "Unknown error!";
                return null;
              }
            }
            resultList.Add(s);
          }
        }

        // This point is reached only when every Device passed. An empty Devices element gives an
        // empty list and still counts as success.
        _resultCode = EVENT_SUCCESSFUL;
        _resultMsg = "n/a";
        // The cache field and the return value are the same list object, so a caller that changes
        // the returned list also changes what later cached calls return.
        _nas.PrepareReverseReplicationInfo = resultList;
        return _nas.PrepareReverseReplicationInfo;
      }
      catch (Exception ex)
      {
        // Any exception, such as a bad cast of the input, an XML parse error or an int.Parse
        // failure, is reported as ERROR_MISC_UNKNOWN with the full exception text.
        _resultCode = ERROR_MISC_UNKNOWN;
        _resultMsg = ex.ToString();
        return null;
      }
      finally
      {
        // This runs on every exit, including the early returns and after a recursive retry has
        // returned.
        if (reader != null)
        {
          reader.Close();
        }

        if (httpResponse != null)
        {
          httpResponse.Close();
        }
      }
    }

    /// <summary>
    /// D-Rep Prepare Restore Replication
    /// </summary>
    /// <param name="datastoreIPs">iSCSI targets information of datastore</param>
    /// <param name="parameters">Parameters</param>
    /// <returns>return List<StructReverseDeviceInfo></returns>
    public override List<NAS.StructReverseDeviceInfo> PrepareRestoreReplication(object[] datastoreIPs, XmlRpcStruct parameters, bool cacheUsed = false, int timeout = DEFAULT_TIMEOUT)
    {
      // The flow matches PrepareReverseReplication, including the accepted code -603601. This
      // method posts func=prepareRestoreReplication, caches its list in
      // PrepareRestoreReplicationInfo and names its response file prepareRestoreReplication.xml.
      if (cacheUsed && _nas.PrepareRestoreReplicationInfo != null)
      {
        return _nas.PrepareRestoreReplicationInfo;
      }

      HttpWebResponse httpResponse = null;
      XmlReader reader = null;
      List<NAS.StructReverseDeviceInfo> resultList = new List<NAS.StructReverseDeviceInfo>();

      try
      {
        string reqString = "<Request xmlns=\"http://www.zenratec.com/sra/v1\">" + Environment.NewLine;
        reqString += "<DatastoreIPs>" + Environment.NewLine;

        //Set iSCSI targets of datastore
        foreach (XmlRpcStruct datastoreIP in datastoreIPs)
        {
          // As above, a non-XmlRpcStruct entry or a null datastoreIPs throws and is reported
          // through the catch block.
          string dsType = (string)datastoreIP["dsType"];
          string dsIP = (string)datastoreIP["dsIP"];
          reqString += string.Format("<DatastoreIP type=\"{0}\">{1}</DatastoreIP>\n", SecurityElement.Escape(dsType), SecurityElement.Escape(dsIP));
        }
        reqString += "</DatastoreIPs>" + Environment.NewLine;

        reqString += "<Parameters>" + Environment.NewLine;


        //Set other parameters
        string array = (string)parameters["array"];
        string peerArray = (string)parameters["peerArray"];
        reqString += string.Format("<Array>{0}</Array>\n", SecurityElement.Escape(array));
        reqString += string.Format("<PeerArray>{0}</PeerArray>\n", SecurityElement.Escape(peerArray));
        reqString += "<Devices>" + Environment.NewLine;

        // One Device element is written per entry of devices, and each must carry an rpSets
        // struct.
        foreach (XmlRpcStruct device in (object[])parameters["devices"])
        {
          string dPath = (string)device["dPath"];
          reqString += string.Format("<Device path =\"{0}\">" + "\n", SecurityElement.Escape(dPath));

          XmlRpcStruct replicationSettings = (XmlRpcStruct)device["rpSets"];
          reqString += "<ReplicationSettings>" + Environment.NewLine;

          string rpDevice = (string)replicationSettings["rpDevice"];
          string srDevice = (string)replicationSettings["srDevice"];
          reqString += string.Format("<ReplicatedDevice>{0}</ReplicatedDevice>\n", SecurityElement.Escape(rpDevice));
          reqString += string.Format("<SourceDevice>{0}</SourceDevice>\n", SecurityElement.Escape(srDevice));

          string scheduleType = (string)replicationSettings["scheduleType"];
          // Schedule attributes are written only when scheduleType is non-null.
          if (scheduleType != null)
          {
            string DperM = (string)replicationSettings["DperM"];
            string DperW = (string)replicationSettings["DperW"];
            string hrs = (string)replicationSettings["hrs"];
            string mins = (string)replicationSettings["mins"];
            reqString += string.Format("<Schedule " + "days_of_month=\"{0}\" " + "days_of_week=\"{1}\" " + "hours=\"{2}\" " + "minutes=\"{3}\" " + "type=\"{4}\" " + "/>\n", SecurityElement.Escape(DperM), SecurityElement.Escape(DperW), SecurityElement.Escape(hrs), SecurityElement.Escape(mins), SecurityElement.Escape(scheduleType));
          }
          reqString += "</ReplicationSettings>" + Environment.NewLine;
          reqString += "</Device>" + Environment.NewLine;
        }
        reqString += "</Devices>" + Environment.NewLine;

        reqString += "</Parameters>" + Environment.NewLine;
        reqString += "</Request>" + Environment.NewLine;

        // Only this func value distinguishes the request from the one sent by
        // PrepareReverseReplication, since the body is built the same way.
        httpResponse = GetResponseByPostXml("/cgi-bin/sra/sraRequest.cgi", "func=prepareRestoreReplication", reqString, timeout);

        if (httpResponse == null)
        {
          _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
          _resultMsg = "null response of request.";
          return null;
        }

        Stream stream = httpResponse.GetResponseStream();

        //Write CGI response to file
        string logPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\QAgent\\" + DateTime.Now.ToString("HHmmssffff") + "prepareRestoreReplication.xml";
        // The file name uses the time of day followed by prepareRestoreReplication.xml.
        reader = XmlReader.Create(SaveCgiResponse(stream, logPath));
        if (!reader.ReadToFollowing("QDocRoot"))
        {
          _resultCode = ERROR_MISC_CGI_RESPONSE_NOT_SPECIFIC;
          _resultMsg = "Fail to get the ZENRATEC specific response.";
          return null;
        }

        reader.ReadToFollowing("authPassed");
        // A missing or non-1 authPassed triggers a fresh Login and a recursive call with cacheUsed
        // false and DEFAULT_TIMEOUT.
        if (reader.ReadString() != "1")
        {
          httpResponse.Close();
          httpResponse = null;
          if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT) != null)
          {
            return PrepareRestoreReplication(datastoreIPs, parameters, false, DEFAULT_TIMEOUT);
          }
          return null;
        }

        reader.ReadToFollowing("Devices");
        XmlReader allDevice = reader.ReadSubtree();
        while (allDevice.ReadToFollowing("Device"))
        {
          int resultCode = 0;
          NAS.StructReverseDeviceInfo s = new NAS.StructReverseDeviceInfo();
          s.dPath = allDevice.GetAttribute("path");
          s.dType = allDevice.GetAttribute("type");
          // This moves the reader onto the Error or Success child. A Device without a child
          // element is skipped.
          allDevice.ReadString();

          if (allDevice.NodeType == XmlNodeType.Element)
          {
            switch (allDevice.Name)
            {
              case "Error":
                resultCode = int.Parse(allDevice.GetAttribute("code"));
                break;
              case "Success":
                s.reverseState = allDevice.ReadString();
                break;
            }

            if (resultCode != EVENT_SUCCESSFUL)
            {
              // As in PrepareReverseReplication, -603601 keeps the device with reverseState "1"
              // instead of failing.
              if (resultCode == -603601)
              {
                s.reverseState = "1";
              }
              else if (resultCode == ERROR_FAILOVER_TARGETPATH_NOT_EXIST)
              {
                _resultCode = ERROR_FAILOVER_TARGETPATH_NOT_EXIST;
                _resultMsg = s.dPath + " doesn't exist.";
                return null;
              }
              else
              {
                // Unrecognised codes return null and leave PrepareRestoreReplicationInfo
                // unchanged.
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "Unknown error!";
                return null;
              }
            }
            resultList.Add(s);
          }
        }

        _resultCode = EVENT_SUCCESSFUL;
        _resultMsg = "n/a";
        // The stored list and the returned list are the same object.
        _nas.PrepareRestoreReplicationInfo = resultList;
        return _nas.PrepareRestoreReplicationInfo;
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

        if (httpResponse != null)
        {
          httpResponse.Close();
        }
      }
    }

    /// <summary>
    /// D-Rep Reverse Replication
    /// </summary>
    /// <param name="datastoreIPs">iSCSI targets information of datastore</param>
    /// <param name="parameters">Parameters</param>
    /// <returns>return List<StructReverseDeviceInfo></returns>
    public override List<NAS.StructReverseDeviceInfo> ReverseReplication(object[] datastoreIPs, XmlRpcStruct parameters, bool cacheUsed = false, int timeout = DEFAULT_TIMEOUT)
    {
      // The flow matches the two methods above, with func=reverseReplication, the
      // ReverseReplicationInfo cache and the reverseReplication.xml response file. It accepts one
      // more error code than they do: ERROR_FAILOVER_SNAPSYNC_JOB_ENABLE, which gets its own
      // message.
      if (cacheUsed && _nas.ReverseReplicationInfo != null)
      {
        return _nas.ReverseReplicationInfo;
      }

      HttpWebResponse httpResponse = null;
      XmlReader reader = null;
      List<NAS.StructReverseDeviceInfo> resultList = new List<NAS.StructReverseDeviceInfo>();

      try
      {
        string reqString = "<Request xmlns=\"http://www.zenratec.com/sra/v1\">" + Environment.NewLine;
        reqString += "<DatastoreIPs>" + Environment.NewLine;

        //Set iSCSI targets of datastore
        foreach (XmlRpcStruct datastoreIP in datastoreIPs)
        {
          // Each datastore entry needs dsType and dsIP string values.
          string dsType = (string)datastoreIP["dsType"];
          string dsIP = (string)datastoreIP["dsIP"];
          reqString += string.Format("<DatastoreIP type=\"{0}\">{1}</DatastoreIP>\n", SecurityElement.Escape(dsType), SecurityElement.Escape(dsIP));
        }
        reqString += "</DatastoreIPs>" + Environment.NewLine;

        reqString += "<Parameters>" + Environment.NewLine;


        //Set other parameters
        string array = (string)parameters["array"];
        string peerArray = (string)parameters["peerArray"];
        reqString += string.Format("<Array>{0}</Array>\n", SecurityElement.Escape(array));
        reqString += string.Format("<PeerArray>{0}</PeerArray>\n", SecurityElement.Escape(peerArray));
        reqString += "<Devices>" + Environment.NewLine;

        foreach (XmlRpcStruct device in (object[])parameters["devices"])
        {
          string dPath = (string)device["dPath"];
          reqString += string.Format("<Device path =\"{0}\">" + "\n", SecurityElement.Escape(dPath));

          XmlRpcStruct replicationSettings = (XmlRpcStruct)device["rpSets"];
          reqString += "<ReplicationSettings>" + Environment.NewLine;

          string rpDevice = (string)replicationSettings["rpDevice"];
          string srDevice = (string)replicationSettings["srDevice"];
          reqString += string.Format("<ReplicatedDevice>{0}</ReplicatedDevice>\n", SecurityElement.Escape(rpDevice));
          reqString += string.Format("<SourceDevice>{0}</SourceDevice>\n", SecurityElement.Escape(srDevice));

          string scheduleType = (string)replicationSettings["scheduleType"];
          // Schedule is optional per device and depends only on scheduleType being non-null.
          if (scheduleType != null)
          {
            string DperM = (string)replicationSettings["DperM"];
            string DperW = (string)replicationSettings["DperW"];
            string hrs = (string)replicationSettings["hrs"];
            string mins = (string)replicationSettings["mins"];
            reqString += string.Format("<Schedule " + "days_of_month=\"{0}\" " + "days_of_week=\"{1}\" " + "hours=\"{2}\" " + "minutes=\"{3}\" " + "type=\"{4}\" " + "/>\n", SecurityElement.Escape(DperM), SecurityElement.Escape(DperW), SecurityElement.Escape(hrs), SecurityElement.Escape(mins), SecurityElement.Escape(scheduleType));
          }
          reqString += "</ReplicationSettings>" + Environment.NewLine;
          reqString += "</Device>" + Environment.NewLine;
        }
        reqString += "</Devices>" + Environment.NewLine;

        reqString += "</Parameters>" + Environment.NewLine;
        reqString += "</Request>" + Environment.NewLine;

        // The body is identical to the preparation requests; the func value tells the NAS to carry
        // out the reversal.
        httpResponse = GetResponseByPostXml("/cgi-bin/sra/sraRequest.cgi", "func=reverseReplication", reqString, timeout);

        if (httpResponse == null)
        {
          _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
          _resultMsg = "null response of request.";
          return null;
        }

        Stream stream = httpResponse.GetResponseStream();

        //Write CGI response to file
        string logPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\QAgent\\" + DateTime.Now.ToString("HHmmssffff") + "reverseReplication.xml";
        // The reply is saved as a time-of-day-stamped reverseReplication.xml under
        // CommonApplicationData\QAgent before parsing.
        reader = XmlReader.Create(SaveCgiResponse(stream, logPath));
        if (!reader.ReadToFollowing("QDocRoot"))
        {
          _resultCode = ERROR_MISC_CGI_RESPONSE_NOT_SPECIFIC;
          _resultMsg = "Fail to get the ZENRATEC specific response.";
          return null;
        }

        reader.ReadToFollowing("authPassed");
        // On a failed authentication, the response is released, then Login and a recursive retry
        // follow.
        if (reader.ReadString() != "1")
        {
          httpResponse.Close();
          httpResponse = null;
          if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT) != null)
          {
            return ReverseReplication(datastoreIPs, parameters, false, DEFAULT_TIMEOUT);
          }
          return null;
        }

        reader.ReadToFollowing("Devices");
        XmlReader allDevice = reader.ReadSubtree();
        while (allDevice.ReadToFollowing("Device"))
        {
          int resultCode = 0;
          NAS.StructReverseDeviceInfo s = new NAS.StructReverseDeviceInfo();
          s.dPath = allDevice.GetAttribute("path");
          s.dType = allDevice.GetAttribute("type");
          // ReadString advances to the child element that decides the device's outcome.
          allDevice.ReadString();

          if (allDevice.NodeType == XmlNodeType.Element)
          {
            switch (allDevice.Name)
            {
              case "Error":
                resultCode = int.Parse(allDevice.GetAttribute("code"));
                break;
              case "Success":
                s.reverseState = allDevice.ReadString();
                break;
            }

            if (resultCode != EVENT_SUCCESSFUL)
            {
              // -603601 is accepted here too, with reverseState forced to "1".
              if (resultCode == -603601)
              {
                s.reverseState = "1";
              }
              else if (resultCode == ERROR_FAILOVER_SNAPSYNC_JOB_ENABLE)
              {
                // This code stops the call with its own result code and a fixed message, rather
                // than the generic unknown error.
                _resultCode = ERROR_FAILOVER_SNAPSYNC_JOB_ENABLE;
                _resultMsg = "snapsync job is enable";
                return null;
              }
              else if (resultCode == ERROR_FAILOVER_TARGETPATH_NOT_EXIST)
              {
                // For a missing target path, the message names the device path read from the
                // response.
                _resultCode = ERROR_FAILOVER_TARGETPATH_NOT_EXIST;
                _resultMsg = s.dPath + " doesn't exist.";
                return null;
              }
              else
              {
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "Unknown error!";
                return null;
              }
            }
            resultList.Add(s);
          }
        }

        _resultCode = EVENT_SUCCESSFUL;
        _resultMsg = "n/a";
        // ReverseReplicationInfo is replaced only on full success, so a failed call leaves the
        // last good list cached.
        _nas.ReverseReplicationInfo = resultList;
        return _nas.ReverseReplicationInfo;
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

        if (httpResponse != null)
        {
          httpResponse.Close();
        }
      }
    }

    /// <summary>
    /// D-Rep Restore Replication
    /// </summary>
    /// <param name="datastoreIPs">iSCSI targets information of datastore</param>
    /// <param name="parameters">Parameters</param>
    /// <returns>return List<StructReverseDeviceInfo></returns>
    public override List<NAS.StructReverseDeviceInfo> RestoreReplication(object[] datastoreIPs, XmlRpcStruct parameters, bool cacheUsed = false, int timeout = DEFAULT_TIMEOUT)
    {
      // The flow matches the methods above with func=RestoreReplication, the
      // RestoreReplicationInfo cache and restoreReplication.xml. The one error code that is
      // accepted without failing is -603701, not -603601.
      if (cacheUsed && _nas.RestoreReplicationInfo != null)
      {
        return _nas.RestoreReplicationInfo;
      }

      HttpWebResponse httpResponse = null;
      XmlReader reader = null;
      List<NAS.StructReverseDeviceInfo> resultList = new List<NAS.StructReverseDeviceInfo>();

      try
      {
        string reqString = "<Request xmlns=\"http://www.zenratec.com/sra/v1\">" + Environment.NewLine;
        reqString += "<DatastoreIPs>" + Environment.NewLine;

        //Set iSCSI targets of datastore
        foreach (XmlRpcStruct datastoreIP in datastoreIPs)
        {
          string dsType = (string)datastoreIP["dsType"];
          string dsIP = (string)datastoreIP["dsIP"];
          reqString += string.Format("<DatastoreIP type=\"{0}\">{1}</DatastoreIP>\n", SecurityElement.Escape(dsType), SecurityElement.Escape(dsIP));
        }
        reqString += "</DatastoreIPs>" + Environment.NewLine;

        reqString += "<Parameters>" + Environment.NewLine;


        //Set other parameters
        string array = (string)parameters["array"];
        string peerArray = (string)parameters["peerArray"];
        reqString += string.Format("<Array>{0}</Array>\n", SecurityElement.Escape(array));
        reqString += string.Format("<PeerArray>{0}</PeerArray>\n", SecurityElement.Escape(peerArray));
        reqString += "<Devices>" + Environment.NewLine;

        // Each device entry contributes one Device element with its ReplicationSettings.
        foreach (XmlRpcStruct device in (object[])parameters["devices"])
        {
          string dPath = (string)device["dPath"];
          reqString += string.Format("<Device path =\"{0}\">" + "\n", SecurityElement.Escape(dPath));

          XmlRpcStruct replicationSettings = (XmlRpcStruct)device["rpSets"];
          reqString += "<ReplicationSettings>" + Environment.NewLine;

          string rpDevice = (string)replicationSettings["rpDevice"];
          string srDevice = (string)replicationSettings["srDevice"];
          reqString += string.Format("<ReplicatedDevice>{0}</ReplicatedDevice>\n", SecurityElement.Escape(rpDevice));
          reqString += string.Format("<SourceDevice>{0}</SourceDevice>\n", SecurityElement.Escape(srDevice));

          string scheduleType = (string)replicationSettings["scheduleType"];
          if (scheduleType != null)
          {
            string DperM = (string)replicationSettings["DperM"];
            string DperW = (string)replicationSettings["DperW"];
            string hrs = (string)replicationSettings["hrs"];
            string mins = (string)replicationSettings["mins"];
            reqString += string.Format("<Schedule " + "days_of_month=\"{0}\" " + "days_of_week=\"{1}\" " + "hours=\"{2}\" " + "minutes=\"{3}\" " + "type=\"{4}\" " + "/>\n", SecurityElement.Escape(DperM), SecurityElement.Escape(DperW), SecurityElement.Escape(hrs), SecurityElement.Escape(mins), SecurityElement.Escape(scheduleType));
          }
          reqString += "</ReplicationSettings>" + Environment.NewLine;
          reqString += "</Device>" + Environment.NewLine;
        }
        reqString += "</Devices>" + Environment.NewLine;

        reqString += "</Parameters>" + Environment.NewLine;
        reqString += "</Request>" + Environment.NewLine;

        // The func value here begins with an upper-case R, unlike the other three operations, and
        // is sent exactly as written.
        httpResponse = GetResponseByPostXml("/cgi-bin/sra/sraRequest.cgi", "func=RestoreReplication", reqString, timeout);

        if (httpResponse == null)
        {
          _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
          _resultMsg = "null response of request.";
          return null;
        }

        Stream stream = httpResponse.GetResponseStream();

        //Write CGI response to file
        string logPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\QAgent\\" + DateTime.Now.ToString("HHmmssffff") + "restoreReplication.xml";
        reader = XmlReader.Create(SaveCgiResponse(stream, logPath));
        if (!reader.ReadToFollowing("QDocRoot"))
        {
          _resultCode = ERROR_MISC_CGI_RESPONSE_NOT_SPECIFIC;
          _resultMsg = "Fail to get the ZENRATEC specific response.";
          return null;
        }

        reader.ReadToFollowing("authPassed");
        // A missing or non-1 authPassed triggers a fresh Login and a recursive retry.
        if (reader.ReadString() != "1")
        {
          httpResponse.Close();
          httpResponse = null;
          if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT) != null)
          {
            return RestoreReplication(datastoreIPs, parameters, false, DEFAULT_TIMEOUT);
          }
          return null;
        }

        reader.ReadToFollowing("Devices");
        XmlReader allDevice = reader.ReadSubtree();
        while (allDevice.ReadToFollowing("Device"))
        {
          int resultCode = 0;
          NAS.StructReverseDeviceInfo s = new NAS.StructReverseDeviceInfo();
          s.dPath = allDevice.GetAttribute("path");
          s.dType = allDevice.GetAttribute("type");
          // ReadString positions the reader on the Error or Success child. A Device without one is
          // not added to the list.
          allDevice.ReadString();

          if (allDevice.NodeType == XmlNodeType.Element)
          {
            switch (allDevice.Name)
            {
              case "Error":
                resultCode = int.Parse(allDevice.GetAttribute("code"));
                break;
              case "Success":
                s.reverseState = allDevice.ReadString();
                break;
            }

            if (resultCode != EVENT_SUCCESSFUL)
            {
              // Only -603701 is tolerated in this method: the device is kept with reverseState
              // "1".
              if (resultCode == -603701)
              {
                s.reverseState = "1";
              }
              else if (resultCode == ERROR_FAILOVER_TARGETPATH_NOT_EXIST)
              {
                _resultCode = ERROR_FAILOVER_TARGETPATH_NOT_EXIST;
                _resultMsg = s.dPath + " doesn't exist.";
                return null;
              }
              else
              {
                // Any code other than the tolerated one or a missing target path returns null with
                // ERROR_MISC_UNKNOWN.
                _resultCode = ERROR_MISC_UNKNOWN;
                _resultMsg = "Unknown error!";
                return null;
              }
            }
            resultList.Add(s);
          }
        }

        _resultCode = EVENT_SUCCESSFUL;
        _resultMsg = "n/a";
        // The cached list is updated only after every Device has been checked.
        _nas.RestoreReplicationInfo = resultList;
        return _nas.RestoreReplicationInfo;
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

        if (httpResponse != null)
        {
          httpResponse.Close();
        }
      }
    }

    /// <summary>
    /// Create vss snapshot
    /// </summary>
    /// <param name="vssID">vss id</param>
    /// <param name="lunNaa">the naa of the iSCSI LUN</param>
    /// <param name="timeout">timeout seconds about request</param>
    /// <returns>StructSnapshotTask</returns>
    public override NAS.StructSnapshotTask VssCreateSnapshotTask(string vssID, string lunNaa, int timeout = DEFAULT_TIMEOUT)
    {
      // This method has no cache. Progress lines go to the console, and the log is written only
      // when an exception occurs.
      Console.WriteLine(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " VssCreateSnapshotTask begin.....");

      HttpWebResponse httpResponse = null;
      XmlDocument xmlDoc = new XmlDocument();
      // With XmlResolver set to null, loading the reply does not fetch external resources such as
      // DTDs.
      xmlDoc.XmlResolver = null;
      NAS.StructSnapshotTask s = new NAS.StructSnapshotTask();

      try
      {
        string reqString = "";
        // Both values are URL-encoded into the form parameters, and the body stays empty.
        string parameters = string.Format("func=vss_create_snapshot&vssID={0}&LUNNAA={1}",
            HttpUtility.UrlEncode(vssID), HttpUtility.UrlEncode(lunNaa));
        httpResponse = GetResponseByPost("/cgi-bin/disk/snapshot.cgi", parameters, reqString, timeout);
        Console.WriteLine(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " Get CGI response");


        if (httpResponse == null)
        {
          _resultCode = ERROR_MISC_CGI_NULL_RESPONSE;
          _resultMsg = "null response of request.";
          return null;
        }

        // The whole reply is loaded into memory. Fields are then read as direct children of the
        // document element.
        xmlDoc.Load(httpResponse.GetResponseStream());
        XmlNode rootNode = xmlDoc.DocumentElement;

        // A missing authPassed node or an empty one throws NullReferenceException, which the catch
        // block reports as ERROR_MISC_UNKNOWN.
        string authpass = rootNode.SelectSingleNode("authPassed").FirstChild.Value;
        if (authpass != "1")
        {
          httpResponse.Close();
          httpResponse = null;
          // After a successful Login, the call repeats with DEFAULT_TIMEOUT. haRetryCount is not
          // reset on this path.
          if (Login(_nas.LoginInfo.username, _nas.LoginInfo.password, null, DEFAULT_TIMEOUT) != null)
          {
            return VssCreateSnapshotTask(vssID, lunNaa, DEFAULT_TIMEOUT);
          }
          return null;
        }

        string resultcode = rootNode.SelectSingleNode("result").FirstChild.Value;
        if (resultcode != "0")
        {
          // Result "1" is retried while haRetryCount is below 10, with a 10 second sleep each time
          // and the caller's timeout. Trace: attempts run with counts 0 through 9 and each
          // retries, and the attempt at count 10 reports the error. That makes 11 requests and
          // about 100 seconds of sleeping at most.
          if (resultcode == "1" && haRetryCount < 10)
          {
            httpResponse.Close();
            httpResponse = null;
            Thread.Sleep(10000);
            haRetryCount++;
            return VssCreateSnapshotTask(vssID, lunNaa, timeout);
          }
          else
          {
            // The count is reset before reporting, so the next call starts with a full set of
            // retries. The NAS's message text becomes _resultMsg.
            haRetryCount = 0;
            string message = rootNode.SelectSingleNode("message").FirstChild.Value;
            _resultCode = ERROR_ISCSI_CREATE_SNAPSHOT;
            _resultMsg = message;
            return null;
          }
        }

        // The count is reset on success too. task_id must be present, or the lookup throws and the
        // call fails in the catch block.
        haRetryCount = 0;
        s.taskID = rootNode.SelectSingleNode("task_id").FirstChild.Value;
        _resultCode = 0;
        _resultMsg = "n/a";

      }
      catch (Exception ex)
      {
        _log.Error("VssCreateSnapshot Error: " + ex.ToString());
        _resultCode = ERROR_MISC_UNKNOWN;
        _resultMsg = ex.ToString();
        return null;
      }
      finally
      {
        // The response is closed here on every exit path that did not already close it before a
        // recursive call.
        if (httpResponse != null)
          httpResponse.Close();
      }

      // s is returned only after a success. Every failure path returns null instead.
      return s;
    }
  }
}
