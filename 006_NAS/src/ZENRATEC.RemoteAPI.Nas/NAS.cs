/*
 * Turns XML documents read through XmlReader into typed records for a storage system, such as
 * network interfaces, iSCSI targets, pools, volumes, LUNs, disks and RAID groups, and keeps them
 * in a per-instance cache. The NAS class holds one public property per kind of result, and
 * ClearCache uses reflection to reset all of them to null except ConnectionInfo and LoginInfo.
 * Most nested classes parse in their constructor: they walk an element subtree, switch on element
 * names, fill properties with private setters, and usually close the reader so the caller's reader
 * moves past that element. Some parsers nest and then adjust their results: StructNetwork links
 * IPv6 interfaces to IPv4 ones, and StructPoolInfo builds PoolRaidInfo rows whose levels
 * CorrectPoolRaidLevel can later overwrite from RaidInfo records. The remaining classes are plain
 * field holders filled elsewhere.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;

namespace ZENRATEC.RemoteAPI.Nas
{
    public class NAS
    {
        /// <summary>
        /// Targets paired with their connected hosts and LUN identifiers. ClearCache resets it to
        /// null along with the other properties.
        /// </summary>
        public List<StructTargetWithLunIDListSummary> TargetListWithLunIDList { get; set; }

        /// <summary>
        /// Groups one target summary with its connected hosts and the identifiers of the LUNs
        /// mapped to it. Only the target starts filled; both lists stay null until something
        /// assigns them.
        /// </summary>
        public class StructTargetWithLunIDListSummary
        {
            public StructTargetSummary target = new StructTargetSummary();
            public List<StructIscsiConnectHost> ConnectedHostList = null;
            public List<string> lunIDList = null;
        }

        /// <summary>
        /// This is a field, not a property, so ClearCache's reflection loop never touches it: it
        /// keeps its contents across cache clears and starts as an empty list rather than null.
        /// </summary>
        public List<StructLunType> lunTypeInfoList = new List<StructLunType>();

        /// <summary>
        /// Starts with every cached property null, because ClearCache runs here.
        /// </summary>
        public NAS()
        {
            ClearCache();
        }

        /// <summary>
        /// Drops every cached result so the next query must fetch it again, while keeping how to
        /// reach and log in to the device. GetProperties returns only public properties, so public
        /// fields such as lunTypeInfoList are not reset.
        /// </summary>
        public void ClearCache()
        {
            foreach (PropertyInfo property in GetType().GetProperties())
            {
                // ConnectionInfo and LoginInfo are the two properties kept. The match is by exact,
                // case-sensitive name, so renaming either property would make it get cleared too.
                if (!property.Name.Equals("ConnectionInfo") && !property.Name.Equals("LoginInfo"))
                {
                    // Every property here has a reference type, so setting null is valid. A
                    // value-type property added later would get its default value when set to null
                    // this way.
                    property.SetValue(this, null, null);
                }
            }
            TargetListWithLunIDList = null;
        }

        /// <summary>
        /// Any bonding string other than exactly "STANDALONE", including an empty one, counts as
        /// bonded (1). The 0 result matches BONDING_TYPE.STANDALONE, which SetTrunkPortStatus
        /// compares against.
        /// </summary>
        private static int BondingTypeStrToInt(string bondingType)
        {
            return bondingType.Equals("STANDALONE") ? 0 : 1;
        }

        public StructNetwork NetworkInfo { get; set; }
        public StructFeatureSet FeatureSet { get; set; }
        public StructConnectionInfo ConnectionInfo { get; set; }
        public StructLoginInfo LoginInfo { get; set; }
        public StructBasicInfo BasicInfo { get; set; }
        public StructSystemInfo SystemInfo { get; set; }
        public StructModelLimit ModelLimit { get; set; }
        public StructCacheVolInfo CacheVolInfo { get; set; }
        public StructIscsiPortalInfo IscsiPortalInfo { get; set; }
        public Dictionary<int, StructTargetInfo> TargetInfo { get; set; }
        public List<StructTargetSummary> TargetList { get; set; }
        public IList<StructPoolInfo> PoolList { get; set; }
        public Dictionary<string, StructPoolInfoV2> PoolInfo { get; set; }
        public Dictionary<int, StructVolSummary> VolsInfo { get; set; }
        public StructSharesInfo ShareInfo { get; set; }
        public List<StructPoolVolumeInfo> PoolVolumeList { get; set; }
        public List<StructLunInfo> LunList { get; set; }
        public StructNetInfo NetInfo { get; set; }
        public StructFreeCapacityAlertInfo FreeCapacityAlertInfo { get; set; }
        public StructLunInfo LunInfo { get; set; }
        public StructNasPorts NasPorts { get; set; }
        public StructServiceBindingInfo ServiceBindingInfo { get; set; }
        public StructCreateTarget CreateTargetResult { get; set; }
        public StructMapLuntoTarget MapLuntoTargetResult { get; set; }
        public StructCreateLun CreateLunResult { get; set; }
        public StructCreateVolume CreateVolumeResult { get; set; }
        public List<StructHostInfo> HostList { get; set; }
        public StructIscsiAllInfo IscsiAllInfo { get; set; }
        public StructEnclosureInfo EnclosureInfo { get; set; }
        public StructDiskHealth DiskHealth { get; set; }
        public StructDriveInfo DriveInfo { get; set; }
        public StructRegisterAgent RegisterAgent { get; set; }
        public StructUnregisterAgent UnregisterAgent { get; set; }
        public StructTakeSnapshot TakeSnapshot { get; set; }
        public StructPeerArraysInfo PeerArraysInfo { get; set; }
        public StructReplicatedDevicesInfo ReplicatedDevicesInfo { get; set; }
        public StructSyncOnceInfo SyncOnceInfo { get; set; }
        public StructSyncStatusInfo SyncStatusInfo { get; set; }
        public StructStartTestFailoverInfo StartTestFailoverInfo { get; set; }
        public StructStopTestFailoverInfo StopTestFailoverInfo { get; set; }
        public StructFailoverInfo FailoverInfo { get; set; }
        public StructReplicationSettingsInfo ReplicationSettingsInfo { get; set; }
        public List<StructEthernetIp> CorrespondingDataPortsInfo { get; set; }
        public List<StructReverseDeviceInfo> PrepareReverseReplicationInfo { get; set; }
        public List<StructReverseDeviceInfo> ReverseReplicationInfo { get; set; }
        public List<StructReverseDeviceInfo> PrepareRestoreReplicationInfo { get; set; }
        public List<StructReverseDeviceInfo> RestoreReplicationInfo { get; set; }
        public StructSnapshot SnapshotInfo { get; set; }
        public StructLunType LunTypeInfo { get; set; }

        /// <summary>
        /// One IPv4 network interface, read from an IPInfo element. TrunkPortStatus and PortType
        /// keep public setters so StructNetwork can change them after parsing.
        /// </summary>
        public class StructIpV4Interface
        {
            public int Id { get; private set; }
            public int SlotId { get; private set; }
            public string Name { get; private set; }
            public string Alias { get; private set; }
            public string Member { get; private set; }
            public int BondingType { get; private set; }
            public string PortType { get; set; }
            public string IpAddress { get; private set; }
            public bool IsFixedIp { get; private set; }
            public string Status { get; private set; }
            public string MacAddress { get; private set; }
            public int TrunkPortStatus { get; set; }
            public string Netmask { get; private set; }

            /// <summary>
            /// Reads child elements in any order until the subtree ends. Fields whose elements are
            /// missing keep the defaults set below, or null and 0.
            /// </summary>
            public StructIpV4Interface(XmlReader reader)
            {
                // A SlotId of -1 marks an interface whose XML gave no slot. StructNetwork only
                // links an IPv6 entry to an IPv4 one when their SlotIds are equal, so two entries
                // that both lack a slot still match each other.
                SlotId = -1;
                Alias = "";
                // PortType defaults to "2" and is replaced by the raw isManagePort text when that
                // element is present.
                PortType = "2";

                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }

                    // ReadString leaves the reader on the element's end tag, so the next Read in
                    // the loop moves on to the following node without skipping a sibling.
                    switch (reader.Name)
                    {
                        case "interfaceId":
                            Id = int.Parse(reader.ReadString());
                            break;
                        case "interfaceSlotid":
                            SlotId = int.Parse(reader.ReadString());
                            break;
                        case "interfaceName":
                            Name = reader.ReadString();
                            break;
                        case "interfaceName_alias":
                            Alias = reader.ReadString();
                            break;
                        case "isManagePort":
                            PortType = reader.ReadString();
                            break;
                        case "interfaceMember":
                            Member = reader.ReadString();
                            break;
                        case "bondingType":
                            // The bonding mode becomes 0 for STANDALONE and 1 for anything else.
                            // SetTrunkPortStatus uses it to decide whether member NICs are
                            // checked.
                            BondingType = BondingTypeStrToInt(reader.ReadString());
                            break;
                        case "IPType":
                            // Only the exact text "static" marks a fixed address. Any other value,
                            // such as "dhcp", leaves IsFixedIp false.
                            IsFixedIp = reader.ReadString().Equals("static");
                            break;
                        case "IP":
                            // The address comes split across child elements, so a subtree reader
                            // is passed to ParseIp. ParseIp closes it, which puts this reader on
                            // the IP end tag before the loop continues.
                            IpAddress = ParseIp(reader.ReadSubtree());
                            break;
                        case "status":
                            Status = reader.ReadString();
                            break;
                        case "macAddress":
                            MacAddress = reader.ReadString();
                            break;
                        case "netmask":
                            // The netmask uses the same four-part layout as the address, so it is
                            // joined the same way.
                            Netmask = ParseIp(reader.ReadSubtree());
                            break;
                    }

                }
                // Closing a subtree reader moves its parent reader to the end of this IPInfo
                // element, so the caller's loop resumes after it.
                reader.Close();

                // Status must be present and numeric here, or int.Parse throws and the interface
                // is not built. This raw number is only a first value: ParseIpV4 replaces it
                // through SetTrunkPortStatus whenever the document also carries per-NIC status.
                TrunkPortStatus = int.Parse(Status);
            }

            /// <summary>
            /// Builds a dotted address from the IP1 to IP4 children, placed by name rather than by
            /// document order. string.Join writes missing parts as empty strings: with IP1=10,
            /// IP2=0, IP4=7 and no IP3, the result is "10.0..7".
            /// </summary>
            private string ParseIp(XmlReader reader)
            {
                string[] IPs = new string[4];
                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }

                    switch (reader.Name)
                    {
                        case "IP1":
                            IPs[0] = reader.ReadString();
                            break;
                        case "IP2":
                            IPs[1] = reader.ReadString();
                            break;
                        case "IP3":
                            IPs[2] = reader.ReadString();
                            break;
                        case "IP4":
                            IPs[3] = reader.ReadString();
                            break;
                    }
                }
                reader.Close();
                // Always yields exactly three dots, even when every part is missing ("...").
                return string.Join(".", IPs);
            }

            /// <summary>
            /// Sets the link state to 1 (up) or 0 (down). A standalone port follows its own Status.
            /// A bonded port is up only if every member NIC is up, where Member lists NIC indexes
            /// into the status list, separated by commas.
            /// </summary>
            public void SetTrunkPortStatus(List<string> nicStatusStrList)
            {
                int up = 1;
                int down = 0;
                // For a standalone port the NIC list is ignored. The status "1" means up and every
                // other value means down.
                if (BondingType == (int)BONDING_TYPE.STANDALONE)
                {
                    TrunkPortStatus = Status.Equals("1") ? up : down;
                    return;
                }

                // Converts the raw "1"/other strings into booleans, keeping their order. A NIC's
                // position in this list is the number used in Member.
                List<bool> nicStatusList = new List<bool>();
                foreach (string status in nicStatusStrList)
                {
                    bool s = (status.Equals("1")) ? true : false;
                    nicStatusList.Add(s);
                }

                // Worked example: Member "0,2" with statuses ["1","0","1"] checks index 0 (up) and
                // index 2 (up), so the result is 1. Member "0,1" hits index 1 (down) and returns 0
                // at once. Each index must parse as an integer and lie inside the list, or this
                // throws.
                string[] nics = Member.Split(',');
                foreach (string nic in nics)
                {
                    if (!nicStatusList[int.Parse(nic)])
                    {
                        TrunkPortStatus = down;
                        return;
                    }
                }
                // Reached only when no member NIC was down, which includes the case where every
                // listed member is up.
                TrunkPortStatus = up;
            }
        }

        /// <summary>
        /// One IPv6 address entry, read from an ipv6Info element. It does not know its IPv4
        /// interface; StructNetwork sets Id afterwards by matching slot and adapter name.
        /// </summary>
        public class StructIpV6Interface
        {
            /// <summary>
            /// Stays 0 unless StructNetwork finds an IPv4 interface with the same slot and a Name
            /// or Alias equal to AdapterIndex, and then copies that interface's Id.
            /// </summary>
            public int Id { get; set; }
            public string AdapterIndex { get; private set; }
            public int SlotId { get; private set; }
            public string IpAddress { get; private set; }
            public bool IsFixedIp { get; private set; }
            public int PrefixLength { get; private set; }
            public bool Enabled { get; set; }

            public StructIpV6Interface(XmlReader reader)
            {
                // Uses the same -1 "no slot" marker as StructIpV4Interface, so the two can be
                // compared in StructNetwork.
                SlotId = -1;
                // Enabled defaults to true so that, without an enable element, only the global
                // ipv6Enable flag applied in ParseIpV6 decides the final value.
                Enabled = true;
                PrefixLength = 0;

                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }
                    switch (reader.Name)
                    {
                        case "ipv6AdapterIndex":
                            AdapterIndex = reader.ReadString();
                            break;
                        case "ipv6Autoconfig":
                            // The meaning is reversed: autoconfig "0" means the address is fixed,
                            // and any other value means it is assigned automatically.
                            IsFixedIp = reader.ReadString().Equals("0");
                            break;
                        case "ipv6Address":
                            IpAddress = reader.ReadString();
                            break;
                        case "interfaceSlotid":
                            SlotId = int.Parse(reader.ReadString());
                            break;
                        case "ipv6PrefixLength":
                            int value;
                            // An empty or non-numeric prefix length becomes 0 instead of throwing,
                            // unlike the slot, which must parse.
                            PrefixLength = int.TryParse(reader.ReadString(), out value) ? value : 0;
                            break;
                        case "enable":
                            // Only "1" keeps the entry enabled. Any other value present disables
                            // it, and ParseIpV6 can disable it further.
                            Enabled = reader.ReadString().Equals("1");
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Network configuration split into IPv4 and IPv6 interface lists. Either list stays null
        /// when the document has no matching section.
        /// </summary>
        public class StructNetwork
        {
            public List<StructIpV4Interface> IpV4Interfaces { get; private set; }
            public List<StructIpV6Interface> IpV6Interfaces { get; private set; }

            /// <summary>
            /// Scans each func element, reads its name, and dispatches the following ownContent
            /// subtree to the IPv4 or IPv6 parser. Once the whole document is read, it links IPv6
            /// entries to IPv4 interfaces. The linking waits until the end because the two sections
            /// can appear in either order.
            /// </summary>
            public StructNetwork(XmlReader reader)
            {
                // Sections with other names are skipped, because their ownContent is never read as
                // a subtree and the next ReadToFollowing simply moves past it.
                while (reader.ReadToFollowing("func"))
                {
                    // The name has to be read before ownContent, because ReadToFollowing only
                    // moves forward. This relies on name coming before ownContent inside each func
                    // element.
                    reader.ReadToFollowing("name");
                    string name = reader.ReadString();
                    reader.ReadToFollowing("ownContent");
                    switch (name)
                    {
                        case "TCP/IP":
                            // A fresh list is made for each matching section, so if a second
                            // TCP/IP section appears it replaces the interfaces from the first.
                            IpV4Interfaces = new List<StructIpV4Interface>();
                            ParseIpV4(reader.ReadSubtree());
                            break;
                        case "IPV6":
                            IpV6Interfaces = new List<StructIpV6Interface>();
                            ParseIpV6(reader.ReadSubtree());
                            break;
                    }
                }
                reader.Close();

                // The null-coalescing empty lists let a document with only one of the two sections
                // pass through without errors. IPv6 entries that find no match keep Id 0.
                foreach (StructIpV6Interface ipv6 in IpV6Interfaces ?? new List<StructIpV6Interface>())
                {
                    foreach (StructIpV4Interface ipv4 in IpV4Interfaces ?? new List<StructIpV4Interface>())
                    {
                        // SlotId is compared first. Two interfaces that both lack a slot (-1)
                        // count as being in the same slot.
                        if (!ipv6.SlotId.Equals(ipv4.SlotId))
                        {
                            continue;
                        }
                        // The IPv6 adapter name can match either the IPv4 interface's own name or
                        // its alias. The first IPv4 interface that matches wins and the inner loop
                        // stops.
                        if (!(ipv6.AdapterIndex.Equals(ipv4.Name) || ipv6.AdapterIndex.Equals(ipv4.Alias)))
                        {
                            continue;
                        }
                        ipv6.Id = ipv4.Id;
                        break;
                    }
                }
            }

            /// <summary>
            /// Collects the IPInfo interfaces and, from AllNetStatus, a list of per-NIC status
            /// strings in document order. Then it recomputes each interface's trunk status from
            /// that list. The list only means something as a whole, so the recomputing waits until
            /// the full section has been read.
            /// </summary>
            private void ParseIpV4(XmlReader reader)
            {
                List<string> nicStatusStrList = new List<string>();
                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }
                    switch (reader.Name)
                    {
                        case "IPInfo":
                            IpV4Interfaces.Add(new StructIpV4Interface(reader.ReadSubtree()));
                            break;
                        case "AllNetStatus":
                            // A separate subtree reader walks the eth children without moving the
                            // outer reader past other IPInfo elements.
                            XmlReader newreader = reader.ReadSubtree();
                            // The first Read lands on AllNetStatus itself and the second on its
                            // first child, so the while check sees the first eth element.
                            newreader.Read();
                            newreader.Read();

                            // Collects consecutive children whose names start with "eth" and stops
                            // at the first node that does not. Their order sets the NIC index: the
                            // first eth value is index 0 in SetTrunkPortStatus.
                            while (newreader.Name.StartsWith("eth"))
                            {
                                // ReadString leaves the reader on the end tag and Read then moves
                                // to the next sibling. If the reader stops on a node whose name
                                // does not start with "eth", the loop ends.
                                nicStatusStrList.Add(newreader.ReadString());
                                newreader.Read();
                            }
                            break;
                    }
                }

                // Without any per-NIC status, interfaces keep the raw Status number set in their
                // constructor instead of a computed up/down value.
                if (nicStatusStrList.Count != 0)
                {
                    foreach (StructIpV4Interface ni in IpV4Interfaces)
                    {
                        ni.SetTrunkPortStatus(nicStatusStrList);
                    }
                }
            }

            /// <summary>
            /// Adds every ipv6Info entry and then applies the global ipv6Enable flag to all of
            /// them.
            /// </summary>
            private void ParseIpV6(XmlReader reader)
            {
                // If ipv6Enable is missing, this stays false and every IPv6 entry ends up
                // disabled.
                bool IsIPv6Enabled = false;

                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }
                    switch (reader.Name)
                    {
                        case "ipv6Info":
                            IpV6Interfaces.Add(new StructIpV6Interface(reader.ReadSubtree()));
                            break;
                        case "ipv6Enable":
                            IsIPv6Enabled = reader.ReadString().Equals("1");
                            break;
                    }
                }

                // The flag is applied after the loop, so it works whether ipv6Enable comes before
                // or after the entries. An entry stays enabled only if both its own flag and the
                // global flag are set.
                foreach (StructIpV6Interface ni in IpV6Interfaces)
                {
                    ni.Enabled &= IsIPv6Enabled;
                }
            }
        }

        /// <summary>
        /// Capability values, one integer field each. These hold counts or flags whose meaning is
        /// set by the code that fills them.
        /// </summary>
        public class StructFeatureSet
        {
            public int hal;
            public int lvm;
            public int fileBasedIscsiLun;
            public int blockBasedIscsiLun;
            public int storagePool;
            public int maxStoragePool;
            public int maxIscsiLun;
            public int maxVolume;
            public int alua;
            public int dedupLun;
            public int compressLun;
            public int adminGroupAllow;
            public int ipv6ForSnapshotAgent;
            public int isSupportQoS;
        }

        /// <summary>
        /// Where the device is reached: protocol, server and port. ClearCache keeps it.
        /// </summary>
        public class StructConnectionInfo
        {
            public NasCGI.CONNECTION_TYPE protocolType;
            public string server;
            public int port;
        }

        /// <summary>
        /// Account and session for the device. ClearCache keeps it, so a cached session survives a
        /// cache clear.
        /// </summary>
        public class StructLoginInfo
        {
            public string username;
            public string password;
            public string isAdmin;
            public string sessionID = "";
        }

        public class StructBasicInfo
        {
            public string modelName;
            public string internalModelName;
            public bool IsStorageV2;
            public string fwVersion;
            public string hostname;
            public bool isZfs;

            public string suid = "";
        }

        public class StructController
        {
            public string ctlName;
            public string ctlSerialNumber;
            public string controllerId;
        }

        /// <summary>
        /// System description, including a list of controllers. The controller count is in
        /// nodeCount, which is set separately from the list.
        /// </summary>
        public class StructSystemInfo
        {
            public string fwType = "";
            public string fwBuild = "";
            public string digest = "";
            public string internalModelName;
            public string modelName;
            public bool isStorageV2;
            public string fwVersion;
            public string sharePathPrefix;
            public string hostName;
            public string serialNumber;
            public int nodeCount;
            public bool isZfs;
            public List<StructController> controllers;
        }

        /// <summary>
        /// One initiator connected to a target: its address and IQN. The empty constructor lets
        /// callers build one without XML.
        /// </summary>
        public class StructIscsiConnectHost
        {
            public string Ip { get; set; }
            public string Iqn { get; set; }

            public StructIscsiConnectHost()
            { }

            /// <summary>
            /// Reads initiatorIQN and IP from one initiatorConnInfo subtree. Either can stay null
            /// if its element is missing.
            /// </summary>
            public StructIscsiConnectHost(XmlReader reader)
            {
                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }
                    switch (reader.Name)
                    {
                        case "initiatorIQN":
                            Iqn = reader.ReadString();
                            break;
                        case "IP":
                            Ip = reader.ReadString();
                            break;
                    }
                }
                // Closing the subtree puts the caller's reader at the end of this
                // initiatorConnInfo, so its ReadToFollowing finds the next sibling.
                reader.Close();
            }
        }

        /// <summary>
        /// Named values for a target's status number, from -1 (offline) to 1 (connected).
        /// </summary>
        public enum targetStatus : int
        {
            offline = -1,
            online = 0,
            connected = 1
        }

        /// <summary>
        /// Summary of one target, with its IQN for each controller side and the current active
        /// flags. acl starts empty rather than null.
        /// </summary>
        public class StructTargetSummary
        {
            public int targetIndex = 0;
            public string targetName;
            public string targetIqn;
            public string targetIqn_scb;
            public string targetAlias;
            public int targetStatus = 0;
            public int activeSCA = 0;
            public int activeSCB = 0;
            public string targetOwner;
            public List<string> acl = new List<string>();
        }

        /// <summary>
        /// One iSCSI target with its connected hosts and allowed initiators. The optional host list
        /// decides where the initiator IQNs come from: the target's own ACL, or host records
        /// referred to by index.
        /// </summary>
        public class StructTargetInfo
        {
            public int Index { get; private set; }
            public int Status { get; private set; }
            public string Name { get; private set; }
            public string Iqn { get; private set; }
            public string ScbIqn { get; private set; }
            public string Alias { get; private set; }
            public int InitiatorCount { get; private set; }
            public List<string> InitiatorIqnList { get; private set; }
            public List<StructIscsiConnectHost> ConnectedHostList { get; private set; }

            /// <summary>
            /// If hostList is null, initiators come from targetACL and targetHostList is ignored.
            /// If hostList is given, the reverse holds. In both cases InitiatorCount is the count
            /// element the device reports, not the size of InitiatorIqnList.
            /// </summary>
            public StructTargetInfo(XmlReader reader, List<StructHostInfo> hostList = null)
            {
                ConnectedHostList = new List<StructIscsiConnectHost>();
                InitiatorIqnList = new List<string>();
                // ScbIqn starts empty so the check after the loop can tell whether targetIQN_scb
                // was given.
                ScbIqn = "";

                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }
                    switch (reader.Name)
                    {
                        case "targetIndex":
                            Index = int.Parse(reader.ReadString());
                            break;
                        case "targetName":
                            Name = reader.ReadString();
                            break;
                        case "targetIQN":
                            Iqn = reader.ReadString();
                            break;
                        case "targetIQN_scb":
                            ScbIqn = reader.ReadString();
                            break;
                        case "targetAlias":
                            Alias = reader.ReadString();
                            break;
                        case "targetStatus":
                            Status = int.Parse(reader.ReadString());
                            break;
                        case "initiatorConnList":
                            using (XmlReader initiatorConnInfoReader = reader.ReadSubtree())
                            {
                                // Each initiatorConnInfo becomes one connected host. The inner
                                // constructor closes its subtree, which moves this reader to the
                                // end of that element so the next one can be found.
                                while (initiatorConnInfoReader.ReadToFollowing("initiatorConnInfo"))
                                {
                                    ConnectedHostList.Add(new StructIscsiConnectHost(initiatorConnInfoReader.ReadSubtree()));
                                }
                            }
                            break;
                        case "targetACL":
                            // With a host list the ACL is not read here. Its subtree is left for
                            // the main loop to step through, and its child names match none of the
                            // cases, except that any IQN elements are ignored too.
                            if (hostList != null) break;
                            using (XmlReader targetInitListReader = reader.ReadSubtree())
                            {
                                // targetInitListCnt must be present and numeric before the
                                // entries, or int.Parse throws.
                                targetInitListReader.ReadToFollowing("targetInitListCnt");
                                InitiatorCount = int.Parse(targetInitListReader.ReadString());
                                // Takes one initiatorIQN from each targetInitInfo, in document
                                // order.
                                while (targetInitListReader.ReadToFollowing("targetInitInfo"))
                                {
                                    targetInitListReader.ReadToFollowing("initiatorIQN");
                                    InitiatorIqnList.Add(targetInitListReader.ReadString());
                                }
                            }
                            break;
                        case "targetHostList":
                            // Without a host list there is nothing to resolve host indexes
                            // against, so this section is skipped.
                            if (hostList == null) break;
                            List<int> hostIndexList = new List<int>();
                            using (XmlReader targetHostListReader = reader.ReadSubtree())
                            {
                                targetHostListReader.ReadToFollowing("targetHostListCnt");
                                // As with the ACL, the count element must come first and parse as
                                // an integer.
                                InitiatorCount = int.Parse(targetHostListReader.ReadString());
                                while (targetHostListReader.ReadToFollowing("targetHostInfo"))
                                {
                                    targetHostListReader.ReadToFollowing("hostIndex");
                                    hostIndexList.Add(int.Parse(targetHostListReader.ReadString()));
                                }
                            }
                            // IQNs are added in hostList order, not in the order the indexes
                            // appeared. A host that owns several IQNs adds all of them, and
                            // hostList entries whose hostId is not listed add nothing.
                            foreach (var s in hostList)
                            {
                                if (hostIndexList.Contains(s.hostId))
                                {
                                    foreach (var iqn in s.iqns)
                                    {
                                        InitiatorIqnList.Add(iqn);
                                    }
                                }
                            }
                            break;
                    }
                }
                reader.Close();
                // Falls back to the primary IQN when no second-controller IQN was given. For
                // example, a target with only targetIQN "iqn.x" ends up with ScbIqn "iqn.x" as
                // well.
                if (ScbIqn.Length == 0)
                {
                    ScbIqn = Iqn;
                }
            }
        }

        /// <summary>
        /// The result of creating a target: its new index.
        /// </summary>
        public class StructCreateTarget
        {
            public int targetIndex;
        }

        public class StructCreateVolume
        {
            public int volNo;
        }

        public class StructMapLuntoTarget
        {
            public int lunNumber;
        }

        public class StructCreateLun
        {
            public int lunIndex;
        }

        /// <summary>
        /// One storage pool with capacity, usage and RAID members. RaidLevel and RaidStatus are
        /// string lists kept index-aligned with RaidInfoList.
        /// </summary>
        public class StructPoolInfo
        {
            public string Id { get; private set; }
            public int Status { get; private set; }
            public string Capacity { get; private set; }
            public string FreeSize { get; private set; }

            public string Owner { get; private set; }
            public string Name { get; private set; }
            public string Threshold { get; private set; }
            public string Used { get; private set; }
            public string Uuid { get; private set; }
            public List<string> RaidLevel { get; private set; }
            public List<string> RaidStatus { get; private set; }
            public List<PoolRaidInfo> RaidInfoList { get; private set; }

            /// <summary>
            /// Reads the pool fields in any order. Capacity-style values stay strings, and "--"
            /// becomes "0".
            /// </summary>
            public StructPoolInfo(XmlReader reader)
            {
                // "none" is the owner when pool_owner is absent.
                Owner = "none";

                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }

                    switch (reader.Name)
                    {
                        case "poolID":
                            Id = reader.ReadString();
                            Name = Id;
                            // The pattern has no anchors, so any run of lowercase letters followed
                            // by digits anywhere in the Id counts. "md0" and "Pool1" (through
                            // "ool1") are shown as they are, while "3" becomes "Storage Pool 3".
                            var regex = new Regex(@"[a-z]+[0-9]+");
                            var matches = regex.Matches(Id);
                            Name = ((matches.Count > 0) ? "" : "Storage Pool ") + Id;
                            break;
                        // Rebuilds all three RAID lists from scratch, so a second Pool_Raid_Info
                        // element would replace the rows of the first.
                        case "Pool_Raid_Info":
                            var raidInfoReader = reader.ReadSubtree();
                            RaidInfoList = new List<PoolRaidInfo>();
                            RaidLevel = new List<string>();
                            RaidStatus = new List<string>();

                            // Each row becomes one PoolRaidInfo. Its level and member status are
                            // also stored as strings at the same index, which CorrectPoolRaidLevel
                            // relies on.
                            while (raidInfoReader.ReadToFollowing("row"))
                            {
                                var poolRaid = new PoolRaidInfo(raidInfoReader.ReadSubtree());
                                RaidLevel.Add(poolRaid.RaidLevel.ToString());
                                RaidStatus.Add(poolRaid.MemberStatus.ToString());
                                RaidInfoList.Add(poolRaid);
                            }
                            break;
                        case "pool_status":
                            Status = int.Parse(reader.ReadString());
                            break;
                        case "capacity_bytes":
                            Capacity = reader.ReadString();
                            // "--" becomes "0" so the capacity can be treated as a number later.
                            // For example, an offline pool reporting "--" gets capacity "0".
                            Capacity = Capacity.Equals("--") ? "0" : Capacity;
                            break;
                        case "freesize_bytes":
                            FreeSize = reader.ReadString();
                            FreeSize = FreeSize.Equals("--") ? "0" : FreeSize;
                            break;
                        case "pool_threshold":
                            // Strips trailing spaces and percent signs so only the number text is
                            // left.
                            Threshold = reader.ReadString().TrimEnd(new[] { ' ', '%' });  //e.g 80 %
                            break;
                        case "pool_used":
                            Used = reader.ReadString().TrimEnd(new[] { ' ', '%' });  //e.g 22 %
                            break;
                        case "pool_owner":
                            Owner = reader.ReadString();
                            break;
                        // Both poolIndex and pool_uuid feed Uuid, and whichever appears later in
                        // the document wins.
                        case "poolIndex":
                        case "pool_uuid":
                            Uuid = reader.ReadString();
                            break;
                    }

                }

                // Without either identifier element, the Uuid falls back to the pool Id so it is
                // never left null when poolID was given.
                if (Uuid == null) Uuid = Id;

                // Closing the subtree moves the caller's reader past this pool element.
                reader.Close();
            }

            /// <summary>
            /// Replaces each pool member's RAID level with the level from the RaidInfo whose RaidId
            /// equals the member's MemberId. Levels there are already converted to numbers by
            /// TranslateRaidLevel, for example "raidz2" becomes 6. It requires Pool_Raid_Info to
            /// have been parsed, because RaidInfoList is null otherwise.
            /// </summary>
            public void CorrectPoolRaidLevel(IList<RaidInfo> raidList)
            {
                // Uses an index so the typed row and the string at the same position in RaidLevel
                // change together.
                for (int i = 0; i < RaidInfoList.Count; ++i)
                {
                    int raidId = RaidInfoList[i].MemberId;
                    foreach (RaidInfo raid in raidList)
                    {
                        if (raid.RaidId != raidId)
                        {
                            continue;
                        }
                        // Members with no matching RaidInfo keep the level read from the pool XML.
                        // The first match ends the search.
                        RaidInfoList[i].RaidLevel = raid.RaidLevel;
                        RaidLevel[i] = raid.RaidLevel.ToString();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Overall status levels from 0 (Unknow, spelled as in the code) to 3 (Error).
        /// </summary>
        public enum NAS_STATUS
        {
            Unknow = 0,
            OK = 1,
            Warning = 2,
            Error = 3
        }

        /// <summary>
        /// Only standalone is named. Every other bonding mode is stored as 1 by
        /// BondingTypeStrToInt.
        /// </summary>
        public enum BONDING_TYPE
        {
            STANDALONE = 0
        }

        /// <summary>
        /// StructLunInfo treats a LUN status of 2 as mapped, whatever bMap says.
        /// </summary>
        public enum LUN_STATUS
        {
            mapped = 2
        }

        /// <summary>
        /// Disk health levels 0 to 3. StructDiskHealth stores them as plain integers.
        /// </summary>
        public enum HD_HEALTH
        {
            UNKNOWN,
            GOOD,
            WARNING,
            FAILURE
        }

        public class StructPoolInfoV2
        {
            public string poolID;
            public int poolStatus;
            public string lunMetaReserveRatio;
            public string poolCapacity;
            public string poolFreesize;
            public string poolOwner;
        }

        public class StructCacheVolInfo
        {
            public bool ssdcache_enable;
        }

        /// <summary>
        /// Size and count limits. Sizes are kept as strings and counts as integers.
        /// </summary>
        public class StructModelLimit
        {
            public int maxDiskNumPerRaid5;
            public int maxRaidPerPool;
            public int maxPoolNum;
            public string maxPoolSize;
            public int maxVolNum;
            public string maxVolSize;
            public string minVolSize;
            public int cacheVolSupport;
            public string maxCacheVolSize;
            public string minCacheVolSize;
            public int fileBasedSupport;
            public bool isSnapshotSupport;
            public bool isSambaA4Support;
            public bool isFlexibleVolumeSupport;
        }

        public class StructVolInfo
        {
            public int volNo;
            public string volName;
            public string volPath;
            public string volSize;
        }

        public class StructIscsiPortalInfo
        {
            public bool bServiceEnable;
            public int servicePort;
            public bool bISNSEnable;
            public string ISNSIP;
            public string targetIQNPrefix;
            public string targetIQNPostfix;
            public List<StructVolInfo> volList;
        }

        /// <summary>
        /// One volume as the device reports it. OpReserveRowReader holds an independent copy of the
        /// op_reserve_row element for later parsing.
        /// </summary>
        public class StructVolSummary
        {
            public int Id { get; private set; }
            public string Label { get; private set; }
            public string Capacity { get; private set; }
            public string FreeSize { get; private set; }
            public string RealSizeKb { get; private set; }
            public int Status { get; private set; }
            public bool EncryptedFs { get; private set; }
            public bool EncryptedFsActive { get; private set; }
            public string MountPath { get; private set; }
            public int Type { get; private set; }
            public bool IsThin { get; private set; }
            public string Unclean { get; private set; }
            public string PoolId { get; private set; }
            public string CifsEnable { get; private set; }
            public string NfsEnable { get; private set; }
            public string AfpEnable { get; private set; }
            public string FtpEnable { get; private set; }
            public string Used { get; private set; }
            public string Threshold { get; private set; }
            public bool IsLegacy { get; private set; }
            /// <summary>
            /// Starts empty in the XML constructor and is never read from XML, so it stays empty
            /// unless set from outside.
            /// </summary>
            public string RaidStatus { get; set; }

            /// <summary>
            /// A separate reader over a copy of the element's XML. It stays usable after the source
            /// reader has moved on, and it must be read or disposed by whoever takes it.
            /// </summary>
            public XmlReader OpReserveRowReader { get; private set; }

            /// <summary>
            /// Builds an empty placeholder with Id -1 and blank strings, for use when there is no
            /// XML.
            /// </summary>
            public StructVolSummary()
            {
                Id = -1;
                Label = "";
                Capacity = "";
                FreeSize = "";
                RealSizeKb = "";
                Status = 0;
                EncryptedFs = false;
                EncryptedFsActive = false;
                MountPath = "";
                Type = 0;
                Unclean = "no";
                PoolId = "";
                CifsEnable = "";
                NfsEnable = "";
                AfpEnable = "";
                FtpEnable = "";
            }

            /// <summary>
            /// Reads volume fields in any order. Used and Threshold stay null when their elements
            /// are missing. An unknown volume_type makes the whole constructor throw.
            /// </summary>
            public StructVolSummary(XmlReader reader)
            {
                Unclean = "no";
                IsLegacy = false;
                IsThin = false;
                RaidStatus = "";
                OpReserveRowReader = null;
                CifsEnable = "";
                NfsEnable = "";
                AfpEnable = "";
                FtpEnable = "";
                // Id -1 marks a volume whose vol_no was not given.
                Id = -1;
                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }

                    switch (reader.Name)
                    {
                        case "vol_no":
                            Id = int.Parse(reader.ReadString());
                            break;
                        case "vol_label":
                            Label = reader.ReadString();
                            break;
                        case "capacity_bytes":
                            Capacity = reader.ReadString();
                            break;
                        case "freesize_bytes":
                            FreeSize = reader.ReadString();
                            break;
                        case "used_percent":
                            Used = reader.ReadString().TrimEnd(new[] { ' ', '%' });
                            break;
                        case "vol_status":
                            Status = int.Parse(reader.ReadString());
                            break;
                        case "encryptfs_bool":
                            EncryptedFs = (reader.ReadString() == "1");
                            break;
                        case "encryptfs_active_bool":
                            // Depends on element order: encryptfs_bool must come first. If it
                            // comes after, EncryptedFs is still false here and EncryptedFsActive
                            // ends up false. Encryption counts as active when the flag is set and
                            // this field is "0".
                            EncryptedFsActive = (EncryptedFs && reader.ReadString() == "0");
                            break;
                        case "vol_mount_path":
                            MountPath = reader.ReadString();
                            break;
                        case "volume_type":
                            // Volume types "1" and "6" both become 1, and "3" stays 3. For
                            // example, "6" is stored as 1.
                            Type = ParseVolumeType(reader.ReadString());
                            break;
                        case "unclean":
                            Unclean = reader.ReadString();
                            break;
                        case "lv_type":
                            IsLegacy = reader.ReadString().Equals("legacy_thick");
                            break;
                        case "poolID":
                            PoolId = reader.ReadString();
                            break;
                        case "thin_volume":
                            // Case-insensitive: "YES" and "Yes" both set IsThin.
                            IsThin = (reader.ReadString().ToLower() == "yes");
                            break;
                        case "realsize_kb":
                            RealSizeKb = reader.ReadString();
                            break;
                        case "op_reserve_row":
                            using (XmlReader opReserveReader = reader.ReadSubtree())
                            {
                                // Moves onto the op_reserve_row element itself so ReadOuterXml
                                // copies the element with its tags, not just its children.
                                opReserveReader.Read();
                                // The copy is parsed from a string, so later reads on the main
                                // reader do not affect it. The subtree reader is disposed by the
                                // using block, which moves the main reader past this element.
                                OpReserveRowReader = XmlReader.Create(new StringReader(opReserveReader.ReadOuterXml()));
                            }
                            break;
                        case "lv_threshold":
                            Threshold = reader.ReadString().TrimEnd(new[] { ' ', '%' });  //e.g 80 %
                            break;
                        case "cifs_enable":
                            CifsEnable = reader.ReadString();
                            break;
                        case "nfs_enable":
                            NfsEnable = reader.ReadString();
                            break;
                        case "afp_enable":
                            AfpEnable = reader.ReadString();
                            break;
                        case "ftp_enable":
                            FtpEnable = reader.ReadString();
                            break;
                    }
                }
            }

            /// <summary>
            /// Maps the device's volume type code onto the two codes kept here.
            /// </summary>
            private int ParseVolumeType(string type)
            {
                switch (type)
                {
                    case "1":
                    case "6":
                        return 1;
                    case "3":
                        return 3;
                    default:
                        // Any other code, including an empty string, stops the volume from being
                        // parsed at all.
                        throw new System.Exception("Unknown Volume Type: " + type);
                }
            }
        }

        public class StructShareSummary
        {
            public string shareName;
            public int hidden;
            public int encrypted;
            public int selectVolume;
        }

        public class StructSharesInfo
        {
            public int supportAcl;
            public List<StructShareSummary> shareList;
            public List<StructShareVolumeInfo> volumeList;
        }

        public class StructShareVolumeInfo
        {
            public int volumeNo;
            public string volName;
            public int folderCounter;
        }

        public class StructPoolVolumeInfo
        {
            public int volNo;
            public string volLabel;
            public int volumeType;
        }

        public class StructShareAclInfo
        {
            public string access;
            public string allowIps;
            public string permission;
            public string squashOption;
            public string anonymousUser;
            public string anonymousGroup;
        }

        /// <summary>
        /// One LUN, with its pool, its volume, the targets it is mapped to, and its FC initiator
        /// access list.
        /// </summary>
        public class StructLunInfo
        {
            public int Index { get; private set; }
            public string Name { get; private set; }
            public string Path { get; private set; }
            public string VolumeFree { get; private set; }
            public string Capacity { get; private set; }
            public int Status { get; private set; }
            public bool IsThinProvision { get; private set; }
            public int Type { get; private set; }
            public string Naa { get; private set; }

            public string LocatedPool { get; private set; }
            public int VolumeIndex { get; private set; }

            /// <summary>
            /// Holds the last target index seen in LUNTargetList, or -1 if none. MappedTargetList
            /// has all of them.
            /// </summary>
            public int MappedTargetIndex { get; private set; }

            public string PoolId { get; private set; }
            public string VolumeSize { get; set; }
            /// <summary>
            /// Index-aligned with IsLunEnabledList when each target entry has one LUNEnable. Both
            /// stay null when LUNTargetList is absent.
            /// </summary>
            public List<int> MappedTargetList { get; private set; }
            public List<bool> IsLunEnabledList { get; private set; }
            /// <summary>
            /// A value from 0 to 1. It defaults to 1.0, meaning complete, when the device gives no
            /// percentage.
            /// </summary>
            public double Progress { get; private set; }
            public bool EncryptionEnabled { get; private set; }
            public bool IsLocked { get; private set; }
            public string BlockSize { get; private set; }
            public int Owner { get; private set; }
            public bool IsMapped { get; private set; }
            public List<string> FcAcl { get; private set; }

            /// <summary>
            /// Reads LUN fields in any order. After the loop, a status of mapped forces IsMapped to
            /// true.
            /// </summary>
            public StructLunInfo(XmlReader reader)
            {
                MappedTargetIndex = -1;
                PoolId = "";
                LocatedPool = "";
                VolumeSize = "";
                // Progress stays 1.0 unless LUNOPPercent is present.
                Progress = 1.0;
                EncryptionEnabled = false;
                IsLocked = false;
                Path = "";
                Owner = -1;
                IsMapped = false;

                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }

                    switch (reader.Name)
                    {
                        case "LUNIndex":
                            Index = int.Parse(reader.ReadString());
                            break;
                        case "LUNName":
                            Name = reader.ReadString();
                            break;
                        case "LUNCapacity":
                            // The raw capacity text is passed through NasCGI.FormatToByte before
                            // it is stored.
                            Capacity = NasCGI.FormatToByte(reader.ReadString());
                            break;
                        case "LUNStatus":
                            Status = int.Parse(reader.ReadString());
                            break;
                        case "LUNThinAllocate":
                            IsThinProvision = (reader.ReadString() == "1");
                            break;
                        case "LUNNAA":
                            Naa = reader.ReadString();
                            break;
                        case "poolID":
                            PoolId = reader.ReadString();
                            // Adds "Storage Pool " only when the Id does not already start with
                            // it: "1" becomes "Storage Pool 1", and "Storage Pool 1" stays the
                            // same. This rule does not look at letters and digits the way
                            // StructPoolInfo's name rule does.
                            LocatedPool = ((PoolId.StartsWith("Storage Pool ")) ? "" : "Storage Pool ") + PoolId;
                            break;
                        case "volno":
                            VolumeIndex = int.Parse(reader.ReadString());
                            break;
                        case "VolumeBase":
                            // "yes" gives type 0 and any other value gives 1.
                            Type = reader.ReadString().Equals("yes") ? 0 : 1;
                            break;
                        case "LUNPath":
                            Path = reader.ReadString();
                            break;
                        case "LUNVolFree":
                            VolumeFree = reader.ReadString();
                            break;
                        case "LUNTargetList":
                            ParseTargetInfo(reader.ReadSubtree());
                            break;
                        case "LUNOPPercent":
                            // The trailing spaces and "%" are removed before parsing, then the
                            // number is divided by 100: "45 %" becomes 45 and then 0.45.
                            // double.Parse uses the current culture's decimal separator.
                            Progress = (double.Parse(reader.ReadString().TrimEnd(new[] { ' ', '%' }))) / 100;
                            break;
                        case "encryptfs_bool":
                            EncryptionEnabled = reader.ReadString().Equals("1");
                            break;
                        case "encryptfs_active_bool":
                            IsLocked = reader.ReadString().Equals("1");
                            break;
                        case "block_size":
                            BlockSize = reader.ReadString();
                            break;
                        case "lun_owner":
                            // SCA gives 0, SCB gives 1, and anything else gives -1, the same value
                            // used when lun_owner is missing.
                            Owner = OwnerTranslater(reader.ReadString());
                            break;
                        case "bMap":
                            IsMapped = reader.ReadString().Equals("1");
                            break;
                        case "FCInitiatorList":
                            ParseFcAcl(reader.ReadSubtree());
                            break;
                    }
                }

                // This runs after the loop, so the status check wins over bMap whatever their
                // order. A LUN with status 2 but bMap "0" is still marked mapped.
                if (Status == (int)LUN_STATUS.mapped)
                {
                    IsMapped = true;
                }

                reader.Close();
            }

            /// <summary>
            /// Collects every FCInitiatorWWPN anywhere under FCInitiatorList. FcAcl stays null if
            /// that element never appears.
            /// </summary>
            private void ParseFcAcl(XmlReader reader)
            {
                FcAcl = new List<string>();
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element && reader.Name == "FCInitiatorWWPN")
                    {
                        FcAcl.Add(reader.ReadString());
                    }
                }
            }

            /// <summary>
            /// Turns the controller name into the 0/1/-1 index form used by Owner.
            /// </summary>
            private int OwnerTranslater(string owner)
            {
                switch (owner)
                {
                    case "SCA":
                        return 0;
                    case "SCB":
                        return 1;
                    default:
                        return -1;
                }
            }

            /// <summary>
            /// Collects each targetIndex into MappedTargetList and each LUNEnable into
            /// IsLunEnabledList, in document order. The lists are made here, so a second
            /// LUNTargetList would replace the first one's values.
            /// </summary>
            private void ParseTargetInfo(XmlReader reader)
            {
                MappedTargetList = new List<int>();
                IsLunEnabledList = new List<bool>();

                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }
                    switch (reader.Name)
                    {
                        case "targetIndex":
                            // Each index also overwrites MappedTargetIndex, so after the loop it
                            // holds the last one.
                            MappedTargetIndex = int.Parse(reader.ReadString());
                            MappedTargetList.Add(MappedTargetIndex);
                            break;
                        case "LUNEnable":
                            IsLunEnabledList.Add((reader.ReadString().Equals("1")));
                            break;
                    }
                }
            }
        }

        public class StructNetInfo
        {
            public bool nfsProtocolEnabled;
            public int nfs41ProtocolEnabled;
            public bool iscsiProtocolEnabled;
        }

        public class StructFreeCapacityAlertInfo
        {
            public string freeCapacityAlertSize;
        }

        public class StructNasPorts
        {
            public int systemPort;
            public int sslPort;
            public int servicePort;
            public bool sslForce;
        }

        public class StructServiceBinding
        {
            public string serviceName;
            public List<bool> interfaceEnableList;
        }

        /// <summary>
        /// A host record. StructTargetInfo matches hostId against a target's host indexes and adds
        /// every IQN in iqns.
        /// </summary>
        public class StructHostInfo
        {
            public List<string> iqns { get; set; }
            public List<string> ipv4 { get; set; }
            public List<string> ipv6 { get; set; }
            public List<string> netname { get; set; }
            public int index;
            public int hostId;
            public string name;
            public string descript;
            public string os;
        }

        public class StructServiceBindingInfo
        {
            public bool serviceBindingEnable;
            public List<string> interfaceList;
            public List<StructServiceBinding> serviceBindingList;
        }

        /// <summary>
        /// Portal settings, targets with their LUN identifiers, and LUN details, gathered in one
        /// result.
        /// </summary>
        public class StructIscsiAllInfo
        {
            public StructIscsiPortalInfo iscsiPortalInfo;
            public List<StructTargetWithLunIDListSummary> targetInfoList;
            public List<StructLunInfo> lunInfoList;
        }

        public class StructSnapshotInfo
        {
            public string snapshotID;
            public string snapshotName;
            public string snapshotSize;
            public int expireMin;
            public string createTime;
            public int vital;
            public string owner;
            public string mountPath;
        }

        public class StructQoSPolicyInfo
        {
            public string policyName;
            public int weight;
            public string ioType;
            public int ioMax;
            public int ioMin;
            public int ioBurst;
            public int ioBurstTime;
        }

        public class StructQoSInfo
        {
            public int qosStatus;
            public List<StructQoSPolicyInfo> qosPolicyInfo = new List<StructQoSPolicyInfo>();
        }

        /// <summary>
        /// Pools, RAID groups and disks of one enclosure. RaidInfo entries here can be passed to
        /// StructPoolInfo.CorrectPoolRaidLevel.
        /// </summary>
        public class StructEnclosureInfo
        {
            public IList<StructPoolInfo> poolInfoList = new List<StructPoolInfo>();
            public IList<RaidInfo> raidInfoList = new List<RaidInfo>();
            public IList<DiskInfo> diskInfoList = new List<DiskInfo>();
        }

        /// <summary>
        /// One physical disk. Integer flags become booleans, and any non-zero value counts as true.
        /// </summary>
        public class DiskInfo
        {
            public bool IsCreatable { get; private set; }
            public string CapacityBytes { get; private set; }
            public int HdStatus { get; private set; }
            public string HdType { get; private set; }
            public bool HdIfssd { get; private set; }
            public bool HdGlobalSpare { get; private set; }
            public string HdNo { get; private set; }
            public string PdType { get; private set; }
            public string HdRevision { get; private set; }
            public int HdRpm { get; private set; }

            public DiskInfo(XmlReader reader)
            {
                // -5 marks a disk whose XML had no hd_status.
                HdStatus = -5;
                HdType = "";
                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }
                    switch (reader.Name)
                    {
                        case "is_creatable":
                            // "0" gives false and any other integer, such as "2", gives true. Text
                            // that is not a number throws.
                            IsCreatable = int.Parse(reader.ReadString()) != 0;
                            break;
                        case "capacity_bytes":
                            var bytes = reader.ReadString();
                            // An empty value or "--" becomes "0", so CapacityBytes is never blank
                            // once capacity_bytes has been read.
                            CapacityBytes = (bytes.Length == 0 || bytes.Equals("--")) ? "0" : bytes;
                            break;
                        case "hd_status":
                            HdStatus = int.Parse(reader.ReadString());
                            break;
                        case "hd_type":
                            HdType = reader.ReadString();
                            break;
                        case "hd_ifssd":
                            HdIfssd = int.Parse(reader.ReadString()) != 0;
                            break;
                        case "hd_global_spare":
                            HdGlobalSpare = int.Parse(reader.ReadString()) != 0;
                            break;
                        case "hd_no":
                            HdNo = reader.ReadString();
                            break;
                        case "pd_type":
                            PdType = reader.ReadString();
                            break;
                        case "hd_revision":
                            HdRevision = reader.ReadString();
                            break;
                        case "hd_rpm":
                            HdRpm = int.Parse(reader.ReadString());
                            break;
                    }
                }
                reader.Close();
            }
        }

        /// <summary>
        /// One row of a pool's RAID members. RaidLevel has a public setter so CorrectPoolRaidLevel
        /// can overwrite it.
        /// </summary>
        public class PoolRaidInfo
        {
            public int MemberId { get; private set; }
            public int RaidLevel { get; set; }
            public int MemberStatus { get; private set; }

            public PoolRaidInfo(XmlReader reader)
            {
                MemberStatus = 0;
                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }
                    switch (reader.Name)
                    {
                        case "memberID":
                            MemberId = int.Parse(reader.ReadString());
                            break;
                        case "raid_level":
                            RaidLevel = int.Parse(reader.ReadString());
                            break;
                        case "member_status":
                            MemberStatus = int.Parse(reader.ReadString());
                            break;
                    }
                }
                reader.Close();
            }
        }

        /// <summary>
        /// One RAID group. Its level is always stored as a number, converted by TranslateRaidLevel.
        /// </summary>
        public class RaidInfo
        {
            public int RaidId { get; private set; }
            public int RaidLevel { get; private set; }
            public string SpareHdList { get; private set; }
            public string PdList { get; private set; }

            public RaidInfo(XmlReader reader)
            {
                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }
                    switch (reader.Name)
                    {
                        case "raidID":
                            RaidId = int.Parse(reader.ReadString());
                            break;
                        case "raid_level":
                            RaidLevel = TranslateRaidLevel(reader.ReadString());
                            break;
                        case "spare_hd_list":
                            SpareHdList = reader.ReadString();
                            break;
                        case "pd_list":
                            PdList = reader.ReadString();
                            break;
                    }
                }
                reader.Close();
            }

            /// <summary>
            /// Accepts numeric levels as they are ("5" gives 5) and maps the named layouts: stripe
            /// to 0, mirror to 1, raidz1 to 5, raidz2 to 6.
            /// </summary>
            private int TranslateRaidLevel(string raidLevel)
            {
                int level = 0;
                // The numeric check comes first, so a value like "10" is kept as 10 and never goes
                // through the name table.
                if (int.TryParse(raidLevel, out level))
                {
                    return level;
                }
                switch (raidLevel)
                {
                    case "stripe":
                        return 0;
                    case "mirror":
                        return 1;
                    case "raidz1":
                        return 5;
                    case "raidz2":
                        return 6;
                    // Unknown names become 0, the same as stripe.
                    default:
                        return 0;
                }
            }
        }

        /// <summary>
        /// Whether NFS v3 and v4 are enabled. Each is true only when its element holds exactly "1".
        /// </summary>
        public class NfsServiceInfo
        {
            public bool IsEnableV3 { get; private set; }
            public bool IsEnableV4 { get; private set; }

            public NfsServiceInfo(XmlReader reader)
            {
                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }
                    switch (reader.Name)
                    {
                        case "nfsServerEnabled":
                            string v3 = reader.ReadString();
                            // An empty value or anything other than "1" gives false.
                            IsEnableV3 = (v3.Length > 0) ? v3.Equals("1") : false;
                            break;
                        case "nfsServerEnabledV4":
                            string v4 = reader.ReadString();
                            IsEnableV4 = (v4.Length > 0) ? v4.Equals("1") : false;
                            break;
                    }
                }
                reader.Close();
            }
        }

        /// <summary>
        /// Overall health of one disk, identified by its HDNo.
        /// </summary>
        public class StructDiskHealth
        {
            public string Id { get; private set; }
            public int Summary { get; private set; }

            public StructDiskHealth(XmlReader reader)
            {
                // Stays UNKNOWN (0) when SumHealth is absent.
                Summary = (int)HD_HEALTH.UNKNOWN;
                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }
                    switch (reader.Name)
                    {
                        case "HDNo":
                            Id = reader.ReadString();
                            break;
                        case "SumHealth":
                            Summary = SummaryParser(reader.ReadString());
                            break;
                    }
                }
                reader.Close();
            }

            /// <summary>
            /// "OK" gives GOOD, "Normal" gives WARNING, "Abnormal" gives FAILURE, and anything else
            /// gives UNKNOWN.
            /// </summary>
            private int SummaryParser(string status)
            {
                switch (status)
                {
                    case "OK":
                        return (int)HD_HEALTH.GOOD;
                    case "Normal":
                        return (int)HD_HEALTH.WARNING;
                    case "Abnormal":
                        return (int)HD_HEALTH.FAILURE;
                    default:
                        return (int)HD_HEALTH.UNKNOWN;
                }
            }
        }

        /// <summary>
        /// Drive identity read from the device, plus whether the drive is present.
        /// </summary>
        public class StructDriveInfo
        {
            public string ModelFamily { get; private set; }
            public string Model { get; private set; }
            public string Serial { get; private set; }
            public bool IsExist { get; private set; }
            public StructDriveInfo(XmlReader reader)
            {
                IsExist = false;
                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }
                    switch (reader.Name)
                    {
                        case "ModelFamily":
                            ModelFamily = reader.ReadString();
                            break;
                        case "Model":
                            Model = reader.ReadString();
                            break;
                        case "Serial":
                            Serial = reader.ReadString();
                            break;
                        case "Exists":
                            // The match is case-sensitive: only "Yes" marks the drive as present,
                            // so "yes" leaves IsExist false.
                            IsExist = reader.ReadString().Equals("Yes");
                            break;
                    }
                }
                reader.Close();
            }
        }

        /// <summary>
        /// Index and WWPN shared by the Fibre Channel target and initiator port types.
        /// </summary>
        public abstract class FcPortInfo
        {
            public int Index { get; set; }
            public string Wwpn { get; set; }
        }

        public class FcTargetPortInfo : FcPortInfo
        {
            public FcInitiatorPortInfo InitiatorPortList { get; set; }
        }

        public class FcInitiatorPortInfo : FcPortInfo
        {
        }

        /// <summary>
        /// One FC adapter port on a controller, with the WWPNs connected to it.
        /// </summary>
        public class FcAdapterPortInfo
        {
            public string Controller { get; set; }
            public int Hba { get; set; }
            public int Port { get; set; }
            public int Status { get; set; }
            public string Wwpn { get; set; }
            public List<string> ConnectedWwpns { get; set; }

            /// <summary>
            /// Starts with an empty list, so callers can add connected WWPNs without a null check.
            /// </summary>
            public FcAdapterPortInfo()
            {
                ConnectedWwpns = new List<string>();
            }
        }

        public class StructRegisterAgent
        {
            public string xxx;
        }

        public class StructUnregisterAgent
        {
            public string xxx;
        }

        public class StructTakeSnapshot
        {
            public string snapshotId;
        }

        public class StructEthernetIp
        {
            public string ethDev;
            public string ethSlotid;
            public string type;
            public string ip;
        }

        public class StructPeerArraysInfo
        {
            public string modelName;
            public string vender;
            public string array;
            public List<string> peerArrays;
            public string replicationName;
            public string replicationVersion;
        }

        public class StructReverseDeviceInfo
        {
            public string dPath;
            public string dType;
            public string reverseState;
        }

        public class StructSourceDevice
        {
            public string sdPath;
            public string sdType;
            public string sdState;
            public string sdIdentity;
            public string sdTargetPath;
        }

        public class StructSnapSyncSchedule
        {
            public string rpDevice;
            public string srDevice;
            public string DperM;
            public string DperW;
            public string hrs;
            public string mins;
            public string scheduleType;
        }

        public class StructTargetDevice
        {
            public string tdPath;
            public string tdType;
            public string tdState;
            public string tdIdentity;
            public string deviceState;
            public string snapshotPath;
            public string snapshotIdentity;
            public string recoveryPointId;
            public string recoveryPointTime;
            public StructSnapSyncSchedule rpSets;
        }

        /// <summary>
        /// Source and target devices of replication. Each target carries its own sync schedule in
        /// rpSets.
        /// </summary>
        public class StructReplicatedDevicesInfo
        {
            public List<StructSourceDevice> sourcedevices;
            public List<StructTargetDevice> targetdevices;
        }

        public class StructSnapSync
        {
            public string tdPath;
            public string tdType;
            public string syncId;
            public string syncStatus;
        }

        public class StructSyncOnceInfo
        {
            public List<StructSnapSync> targetDevices;
        }

        public class StructSyncStatusInfo
        {
            public List<StructSnapSync> targetDevices;
        }

        public class StructStartTestFailoverInfo
        {
            public List<StructTargetDevice> targetDevices;
        }

        public class StructTestFailover
        {
            public string tdPath;
            public string tdType;
            public string sanpshotState;
        }

        public class StructStopTestFailoverInfo
        {
            public List<StructTestFailover> targetDevices;
        }

        public class StructFailoverInfo
        {
            public List<StructTargetDevice> targetDevices;
        }

        public class StructReplicationSettingsInfo
        {
            public List<StructTargetDevice> targetDevices;
        }

        public class StructSnapshotTask
        {
            public string taskID;
        }

        public class StructSnapshot
        {
            public string snapshotNaa;
            public int status;
        }

        /// <summary>
        /// A LUN's NAA paired with a numeric type. The NAS class keeps a list of these as a field
        /// that ClearCache does not reset.
        /// </summary>
        public class StructLunType
        {
            public string lunNaa;
            public int lunType;
        }

        public class StructPrepareSnapshotStatus
        {
            public int status;
        }
    }
}
