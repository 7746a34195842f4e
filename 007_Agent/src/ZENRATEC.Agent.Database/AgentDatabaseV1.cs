/*
 * Reads and writes the version 1 layout of the agent's XML database file: a QDocRoot holding
 * GlobalInfo (Version, Language, AgentID), a NasList of NAS records with controllers and ports, a
 * VSSWriterSetting block and a Scripts block. CheckVersion is the entry point called by
 * AgentDatabase.GetInstance: when the file is missing it sets default values, and otherwise it
 * parses the file through ReadFromDatabase and accepts it only if the stored version is "1".
 * Parsing fills the inherited NAS list and VSS writer settings, and WriteToDatabase writes the
 * same fields back in the order the reader looks for them. Both file methods catch any exception,
 * log it and return false.
 */
using log4net;
using Microsoft.Win32;
using ZENRATEC.Agent;
using ZENRATEC.Agent.Database;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace ZENRATEC.Agent.Database {
    internal class AgentDatabaseV1 : AgentDatabase {

        /// <summary>
        /// Format version string that the Version element is compared against, and that is stored
        /// when defaults are created.
        /// </summary>
        private static readonly String VERSION = "1";

        private static readonly ILog _log = LogManager.GetLogger(typeof(AgentDatabaseV1));

        /// <summary>
        /// Output is UTF-8 and indented. Only the NAS list and VSS settings are created, because
        /// this layout holds no agent entries. The reader assigns into _vssWriterSetting's fields,
        /// so that object must exist before any read.
        /// </summary>
        public AgentDatabaseV1()
            : base() {
            _xmlSettings = new XmlWriterSettings();
            _xmlSettings.Encoding = Encoding.UTF8;
            _xmlSettings.Indent = true;
            _nasDataList = new List<NasData>();
            _vssWriterSetting = new VSSWriterSetting();
        }

        /// <summary>
        /// A missing file counts as a version 1 match with fresh defaults: language "En", a new
        /// random GUID as AgentID, and VSS writers unconfigured with all selected and no scripts;
        /// nothing is written to disk at this point. An existing file is parsed, and either a parse
        /// failure or a stored version other than "1", such as "3", returns false.
        /// </summary>
        protected override bool CheckVersion() {
            if (!File.Exists(_dbFilePath)) {
                this.Version = AgentDatabaseV1.VERSION;
                this.Language = "En";
                this.AgentID = Guid.NewGuid().ToString();
                VSSWriterSetting vssWSetting = new VSSWriterSetting();
                vssWSetting.Configured = false;
                vssWSetting.IsAllVSSWriterSelected = true;
                vssWSetting.VSSWriterList = new List<VSSWriter>();
                vssWSetting.PreScriptPath = "";
                vssWSetting.PostScriptPath = "";
                _vssWriterSetting = vssWSetting;
                return true;
            }
            else if (!ReadFromDatabase()) {
                return false;
            }
            return this.Version == AgentDatabaseV1.VERSION;
        }

        protected override bool ReadFromDatabase() {
            // With XmlResolver set to null the reader does not fetch external DTDs or entities.
            // Elements are located by forward-only searches, so each must appear after the one
            // read before it, in the order WriteToDatabase writes them.
            using (XmlReader reader = new XmlTextReader(_dbFilePath) { XmlResolver = null }) {
                try {
                    reader.ReadToFollowing("Version");
                    this.Version = reader.ReadElementContentAsString();
                    reader.ReadToNextSibling("Language");
                    this.Language = reader.ReadElementContentAsString();
                    reader.ReadToNextSibling("AgentID");
                    this.AgentID = reader.ReadElementContentAsString();

                    reader.ReadToFollowing("NasList");
                    // ReadSubtree gives a reader bounded by the NasList element, so the Nas loop
                    // stops at its end tag instead of running on into the VSS settings.
                    XmlReader nasListReader = reader.ReadSubtree();
                    while (nasListReader.ReadToFollowing("Nas")) {
                        NasData nasData = new NasData();

                        nasListReader.ReadToDescendant("NasId");
                        nasData.NasId = nasListReader.ReadElementContentAsString();
                        nasListReader.ReadToNextSibling("ModelName");
                        nasData.ModelName = nasListReader.ReadElementContentAsString();
                        nasListReader.ReadToNextSibling("Model");
                        nasData.Model = nasListReader.ReadElementContentAsString();
                        nasListReader.ReadToNextSibling("Firmware");
                        nasData.Firmware = nasListReader.ReadElementContentAsString();
                        nasListReader.ReadToNextSibling("Username");
                        nasData.Username = nasListReader.ReadElementContentAsString();
                        nasListReader.ReadToNextSibling("Password");
                        nasData.Password = nasListReader.ReadElementContentAsString();
                        nasListReader.ReadToNextSibling("SaSecurityKey");
                        nasData.SaSecurityKey = nasListReader.ReadElementContentAsString();
                        // The SnapAgentSupported element maps to ForSnapAgentWindows; this layout
                        // has no VMware flag, so ForSnapAgentVMware is not set here.
                        nasListReader.ReadToNextSibling("SnapAgentSupported");
                        nasData.ForSnapAgentWindows = nasListReader.ReadElementContentAsBoolean();

                        // Each NAS record gets its own new controller list before its controllers
                        // are read.
                        nasData.CtrlList = new List<NasController>();
                        reader.ReadToFollowing("ControllerList");
                        XmlReader ctrlListReader = nasListReader.ReadSubtree();
                        while (ctrlListReader.ReadToFollowing("Controller")) {
                            NasController ctrl = new NasController();

                            ctrlListReader.ReadToDescendant("Name");
                            ctrl.Name = nasListReader.ReadElementContentAsString();
                            ctrlListReader.ReadToNextSibling("SerialNumber");
                            ctrl.SerialNumber = nasListReader.ReadElementContentAsString();
                            ctrl.ControllerID = ctrl.SerialNumber; // in v1, serial number equals to controller id

                            ctrl.PortList = new List<NasPort>();
                            reader.ReadToFollowing("PortList");
                            XmlReader portListReader = ctrlListReader.ReadSubtree();
                            while (portListReader.ReadToFollowing("NasPort")) {
                                NasPort port = new NasPort();
                                portListReader.ReadToDescendant("InterfaceID");
                                // InterfaceID text is parsed with Int32.Parse, so non-numeric text
                                // throws and the catch turns the whole read into false.
                                port.interfaceID = Int32.Parse(portListReader.ReadString());
                                portListReader.ReadToNextSibling("IPv4");
                                port.IPv4 = nasListReader.ReadElementContentAsString();
                                portListReader.ReadToNextSibling("IPv6");
                                port.IPv6 = nasListReader.ReadElementContentAsString();
                                portListReader.ReadToNextSibling("MAC");
                                port.MAC = nasListReader.ReadElementContentAsString();
                                portListReader.ReadToNextSibling("Port");
                                port.Port = nasListReader.ReadElementContentAsInt();
                                portListReader.ReadToNextSibling("ConnectionType");
                                // ConnectionType and PortType are stored as integers and cast back
                                // to their enums, matching the int casts in WriteToDatabase.
                                port.ConnectionType = (NasPortConnectionType)nasListReader.ReadElementContentAsInt();
                                portListReader.ReadToNextSibling("PortType");
                                port.PortType = (NasPortType)nasListReader.ReadElementContentAsInt();
                                portListReader.ReadToNextSibling("IsMaster");
                                port.IsMaster = nasListReader.ReadElementContentAsBoolean();
                                portListReader.ReadToNextSibling("IsFixedIpV4");
                                port.IsFixedIpV4 = nasListReader.ReadElementContentAsBoolean();
                                portListReader.ReadToNextSibling("IsFixedIpV6");
                                port.IsFixedIpV6 = nasListReader.ReadElementContentAsBoolean();
                                ctrl.PortList.Add(port);
                            }
                            nasData.CtrlList.Add(ctrl);
                        }
                        // A record is added only after all its controllers and ports have been
                        // parsed, so a failure partway through leaves that record out while
                        // records added earlier stay in _nasDataList.
                        _nasDataList.Add(nasData);

                        List<VSSWriter> vssWriterList = new List<VSSWriter>();
                        // If a VSSWriterSetting element follows, its values replace the current
                        // settings; otherwise the same defaults as in CheckVersion's missing-file
                        // case are applied. Boolean.Parse ignores case, so the "true"/"false" text
                        // that WriteValue produces parses back.
                        if (reader.ReadToFollowing("VSSWriterSetting")) {
                            reader.ReadToDescendant("Configured");
                            _vssWriterSetting.Configured = Boolean.Parse(reader.ReadString());
                            reader.ReadToNextSibling("IsAllVSSWriterSelected");
                            _vssWriterSetting.IsAllVSSWriterSelected = Boolean.Parse(reader.ReadString());

                            reader.ReadToFollowing("VSSWriterList");
                            XmlReader writerListReader = reader.ReadSubtree();
                            while (writerListReader.ReadToFollowing("VSSWriter")) {
                                VSSWriter vssWriter = new VSSWriter();
                                writerListReader.ReadToDescendant("VSSWriterName");
                                vssWriter.VSSWriterName = writerListReader.ReadElementContentAsString();
                                writerListReader.ReadToNextSibling("VSSWriterID");
                                vssWriter.VSSWriterID = writerListReader.ReadElementContentAsString();
                                vssWriterList.Add(vssWriter);
                            }
                            // The writer list is replaced as a whole by the list built above,
                            // which is empty when no VSSWriter elements are present.
                            _vssWriterSetting.VSSWriterList = vssWriterList;
                            // In the written file, Scripts is a sibling of VSSWriterSetting, not a
                            // child; ReadToFollowing searches forward past the VSSWriterSetting
                            // end tag, so it still finds the element.
                            reader.ReadToFollowing("Scripts");
                            reader.ReadToDescendant("PreScriptPath");
                            _vssWriterSetting.PreScriptPath = reader.ReadElementContentAsString();
                            reader.ReadToNextSibling("PostScriptPath");
                            _vssWriterSetting.PostScriptPath = reader.ReadElementContentAsString();
                        }
                        else {
                            _vssWriterSetting.Configured = false;
                            _vssWriterSetting.IsAllVSSWriterSelected = true;
                            _vssWriterSetting.VSSWriterList = vssWriterList;
                            _vssWriterSetting.PreScriptPath = "";
                            _vssWriterSetting.PostScriptPath = "";
                        }
                    }
                }
                catch (Exception ex) {
                    _log.Info("SnapAgent config format is incorrect. Try to re-register NAS and try again.");
                    _log.Info(ex.ToString());
                    _log.Info(ex.StackTrace);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// XmlWriter.Create replaces the file at _dbFilePath. Strings are written as CDATA so that
        /// characters such as &lt; and &amp; need no escaping. Booleans and numbers go through
        /// WriteValue, giving text like "true" or "8080" that the reader's typed reads parse back.
        /// ControllerID is not written, because the reader derives it from SerialNumber.
        /// </summary>
        public override bool WriteToDatabase() {
            using (XmlWriter writer = XmlWriter.Create(_dbFilePath, _xmlSettings)) {
                try {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("QDocRoot");
                    writer.WriteStartElement("GlobalInfo");
                    writer.WriteStartElement("Version");
                    // Version, Language and AgentID come from the base properties, so whatever
                    // CheckVersion or ReadFromDatabase stored there is saved back.
                    writer.WriteCData(Version);
                    writer.WriteEndElement();

                    writer.WriteStartElement("Language");
                    writer.WriteCData(Language);
                    writer.WriteEndElement();

                    writer.WriteStartElement("AgentID");
                    writer.WriteCData(AgentID);
                    writer.WriteEndElement();

                    // Closes GlobalInfo, so NasList becomes its sibling under QDocRoot.
                    writer.WriteEndElement();

                    writer.WriteStartElement("NasList");
                    foreach (NasData nasData in _nasDataList) {
                        writer.WriteStartElement("Nas");
                        writer.WriteStartElement("NasId");
                        writer.WriteCData(nasData.NasId);
                        writer.WriteEndElement();

                        writer.WriteStartElement("ModelName");
                        writer.WriteCData(nasData.ModelName);
                        writer.WriteEndElement();

                        writer.WriteStartElement("Model");
                        writer.WriteCData(nasData.Model);
                        writer.WriteEndElement();

                        writer.WriteStartElement("Firmware");
                        writer.WriteCData(nasData.Firmware);
                        writer.WriteEndElement();

                        writer.WriteStartElement("Username");
                        writer.WriteCData(nasData.Username);
                        writer.WriteEndElement();

                        writer.WriteStartElement("Password");
                        writer.WriteCData(nasData.Password);
                        writer.WriteEndElement();

                        writer.WriteStartElement("SaSecurityKey");
                        writer.WriteCData(nasData.SaSecurityKey);
                        writer.WriteEndElement();

                        writer.WriteStartElement("SnapAgentSupported");
                        // Only the Windows usage flag is saved, under SnapAgentSupported;
                        // ForSnapAgentVMware has no element in this layout.
                        writer.WriteValue(nasData.ForSnapAgentWindows);
                        writer.WriteEndElement();

                        writer.WriteStartElement("ControllerList");
                        foreach (NasController ctrl in nasData.CtrlList) {
                            writer.WriteStartElement("Controller");
                            writer.WriteStartElement("Name");
                            writer.WriteCData(ctrl.Name);
                            writer.WriteEndElement();

                            writer.WriteStartElement("SerialNumber");
                            writer.WriteCData(ctrl.SerialNumber);
                            writer.WriteEndElement();

                            writer.WriteStartElement("PortList");
                            foreach (NasPort port in ctrl.PortList) {
                                writer.WriteStartElement("NasPort");
                                writer.WriteStartElement("InterfaceID");
                                writer.WriteValue(port.interfaceID);
                                writer.WriteEndElement();

                                writer.WriteStartElement("IPv4");
                                writer.WriteCData(port.IPv4);
                                writer.WriteEndElement();

                                writer.WriteStartElement("IPv6");
                                writer.WriteCData(port.IPv6);
                                writer.WriteEndElement();

                                writer.WriteStartElement("MAC");
                                writer.WriteCData(port.MAC);
                                writer.WriteEndElement();

                                writer.WriteStartElement("Port");
                                writer.WriteValue(port.Port);
                                writer.WriteEndElement();

                                writer.WriteStartElement("ConnectionType");
                                writer.WriteValue((int)port.ConnectionType);
                                writer.WriteEndElement();

                                writer.WriteStartElement("PortType");
                                writer.WriteValue((int)port.PortType);
                                writer.WriteEndElement();

                                writer.WriteStartElement("IsMaster");
                                writer.WriteValue(port.IsMaster);
                                writer.WriteEndElement();

                                writer.WriteStartElement("IsFixedIpV4");
                                writer.WriteValue(port.IsFixedIpV4);
                                writer.WriteEndElement();

                                writer.WriteStartElement("IsFixedIpV6");
                                writer.WriteValue(port.IsFixedIpV6);
                                writer.WriteEndElement();
                                // Closes NasPort. The next two calls close PortList and
                                // Controller, and the pair after the controller loop closes
                                // ControllerList and Nas. The reader expects exactly this nesting.
                                writer.WriteEndElement();
                            }
                            writer.WriteEndElement();
                            writer.WriteEndElement();
                        }
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();

                    writer.WriteStartElement("VSSWriterSetting");
                    writer.WriteStartElement("Configured");
                    writer.WriteValue(_vssWriterSetting.Configured);
                    writer.WriteEndElement();

                    writer.WriteStartElement("IsAllVSSWriterSelected");
                    writer.WriteValue(_vssWriterSetting.IsAllVSSWriterSelected);
                    writer.WriteEndElement();

                    writer.WriteStartElement("VSSWriterList");
                    // Each writer is stored as a name and an ID, the two fields the reader
                    // restores.
                    foreach (VSSWriter vssWriter in _vssWriterSetting.VSSWriterList){
                        writer.WriteStartElement("VSSWriter");
                        writer.WriteStartElement("VSSWriterName");
                        writer.WriteCData(vssWriter.VSSWriterName);
                        writer.WriteEndElement();

                        writer.WriteStartElement("VSSWriterID");
                        writer.WriteCData(vssWriter.VSSWriterID);
                        writer.WriteEndElement();

                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement(); // VSSWriterList

                    writer.WriteEndElement(); // VSSWriterSetting

                    // Scripts is opened after VSSWriterSetting has been closed, which makes it a
                    // direct child of QDocRoot.
                    writer.WriteStartElement("Scripts");
                    writer.WriteStartElement("PreScriptPath");
                    writer.WriteCData(_vssWriterSetting.PreScriptPath);
                    writer.WriteEndElement();

                    writer.WriteStartElement("PostScriptPath");
                    writer.WriteCData(_vssWriterSetting.PostScriptPath);
                    writer.WriteEndElement();
                    writer.WriteEndElement();

                    // Closes QDocRoot.
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
                catch (Exception ex) {
                    Console.WriteLine("WriteToDatabase e:" + ex.ToString());
                    _log.Error(ex.StackTrace);
                    return false;
                }
            }
            return true;
        }
    }
}
