/*
 * Finds NAS devices by UDP broadcast, parses their TLV replies, queries and configures them
 * through CGI requests that answer in XML, and keeps known devices in two XML files under the
 * all-users profile folder. Nas, NasController and NasPort form the device tree that the CGI
 * methods fill in and that NasList serializes, reading several on-disk versions and writing
 * version 4. NasAuthentication yields the session id kept in Nas.Sid, which the other management
 * requests reuse. Most failures are swallowed: they land in the ERROR_ fields, the console and
 * ErrorMessage.txt through SetErrorMessage, and the method returns an empty, null or false value.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Text;
using System.Text.RegularExpressions;

using System.ServiceProcess;

namespace ZENRATEC.NASInfo
{
    /// <summary>
    /// Instance state is the error text, the retry flag and the discovery results, so two NasUtil
    /// objects do not see each other's errors or found devices; only the two file paths are static
    /// and shared.
    /// </summary>
    public class NasUtil
    {
        /// <summary>
        /// Guards the duplicate-IP check and the append to the result list in RecvTSMessage.
        /// BroadcastAllAdapter takes an Object so it can be started as a thread, and every such
        /// call writes into the same _SconfigList, so the check and the add must happen as one
        /// step.
        /// </summary>
        private object thisLock = new object();
        /// <summary>
        /// True only while GetNasSysInfo runs its single re-authenticated retry after a
        /// WebException on an ES device; a second WebException during that retry then returns the
        /// error instead of recursing again. It is reset in a finally block, so an exception thrown
        /// from the retry cannot leave it set.
        /// </summary>
        private bool sysInfoRetrying = false;
        /// <summary>
        /// Last authentication-related message; this class only ever assigns error text to it, so
        /// it keeps the previous failure until the next one overwrites it.
        /// </summary>
        public string ERROR_auth = "";
        /// <summary>
        /// Last exception message from a request or parse step; like ERROR_auth it is never reset
        /// here, so callers that check it should clear it before a call.
        /// </summary>
        public string ERROR_ex = "";
        public string ERROR_firmware = "";

        /// <summary>
        /// File written by SaveNasToNasInfoList and read by GetNasFromNasInfoList. If the
        /// AllUsersProfile variable is unset, the null concatenates as an empty string and the path
        /// starts with a backslash, i.e. at the root of the current drive.
        /// </summary>
        private static string nasInfoList = System.Environment.GetEnvironmentVariable("AllUsersProfile") + "\\ZENRATEC\\QSMIS\\NASInfoList.xml";
        /// <summary>
        /// Companion file for SaveNasToNasInfoListAll and GetNasFromNasInfoListAll; built the same
        /// way, so the same missing-variable rule applies.
        /// </summary>
        private static string nasInfoListAll = System.Environment.GetEnvironmentVariable("AllUsersProfile") + "\\ZENRATEC\\QSMIS\\NASInfoListAll.xml";
        /// <summary>
        /// One device seen during UDP discovery. IP comes from the reply's source endpoint, MAC
        /// from the first six bytes of the reply (set only by RecvTSMessage), name, modelName and
        /// the eight raw firmware bytes from TLV fields, and sfirmware is those bytes turned into
        /// text by convertVersion.
        /// </summary>
        public class SearchConfig
        {
            public string IP;
            public string modelName;
            public byte[] firmware;
            public string sfirmware;
            public string name;
            public string MAC;
            /// <summary>
            /// Filled by RecvTSMessage: 1 unless a 0xCA field carrying the flag value 564 supplies
            /// another byte.
            /// </summary>
            public byte storageVersion;

            public SearchConfig()
            {
                // Eight bytes because every receive method copies exactly eight bytes of the
                // firmware field into it and convertVersion compares eight bytes through memcmp.
                firmware = new byte[8];
            }
        }
        /// <summary>
        /// Lets XmlSerializer read and write the device list through IXmlSerializable: the Save
        /// methods fill _items and serialize it under a root named QDocRoot, the Get methods
        /// deserialize and copy _items out. Reading accepts several layouts; writing always
        /// produces the version-4 layout.
        /// </summary>
        public class NasList : IXmlSerializable
        {
            /// <summary>
            /// Written as the Version element by WriteXml; ReadXml picks a parser from that
            /// element's text, and any value it does not recognise is parsed as version 4.
            /// </summary>
            public const int VERSION = 4;
            /// <summary>
            /// Public so the Get methods can copy the deserialized devices out after Deserialize
            /// returns.
            /// </summary>
            public System.Collections.Generic.List<Nas> _items =
            new System.Collections.Generic.List<Nas>();

            public void Add(Nas nas)
            {
                _items.Add(nas);
            }

            /// <summary>
            /// IXmlSerializable requires this member; null is the usual return when no schema is
            /// supplied.
            /// </summary>
            public System.Xml.Schema.XmlSchema GetSchema()
            {
                return (null);
            }

            /// <summary>
            /// Reads one node past the root; if that node is the Version element its text selects
            /// the parser, otherwise the version stays empty and the file is treated as the oldest
            /// layout.
            /// </summary>
            public void ReadXml(System.Xml.XmlReader reader)
            {
                // Clears first so a reused NasList does not keep devices from a previous read.
                _items.Clear();
                string nasListVersion = "";
                reader.Read();
                if (reader.Name == "Version")
                {
                    nasListVersion = reader.ReadString();
                }

                // Mapping: "4" and unknown values go to ReadXmlV4, "3" to ReadXmlV3, "1" to
                // ReadXmlV2 with version 2 (Base64 passwords, reader first moved to NASConfig),
                // and an empty version to ReadXmlV2 with version 1 (XOR-only passwords, parsing
                // from the current node).
                switch (nasListVersion)
                {
                    case "4":
                        this.ReadXmlV4(reader);
                        break;
                    case "":
                        this.ReadXmlV2(reader, 1);
                        break;
                    case "1":
                        this.ReadXmlV2(reader, 2);
                        break;
                    case "3":
                        this.ReadXmlV3(reader);
                        break;
                    default:
                        this.ReadXmlV4(reader);
                        break;
                }
            }

            /// <summary>
            /// Parses the exact element order WriteXml produces. ReadToNextSibling only moves
            /// forward, so the field reads must stay in the same order as the WriteStartElement
            /// calls; a renamed or reordered element is skipped and the following Parse call fails.
            /// Any exception becomes an ApplicationException and the reader is closed in every
            /// case.
            /// </summary>
            public void ReadXmlV4(System.Xml.XmlReader reader)
            {
                try
                {
                    // move reader to NasList element
                    reader.ReadToFollowing("NasList");
                    // The subtree reader stops at the end of NasList, so ReadToFollowing("Nas")
                    // cannot run into elements after the list.
                    XmlReader subtreeReader = reader.ReadSubtree();	 //等於另開一個新的reader

                    // loop through all Nas
                    while (subtreeReader.ReadToFollowing("Nas"))
                    {
                        // create a new Nas object
                        Nas nas = new Nas();
                        // get data
                        subtreeReader.ReadToDescendant("ModelName");
                        // ReadString returns the element's text, including CDATA content, which is
                        // how WriteXml stores all string fields.
                        nas.ModelName = subtreeReader.ReadString();
                        subtreeReader.ReadToNextSibling("InternalModelName");
                        nas.InternalModelName = subtreeReader.ReadString();
                        subtreeReader.ReadToNextSibling("Firmware");
                        nas.Firmware = subtreeReader.ReadString();
                        subtreeReader.ReadToNextSibling("Username");
                        nas.Username = subtreeReader.ReadString();
                        subtreeReader.ReadToNextSibling("Password");
                        // The XmlPwd setter turns the stored Base64 text back into the plain
                        // Password, the reverse of the getter WriteXml uses.
                        nas.XmlPwd = subtreeReader.ReadString();
                        subtreeReader.ReadToNextSibling("MasterIP");
                        // Provisional value: any port below whose isMaster attribute is true
                        // overwrites it with that port's IPv4, so if several ports are marked
                        // master the last one read wins.
                        nas.MasterIP = subtreeReader.ReadString();
                        subtreeReader.ReadToNextSibling("StorageV2");
                        // Boolean.Parse accepts "true"/"false" in any letter case; an empty or
                        // missing element throws and aborts the whole read.
                        nas.StorageV2 = Boolean.Parse(subtreeReader.ReadString());
                        subtreeReader.ReadToNextSibling("Port");
                        nas.Port = Int32.Parse(subtreeReader.ReadString());
                        subtreeReader.ReadToNextSibling("ServicePort");
                        // ServicePort exists only from version 4; older layouts keep the
                        // constructor default of 8443.
                        nas.ServicePort = Int32.Parse(subtreeReader.ReadString());
                        subtreeReader.ReadToNextSibling("Sid");
                        nas.Sid = subtreeReader.ReadString();
                        subtreeReader.ReadToNextSibling("HttpsEnabled");
                        nas.HttpsEnabled = Boolean.Parse(subtreeReader.ReadString());

                        //--------ControllerList------------
                        nas.ControllerList = new List<NasController>();
                        subtreeReader.ReadToFollowing("ControllerList");
                        XmlReader subtreeReaderController = reader.ReadSubtree();
                        while (subtreeReaderController.ReadToFollowing("Controller"))
                        {
                            NasController controller = new NasController();

                            subtreeReaderController.ReadToDescendant("SerialNumber");
                            controller.SerialNumber = subtreeReaderController.ReadString();
                            subtreeReaderController.ReadToNextSibling("Name");
                            controller.Name = subtreeReaderController.ReadString();

                            //--------PortList------------
                            controller.PortList = new List<NasPort>();
                            subtreeReaderController.ReadToFollowing("PortList");
                            XmlReader subtreeReaderPort = reader.ReadSubtree();
                            while (subtreeReaderPort.ReadToFollowing("Port"))
                            {
                                NasPort port = new NasPort();

                                // Type and isMaster are attributes of the Port element, so they
                                // must be read while the reader is still on its start tag, before
                                // ReadToDescendant moves inside.
                                port.Type = (NasPortType)Int32.Parse(subtreeReaderPort.GetAttribute("type"));
                                // WriteXml stores this with Convert.ToString(bool), giving "True"
                                // or "False", which Boolean.Parse reads back.
                                port.IsMaster = Boolean.Parse(subtreeReaderPort.GetAttribute("isMaster"));

                                subtreeReaderPort.ReadToDescendant("IPv4");
                                port.IPv4 = subtreeReaderPort.ReadString();
                                if (port.IsMaster)
                                {
                                    nas.MasterIP = port.IPv4;
                                }
                                subtreeReaderPort.ReadToNextSibling("IPv6");
                                port.IPv6 = subtreeReaderPort.ReadString();
                                subtreeReaderPort.ReadToNextSibling("MAC");
                                port.MAC = subtreeReaderPort.ReadString();
                                subtreeReaderPort.ReadToNextSibling("Status");
                                // The stored integer is cast as is, so a value other than 0 or 1
                                // becomes an unnamed NasPortStatus rather than an error.
                                port.Status = (NasPortStatus)Int32.Parse(subtreeReaderPort.ReadString());
                                controller.PortList.Add(port);
                            }
                            //--------ENd PortList------------
                            nas.ControllerList.Add(controller);
                        }
                        //--------ENd ControllerList-------
                        this._items.Add(nas);
                    }
                }
                catch (Exception e)
                {
                    // Only the inner message is kept; callers see an ApplicationException whatever
                    // the original failure was.
                    throw new ApplicationException("Unable to open Settings file. "
                                                   + e.Message);
                }
                finally
                {
                    // The reader handed in is closed on success and on failure, so the caller
                    // cannot continue reading from it.
                    reader.Close();
                }
            }
            /// <summary>
            /// Same layout as version 4 but without InternalModelName and ServicePort, so those
            /// keep the Nas constructor defaults (null and 8443).
            /// </summary>
            public void ReadXmlV3(System.Xml.XmlReader reader)
            {
                try
                {
                    // move reader to NasList element
                    reader.ReadToFollowing("NasList");
                    XmlReader subtreeReader = reader.ReadSubtree();	 //等於另開一個新的reader

                    // loop through all Nas
                    while (subtreeReader.ReadToFollowing("Nas"))
                    {
                        // create a new Nas object
                        Nas nas = new Nas();
                        // get data
                        subtreeReader.ReadToDescendant("ModelName");
                        nas.ModelName = subtreeReader.ReadString();
                        subtreeReader.ReadToNextSibling("Firmware");
                        nas.Firmware = subtreeReader.ReadString();
                        subtreeReader.ReadToNextSibling("Username");
                        nas.Username = subtreeReader.ReadString();
                        subtreeReader.ReadToNextSibling("Password");
                        nas.XmlPwd = subtreeReader.ReadString();
                        subtreeReader.ReadToNextSibling("MasterIP");
                        nas.MasterIP = subtreeReader.ReadString();
                        subtreeReader.ReadToNextSibling("StorageV2");
                        nas.StorageV2 = Boolean.Parse(subtreeReader.ReadString());
                        subtreeReader.ReadToNextSibling("Port");
                        nas.Port = Int32.Parse(subtreeReader.ReadString());
                        subtreeReader.ReadToNextSibling("Sid");
                        nas.Sid = subtreeReader.ReadString();
                        subtreeReader.ReadToNextSibling("HttpsEnabled");
                        nas.HttpsEnabled = Boolean.Parse(subtreeReader.ReadString());

                        //--------ControllerList------------
                        nas.ControllerList = new List<NasController>();
                        subtreeReader.ReadToFollowing("ControllerList");
                        XmlReader subtreeReaderController = reader.ReadSubtree();
                        while (subtreeReaderController.ReadToFollowing("Controller"))
                        {
                            NasController controller = new NasController();

                            subtreeReaderController.ReadToDescendant("SerialNumber");
                            controller.SerialNumber = subtreeReaderController.ReadString();
                            subtreeReaderController.ReadToNextSibling("Name");
                            controller.Name = subtreeReaderController.ReadString();

                            //--------PortList------------
                            controller.PortList = new List<NasPort>();
                            subtreeReaderController.ReadToFollowing("PortList");
                            XmlReader subtreeReaderPort = reader.ReadSubtree();
                            while (subtreeReaderPort.ReadToFollowing("Port"))
                            {
                                NasPort port = new NasPort();

                                port.Type = (NasPortType)Int32.Parse(subtreeReaderPort.GetAttribute("type"));
                                port.IsMaster = Boolean.Parse(subtreeReaderPort.GetAttribute("isMaster"));

                                subtreeReaderPort.ReadToDescendant("IPv4");
                                port.IPv4 = subtreeReaderPort.ReadString();
                                if (port.IsMaster)
                                {
                                    nas.MasterIP = port.IPv4;
                                }
                                subtreeReaderPort.ReadToNextSibling("IPv6");
                                port.IPv6 = subtreeReaderPort.ReadString();
                                subtreeReaderPort.ReadToNextSibling("MAC");
                                port.MAC = subtreeReaderPort.ReadString();
                                subtreeReaderPort.ReadToNextSibling("Status");
                                port.Status = (NasPortStatus)Int32.Parse(subtreeReaderPort.ReadString());
                                controller.PortList.Add(port);
                            }
                            //--------ENd PortList------------
                            nas.ControllerList.Add(controller);
                        }
                        //--------ENd ControllerList-------
                        this._items.Add(nas);
                    }
                }
                catch (Exception e)
                {
                    throw new ApplicationException("Unable to open Settings file. "
                                                   + e.Message);
                }
                finally
                {
                    reader.Close();
                }
            }

            /// <summary>
            /// Reads a flat, position-based layout where each device is a NASConfig group of
            /// consecutive elements reached by bare Read calls: host name, user, password, master
            /// IP, StorageV2, port IPs, statuses, MACs, port number, sid, HTTPS flag, serial
            /// number, model name and firmware, in that order. Every device gets exactly one
            /// controller holding all its ports.
            /// </summary>
            public void ReadXmlV2(System.Xml.XmlReader reader, int version)
            {
                // Clears again because this method can also be called directly, not only through
                // ReadXml.
                _items.Clear();
                bool fromEdp = false;

                try
                {
                    // Version 2 is positioned on the first NASConfig; version 1 starts from
                    // wherever ReadXml left the reader.
                    if (version == 2)
                    {
                        fromEdp = true;
                        // move reader to first Nas element
                        reader.ReadToFollowing("NASConfig");
                    }

                    // loop through all Nas
                    do
                    {

                        // get Settings data
                        // /NASConfig/array[1], get HostName of NAS
                        Nas nas = new Nas();
                        NasController controller = new NasController();
                        nas.ControllerList = new List<NasController>();
                        nas.ControllerList.Add(controller);

                        reader.Read();
                        nas.HostName = reader.ReadString();
                        reader.Read();
                        nas.Username = reader.ReadString();
                        reader.Read();
                        // Version-2 files hold the Base64 form decoded by XmlPwd; version-1 files
                        // hold the XOR-only form decoded by EncodePwd. Both end in the plain
                        // Password.
                        if (fromEdp)
                        {
                            nas.XmlPwd = reader.ReadString();
                        }
                        else
                        {
                            nas.EncodePwd = reader.ReadString();
                        }
                        reader.Read();
                        nas.MasterIP = reader.ReadString();
                        reader.Read();
                        nas.StorageV2 = Boolean.Parse(reader.ReadString());
                        reader.Read();

                        // Ports are created only from the IP list; the status and MAC lists that
                        // follow are matched to them by position.
                        controller.PortList = new List<NasPort>();
                        // IPs come in two shapes: one extendIP element wrapping string children,
                        // or a run of sibling elements whose local names contain extendIP, one IP
                        // each.
                        if (reader.LocalName == "extendIP")
                        {
                            XmlReader subtreeReader = reader.ReadSubtree();	//載入原本reader底下的XML節點，讓他變成單獨的Root节点。

                            while (subtreeReader.ReadToFollowing("string"))
                            {
                                NasPort port = new NasPort();
                                port.IPv4 = subtreeReader.ReadString();
                                // A port is master only when its IP text equals the MasterIP read
                                // earlier character for character.
                                port.IsMaster = (port.IPv4 == nas.MasterIP);
                                controller.PortList.Add(port);
                            }

                            // Steps past the extendIP element so the reader lands on the status
                            // list.
                            reader.Read();
                        }
                        else
                        {
                            do
                            {
                                NasPort port = new NasPort();
                                port.IPv4 = reader.ReadString();
                                port.IsMaster = (port.IPv4 == nas.MasterIP);
                                controller.PortList.Add(port);
                                reader.Read();
                            }
                            while (reader.LocalName.Contains("extendIP"));
                        }

                        // Statuses are assigned by position: the i-th status goes to the i-th port
                        // created above. More statuses than IPs throws
                        // ArgumentOutOfRangeException, which ends the read as an
                        // ApplicationException.
                        if (reader.LocalName == "statusIP")
                        {
                            XmlReader subtreeReader = reader.ReadSubtree();
                            int i = 0;

                            while (subtreeReader.ReadToFollowing("string"))
                            {
                                controller.PortList[i].Status = (NasPortStatus)Int32.Parse(subtreeReader.ReadString());
                                i++;
                            }

                            reader.Read();
                        }
                        else
                        {
                            int i = 0;
                            do
                            {
                                controller.PortList[i++].Status = (NasPortStatus)Int32.Parse(reader.ReadString());
                                reader.Read();
                            }
                            while (reader.LocalName.Contains("statusIP"));
                        }

                        // MACs follow the same positional rule as statuses, so the three lists
                        // must have matching lengths for every device.
                        if (reader.LocalName == "MAC")
                        {
                            XmlReader subtreeReader = reader.ReadSubtree();
                            int i = 0;

                            while (subtreeReader.ReadToFollowing("string"))
                            {
                                controller.PortList[i].MAC = subtreeReader.ReadString();
                                i++;
                            }

                            reader.Read();
                        }
                        else
                        {
                            int i = 0;
                            do
                            {
                                controller.PortList[i++].MAC = reader.ReadString();
                                reader.Read();
                            }
                            while (reader.LocalName.Contains("MAC"));
                        }

                        // After the MAC list the reader is already on the port element, which is
                        // why no Read precedes this ReadString.
                        nas.Port = Int32.Parse(reader.ReadString());
                        reader.Read();
                        nas.Sid = reader.ReadString();
                        reader.Read();
                        nas.HttpsEnabled = Boolean.Parse(reader.ReadString());
                        reader.Read();
                        controller.SerialNumber = reader.ReadString();
                        reader.Read();
                        nas.ModelName = reader.ReadString();
                        reader.Read();
                        nas.Firmware = reader.ReadString();

                        _items.Add(nas);
                    } while (reader.ReadToFollowing("NASConfig"));
                }
                catch (Exception e)
                {
                    throw new ApplicationException("Unable to open Settings file. "
                                                   + e.Message);
                }
                finally
                {
                    reader.Close();
                }
            }

            /// <summary>
            /// Requires an XmlTextWriter because indenting is set through that type; the Save
            /// methods pass one, while any other XmlWriter makes the as-cast yield null.
            /// </summary>
            public void WriteXml(System.Xml.XmlWriter writer)
            {
                XmlTextWriter xmlWriter = writer as XmlTextWriter;

                // turn on indenting (to make it more readable)
                xmlWriter.Formatting = Formatting.Indented;

                // write version
                xmlWriter.WriteStartElement("Version");
                // Always writes the current version, so a file read in an older layout is saved in
                // the version-4 layout.
                xmlWriter.WriteValue(NasList.VERSION);
                xmlWriter.WriteEndElement();

                // write nas items
                xmlWriter.WriteStartElement("NasList");
                foreach (Nas nas in _items)
                {
                    xmlWriter.WriteStartElement("Nas");
                    {
                        xmlWriter.WriteStartElement("ModelName");
                        // Strings go out as CDATA so characters such as < or & in names need no
                        // escaping; ReadString returns the CDATA text unchanged.
                        xmlWriter.WriteCData(nas.ModelName);
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("InternalModelName");
                        xmlWriter.WriteCData(nas.InternalModelName);
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("Firmware");
                        xmlWriter.WriteCData(nas.Firmware);
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("Username");
                        xmlWriter.WriteCData(nas.Username);
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("Password");
                        // The XmlPwd getter runs XOR over Password, whose loop reads
                        // Password.Length, so every Nas being saved needs a non-null Password.
                        xmlWriter.WriteCData(nas.XmlPwd);
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("MasterIP");
                        xmlWriter.WriteCData(nas.MasterIP);
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("StorageV2");
                        xmlWriter.WriteValue(nas.StorageV2);
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("Port");
                        xmlWriter.WriteValue(nas.Port);
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("ServicePort");
                        xmlWriter.WriteValue(nas.ServicePort);
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("Sid");
                        xmlWriter.WriteCData(nas.Sid);
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("HttpsEnabled");
                        xmlWriter.WriteValue(nas.HttpsEnabled);
                        xmlWriter.WriteEndElement();

                        //---------ControllerList-----------
                        xmlWriter.WriteStartElement("ControllerList");
                        {
                            foreach (NasController controller in nas.ControllerList)
                            {
                                xmlWriter.WriteStartElement("Controller");
                                xmlWriter.WriteStartElement("SerialNumber");
                                xmlWriter.WriteCData(controller.SerialNumber);
                                xmlWriter.WriteEndElement();

                                xmlWriter.WriteStartElement("Name");
                                xmlWriter.WriteCData(controller.Name);
                                xmlWriter.WriteEndElement();

                                //---------PortList-----------
                                xmlWriter.WriteStartElement("PortList");
                                {
                                    foreach (NasPort port in controller.PortList)
                                    {
                                        xmlWriter.WriteStartElement("Port");
                                        // The type is stored as its integer value, which is why
                                        // NasPortType's numbers must stay fixed.
                                        xmlWriter.WriteAttributeString("type", Convert.ToString((int)port.Type));
                                        xmlWriter.WriteAttributeString("isMaster", Convert.ToString(port.IsMaster));
                                        xmlWriter.WriteStartElement("IPv4");
                                        xmlWriter.WriteCData(port.IPv4);
                                        xmlWriter.WriteEndElement();
                                        xmlWriter.WriteStartElement("IPv6");
                                        xmlWriter.WriteCData(port.IPv6);
                                        xmlWriter.WriteEndElement();
                                        xmlWriter.WriteStartElement("MAC");
                                        xmlWriter.WriteCData(port.MAC);
                                        xmlWriter.WriteEndElement();
                                        xmlWriter.WriteStartElement("Status");
                                        // Status is stored as 0 or 1 to match the Int32.Parse and
                                        // cast in the readers.
                                        xmlWriter.WriteValue((int)port.Status);
                                        xmlWriter.WriteEndElement();
                                        xmlWriter.WriteEndElement();
                                    }
                                }
                                xmlWriter.WriteEndElement();
                                //---------ENd PortList-----------
                                xmlWriter.WriteEndElement();
                            }
                        }
                        xmlWriter.WriteEndElement();
                        //---------ENd ControllerList-----------
                    }
                    xmlWriter.WriteEndElement();
                }
                // Closes NasList; the QDocRoot root around it is opened by XmlSerializer.
                xmlWriter.WriteEndElement();

                // shut down writer
                xmlWriter.Close();
            }
        }

        /// <summary>
        /// One network interface of a controller; the defaults describe an offline managed port
        /// without addresses, which is also the shape of the fallback entry PortListByUsability
        /// creates.
        /// </summary>
        public class NasPort
        {
            public NasPortType Type { get; set; }
            public NasPortStatus Status { get; set; }
            public string IPv4 { get; set; }
            public string IPv6 { get; set; }
            public string MAC { get; set; }
            public Boolean IsMaster { get; set; }

            public NasPort()
            {
                Type = NasPortType.ManagedPort;
                Status = NasPortStatus.Offline;
                IPv4 = null;
                IPv6 = null;
                MAC = null;
                IsMaster = false;
            }
        }

        /// <summary>
        /// Saved to the XML files as integers and read back with a cast, so the numbers must not
        /// change.
        /// </summary>
        public enum NasPortStatus
        {
            Offline = 0,
            Online = 1
        }

        /// <summary>
        /// Saved as the integer type attribute of each port; PortListByUsability and
        /// CheckIfUseServicePort decide by these values.
        /// </summary>
        public enum NasPortType
        {
            ManagedPort = 0,
            ServicePort = 1,
            DataPort = 2
        }

        /// <summary>
        /// One controller of a device; GetNasSysInfo creates two for ES devices whose server-name
        /// entry has a second column and one for TS devices.
        /// </summary>
        public class NasController
        {
            public string Name { get; set; }
            public string SerialNumber { get; set; }
            public List<NasPort> PortList { get; set; }

            public NasController()
            {
                Name = null;
                SerialNumber = null;
                PortList = new List<NasPort>();
            }
        }

        /// <summary>
        /// A device with its credentials and session: Password holds plain text in memory, XmlPwd
        /// and EncodePwd convert to and from the stored forms, LoginPwd gives the Base64 text sent
        /// to authLogin.cgi, and Sid is the session id the CGI calls reuse.
        /// </summary>
        public class Nas
        {
            public enum EnumProductType { NotSupport = 0, TS = 1, ES = 2 };

            public string ModelName { get; set; }
            public string InternalModelName { get; set; }
            public string Firmware { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
            public string MasterIP { get; set; }
            public Boolean StorageV2 { get; set; }
            /// <summary>
            /// Set by GetNasSysInfo: true when the sysinfo reply had no storage_v2 element, in
            /// which case StorageV2 keeps its previous value.
            /// </summary>
            public Boolean IsStorageV2Null { get; set; }
            public int Port { get; set; }
            public int ServicePort { get; set; }
            public string Sid { get; set; }
            public Boolean HttpsEnabled { get; set; }
            public string HostName { get; set; }
            /// <summary>
            /// When true the CGI methods switch to ServicePort and force HTTPS; GetNasSysInfo and
            /// NasAuthentication set it.
            /// </summary>
            public Boolean IsUsingServicePort { get; set; }
            public List<NasController> ControllerList { get; set; }
            /// <summary>
            /// Ethernet device names in tagEthnet order from GetTagService; VerifyServicePort uses
            /// a name's position here as a bit index into the tagService value.
            /// </summary>
            public List<string> Interface { get; set; }
            /// <summary>
            /// Recomputed on every read from the leading capital letters of ModelName. Example:
            /// "TS-1" gives prefix TS and TS; "ES-1" gives ES; TDS and TES prefixes decide by
            /// whether InternalModelName contains "TS"; anything else, including a null ModelName,
            /// is NotSupport.
            /// </summary>
            public EnumProductType ProductType
            {
                get
                {
                    // The two ?? operators cover a null ModelName and a name without a matching
                    // prefix, so both fall through to NotSupport.
                    string modelType = (GetModelType(ModelName ?? "") ?? "").ToUpper();
                    switch (modelType)
                    {
                        case "ES":
                            {
                                return EnumProductType.ES;
                            }
                        case "TS":
                        case "TVS":
                        case "SS":
                        case "IS":
                        case "TBS":
                            {
                                return EnumProductType.TS;
                            }


                        case "TDS":
                        case "TES":
                            {
                                // InternalModelName is read without a null check, so it must be
                                // set before ProductType is asked for a TDS or TES model.
                                if (InternalModelName.Contains("TS"))
                                {
                                    return EnumProductType.TS;
                                }
                                else
                                {
                                    return EnumProductType.ES;
                                }
                            }

                    }
                    return EnumProductType.NotSupport;
                }
            }

            /// <summary>
            /// Returns the run of capital letters at the start, only when a non-capital character
            /// and at least one more character follow. "TS-1" gives "TS", but "TS1" gives null
            /// because nothing follows the digit; lower-case prefixes never match.
            /// </summary>
            protected string GetModelType(string modelName)
            {
                Regex reg = new Regex(@"^([A-Z]+)[^A-Z].+$");
                MatchCollection match = reg.Matches(modelName);
                if (match.Count > 0)
                {
                    return match[0].Groups[1].Value;
                }
                return null;
            }

            /// <summary>
            /// Candidate addresses in login order: master managed ports, then other managed ports,
            /// then service ports; data ports are left out. With no ports at all it returns one
            /// default port carrying MasterIP, but if every port is a data port the result is
            /// empty.
            /// </summary>
            public List<NasPort> PortListByUsability
            {
                get
                {
                    List<NasPort> unsortList = new List<NasPort>();
                    foreach (NasController parent in ControllerList)
                    {
                        unsortList.AddRange(parent.PortList);
                    }

                    List<NasPort> sortList = new List<NasPort>();

                    if (unsortList.Count > 0)
                    {
                        sortList.AddRange(unsortList.FindAll(delegate(NasPort nasPort) { return nasPort.IsMaster && (nasPort.Type == NasPortType.ManagedPort); }));
                        sortList.AddRange(unsortList.FindAll(delegate(NasPort nasPort) { return !nasPort.IsMaster && (nasPort.Type == NasPortType.ManagedPort); }));
                        sortList.AddRange(unsortList.FindAll(delegate(NasPort nasPort) { return nasPort.Type == NasPortType.ServicePort; }));
                    }
                    else
                    {
                        NasPort nasPort = new NasPort();
                        nasPort.IPv4 = MasterIP;
                        sortList.Add(nasPort);
                    }
                    return sortList;
                }
            }

            /// <summary>
            /// Set-only: XOR-decodes the version-1 stored form straight into Password.
            /// </summary>
            public string EncodePwd
            {
                set
                {
                    Password = Decode(value);
                }
            }

            /// <summary>
            /// Stored form is Base64 of the ASCII bytes of the XOR-encoded password, and the setter
            /// reverses each step. Encoding.ASCII turns any character above 127 into '?', so the
            /// round trip holds only while every XORed character stays in the ASCII range.
            /// </summary>
            public string XmlPwd
            {
                get
                {
                    return Convert.ToBase64String(Encoding.ASCII.GetBytes(Encode(Password)));
                }
                set
                {
                    Password = Decode(Encoding.ASCII.GetString(Convert.FromBase64String(value)));
                }
            }

            /// <summary>
            /// Base64 of the plain password's ASCII bytes, as NasAuthentication sends it; a null
            /// Password makes GetBytes throw, and non-ASCII characters become '?'.
            /// </summary>
            public string LoginPwd
            {
                get
                {
                    return Convert.ToBase64String(Encoding.ASCII.GetBytes(Password));
                }
            }

            /// <summary>
            /// Port 8080 and ServicePort 8443 are what a freshly created or older-format device
            /// uses until GetServicePortNumber or a saved file supplies other values.
            /// </summary>
            public Nas()
            {
                ModelName = null;
                InternalModelName = null;
                Firmware = null;
                Username = null;
                Password = null;
                MasterIP = null;
                StorageV2 = false;
                IsStorageV2Null = false;
                Port = 8080;
                ServicePort = 8443;
                Sid = null;
                HttpsEnabled = false;
                HostName = null;
                IsUsingServicePort = false;
                ControllerList = new List<NasController>();
                Interface = new List<string>();
            }

            /// <summary>
            /// Encode and Decode both call XOR, because XORing twice with the same key gives back
            /// the original text.
            /// </summary>
            protected string Encode(string plainText)
            {
                return XOR(plainText);
            }
            protected string Decode(string encryptedText)
            {
                return XOR(encryptedText);
            }

            /// <summary>
            /// Each character is XORed with the key character at position i modulo the key length,
            /// so the key repeats over longer text: with a key of length 3, index 5 uses key[2].
            /// The result keeps the input length, one output character per input character.
            /// </summary>
            protected string XOR(string text)
            {
                string xorKey = "XOR_KEY_PLACEHOLDER";

                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < text.Length; i++)
                {
                    char oneChar = text[i];

                    int seed = i % xorKey.Length;
                    uint xorChar = xorKey[seed];

                    char encodedChar = unchecked((char)(oneChar ^ xorChar));
                    builder.Append(encodedChar);
                }

                return builder.ToString();
            }
        }

        /// <summary>
        /// Bundle handed to BroadcastMessage through ParameterizedThreadStart; its 16-byte buffer
        /// matches the query SetPackage builds.
        /// </summary>
        private class SocketInfo
        {
            public IPEndPoint iep1;
            public System.Net.Sockets.Socket sock;
            public byte[] buff;

            public SocketInfo()
            {
                buff = new byte[16];
            }
        }

        /// <summary>
        /// Callback type for showNasInfo, called with each device RecvTSMessage accepts.
        /// </summary>
        public delegate void functionPointer(SearchConfig sconfig);

        public List<Nas> nasList;
        public List<Nas> authNASList;
        /// <summary>
        /// Called inside the lock for each accepted device; EmptyFunction can be assigned when
        /// nothing should be shown. If left null the call throws after the device is already in the
        /// list, and the exception is swallowed.
        /// </summary>
        public functionPointer showNasInfo;
        /// <summary>
        /// Shared result list for BroadcastAllAdapter; Broadcast builds its own local list with the
        /// same name instead.
        /// </summary>
        public List<SearchConfig> _SconfigList = new List<SearchConfig>();

        /// <summary>
        /// P/Invoke to the C runtime's memcmp, which returns 0 when the first count bytes are
        /// equal; both arrays must hold at least that many bytes.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msvcrt.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern int memcmp(byte[] b1, byte[] b2, long count);

        /// <summary>
        /// Reports whether the current Windows identity is in the built-in Administrators role; any
        /// exception while checking gives false.
        /// </summary>
        public bool IsUserAdministrator()
        {
            //bool value to hold our return value
            bool isAdmin;
            try
            {
                //get the currently logged in user
                System.Security.Principal.WindowsIdentity user = System.Security.Principal.WindowsIdentity.GetCurrent();
                System.Security.Principal.WindowsPrincipal principal = new System.Security.Principal.WindowsPrincipal(user);
                isAdmin = principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch (UnauthorizedAccessException ex)
            {
                isAdmin = false;
            }
            catch (Exception ex)
            {
                isAdmin = false;
            }
            return isAdmin;
        }

        /// <summary>
        /// No-op matching functionPointer, usable as showNasInfo.
        /// </summary>
        public void EmptyFunction(SearchConfig sconfig)
        {
        }

        /// <summary>
        /// Sends the discovery packet a second time after 300 ms from a worker thread; Broadcast
        /// sends the first copy itself. Send errors are ignored, since Broadcast may already have
        /// closed the socket.
        /// </summary>
        private void BroadcastMessage(Object o)
        {
            SocketInfo s = o as SocketInfo;

            Thread.Sleep(300);
            try
            {
                s.sock.SendTo(s.buff, s.iep1);
            }
            catch { }
        }

        /// <summary>
        /// Fixed eight-byte patterns map to fixed strings, checked in the order written, first
        /// match wins. Otherwise the text comes from nibbles: bytes 0x42,0x01,0x33 give "4." "2"
        /// "1" "3" = "4.213"; when the second byte is 0xFE the dotted form is used, so
        /// 0x42,0xFE,0x33 give "4.2.3".
        /// </summary>
        private string convertVersion(byte[] checkversion)	//轉換firmware版本碼到字串
        {
            string value = "";
            byte[] firmware390 = { 0x39, 0xFE, 0x30, 0x00, 0x00, 0x00, 0x00, 0x00 };
            byte[] firmware380 = { 0x38, 0xFE, 0x30, 0x00, 0x00, 0x00, 0x00, 0x00 };
            byte[] firmware381 = { 0x38, 0xFE, 0x31, 0x00, 0x00, 0x00, 0x00, 0x00 };
            byte[] firmware382 = { 0x38, 0xFE, 0x32, 0x00, 0x00, 0x00, 0x00, 0x00 };
            byte[] firmware351 = { 0x35, 0xFE, 0x31, 0x00, 0x00, 0x00, 0x00, 0x00 };
            byte[] firmware361 = { 0x36, 0xFE, 0x31, 0x00, 0x00, 0x00, 0x00, 0x00 };
            byte[] firmware400 = { 0x40, 0xFE, 0x30, 0x00, 0x00, 0x00, 0x00, 0x00 };
            byte[] firmware453 = { 0x45, 0x05, 0x33, 0x00, 0x00, 0x00, 0x00, 0x00 };

            if (memcmp(checkversion, firmware390, 8) == 0)
            {
                value = "3.9.0";
            }
            else if (memcmp(checkversion, firmware380, 8) == 0)
            {
                value = "3.8.0";
            }
            else if (memcmp(checkversion, firmware453, 8) == 0)
            {
                value = "4.533";
            }
            else if (memcmp(checkversion, firmware381, 8) == 0)
            {
                value = "3.8.1";
            }
            else if (memcmp(checkversion, firmware382, 8) == 0)
            {
                value = "3.8.2";
            }
            else if (memcmp(checkversion, firmware351, 8) == 0)
            {
                value = "3.5.1";
            }
            else if (memcmp(checkversion, firmware361, 8) == 0)
            {
                value = "3.6.1";
            }
            else if (memcmp(checkversion, firmware400, 8) == 0)
            {
                value = "4.0.0";
            }
            else if (checkversion[1] != 0xFE)
            {
                value = (Convert.ToString(checkversion[0] >> 4) + "." +
                Convert.ToString(checkversion[0] & 0xF) +
                Convert.ToString(checkversion[1]) +
                Convert.ToString(checkversion[2] & 0xF));
            }
            else
            {
                value = (Convert.ToString(checkversion[0] >> 4) + "." +
                Convert.ToString(checkversion[0] & 0xF) +
                "." + Convert.ToString(checkversion[2] & 0xF));
            }
            return (value);
        }
        /// <summary>
        /// Fills a 16-byte targeted query: the first six bytes are the MAC, the rest follow
        /// SetPackage's layout except bytes 8 and 10. buff must hold 16 bytes and MAC six; it
        /// always returns 0.
        /// </summary>
        public int setDetailPackage(ref byte[] buff, ref byte[] MAC)	//透過MAC值送查詢的Package		
        {
            Buffer.BlockCopy(MAC, 0, buff, 0, 6);

            buff[6] = 0x43;
            buff[7] = 0x6C;
            buff[8] = 0x02;
            buff[9] = 0x00;
            buff[10] = 0x05;
            buff[11] = 0x00;
            buff[12] = 0x00;
            buff[13] = 0x00;
            buff[14] = 0x25;
            buff[15] = 0x04;

            return 0;
        }

        /// <summary>
        /// Broadcast query with an all-zero MAC field. The receive methods drop datagrams whose
        /// first six bytes are zero, which keeps this query from counting as a reply if it is
        /// received back on the same port.
        /// </summary>
        public int SetPackage(ref byte[] buff)	//送查詢的Package		
        {
            buff[0] = 0x00;
            buff[1] = 0x00;
            buff[2] = 0x00;
            buff[3] = 0x00;
            buff[4] = 0x00;
            buff[5] = 0x00;
            buff[6] = 0x43;
            buff[7] = 0x6C;
            buff[8] = 0x00;
            buff[9] = 0x00;
            buff[10] = 0x01;
            buff[11] = 0x00;
            buff[12] = 0x00;
            buff[13] = 0x00;
            buff[14] = 0x25;
            buff[15] = 0x04;
            return 0;
        }

        /// <summary>
        /// Takes one datagram from the broadcast socket and drops it if the leading MAC is all
        /// zero, if it is 100 bytes or shorter, or if its source IP is already in SconfigList.
        /// Otherwise it walks TLV fields from offset 16 until three recognised fields (0x01 name,
        /// 0x29 model, 0x02 firmware) have been counted; a repeated type counts again.
        /// </summary>
        private bool RecvESMessage(ref System.Net.Sockets.Socket sock, ref IPEndPoint iep1, ref List<SearchConfig> SconfigList)
        {
            int index = 0;
            byte[] Data = new byte[2048];
            byte[] MAC = new byte[6];
            byte[] empty = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            EndPoint ep = iep1;
            SearchConfig newSearchConfig = new SearchConfig();

            try
            {
                // ReceiveFrom replaces ep with the sender's endpoint, which supplies the device IP
                // below.
                int retval = sock.ReceiveFrom(Data, ref ep);

                Buffer.BlockCopy(Data, 0, MAC, 0, 6);

                if (MAC.SequenceEqual(empty))
                {
                    return false;
                }
                if (retval <= 100)
                {
                    return false;
                }

                // An IPv4 endpoint prints as "a.b.c.d:port", so the part before the first colon is
                // the address.
                String[] tempep = ep.ToString().Split(':');
                newSearchConfig.IP = tempep[0];

                for (index = 0; index < SconfigList.Count; index++)
                {
                    if (SconfigList[index].IP == newSearchConfig.IP)
                    {
                        return false;
                    }
                }


                byte[] tempconvert = new byte[4];
                int waitlen = 0;
                int len = 0;
                int index2 = 0;
                int counttlv = 0;

                // Byte 16 is the first field's type. Each field is a type byte, a length byte and
                // that many value bytes, so the index moves by 2 + len: at 16 a 0x01 field of
                // length 5 gives the name from bytes 18–22 and the next type at 23.
                waitlen = Data[16];
                index2 = 16;

                while (counttlv < 3)
                {
                    if (waitlen == 0x01)
                    {
                        index2++;					//type
                        len = Data[index2];				//length
                        index2++;
                        newSearchConfig.name = Encoding.ASCII.GetString(Data, index2, len);
                        index2 = index2 + len;
                        counttlv++;
                        waitlen = Data[index2];
                        continue;
                    }

                    if (waitlen == 0x29)
                    {
                        index2++;					//type
                        len = Data[index2];				//length
                        index2++;
                        // The model value drops its last two bytes.
                        newSearchConfig.modelName = Encoding.ASCII.GetString(Data, index2, len - 2);
                        index2 = index2 + len;
                        counttlv++;
                        waitlen = Data[index2];
                        continue;
                    }

                    if (waitlen == 0x02)
                    {
                        index2++;					//type
                        len = Data[index2];				//length
                        index2++;
                        // Always copies eight bytes whatever the field length says, so
                        // convertVersion receives a full eight-byte pattern.
                        Buffer.BlockCopy(Data, index2, newSearchConfig.firmware, 0, 8);//取出完整的firmware版本
                        index2 = index2 + len;
                        counttlv++;
                        waitlen = Data[index2];
                        continue;
                    }
                    // Unrecognised field types are skipped by their length without being counted.
                    index2++;					//type
                    len = Data[index2];				//length
                    index2++;
                    index2 = index2 + len;
                    waitlen = Data[index2];
                }

                Sendresponse(ref Data, ref iep1, ref sock);

                newSearchConfig.sfirmware = convertVersion(newSearchConfig.firmware);
            }
            catch (SocketException e)
            {
                // Socket and other exceptions are swallowed, so one malformed datagram does not
                // end the discovery loop that called this method.
                int index3 = e.ErrorCode;
            }
            catch (Exception e) { }

            return true;
        }


        /// <summary>
        /// Handles replies arriving on port 8097 with the same zero-MAC, length and duplicate
        /// filters, then parses up to four counted fields. An entry needs a model name with a
        /// prefix CheckSupportNAS accepts; it is then appended to SconfigList and passed to
        /// showNasInfo. Every path returns false.
        /// </summary>
        private bool RecvTSMessage(ref System.Net.Sockets.Socket sock, ref IPEndPoint iep1, ref List<SearchConfig> SconfigList,
                                    ref System.Net.Sockets.Socket responseSock, ref IPEndPoint responeseiep1)
        {
            byte[] Data = new byte[2048];
            byte[] empty = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            EndPoint ep = iep1;
            SearchConfig newSearchConfig = new SearchConfig();

            try
            {
                int retval = sock.ReceiveFrom(Data, ref ep);
                byte[] MAC = new byte[6];
                Buffer.BlockCopy(Data, 0, MAC, 0, 6);

                if (MAC.SequenceEqual(empty))
                {
                    return false;
                }
                // BitConverter gives "00-11-22-33-44-55"; replacing the dashes yields
                // "00:11:22:33:44:55".
                newSearchConfig.MAC = BitConverter.ToString(MAC).Replace("-", ":");

                if (retval <= 100)
                {
                    return false;
                }

                String[] tempep = ep.ToString().Split(':');
                newSearchConfig.IP = tempep[0];

                // The duplicate check and the append happen under one lock, so two threads
                // receiving from the same IP cannot both add it.
                lock (thisLock)
                {

                    for (int index = 0; index < SconfigList.Count; index++)
                    {
                        if (SconfigList[index].IP == newSearchConfig.IP)
                        {
                            return false;
                        }
                    }


                    byte[] tempconvert = new byte[4];
                    int waitlen = 0;
                    int len = 0;
                    int index2 = 0;
                    int counttlv = 0;
                    // Stays 1 unless a matching 0xCA field is found.
                    Byte storageVersion = 1;

                    waitlen = Data[16];
                    index2 = 16;

                    while (counttlv < 4)
                    {
                        if (waitlen == 0x01)
                        {
                            index2++;					//type
                            len = Data[index2];				//length
                            index2++;
                            newSearchConfig.name = Encoding.ASCII.GetString(Data, index2, len);
                            index2 = index2 + len;
                            counttlv++;
                            waitlen = Data[index2];
                            continue;
                        }

                        if (waitlen == 0x49)
                        {
                            index2++;					//type
                            len = Data[index2];				//length
                            index2++;
                            // Here the model value drops only its last byte, unlike the 0x29 field
                            // in RecvESMessage.
                            newSearchConfig.modelName = Encoding.ASCII.GetString(Data, index2, len - 1);
                            index2 = index2 + len;
                            counttlv++;
                            waitlen = Data[index2];
                            continue;
                        }

                        if (waitlen == 0x02)
                        {
                            index2++;					//type
                            len = Data[index2];				//length
                            index2++;
                            Buffer.BlockCopy(Data, index2, newSearchConfig.firmware, 0, 8);//取出完整的firmware版本
                            index2 = index2 + len;
                            counttlv++;
                            waitlen = Data[index2];
                            continue;
                        }

                        if (waitlen == 0xCA)
                        {
                            index2++;					//type
                            len = Data[index2];				//length
                            index2++;
                            byte[] val_Temp = new byte[4];
                            Buffer.BlockCopy(Data, index2, val_Temp, 0, 4);
                            // BitConverter reads in the machine's byte order, little-endian on x86
                            // and x64, so 564 (0x234) corresponds to value bytes 34 02 00 00.
                            int flag = BitConverter.ToInt32(val_Temp, 0);
                            if (flag == 564)
                            {
                                // The storage version is the byte after the four flag bytes plus
                                // one more, i.e. value offset 5; a 0xCA field with another flag is
                                // skipped without being counted.
                                storageVersion = Data[index2 + 4 + 1];
                                counttlv++;
                            }
                            index2 = index2 + len;
                            waitlen = Data[index2];
                            continue;
                        }

                        index2++;					//type
                        len = Data[index2];				//length
                        index2++;
                        index2 = index2 + len;

                        // Stops once the next type would lie at or past the received length, so a
                        // reply lacking some of the four fields ends parsing rather than reading
                        // leftover buffer bytes.
                        if (index2 >= retval) break;  //to avoid index2 is over the size of Data

                        waitlen = Data[index2];
                    }

                    newSearchConfig.sfirmware = convertVersion(newSearchConfig.firmware);
                    newSearchConfig.storageVersion = storageVersion;

                    // A reply that ended before a model field was seen is dropped here.
                    if (newSearchConfig.modelName == null)
                    {
                        return false;
                    }
                    if (!CheckSupportNAS(newSearchConfig.modelName))
                    {
                        return false;
                    }

                    SconfigList.Add(newSearchConfig);
                    showNasInfo(newSearchConfig);
                }
            }
            catch (SocketException e)
            {
                int index3 = e.ErrorCode;
            }
            catch (Exception e) { }

            return false;
        }


        /// <summary>
        /// Handles replies arriving on port 9500 with the same zero-MAC, length and duplicate
        /// filters, then parses three counted fields (0x01 name, 0x49 model, 0x02 firmware) with
        /// the same bound check as RecvTSMessage into a local SearchConfig and writes it to the
        /// console. Every path returns false.
        /// </summary>
        private bool RecvVSMessage(ref System.Net.Sockets.Socket sock, ref IPEndPoint iep1, ref List<SearchConfig> SconfigList,
                                    ref System.Net.Sockets.Socket responseSock, ref IPEndPoint responeseiep1)
        {
            int index = 0;
            bool newentry = true;
            byte[] Data = new byte[2048];
            byte[] MAC = new byte[6];
            byte[] empty = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            EndPoint ep = iep1;
            SearchConfig newSearchConfig = new SearchConfig();

            try
            {
                int retval = sock.ReceiveFrom(Data, ref ep);

                Buffer.BlockCopy(Data, 0, MAC, 0, 6);

                if (MAC.SequenceEqual(empty))
                {
                    return false;
                }
                if (retval <= 100)
                {
                    return false;
                }

                String[] tempep = ep.ToString().Split(':');
                newSearchConfig.IP = tempep[0];

                newentry = true;
                for (index = 0; index < SconfigList.Count; index++)
                {
                    if (SconfigList[index].IP == newSearchConfig.IP)
                    {
                        newentry = false;
                        break;
                    }
                }
                if (newentry != true)
                {
                    return false;
                }

                byte[] tempconvert = new byte[4];
                int waitlen = 0;
                int len = 0;
                int index2 = 0;
                int counttlv = 0;

                waitlen = Data[16];
                index2 = 16;

                while (counttlv < 3)
                {
                    if (waitlen == 0x01)
                    {
                        index2++;					//type
                        len = Data[index2];				//length
                        index2++;
                        newSearchConfig.name = Encoding.ASCII.GetString(Data, index2, len);
                        index2 = index2 + len;
                        counttlv++;
                        waitlen = Data[index2];
                        continue;
                    }

                    if (waitlen == 0x49)
                    {
                        index2++;					//type
                        len = Data[index2];				//length
                        index2++;
                        newSearchConfig.modelName = Encoding.ASCII.GetString(Data, index2, len - 1);
                        index2 = index2 + len;
                        counttlv++;
                        waitlen = Data[index2];
                        continue;
                    }

                    if (waitlen == 0x02)
                    {
                        index2++;					//type
                        len = Data[index2];				//length
                        index2++;
                        Buffer.BlockCopy(Data, index2, newSearchConfig.firmware, 0, 8);//取出完整的firmware版本
                        index2 = index2 + len;
                        counttlv++;
                        waitlen = Data[index2];
                        continue;
                    }

                    index2++;					//type
                    len = Data[index2];				//length
                    index2++;
                    index2 = index2 + len;

                    if (index2 >= retval) break;  //to avoid index2 is over the size of Data

                    waitlen = Data[index2];
                }

                /****for debug used**************************************/
                Console.WriteLine("~~~~~~~~~~~~~~~~~~~~");
                Console.WriteLine("{0}  {1}  {2}   {3}", newSearchConfig.name, newSearchConfig.modelName, newSearchConfig.IP, newSearchConfig.sfirmware);

                Sendresponse(ref Data, ref responeseiep1, ref responseSock);

                newSearchConfig.sfirmware = convertVersion(newSearchConfig.firmware);
            }
            catch (SocketException e)
            {
                int index3 = e.ErrorCode;
            }
            catch (Exception e) { }

            return false;
        }

        private bool Sendresponse(ref byte[] Data, ref IPEndPoint iep1, ref System.Net.Sockets.Socket sock)
        {
            return true;
        }


        /// <summary>
        /// Returns the index of the first device whose MasterIP equals ip by ordinal string
        /// comparison, or -1 when none does.
        /// </summary>
        public int CheckNASConfigList(List<Nas> configList, string ip)//核對輸入該IP是否已經存在List中
        {
            int index = -1;
            for (int i = 0; i < configList.Count; i++)
            {
                if (ip == configList[i].MasterIP)
                {
                    index = i;
                    break;
                }
            }
            return index;
        }

        public int Broadcast(byte[] buff, ref List<SearchConfig> resultlist)
        {
            System.Net.Sockets.Socket sock = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
            IPEndPoint iep1 = new IPEndPoint(IPAddress.Broadcast, 8097);
            sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
            // ReuseAddress lets the listeners bind ports 8097 and 9500 even when other sockets in
            // the process already hold them.
            sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            IPEndPoint iep2 = new IPEndPoint(IPAddress.Any, 8097);
            System.Net.Sockets.Socket sock2 = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork,
                System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
            sock2.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            sock2.Bind(iep2);

            IPEndPoint iep3 = new IPEndPoint(IPAddress.Any, 9500);
            System.Net.Sockets.Socket sock3 = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork,
                System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
            sock3.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            sock3.Bind(iep3);

            SocketInfo sinfo = new SocketInfo();
            sinfo.iep1 = iep1;
            sinfo.sock = sock;
            sinfo.buff = buff;

            Thread t = new Thread(new ParameterizedThreadStart(BroadcastMessage));
            t.Start(sinfo);

            byte[] Data = new byte[20048];
            // A fresh list for each search; the field of the same name is not touched here.
            List<SearchConfig> _SconfigList = new List<SearchConfig>();
            DateTime tt;
            tt = DateTime.Now;

            // The deadline is a second-of-minute value wrapped at 60: starting at second 55 gives
            // 5. Only tt.Second is compared, so the loop ends at the first pass that falls in that
            // second, about ten seconds later.
            int max = 0;
            max = tt.Second + 10;
            if (max >= 60)
            {
                max = max - 60;
            }

            // First copy of the query; BroadcastMessage sends the second.
            sock.SendTo(buff, iep1);
            while (true)
            {
                // threadIndex.runIndex acts as an external stop flag; the sockets are closed and
                // the results gathered so far are returned.
                if (threadIndex.runIndex == false)
                {
                    sock.Close();
                    sock3.Close();
                    sock2.Close();
                    resultlist = _SconfigList;
                    return 0;
                }

                tt = DateTime.Now;
                SearchConfig newSconfig = new SearchConfig();

                if (tt.Second == max)
                {
                    break;
                }

                // Poll's timeout is in microseconds, so each check barely waits and the loop
                // spins; one ready socket is serviced per pass, in the order sock, sock2, sock3.
                if (sock.Poll(2, System.Net.Sockets.SelectMode.SelectRead))
                {
                    RecvESMessage(ref sock, ref iep1, ref _SconfigList);
                }
                else if (sock2.Poll(2, System.Net.Sockets.SelectMode.SelectRead))
                {
                    RecvTSMessage(ref sock2, ref iep2, ref _SconfigList, ref sock, ref iep1);
                }
                else if (sock3.Poll(2, System.Net.Sockets.SelectMode.SelectRead))
                {
                    RecvVSMessage(ref sock3, ref iep3, ref _SconfigList, ref sock, ref iep1);
                }
            }
            sock.Close();
            sock3.Close();
            sock2.Close();
            resultlist = _SconfigList;

            return 0;
        }

        public void CheckNetworkInterface(List<string> acceptIPList, List<string> denyIPList)
        {
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface ni in interfaces)
            {
                foreach (UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses)
                {
                    // "InterNetwork" is the AddressFamily name for IPv4, so IPv6 addresses are
                    // skipped.
                    if (ip.Address.AddressFamily.ToString() != "InterNetwork")
                        continue;
                    if (IsValidIP(ip.Address.ToString()) == false)
                        continue;
                    if (ip.Address.ToString() == "127.0.0.1")
                        continue;
                    if (ip.Address.ToString().IndexOf("169.254") != -1)
                        continue;

                    System.Net.Sockets.Socket sock = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork,
                        System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);

                    IPEndPoint iep2 = new IPEndPoint(IPAddress.Parse(ip.Address.ToString()), 8097);

                    System.Net.Sockets.Socket sock2 = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork,
                        System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);

                    IPEndPoint iep3 = new IPEndPoint(IPAddress.Parse(ip.Address.ToString()), 9500);

                    try
                    {
                        sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                        sock2.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                        sock.Bind(iep2);
                        sock2.Bind(iep3);

                        acceptIPList.Add(ip.Address.ToString());
                    }
                    catch
                    {
                        // Failing either bind puts the address on the deny list even if the first
                        // bind succeeded.
                        denyIPList.Add(ip.Address.ToString());
                    }
                    sock.Close();
                    sock2.Close();
                }
            }
        }


        public bool IsValidIP(string strIP)
        {
            return (System.Text.RegularExpressions.Regex.IsMatch(strIP, @"^([1-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])(\.([0-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])){3}$"));
        }
        /// <summary>
        /// Decimal 1–65535 without leading zeros: "8080" and "65535" match, "0", "08080" and
        /// "65536" do not.
        /// </summary>
        public bool IsValidPort(string strPort)
        {
            return (System.Text.RegularExpressions.Regex.IsMatch(strPort, @"^([1-9][0-9]{0,3}|[1-5][0-9]{4}|6[0-4][0-9]{3}|65[0-4][0-9]{2}|655[0-2][0-9]|6553[0-5])$"));
        }

        /// <summary>
        /// Runs discovery from one local IPv4 address passed as the object argument. It binds a
        /// sending socket to that address on 8097 and a listener on 9500, broadcasts the query
        /// three times, then polls until threadIndex.runIndex is false, feeding 8097 replies to
        /// RecvTSMessage and 9500 replies to RecvVSMessage. Unlike Broadcast it has no time limit.
        /// </summary>
        public void BroadcastAllAdapter(Object o)
        {
            string ip = o as string;
            byte[] buff = new byte[16];

            SetPackage(ref buff);
            System.Net.Sockets.Socket sock = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork,
                                            System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
            IPEndPoint iep1 = new IPEndPoint(IPAddress.Parse(ip), 8097);
            IPEndPoint iep2 = new IPEndPoint(IPAddress.Broadcast, 8097);

            sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
            sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // Binding to the given address makes it the source of the broadcast, and replies sent
            // back to it on 8097 arrive on this same socket.
            sock.Bind(iep1);

            IPEndPoint iep3 = new IPEndPoint(IPAddress.Parse(ip), 9500);

            System.Net.Sockets.Socket sock3 = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork,
                System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
            sock3.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            sock3.Bind(iep3);

            // The query goes out three times; each copy is an independent UDP datagram, and
            // duplicate replies are dropped by the IP check in the parsers.
            sock.SendTo(buff, iep2);
            sock.SendTo(buff, iep2);
            sock.SendTo(buff, iep2);

            while (true)
            {
                if (threadIndex.runIndex == false)
                {
                    sock.Close();
                    sock3.Close();
                    return;
                }

                if (sock.Poll(2, System.Net.Sockets.SelectMode.SelectRead))
                {
                    RecvTSMessage(ref sock, ref iep1, ref _SconfigList, ref sock, ref iep1);
                }
                else if (sock3.Poll(2, System.Net.Sockets.SelectMode.SelectRead))
                {
                    RecvVSMessage(ref sock3, ref iep3, ref _SconfigList, ref sock, ref iep1);
                }
            }
        }

        /// <summary>
        /// Loads net_setting XML and adds one NasPort per IPInfo element to the controller at the
        /// reported slot id (always 0 for non-ES devices), with IPv4, status, MAC and, for ES
        /// devices, the port type. It returns "static" if any online port has a static IP type,
        /// else the IP type of the port equal to MasterIP, else an empty string.
        /// </summary>
        public string GetIPType(ref Nas nas, int timeout, int ssl)
        {
            HttpWebRequest myReq = null;
            XmlReader xmlReader = null;

            // Raises the process-wide limit on concurrent connections per host; every CGI method
            // here sets it before its request.
            ServicePointManager.DefaultConnectionLimit = 500;

            string portNumber = Convert.ToString(nas.Port);

            // A device reached through its service port is always addressed over HTTPS on
            // ServicePort, whatever ssl the caller passed.
            if (nas.IsUsingServicePort)
            {
                ssl = 1;
                portNumber = Convert.ToString(nas.ServicePort);
            }
            string target = nas.MasterIP + ":" + portNumber + "/cgi-bin/sys/sysRequest.cgi?subfunc=net_setting&sid=" + nas.Sid;

            if (ssl == 0)
            {
                myReq = (HttpWebRequest)HttpWebRequest.Create("http://" + target);
            }
            else
            {
                ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => { return true; };
                myReq = (HttpWebRequest)HttpWebRequest.Create("https://" + target);
            }

            // The timeout argument is in seconds; HttpWebRequest expects milliseconds.
            myReq.Timeout = timeout * 1000;

            // A null proxy makes the request go straight to the device instead of through any
            // system proxy.
            myReq.Proxy = null;

            try
            {
                xmlReader = XmlReader.Create(myReq.GetResponse().GetResponseStream());
            }
            catch (Exception exc)
            {
                Console.WriteLine(" error on access NAS at " + nas.MasterIP + " , message=" + exc.Message);
                ERROR_ex = exc.Message;
                SetErrorMessage("NetworkType" + exc.Message);
            }

            // If the request failed, xmlReader is still null; the loop below then throws into the
            // empty catch and the method returns an empty string.
            bool isStatic = false;
            int slotID = 0;
            string staticIPType = "";

            try
            {
                while (xmlReader.ReadToFollowing("IPInfo"))
                {
                    NasPort port = new NasPort();

                    xmlReader.ReadToFollowing("interfaceName");
                    string interfaceName = xmlReader.ReadString();
                    if (nas.ProductType == Nas.EnumProductType.ES)
                    {
                        // Called once per interface: each call fetches the binding configuration
                        // again and appends the tagEthnet names to nas.Interface, and
                        // VerifyServicePort uses the first matching position.
                        string tadService = GetTagService(nas, timeout, ssl);

                        xmlReader.ReadToFollowing("interfaceSlotid");
                        slotID = Int32.Parse(xmlReader.ReadString());

                        if (VerifyServicePort(nas, tadService, interfaceName))
                        {
                            port.Type = NasPortType.ServicePort;
                        }
                        else
                        {
                            bool isManagePort = false;
                            // Only a plain ES prefix reads isManagePort; an ES-classed TDS or TES
                            // device marks every non-service port as DataPort.
                            if (GetModelType(nas.ModelName).Equals("ES"))
                            {
                                xmlReader.ReadToFollowing("isManagePort");
                                isManagePort = xmlReader.ReadString().Equals("1") ? true : false;
                            }
                            port.Type = isManagePort ? NasPortType.ManagedPort : NasPortType.DataPort;
                        }
                    }

                    xmlReader.ReadToFollowing("IPType");
                    string IPType = xmlReader.ReadString();

                    xmlReader.ReadToFollowing("IP1");
                    string IP1 = xmlReader.ReadString();
                    xmlReader.ReadToFollowing("IP2");
                    string IP2 = xmlReader.ReadString();
                    xmlReader.ReadToFollowing("IP3");
                    string IP3 = xmlReader.ReadString();
                    xmlReader.ReadToFollowing("IP4");
                    string IP4 = xmlReader.ReadString();
                    // The address is rebuilt from four separate octet elements.
                    port.IPv4 = IP1 + "." + IP2 + "." + IP3 + "." + IP4;

                    if (port.IPv4 == nas.MasterIP)
                    {
                        port.IsMaster = true;
                        staticIPType = IPType;
                    }

                    xmlReader.ReadToFollowing("status");
                    port.Status = (xmlReader.ReadString().Equals("1") ? NasPortStatus.Online : NasPortStatus.Offline);

                    // Only online ports count toward the static result; the first such port
                    // settles it.
                    if ((isStatic != true) && (port.Status == NasPortStatus.Online) && IPType.Equals("static"))
                    {
                        isStatic = true;
                    }

                    xmlReader.ReadToFollowing("macAddress");
                    port.MAC = xmlReader.ReadString();
                    // The slot id indexes ControllerList directly, so GetNasSysInfo must have
                    // created that controller before this call.
                    nas.ControllerList[slotID].PortList.Add(port);
                }
            }
            catch
            {
            }

            if (isStatic)
            {
                return "static";
            }

            return staticIPType;
        }


        /// <summary>
        /// Loads sysinfo XML and fills model names, firmware, StorageV2 and the controller list. It
        /// returns "OK", an exception message, Global.authError, Global.nasForceSSL when the reply
        /// came back under the other scheme, or "XML is null." when authPassed is missing. When
        /// authPassed is not 1 it logs in again and recurses.
        /// </summary>
        public string GetNasSysInfo(ref Nas nas, int timeout, int ssl)
        {
            ServicePointManager.DefaultConnectionLimit = 500;

            HttpWebRequest myReq = null;
            XDocument xmldoc = null;

            string portNumber = Convert.ToString(nas.Port);
            // Decided from the ports the device already has, before the controller list is cleared
            // below.
            if (CheckIfUseServicePort(nas))
            {
                ssl = 1;
                portNumber = Convert.ToString(nas.ServicePort);
                nas.IsUsingServicePort = true;
            }
            else
            {
                nas.IsUsingServicePort = false;
            }

            try
            {
                ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => { return true; };
                if (ssl == 0)
                {
                    myReq = (HttpWebRequest)HttpWebRequest.Create("http://" + nas.MasterIP + ":" + portNumber + "/cgi-bin/management/manaRequest.cgi?subfunc=sysinfo&sid=" + nas.Sid);
                }
                else
                {
                    myReq = (HttpWebRequest)HttpWebRequest.Create("https://" + nas.MasterIP + ":" + portNumber + "/cgi-bin/management/manaRequest.cgi?subfunc=sysinfo&sid=" + nas.Sid);
                }
                myReq.Timeout = timeout * 1000;
                myReq.Proxy = null;


                xmldoc = XDocument.Load(myReq.GetResponse().GetResponseStream());

                String recvProtocol = (ssl == 0) ? "HTTP" : "HTTPS";
                // Address holds the final URI after redirects, so a scheme other than the one
                // requested means the device redirected between HTTP and HTTPS.
                if (myReq.Address.Scheme.ToUpper() != recvProtocol)
                {
                    ERROR_auth = Global.nasForceSSL;
                    return Global.nasForceSSL;
                }

                myReq.GetResponse().Close();
            }
            catch (WebException e)
            {
                // An ES device gets one retry with a fresh session after a request failure;
                // sysInfoRetrying stops a failed retry from retrying again.
                if (nas.ProductType == Nas.EnumProductType.ES && !sysInfoRetrying)
                {
                    string sid = "";
                    sid = NasAuthentication(nas, timeout, ssl);

                    if (sid == "")
                    {
                        Console.WriteLine(Global.authError);
                        ERROR_auth = Global.authError;
                        SetErrorMessage("manarequest:" + Global.authError);
                        return Global.authError;
                    }
                    nas.Sid = sid;
                    sysInfoRetrying = true;
                    try
                    {
                        return GetNasSysInfo(ref nas, timeout, ssl);
                    }
                    finally
                    {
                        sysInfoRetrying = false;
                    }
                }
                else
                {
                    Console.WriteLine("message error on access NAS at " + nas.MasterIP + " , message=" + e.Message);
                    ERROR_ex = e.Message;
                    SetErrorMessage("manarequest:" + e.Message);
                    return e.Message;
                }
            }

            catch (Exception e)
            {
                Console.WriteLine("message error on access NAS at " + nas.MasterIP + " , message=" + e.Message);
                ERROR_ex = e.Message;
                SetErrorMessage("manarequest:" + e.Message);
                return e.Message;
            }

            // check if sid doesn't match
            XElement node;
            node = xmldoc.XPathSelectElement("/QDocRoot/authPassed");
            if (node == null)
                return ("XML is null.");

            // NasAuthentication returns an empty sid when the login is rejected, which ends this
            // recursion with authError; otherwise the call repeats with the new sid.
            if (node.Value != ("1"))
            {
                string sid = "";
                sid = NasAuthentication(nas, timeout, ssl);
                // The new sid is stored before the empty check, so a failed login leaves Sid
                // empty.
                nas.Sid = sid;

                if (sid == "")
                {
                    Console.WriteLine(Global.authError);
                    ERROR_auth = Global.authError;
                    SetErrorMessage("manarequest:" + Global.authError);
                    return Global.authError;
                }
                return GetNasSysInfo(ref nas, timeout, ssl);
            }

            node = xmldoc.XPathSelectElement("/QDocRoot/model/storage_v2");
            if (node != null)
            {
                if (node.Value == ("1"))
                {
                    nas.StorageV2 = true;
                }
                else
                {
                    nas.StorageV2 = false;
                }
                nas.IsStorageV2Null = false;
            }
            else
            {
                nas.IsStorageV2Null = true;
            }


            node = xmldoc.XPathSelectElement("/QDocRoot/model/displayModelName");
            if (node != null)
            {
                nas.ModelName = node.Value;
            }
            node = xmldoc.XPathSelectElement("/QDocRoot/model/internalModelName");
            if (node != null)
            {
                nas.InternalModelName = node.Value;
            }
            node = xmldoc.XPathSelectElement("/QDocRoot/firmware/version");
            if (node != null)
            {
                nas.Firmware = node.Value;
            }

            // Clearing drops any ports GetIPType added before, so GetIPType has to run after this
            // method to repopulate them.
            nas.ControllerList.Clear();

            //get ServicePortNumber, Hostname and SerialNumber
            if (nas.ProductType == Nas.EnumProductType.ES)
            {
                NasController controller1 = new NasController();
                NasController controller2 = new NasController();
                bool isTwoController = false;

                node = xmldoc.XPathSelectElement("/QDocRoot/func/ownContent/root/sys_info");
                var infos = from el in node.Elements("info") select el;
                foreach (XElement info in infos)
                {
                    // Server names and serial numbers come from info entries identified by their
                    // descript text; the sca column is the first controller and an scb column,
                    // when present, the second.
                    if (info.XPathSelectElement("descript").Value == "Server name")
                    {
                        controller1.Name = info.XPathSelectElement("sca").Value;
                        if (info.XPathSelectElement("scb") != null)
                        {
                            isTwoController = true;
                            controller2.Name = info.XPathSelectElement("scb").Value;
                        }
                    }
                    if (info.XPathSelectElement("descript").Value == "Serial number")
                    {
                        controller1.SerialNumber = info.XPathSelectElement("sca").Value;
                        if (info.XPathSelectElement("scb") != null)
                        {
                            controller2.SerialNumber = info.XPathSelectElement("scb").Value;
                        }
                    }
                }

                nas.ControllerList.Add(controller1);
                if (isTwoController)
                {
                    nas.ControllerList.Add(controller2);
                }

                // Only ES devices read their service port number here; TS devices keep whatever
                // ServicePort they had.
                GetServicePortNumber(ref nas, timeout, ssl);
            }
            else if (nas.ProductType == Nas.EnumProductType.TS)
            {
                // Product types other than ES and TS leave the controller list empty.
                NasController controller = new NasController();
                node = xmldoc.XPathSelectElement("/QDocRoot/hostname");
                if (node != null)
                {
                    controller.Name = node.Value;
                }
                node = xmldoc.XPathSelectElement("/QDocRoot/func/ownContent/root/serial_number");
                if (node != null)
                {
                    controller.SerialNumber = node.Value;
                }
                nas.ControllerList.Add(controller);
            }


            return "OK";
        }

        /// <summary>
        /// Reads the Serviceport value from sys_setting into nas.ServicePort. On a request failure
        /// it returns with ServicePort unchanged; an auth failure is only logged and parsing
        /// continues. A non-numeric value makes int.Parse throw out to the caller.
        /// </summary>
        public void GetServicePortNumber(ref Nas nas, int timeout, int ssl)
        {
            ServicePointManager.DefaultConnectionLimit = 500;

            HttpWebRequest myReq = null;
            XDocument xmldoc = null;

            string portNumber = Convert.ToString(nas.Port);
            if (nas.IsUsingServicePort)
            {
                ssl = 1;
                portNumber = Convert.ToString(nas.ServicePort);
            }
            try
            {
                if (ssl == 0)
                {
                    myReq = (HttpWebRequest)HttpWebRequest.Create("http://" + nas.MasterIP + ":" + portNumber + "/cgi-bin/sys/sysRequest.cgi?subfunc=sys_setting&sid=" + nas.Sid);
                }
                else
                {
                    ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => { return true; };
                    myReq = (HttpWebRequest)HttpWebRequest.Create("https://" + nas.MasterIP + ":" + portNumber + "/cgi-bin/sys/sysRequest.cgi?subfunc=sys_setting&sid=" + nas.Sid);
                }
                myReq.Timeout = timeout * 1000;

                xmldoc = XDocument.Load(myReq.GetResponse().GetResponseStream());
                myReq.GetResponse().Close();
            }
            catch (Exception e)
            {
                Console.WriteLine("GetServicePortNumber error on access NAS at " + nas.MasterIP + " , message=" + e.Message);
                ERROR_ex = e.Message;
                SetErrorMessage("GetServicePortNumber:" + e.Message);
                return;
            }

            // check if sid doesn't match
            XElement node;
            node = xmldoc.XPathSelectElement("/QDocRoot/authPassed");
            if (node.Value != ("1"))
            {
                Console.WriteLine(Global.authError);
                ERROR_auth = Global.authError;
                SetErrorMessage("GetServicePortNumber:" + Global.authError);
            }

            node = xmldoc.XPathSelectElement("/QDocRoot/func/ownContent/system/Serviceport");
            if (node != null)
            {
                nas.ServicePort = int.Parse(node.Value);
            }
        }

        /// <summary>
        /// Asks the device to enable the iSCSI service on the given port. port is inserted into the
        /// URL unescaped, so it should be a plain number such as one IsValidPort accepts. Returns
        /// "1" when authPassed is 1 and an empty string on any failure.
        /// </summary>
        public string EnableiSCSISService(ref Nas nas, int timeout, int ssl, string port)
        {
            HttpWebRequest myReq = null;
            ServicePointManager.DefaultConnectionLimit = 500;
            XDocument xmldoc = null;

            string portNumber = Convert.ToString(nas.Port);
            if (nas.IsUsingServicePort)
            {
                ssl = 1;
                portNumber = Convert.ToString(nas.ServicePort);
            }
            try
            {
                if (ssl == 0)
                {
                    myReq = (HttpWebRequest)HttpWebRequest.Create("http://" + nas.MasterIP + ":"
                                                                  + portNumber + "/cgi-bin/disk/iscsi_portal_setting.cgi?func=set"
                                                                  + "&ISNSIP=&bServiceEnable=1&servicePort="
                                                                  + port
                                                                  + "&sid="
                                                                  + nas.Sid);
                }
                else
                {
                    ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => { return true; };
                    myReq = (HttpWebRequest)HttpWebRequest.Create("https://" + nas.MasterIP + ":"
                                                  + portNumber + "/cgi-bin/disk/iscsi_portal_setting.cgi?func=set"
                                                  + "&ISNSIP=&bServiceEnable=1&servicePort="
                                                  + port
                                                  + "&sid="
                                                  + nas.Sid);
                }
                myReq.Timeout = timeout * 1000;

                xmldoc = XDocument.Load(myReq.GetResponse().GetResponseStream());
                myReq.GetResponse().Close();
            }
            catch (Exception e)
            {
                Console.WriteLine("SID error on access NAS at " + nas.MasterIP + " , message=" + e.Message);
                SetErrorMessage("enableservice:" + e.Message);
                ERROR_ex = e.Message;
                return "";
            }

            // check if sid doesn't match

            var node = xmldoc.XPathSelectElement("/QDocRoot/authPassed");
            if (node.Value != ("1"))
            {
                Console.WriteLine("authentication failed");
                ERROR_auth = "Authentication failed";
                SetErrorMessage("enableservice:" + Global.authError);
                return "";
            }

            return "1";
        }

        /// <summary>
        /// Reads bServiceEnable and servicePort into the ref arguments and returns the enable
        /// value. Timeouts are rethrown; other failures return the caller's strServiceEnable
        /// unchanged, and an auth failure sets it to "false". Elements missing from the reply leave
        /// the matching argument untouched.
        /// </summary>
        public string GetISCSIStatus(ref Nas nas, int timeout, int ssl, ref string port, ref string strServiceEnable)
        {
            ServicePointManager.DefaultConnectionLimit = 500;

            HttpWebRequest myReq = null;
            XDocument xmldoc = null;

            string portNumber = Convert.ToString(nas.Port);
            if (nas.IsUsingServicePort)
            {
                ssl = 1;
                portNumber = Convert.ToString(nas.ServicePort);
            }
            try
            {
                if (ssl == 0)
                {
                    myReq = (HttpWebRequest)HttpWebRequest.Create("http://" + nas.MasterIP + ":" + portNumber + "/cgi-bin/disk/iscsi_portal_setting.cgi?func=extra_get&iSCSI_portal=1&sid=" + nas.Sid);
                }
                else
                {
                    ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => { return true; };
                    myReq = (HttpWebRequest)HttpWebRequest.Create("https://" + nas.MasterIP + ":" + portNumber + "/cgi-bin/disk/iscsi_portal_setting.cgi?func=extra_get&iSCSI_portal=1&sid=" + nas.Sid);
                }
                myReq.Timeout = timeout * 1000;

                xmldoc = XDocument.Load(myReq.GetResponse().GetResponseStream());
                myReq.GetResponse().Close();
            }
            catch (WebException exc)
            {
                Console.WriteLine("SID error on access NAS at " + nas.MasterIP + " , message=" + exc.Message);
                ERROR_ex = exc.Message;
                SetErrorMessage("iscsiStatus:" + exc.Message);

                if (exc.Status == WebExceptionStatus.Timeout)
                {
                    throw exc;
                }
                return strServiceEnable;
            }
            catch (Exception e)
            {
                Console.WriteLine("SID error on access NAS at " + nas.MasterIP + " , message=" + e.Message);
                ERROR_ex = e.Message;
                SetErrorMessage("iscsiStatus:" + e.Message);
                return strServiceEnable;
            }

            // check if sid doesn't match

            var node = xmldoc.XPathSelectElement("/QDocRoot/authPassed");
            if (node.Value != ("1"))
            {
                Console.WriteLine(Global.authError);
                ERROR_auth = Global.authError;
                SetErrorMessage("iscsiStatus:" + Global.authError);
                strServiceEnable = "false";
                return strServiceEnable;
            }

            node = xmldoc.XPathSelectElement("/QDocRoot/iSCSIPortal/bServiceEnable");
            if (node != null)
            {
                strServiceEnable = node.Value;
            }

            node = null;
            node = xmldoc.XPathSelectElement("/QDocRoot/iSCSIPortal/servicePort");
            if (node != null)
            {
                port = node.Value;
            }

            return strServiceEnable;
        }


        /// <summary>
        /// Loads the service-binding configuration and copies ModelName and InternalModelName from
        /// it. It returns null on a request or auth failure and for non-ES devices; for ES it
        /// appends each tagEthnet text to nas.Interface and returns the text of the eleventh
        /// tagService element, so that element must exist. Timeouts are rethrown.
        /// </summary>
        public string GetTagService(Nas nas, int timeout, int ssl)
        {
            ServicePointManager.DefaultConnectionLimit = 500;

            HttpWebRequest myReq = null;
            XDocument xmldoc = null;

            string portNumber = Convert.ToString(nas.Port);
            if (nas.IsUsingServicePort)
            {
                ssl = 1;
                portNumber = Convert.ToString(nas.ServicePort);
            }
            try
            {
                if (ssl == 0)
                {
                    myReq = (HttpWebRequest)HttpWebRequest.Create("http://" + nas.MasterIP + ":" + portNumber + "/cgi-bin/sys/servicebindingrequest.cgi?subfunc=service_binding&act=load_cfg&sid=" + nas.Sid);
                }
                else
                {
                    ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => { return true; };
                    myReq = (HttpWebRequest)HttpWebRequest.Create("https://" + nas.MasterIP + ":" + portNumber + "/cgi-bin/sys/servicebindingrequest.cgi?subfunc=service_binding&act=load_cfg&sid=" + nas.Sid);
                }
                myReq.Timeout = timeout * 1000;

                xmldoc = XDocument.Load(myReq.GetResponse().GetResponseStream());
                myReq.GetResponse().Close();
            }
            catch (WebException exc)
            {
                Console.WriteLine("GetTagService error on access NAS at " + nas.MasterIP + " , message=" + exc.Message);
                ERROR_ex = exc.Message;
                SetErrorMessage("GetTagService:" + exc.Message);

                if (exc.Status == WebExceptionStatus.Timeout)
                {
                    throw exc;
                }
                return null;
            }
            catch (Exception e)
            {
                Console.WriteLine("GetTagService error on access NAS at " + nas.MasterIP + " , message=" + e.Message);
                ERROR_ex = e.Message;
                SetErrorMessage("GetTagService:" + e.Message);
                return null;
            }

            // check if sid doesn't match
            var node = xmldoc.XPathSelectElement("/QDocRoot/authPassed");
            if (node.Value != ("1"))
            {
                ERROR_auth = Global.authError;
                SetErrorMessage("GetTagService:" + Global.authError);
                return null;
            }

            // parsing the service_bindingrequest to get the value of tagService

            node = xmldoc.XPathSelectElement("/QDocRoot/model/displayModelName");
            nas.ModelName = node.Value;

            node = xmldoc.XPathSelectElement("/QDocRoot/model/internalModelName");
            nas.InternalModelName = node.Value;

            // The model names were just replaced from this reply, so ProductType here reflects
            // what the device reports now.
            if (nas.ProductType != Nas.EnumProductType.ES)
            {
                return null;
            }

            node = xmldoc.XPathSelectElement("/QDocRoot");
            var tmpInterfaces = from tmpinterface in node.Elements("tagEthnet") select tmpinterface;

            foreach (XElement tmpInterface in tmpInterfaces)
            {
                nas.Interface.Add(tmpInterface.Value);
            }

            var tagService = xmldoc.XPathSelectElements("/QDocRoot/tagService");
            return tagService.ElementAt(10).Value;
        }

        /// <summary>
        /// Returns the ethdev name of the IPConfig entry whose IP equals MasterIP, or null when no
        /// entry matches or the request fails; timeouts are rethrown.
        /// </summary>
        public string GetEthdev(Nas nas, int timeout, int ssl)
        {
            ServicePointManager.DefaultConnectionLimit = 500;

            HttpWebRequest myReq = null;
            XDocument xmldoc = null;

            string portNumber = Convert.ToString(nas.Port);
            if (nas.IsUsingServicePort)
            {
                ssl = 1;
                portNumber = Convert.ToString(nas.ServicePort);
            }
            try
            {
                if (ssl == 0)
                {
                    myReq = (HttpWebRequest)HttpWebRequest.Create("http://" + nas.MasterIP + ":" + portNumber + "/cgi-bin/sys/sysRequest.cgi?subfunc=net_setting&action=get_all_eth_ip&sid=" + nas.Sid);
                }
                else
                {
                    ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => { return true; };
                    myReq = (HttpWebRequest)HttpWebRequest.Create("https://" + nas.MasterIP + ":" + portNumber + "/cgi-bin/sys/sysRequest.cgi?subfunc=net_setting&action=get_all_eth_ip&sid=" + nas.Sid);
                }
                myReq.Timeout = timeout * 1000;

                xmldoc = XDocument.Load(myReq.GetResponse().GetResponseStream());
                myReq.GetResponse().Close();
            }
            catch (WebException exc)
            {
                Console.WriteLine("GetEthdev error on access NAS at " + nas.MasterIP + " , message=" + exc.Message);
                ERROR_ex = exc.Message;
                SetErrorMessage("GetEthdev:" + exc.Message);

                if (exc.Status == WebExceptionStatus.Timeout)
                {
                    throw exc;
                }
                return null;
            }
            catch (Exception e)
            {
                Console.WriteLine("GetEthdev error on access NAS at " + nas.MasterIP + " , message=" + e.Message);
                ERROR_ex = e.Message;
                SetErrorMessage("GetEthdev:" + e.Message);
                return null;
            }

            // check if sid doesn't match
            var node = xmldoc.XPathSelectElement("/QDocRoot/authPassed");
            if (node.Value != ("1"))
            {
                Console.WriteLine(Global.authError);
                ERROR_auth = Global.authError;
                SetErrorMessage("GetEthdev:" + Global.authError);
                return null;
            }

            // parsing the net_setting to get the value of etdhev

            var ipConfig = from iPConfig in xmldoc.XPathSelectElement("/QDocRoot/func/ownContent").Elements("IPConfig") select iPConfig;
            foreach (XElement ip in ipConfig)
            {
                if (nas.MasterIP == ip.XPathSelectElement("IP").Value)
                {
                    return ip.XPathSelectElement("ethdev").Value;
                }
            }

            return null;
        }

        /// <summary>
        /// True only when authPassed is 1, displayModelName has a prefix CheckSupportNAS accepts,
        /// storage_v2 is "1" and, for TS-type devices, IS_FLEXIBLE_VOLUME_SUPPORT is "1". Timeouts
        /// are rethrown and other failures give false.
        /// </summary>
        public bool IsNasModelSupported(Nas nas, int timeout, int ssl)
        {
            ServicePointManager.DefaultConnectionLimit = 500;

            HttpWebRequest myReq = null;
            XDocument xmldoc = null;

            string portNumber = Convert.ToString(nas.Port);
            if (nas.IsUsingServicePort)
            {
                ssl = 1;
                portNumber = Convert.ToString(nas.ServicePort);
            }
            try
            {
                if (ssl == 0)
                {
                    myReq = (HttpWebRequest)HttpWebRequest.Create("http://" + nas.MasterIP + ":" + portNumber + "/cgi-bin/disk/disk_manage.cgi?func=model_get_limitation&sid=" + nas.Sid);
                }
                else
                {
                    ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => { return true; };
                    myReq = (HttpWebRequest)HttpWebRequest.Create("https://" + nas.MasterIP + ":" + portNumber + "/cgi-bin/disk/disk_manage.cgi?func=model_get_limitation&sid=" + nas.Sid);
                }
                myReq.Timeout = timeout * 1000;

                xmldoc = XDocument.Load(myReq.GetResponse().GetResponseStream());
                myReq.GetResponse().Close();
            }
            catch (WebException exc)
            {
                Console.WriteLine("GetModelLimitation error on access NAS at " + nas.MasterIP + " , message=" + exc.Message);
                SetErrorMessage("GetModelLimitation:" + exc.Message);

                if (exc.Status == WebExceptionStatus.Timeout)
                {
                    throw exc;
                }
                return false;
            }
            catch (Exception e)
            {
                Console.WriteLine("GetModelLimitation error on access NAS at " + nas.MasterIP + " , message=" + e.Message);
                SetErrorMessage("GetModelLimitation:" + e.Message);
                return false;
            }

            // check if sid doesn't match
            var node = xmldoc.XPathSelectElement("/QDocRoot/authPassed");
            if (node.Value != ("1"))
            {
                Console.WriteLine(Global.authError);
                ERROR_auth = Global.authError;
                SetErrorMessage("GetModelLimitation:" + Global.authError);
                return false;
            }

            node = xmldoc.XPathSelectElement("/QDocRoot/model/displayModelName");
            if (node == null || !CheckSupportNAS(node.Value))
            {
                return false;
            }
            // ModelName is replaced only after the support check passes, so an unsupported reply
            // leaves the device's previous name in place.
            nas.ModelName = node.Value;

            node = xmldoc.XPathSelectElement("/QDocRoot/model/internalModelName");
            if (node != null)
            {
                nas.InternalModelName = node.Value;
            }

            node = xmldoc.XPathSelectElement("/QDocRoot/model/storage_v2");
            if (node != null && node.Value == "1")
            {
                if (nas.ProductType == Nas.EnumProductType.TS)
                {
                    node = xmldoc.XPathSelectElement("/QDocRoot/IS_FLEXIBLE_VOLUME_SUPPORT");
                    if (node != null && node.Value == "1")
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A null tagService, meaning a non-ES device or a failed request, counts as usable; with a
        /// tagService, a missing ethdev for MasterIP gives false, otherwise the bit test decides.
        /// </summary>
        public bool CheckServicePort(Nas nas, int timeout, int ssl)
        {
            string tagService = GetTagService(nas, Global.CGI_TIMEOUT, ssl);
            if (tagService == null)
            {
                return true;
            }

            string ethDev = GetEthdev(nas, Global.CGI_TIMEOUT, ssl);
            if (ethDev == null)
            {
                return false;
            }

            return VerifyServicePort(nas, tagService, ethDev);
        }

        /// <summary>
        /// Tests the bit whose index is ethDev's position in nas.Interface. Example: Interface
        /// [eth0, eth1, eth2] and ethDev eth2 give mask 1&lt;&lt;2 = 4; tagService "5" (binary 101)
        /// &amp; 4 = 4, so true. A name not in the list leaves the mask at 1 and bit 0 is tested; a
        /// null tagService converts to 0 and gives false.
        /// </summary>
        public bool VerifyServicePort(Nas nas, string tagService, string ethDev)
        {
            long tagServiceNum = Convert.ToInt64(tagService);
            long i = 1;

            for (int index = 0; index < nas.Interface.Count; index++)
            {
                if (nas.Interface.ElementAt(index) == ethDev)
                {
                    i <<= index;
                    break;
                }
            }

            return ((tagServiceNum & i) != 0) ? true : false;
        }

        /// <summary>
        /// TS devices never use the service port. For others it is true when a port whose IPv4
        /// equals MasterIP is typed ServicePort, so it depends on ports already loaded from a saved
        /// file or by GetIPType.
        /// </summary>
        public bool CheckIfUseServicePort(Nas nas)
        {
            if (nas.ProductType == Nas.EnumProductType.TS)
            {
                return false;
            }
            foreach (NasController controller in nas.ControllerList)
            {
                foreach (NasPort port in controller.PortList)
                {
                    if (nas.MasterIP == port.IPv4)
                    {
                        if (port.Type == NasPortType.ServicePort)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Tries authLogin.cgi on each PortListByUsability address in order until one answers and
        /// CheckStandByAtAddNas reports it as not standby; that address becomes MasterIP. It
        /// returns the authSid text, or an empty string when no reply was read, the scheme changed,
        /// authPassed is not 1 or a non-web exception occurred. Timeouts are rethrown and other
        /// WebExceptions move on to the next port.
        /// </summary>
        public string NasAuthentication(Nas nas, int timeout, int ssl)
        {
            ServicePointManager.DefaultConnectionLimit = 500;

            string sid = "";

            HttpWebRequest myReq = null;
            XDocument xmldoc = null;

            foreach (NasPort port in nas.PortListByUsability)
            {
                try
                {
                    string portNumber = Convert.ToString(nas.Port);
                    // Reset per port so an earlier service-port attempt does not leave the device
                    // marked as using it.
                    nas.IsUsingServicePort = false;

                    if (port.Type == NasPortType.ServicePort && nas.ModelName != null && nas.ProductType == Nas.EnumProductType.ES)
                    {
                        // ssl is the parameter itself, so once a service port switches it to 1
                        // every later port is also tried over HTTPS.
                        ssl = 1;
                        portNumber = Convert.ToString(nas.ServicePort);
                        nas.IsUsingServicePort = true;
                    }

                    ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => { return true; };
                    if (ssl == 0)
                    {
                        // The user name and the Base64 password are escaped so characters such as
                        // + or = survive in the query string.
                        myReq = (HttpWebRequest)HttpWebRequest.Create("http://" + port.IPv4 + ":" + portNumber + "/cgi-bin/authLogin.cgi?user=" + Uri.EscapeDataString(nas.Username ?? "") + "&pwd=" + Uri.EscapeDataString(nas.LoginPwd));
                    }
                    else
                    {
                        myReq = (HttpWebRequest)HttpWebRequest.Create("https://" + port.IPv4 + ":" + portNumber + "/cgi-bin/authLogin.cgi?user=" + Uri.EscapeDataString(nas.Username ?? "") + "&pwd=" + Uri.EscapeDataString(nas.LoginPwd));
                    }
                    myReq.Timeout = timeout * 1000;

                    xmldoc = XDocument.Load(myReq.GetResponse().GetResponseStream());
                    myReq.GetResponse().Close();

                    String recvProtocol = (ssl == 0) ? "HTTP" : "HTTPS";
                    if (myReq.Address.Scheme.ToUpper() != recvProtocol)
                    {
                        ERROR_auth = Global.nasForceSSL;
                        return "";
                    }

                    // If every port answers but reports standby, the loop ends without a break and
                    // the last reply is still checked below, with MasterIP unchanged.
                    if (!CheckStandByAtAddNas(port.IPv4, portNumber, Global.CGI_TIMEOUT, ssl))
                    {
                        nas.MasterIP = port.IPv4;
                        break;
                    }
                }
                catch (WebException exc)
                {
                    Console.WriteLine(exc.Message);
                    if (exc.Status == WebExceptionStatus.Timeout)
                    {
                        throw exc;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("SID error on access NAS at " + nas.MasterIP + " , message=" + e.Message);
                    ERROR_ex = e.Message;
                    SetErrorMessage("getsid:" + e.Message);
                    return "";
                }
            }

            if (xmldoc == null) return "";

            // check if authentication fails
            XElement node = xmldoc.XPathSelectElement("/QDocRoot/authPassed");
            if (node.Value != ("1"))
            {
                Console.WriteLine(Global.authError);
                ERROR_auth = Global.authError;
                SetErrorMessage("getsid:" + Global.authError);
                return "";
            }

            node = xmldoc.XPathSelectElement("/QDocRoot/authSid");
            if (node != null)
            {
                sid = node.Value;
            }

            return sid;
        }

        /// <summary>
        /// True only when is_standby reads exactly "YES"; a missing element or any other text gives
        /// false.
        /// </summary>
        public bool checkIsStandby(XDocument xmldoc)
        {
            XElement node;
            node = xmldoc.XPathSelectElement("/QDocRoot/is_standby");
            if (node == null)
            {
                return false;
            }
            else if (node.Value == "YES")
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Removes the first device whose MasterIP equals remove_ip and reports whether one was
        /// removed; the break right after Remove keeps the loop index from running on over the
        /// shifted list.
        /// </summary>
        public bool CheckRemoveIP(ref List<Nas> checkList, string remove_ip)
        {

            bool flag = false;
            int i = 0;

            for (i = 0; i < checkList.Count; i++)
            {
                if (String.Equals(checkList[i].MasterIP, remove_ip))
                {
                    checkList.Remove(checkList[i]);
                    flag = true;
                    break;
                }
            }

            return flag;
        }

        /// <summary>
        /// Removes the first device with any controller whose serial equals removeSerialNumber. It
        /// returns right after Remove because continuing a foreach over a modified List throws
        /// InvalidOperationException. String.Equals treats two nulls as equal, so a null argument
        /// matches a controller without a serial.
        /// </summary>
        public bool CheckRemoveSerialNumber(ref List<Nas> checkList, string removeSerialNumber)
        {
            foreach (Nas nas in checkList)
            {
                foreach (NasController controller in nas.ControllerList)
                {
                    if (String.Equals(controller.SerialNumber, removeSerialNumber))
                    {
                        checkList.Remove(checkList[checkList.IndexOf(nas)]);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// False for an empty list or an unknown IP (both printed to the console); true when
        /// RemoveNasByIP's helper removed a device.
        /// </summary>
        public bool CmdRemoveNasByIP(ref List<Nas> checkList, string removeIP)
        {
            if (checkList.Count == 0)
            {
                Console.WriteLine("No information in list");
                return false;
            }

            if (!CheckRemoveIP(ref checkList, removeIP))
            {
                Console.WriteLine("{0} not register, can not remove!", removeIP);
            }
            else
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes the first saved device that shares any controller serial with registeredNas,
        /// returning at once for the same foreach reason as CheckRemoveSerialNumber.
        /// </summary>
        public bool RemoveNasByRegisteredNas(List<Nas> nasList, Nas registeredNas)
        {
            if (nasList.Count == 0)
            {
                Console.WriteLine("No information in list");
                return false;
            }

            foreach (Nas nas in nasList)
            {
                foreach (NasController savedController in nas.ControllerList)
                {
                    foreach (NasController registeredController in registeredNas.ControllerList)
                    {
                        if (String.Equals(savedController.SerialNumber, registeredController.SerialNumber))
                        {
                            nasList.Remove(nasList[nasList.IndexOf(nas)]);
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Matches by containment: a controller serial found anywhere in serialNumber counts, so
        /// "A1,B2" removes a device whose controller serial is "B2". An empty controller serial
        /// matches any argument, since IndexOf("") returns 0.
        /// </summary>
        public bool RemoveNasBySerialNumber(List<Nas> nasList, string serialNumber)
        {
            if (nasList.Count == 0)
            {
                return false;
            }

            foreach (Nas nas in nasList)
            {
                foreach (NasController controller in nas.ControllerList)
                {
                    if (serialNumber.IndexOf(controller.SerialNumber) > -1)
                    {
                        nasList.Remove(nasList[nasList.IndexOf(nas)]);
                        return true;
                    }
                }
            }
            return false;
        }

        // write nasList to xml file(NasInfoList)
        public void SaveNasToNasInfoList(List<Nas> savelist)
        {
            // Copies the devices into a NasList and serializes it under a QDocRoot root, which
            // runs NasList.WriteXml. The target folder must already exist, and every failure,
            // including a device with a null Password, is silently dropped.
            NasList savenaslist = new NasList();
            foreach (Nas nas in savelist)
            {
                savenaslist.Add(nas);
            }

            // serialize list to a file 
            try
            {
                XmlSerializer xmlSerializer = new XmlSerializer(savenaslist.GetType(), new XmlRootAttribute("QDocRoot"));

                // A null encoding makes XmlTextWriter write UTF-8 without an encoding attribute in
                // the declaration.
                XmlTextWriter xmlWriter = new XmlTextWriter(nasInfoList, null);

                xmlSerializer.Serialize(xmlWriter, savenaslist);
                xmlWriter.Close();
            }
            catch (Exception e)
            {
            }
        }

        public void SaveNasToNasInfoListAll(List<Nas> savelist)
        {
            // Same as SaveNasToNasInfoList but writes the NASInfoListAll file.
            NasList savenaslist = new NasList();
            foreach (Nas nas in savelist)
            {
                savenaslist.Add(nas);
            }

            // serialize list to a file 
            try
            {
                XmlSerializer xmlSerializer = new XmlSerializer(savenaslist.GetType(), new XmlRootAttribute("QDocRoot"));

                XmlTextWriter xmlWriter = new XmlTextWriter(nasInfoListAll, null);

                xmlSerializer.Serialize(xmlWriter, savenaslist);
                xmlWriter.Close();
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Appends one line to ErrorMessage.txt in the application's startup folder, creating the
        /// file if needed; an I/O failure here is not caught, so it propagates even from the catch
        /// blocks that call this method.
        /// </summary>
        public void SetErrorMessage(string message)
        {
            StreamWriter shortcutWriter = new StreamWriter(Application.StartupPath + "\\ErrorMessage.txt", true);

            shortcutWriter.WriteLine(message);
            shortcutWriter.Close();
        }

        /// <summary>
        /// Clears nasList first, so on any failure it returns false with the list left empty rather
        /// than holding stale entries.
        /// </summary>
        public bool GetNasFromNasInfoListAll(List<Nas> nasList)
        {
            NasList openedNasList = new NasList();

            try
            {
                nasList.Clear();
                XmlSerializer serializer = new XmlSerializer(openedNasList.GetType(), new XmlRootAttribute("QDocRoot"));
                // true turns on byte-order-mark detection, so the file's encoding is taken from
                // its BOM when one is present.
                TextReader textReader = new StreamReader(nasInfoListAll, true); // copy data from document
                openedNasList = (NasList)serializer.Deserialize(textReader); // copy from memory to nasList
                textReader.Close();

                foreach (Nas nasTmp in openedNasList._items)
                {
                    nasList.Add(nasTmp);
                }
            }
            catch (Exception exc)
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Same as GetNasFromNasInfoListAll for the NASInfoList file; flag is never changed, so
        /// success always returns true.
        /// </summary>
        public bool GetNasFromNasInfoList(List<Nas> checkList)
        {
            NasList openedNasList = new NasList();
            bool flag = true;

            try
            {
                checkList.Clear();
                XmlSerializer serializer = new XmlSerializer(openedNasList.GetType(), new XmlRootAttribute("QDocRoot"));
                TextReader textReader = new StreamReader(nasInfoList, true); // copy data from document
                openedNasList = (NasList)serializer.Deserialize(textReader); // copy from memory to checklist
                textReader.Close();

                foreach (Nas nasTmp in openedNasList._items)
                {
                    checkList.Add(nasTmp);
                }
            }
            catch (Exception exc)
            {
                return false;
            }

            return flag;
        }

        /// <summary>
        /// Starts the named Windows service and waits up to ten seconds for Running; a failure or a
        /// timeout only prints an error, and the result is always 0.
        /// </summary>
        public int StartService()
        {
            string servicename = "QSMIS_Provider";
            TimeSpan waitTime = TimeSpan.FromMilliseconds(10000);
            ServiceController service = new ServiceController(servicename);
            try
            {
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, waitTime);
                Console.WriteLine("Starting service!");
            }
            catch
            {
                Console.WriteLine("Start service Error");
            }

            return 0;
        }
        /// <summary>
        /// Stops the same service and waits up to ten seconds for Stopped; like StartService it
        /// always returns 0.
        /// </summary>
        public int StopService()
        {
            string servicename = "QSMIS_Provider";
            TimeSpan waitTime = TimeSpan.FromMilliseconds(10000);
            ServiceController service = new ServiceController(servicename);
            try
            {
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, waitTime);
                Console.WriteLine("Stop service OK!");
            }
            catch
            {
                Console.WriteLine("Stop service Error");
            }
            return 0;
        }

        /// <summary>
        /// Version strings are compared as text, not numerically: "4.10" sorts before "4.9". A
        /// firmware starting with "h" is checked against the fixed range "4.5" inclusive to "4.6"
        /// exclusive, e.g. "h4.5.2" gives true; otherwise the model prefix picks the Global bounds,
        /// both inclusive.
        /// </summary>
        public bool CheckFirmware(string modelName, string firmware)
        {
            if (firmware.StartsWith("h"))
            {
                firmware = firmware.Substring(1);
                if (firmware.CompareTo("4.5") >= 0 && firmware.CompareTo("4.6") < 0)
                {
                    return true;
                }
                return false;
            }

            string modelType = GetModelType(modelName);
            switch (modelType)
            {
                case "TS":
                case "IS":
                case "SS":
                case "TVS":
                case "TBS":
                    {
                        if (firmware.CompareTo(Global.firmwareTsSmbStart) >= 0 &&
                            firmware.CompareTo(Global.firmwareTsSmbEnd) <= 0)
                        {
                            return true;
                        }
                        break;
                    }

                case "ES":
                    {
                        if (firmware.CompareTo(Global.firmwareEsStart) >= 0 &&
                            firmware.CompareTo(Global.firmwareEsEnd) <= 0)
                        {
                            return true;
                        }
                        break;
                    }

                // TDS and TES models pass if the firmware falls in either the TS range or the ES
                // range.
                case "TDS":
                case "TES":
                    {
                        if ((firmware.CompareTo(Global.firmwareTsSmbStart) >= 0 &&
                             firmware.CompareTo(Global.firmwareTsSmbEnd) <= 0) ||
                            (firmware.CompareTo(Global.firmwareEsStart) >= 0 &&
                             firmware.CompareTo(Global.firmwareEsEnd) <= 0))
                        {
                            return true;
                        }
                        break;
                    }
            }
            return false;
        }

        /// <summary>
        /// Accepts the listed model prefixes only; a name GetModelType cannot split, such as "TS1",
        /// gives a null prefix and false.
        /// </summary>
        public bool CheckSupportNAS(string modelName)
        {
            string modelType = GetModelType(modelName);
            switch (modelType)
            {
                case "TS":
                case "IS":
                case "SS":
                case "TVS":
                case "TDS":
                case "TBS":
                case "ES":
                case "TES":
                    {
                        return true;
                    }
            }
            return false;
        }

        /// <summary>
        /// Same pattern and rules as Nas.GetModelType, so both must change together to keep support
        /// checks and ProductType in agreement.
        /// </summary>
        protected string GetModelType(string modelName)
        {
            Regex reg = new Regex(@"^([A-Z]+)[^A-Z].+$");
            MatchCollection match = reg.Matches(modelName);
            if (match.Count > 0)
            {
                return match[0].Groups[1].Value;
            }
            return null;
        }

        /// <summary>
        /// Sends an unauthenticated request to authLogin.cgi and reads is_standby. It returns true
        /// when no XML could be loaded, so an unreachable address is treated as standby and
        /// NasAuthentication moves on; it returns false when the element is missing and true only
        /// for "YES". Timeouts are rethrown.
        /// </summary>
        public bool CheckStandByAtAddNas(string ip, string port, int timeout, int ssl)
        {
            ServicePointManager.DefaultConnectionLimit = 500;

            string target = (ssl == 0) ? "http" : "https";

            HttpWebRequest myReq = null;
            XDocument xmldoc = null;

            try
            {
                ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => { return true; };
                myReq = (HttpWebRequest)HttpWebRequest.Create("" + target + "://" + ip + ":" + port + "/cgi-bin/authLogin.cgi?");
                myReq.Timeout = timeout * 1000;
                xmldoc = XDocument.Load(myReq.GetResponse().GetResponseStream());
                myReq.GetResponse().Close();
            }
            catch (WebException we)
            {
                Console.WriteLine("CheckIsStandBy error on access NAS at " + ip + " , message=" + we.Message);
                SetErrorMessage("CheckIsStandBy:" + we.Message);
                if (we.Status == WebExceptionStatus.Timeout)
                {
                    throw we;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("CheckIsStandBy error on access NAS at " + ip + " , message=" + e.Message);
                SetErrorMessage("CheckIsStandBy:" + e.Message);
            }

            if (xmldoc == null)
            {
                return true;
            }

            XElement node;
            node = xmldoc.XPathSelectElement("/QDocRoot/is_standby");
            if (node == null)
            {
                return false;
            }

            return (node.Value == "YES");
        }
        public void GetDisplayInfo(Nas nas, ref string serialNumber, ref string hostName, ref string strIP)
        {
            string masterIP = "";
            string aliveIP = "";
            string masterHostName = "";
            foreach (NasUtil.NasController controller in nas.ControllerList)//取出所有controller
            {
                bool isMasterController = false;
                string aliveSubIP = "";

                // Every controller's serial is listed, whether or not any of its ports is online.
                serialNumber = serialNumber == "" ? controller.SerialNumber : serialNumber + "," + controller.SerialNumber;//顯示controller的序號
                foreach (NasUtil.NasPort port in controller.PortList)
                {
                    // Only online ports with an IPv4 contribute addresses; offline ports are left
                    // out of every string.
                    if (port.Status == NasUtil.NasPortStatus.Online)//控制器線頭是online
                    {
                        if (port.IPv4 != null)
                        {
                            // If a controller has several master ports the last one becomes
                            // masterIP, and if two controllers have master ports the later one
                            // replaces the master name and addresses.
                            if (port.IsMaster)
                            {
                                isMasterController = true;
                                masterIP = port.IPv4;
                            }
                            else
                            {
                                aliveSubIP = aliveSubIP == "" ? port.IPv4 : aliveSubIP + Environment.NewLine + port.IPv4;
                            }
                        }
                    }
                }

                if (isMasterController)
                {
                    masterHostName = controller.Name;
                    aliveIP = aliveSubIP == "" ? masterIP : masterIP + Environment.NewLine + aliveSubIP;
                }
                else
                {
                    hostName = hostName == "" ? controller.Name : hostName + Environment.NewLine + Environment.NewLine + controller.Name;//顯示controller的HostName
                    strIP = strIP == "" ? aliveSubIP : strIP + Environment.NewLine + aliveSubIP;//顯示controller的IP
                }
            }

            // The master controller's name is put in front of the others, separated by a blank
            // line.
            hostName = hostName == "" ? masterHostName : masterHostName + Environment.NewLine + Environment.NewLine + hostName;
            strIP = strIP == "" ? aliveIP : aliveIP + Environment.NewLine + strIP;
        }
    }
}
