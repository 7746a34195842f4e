/*
 * Stores the agent's configuration in an XML file at _dbFilePath, in format version "3", using
 * state fields inherited from AgentDatabaseV2. CheckVersion is the entry point. If the file is
 * missing it builds a default configuration and writes it; otherwise it parses the file through
 * ReadFromDatabase and reports whether the stored Version equals "3". ReadFromDatabase walks the
 * XML forward-only in document order to fill the agent list, NAS data list, VMware settings and
 * VSS settings, then reconciles NAS serial numbers. WriteToDatabase emits the same layout, mostly
 * as CDATA, so element names and their order must stay in step between the writer and the reader.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Diagnostics;
using System.IO;
using log4net;

namespace ZENRATEC.Agent.Database
{
    /// <summary>
    /// Version-3 reader and writer of the agent XML database, built on the fields and members it
    /// inherits from AgentDatabaseV2.
    /// </summary>
    class AgentDatabaseV3 : AgentDatabaseV2
    {
        /// <summary>
        /// Format tag written into new or converted databases; CheckVersion compares the stored
        /// Version text against it exactly.
        /// </summary>
        private static readonly string VERSION = "3";
        private static readonly log4net.ILog _log = LogManager.GetLogger(typeof(AgentDatabaseV3));

        /// <summary>
        /// Creates the empty collections and settings objects that CheckVersion and
        /// ReadFromDatabase add into or assign fields on, so they must exist before either runs.
        /// The writer settings produce UTF-8 output with indented elements.
        /// </summary>
        public AgentDatabaseV3()
        {
            this._xmlSettings = new XmlWriterSettings();
            this._xmlSettings.Encoding = System.Text.Encoding.UTF8;
            this._xmlSettings.Indent = true;

            this._nasDataList = new List<NasData>();
            this._agentList = new List<SnapAgent>();

            this._vmwareSetting = new VMwareSetting();
            this._vssWriterSetting = new VSSWriterSetting();
        }
        /// <summary>
        /// Builds a version-3 instance from an AgentDatabase. Chaining to this() first guarantees
        /// _vmwareSetting exists before its fields are assigned below.
        /// </summary>
        public AgentDatabaseV3(AgentDatabase db) : this()
        {
            // Forced to "3" whatever db held, so a later WriteToDatabase records the new format.
            this.Version = VERSION;
            this.Language = db.Language;
            this.AgentID = db.AgentID;

            // Takes whatever list objects db's AgentList and NasDataList return rather than
            // building new ones.
            this._agentList = db.AgentList;
            this._nasDataList = db.NasDataList;

            // VMware values are copied field by field into this instance's own settings object,
            // while the VSS setting below is taken as the object db already holds.
            this._vmwareSetting.VcServer = db.VMwareSettings.VcServer;
            this._vmwareSetting.VcUsername = db.VMwareSettings.VcUsername;
            this._vmwareSetting.VcPassword = db.VMwareSettings.VcPassword;
            this._vmwareSetting.SnapVmMemoryEnabled = db.VMwareSettings.SnapVmMemoryEnabled;
            this._vmwareSetting.SnapVmQuiesceEnabled = db.VMwareSettings.SnapVmQuiesceEnabled;
            this._vssWriterSetting = db.vssWriterSetting;
        }

        // ------------------------------------------------------------
        // Override methods
        // ------------------------------------------------------------
        protected override bool CheckVersion()
        {
            // No file means a first run: build defaults and persist them so the next call takes
            // the read path.
            if (!File.Exists(this._dbFilePath))
            {
                this.Version = VERSION;
                this.Language = "En";
                // A fresh random GUID gives each new installation its own AgentID.
                this.AgentID = Guid.NewGuid().ToString();

                // Exactly two agents are created, Windows first and then VMware, each with an
                // empty NAS list so WriteToDatabase can loop over it without a null check.
                SnapAgent windowsObj = new SnapAgent();
                windowsObj.AgentType = SnapAgentType.Windows;
                windowsObj.NasList = new List<SimpleNas>();
                this._agentList.Add(windowsObj);

                SnapAgent vmwareObj = new SnapAgent();
                vmwareObj.AgentType = SnapAgentType.VMware;
                vmwareObj.NasList = new List<SimpleNas>();
                this._agentList.Add(vmwareObj);

                // These defaults match the fallback ReadFromDatabase applies when a file has no
                // VSSWriterSetting element.
                VSSWriterSetting vssWriterSetting = new VSSWriterSetting();
                vssWriterSetting.Configured = false;
                vssWriterSetting.IsAllVSSWriterSelected = true;
                vssWriterSetting.VSSWriterList = new List<VSSWriter>();
                vssWriterSetting.PreScriptPath = "";
                vssWriterSetting.PostScriptPath = "";
                this._vssWriterSetting = vssWriterSetting;

                // The result of the write is not checked; this branch returns true either way.
                this.WriteToDatabase();

                return true;
            }

            // A parse failure of any kind is reported as false; the lists may already hold entries
            // added before the failure.
            if (!this.ReadFromDatabase())
            {
                return false;
            }

            // True only for an exact match; for example, a stored Version of "2" returns false
            // here even though the file parsed.
            return this.Version.Equals(VERSION);
        }
        protected override bool ReadFromDatabase()
        {
            // With XmlResolver set to null, the reader fetches no external resources referenced by
            // the document.
            using (XmlReader topReader = new XmlTextReader(this._dbFilePath) { XmlResolver = null })
            {
                // Every lookup below assumes the element order produced by WriteToDatabase; a
                // missing element or unparsable value throws and is caught at the end.
                try
                {
                    topReader.ReadToFollowing("GlobalInfo");

                    // The subtree reader is confined to GlobalInfo, so its searches cannot run
                    // into the NAS or VMware sections.
                    XmlReader reader = topReader.ReadSubtree();
                    // ReadElementContentAsString moves past the end tag, so each following
                    // ReadToNextSibling starts from the next sibling. AgentVersion, written
                    // between Version and Language, is skipped over by the search for Language.
                    reader.ReadToFollowing("Version");
                    this.Version = reader.ReadElementContentAsString();

                    reader.ReadToNextSibling("Language");
                    this.Language = reader.ReadElementContentAsString();

                    reader.ReadToNextSibling("AgentID");
                    this.AgentID = reader.ReadElementContentAsString();

                    // For SnapAgent
                    reader.ReadToNextSibling("SnapAgentList");
                    // Confined to SnapAgentList; the loop ends when this subtree runs out of
                    // SnapAgent elements.
                    XmlReader agentListReader = reader.ReadSubtree();
                    while (agentListReader.ReadToFollowing("SnapAgent"))
                    {
                        SnapAgent agent = new SnapAgent();

                        agentListReader.ReadToFollowing("Type");
                        // Stored as the enum's integer value, matching the (int) cast
                        // WriteToDatabase uses.
                        agent.AgentType = (SnapAgentType)agentListReader.ReadElementContentAsInt();

                        agentListReader.ReadToNextSibling("NasList");
                        // A fresh subtree per agent keeps each agent's Nas search inside its own
                        // NasList.
                        XmlReader nasListReader = agentListReader.ReadSubtree();
                        agent.NasList = new List<SimpleNas>();
                        while (nasListReader.ReadToFollowing("Nas"))
                        {
                            SimpleNas simpleNas = new SimpleNas();
                            nasListReader.ReadToFollowing("NasId");
                            simpleNas.NasId = nasListReader.ReadElementContentAsString();

                            nasListReader.ReadToNextSibling("SerialNumber");
                            simpleNas.SerialNumber = nasListReader.ReadElementContentAsString();

                            nasListReader.ReadToNextSibling("SaSecurityKey");
                            // The file's SaSecurityKey element maps to the SecurityKey property.
                            simpleNas.SecurityKey = nasListReader.ReadElementContentAsString();

                            agent.NasList.Add(simpleNas);
                        }

                        // Appends to whatever AgentList already holds; nothing is cleared first.
                        this.AgentList.Add(agent);
                    }

                    // For Global info
                    topReader.ReadToFollowing("NasList");
                    // Confined to the top-level NasList that WriteToDatabase places after
                    // GlobalInfo.
                    XmlReader nasReader = topReader.ReadSubtree();
                    while (nasReader.ReadToFollowing("Nas"))
                    {
                        NasData nasData = new NasData();

                        // ReadToDescendant steps into the current Nas element before the sibling
                        // walk over its fields.
                        nasReader.ReadToDescendant("NasId");
                        nasData.NasId = nasReader.ReadElementContentAsString();

                        nasReader.ReadToNextSibling("ModelName");
                        nasData.ModelName = nasReader.ReadElementContentAsString();

                        nasReader.ReadToNextSibling("Model");
                        nasData.Model = nasReader.ReadElementContentAsString();

                        nasReader.ReadToNextSibling("Firmware");
                        nasData.Firmware = nasReader.ReadElementContentAsString();

                        nasReader.ReadToNextSibling("Username");
                        nasData.Username = nasReader.ReadElementContentAsString();

                        nasReader.ReadToNextSibling("Password");
                        nasData.Password = nasReader.ReadElementContentAsString();

                        nasReader.ReadToNextSibling("ForVss");
                        // bool.Parse is case-insensitive and accepts the "True"/"False" text that
                        // bool.ToString produces on write; any other text throws and the whole
                        // read returns false.
                        nasData.ForVss = bool.Parse(nasReader.ReadElementContentAsString());

                        nasReader.ReadToNextSibling("ForSmis");
                        nasData.ForSmis = bool.Parse(nasReader.ReadElementContentAsString());

                        nasReader.ReadToNextSibling("ForSnapAgentWindows");
                        nasData.ForSnapAgentWindows = bool.Parse(nasReader.ReadElementContentAsString());

                        nasReader.ReadToNextSibling("ForSnapAgentVMware");
                        nasData.ForSnapAgentVMware = bool.Parse(nasReader.ReadElementContentAsString());

                        // Each NAS starts with an empty controller list, filled by the controller
                        // loop below.
                        nasData.CtrlList = new List<NasController>();

                        topReader.ReadToFollowing("ControllerList");
                        XmlReader ctrlReader = nasReader.ReadSubtree();

                        while (ctrlReader.ReadToFollowing("Controller")) // controller
                        {
                            NasController ctrl = new NasController();

                            ctrlReader.ReadToDescendant("Name");
                            ctrl.Name = nasReader.ReadElementContentAsString();

                            ctrlReader.ReadToNextSibling("SerialNumber");
                            ctrl.SerialNumber = nasReader.ReadElementContentAsString();

                            ctrlReader.ReadToNextSibling("ControllerID");
                            ctrl.ControllerID = nasReader.ReadElementContentAsString();

                            // Each controller starts with an empty port list, filled by the port
                            // loop below.
                            ctrl.PortList = new List<NasPort>();

                            topReader.ReadToFollowing("PortList");
                            XmlReader portReader = ctrlReader.ReadSubtree();

                            while (portReader.ReadToFollowing("NasPort"))
                            {
                                NasPort port = new NasPort();

                                portReader.ReadToDescendant("InterfaceID");
                                // InterfaceID is written with WriteValue as plain text, so
                                // ReadString plus int.Parse recovers it; for example, "3" parses
                                // to 3.
                                port.interfaceID = int.Parse(portReader.ReadString());

                                portReader.ReadToNextSibling("IPv4");
                                port.IPv4 = nasReader.ReadElementContentAsString();
                                portReader.ReadToNextSibling("IPv6");
                                port.IPv6 = nasReader.ReadElementContentAsString();
                                portReader.ReadToNextSibling("MAC");
                                port.MAC = nasReader.ReadElementContentAsString();
                                portReader.ReadToNextSibling("Port");
                                // Port, ConnectionType and PortType are stored as integers, and
                                // the two enums are cast back from their numeric values.
                                port.Port = nasReader.ReadElementContentAsInt();
                                portReader.ReadToNextSibling("ConnectionType");
                                port.ConnectionType = (NasPortConnectionType)nasReader.ReadElementContentAsInt();
                                portReader.ReadToNextSibling("PortType");
                                port.PortType = (NasPortType)nasReader.ReadElementContentAsInt();
                                portReader.ReadToNextSibling("IsMaster");
                                port.IsMaster = nasReader.ReadElementContentAsBoolean();

                                portReader.ReadToNextSibling("IsFixedIpV4");
                                port.IsFixedIpV4 = nasReader.ReadElementContentAsBoolean();

                                portReader.ReadToNextSibling("IsFixedIpV6");
                                port.IsFixedIpV6 = nasReader.ReadElementContentAsBoolean();

                                portReader.ReadToNextSibling("RegisterNasIP");
                                // RegisterNasIP is optional: the value is read only when the
                                // reader actually landed on that element, so ports from files
                                // without it keep the NasPort default.
                                if (portReader.Name.Equals("RegisterNasIP"))
                                {
                                    port.RegisterNasIP = nasReader.ReadElementContentAsString();
                                }
                                ctrl.PortList.Add(port);
                            }

                            nasData.CtrlList.Add(ctrl);
                        }

                        // The NAS is added only after all its controllers and ports are read.
                        this._nasDataList.Add(nasData);
                    }

                    // fix serialNumber error cause by AgentDB ver1.1.2 -> ver1.1.3
                    this._fixDbNasSerialNumberAndControllerIDInconsistent();

                    // For VMware
                    topReader.ReadToFollowing("VMwareSettings");
                    // Confined to VMwareSettings so the five searches below stay inside that
                    // element.
                    XmlReader vmwareReader = topReader.ReadSubtree();

                    vmwareReader.ReadToFollowing("VcServer");
                    this._vmwareSetting.VcServer = vmwareReader.ReadElementContentAsString();

                    vmwareReader.ReadToNextSibling("VcUsername");
                    this._vmwareSetting.VcUsername = vmwareReader.ReadElementContentAsString();

                    vmwareReader.ReadToNextSibling("VcPassword");
                    this._vmwareSetting.VcPassword = vmwareReader.ReadElementContentAsString();

                    vmwareReader.ReadToNextSibling("SnapVmMemoryEnabled");
                    // Parses the "True"/"False" text written with bool.ToString.
                    this._vmwareSetting.SnapVmMemoryEnabled = bool.Parse(vmwareReader.ReadElementContentAsString());

                    vmwareReader.ReadToNextSibling("SnapVmQuiesceEnabled");
                    this._vmwareSetting.SnapVmQuiesceEnabled = bool.Parse(vmwareReader.ReadElementContentAsString());

                    // for VSS
                    List<VSSWriter> vssWriterList = new List<VSSWriter>();
                    // Files without a VSSWriterSetting element fall through to the defaults in the
                    // else branch instead of failing.
                    if (topReader.ReadToFollowing("VSSWriterSetting"))
                    {
                        topReader.ReadToDescendant("Configured");
                        // Written with WriteValue(bool), which gives lowercase "true"/"false";
                        // bool.Parse accepts that since it ignores case.
                        this._vssWriterSetting.Configured = bool.Parse(topReader.ReadString());

                        topReader.ReadToNextSibling("IsAllVSSWriterSelected");
                        this._vssWriterSetting.IsAllVSSWriterSelected = bool.Parse(topReader.ReadString());

                        topReader.ReadToFollowing("VSSWriterList");
                        // Confined to VSSWriterList; an empty list leaves vssWriterList empty.
                        XmlReader vsswriterReader = topReader.ReadSubtree();
                        while (vsswriterReader.ReadToFollowing("VSSWriter"))
                        {
                            VSSWriter writer = new VSSWriter();
                            vsswriterReader.ReadToDescendant("VSSWriterName");
                            writer.VSSWriterName = vsswriterReader.ReadElementContentAsString();
                            vsswriterReader.ReadToNextSibling("VSSWriterID");
                            writer.VSSWriterID = vsswriterReader.ReadElementContentAsString();
                            vssWriterList.Add(writer);
                        }
                        this._vssWriterSetting.VSSWriterList = vssWriterList;

                        // Scripts is written as a sibling after VSSWriterSetting rather than
                        // inside it, so it is found with ReadToFollowing on the top-level reader.
                        topReader.ReadToFollowing("Scripts");
                        topReader.ReadToDescendant("PreScriptPath");
                        this._vssWriterSetting.PreScriptPath = topReader.ReadElementContentAsString();
                        topReader.ReadToNextSibling("PostScriptPath");
                        this._vssWriterSetting.PostScriptPath = topReader.ReadElementContentAsString();
                    }
                    else
                    {
                        // Same defaults as the first-run branch of CheckVersion.
                        this._vssWriterSetting.Configured = false;
                        this._vssWriterSetting.IsAllVSSWriterSelected = true;
                        this._vssWriterSetting.VSSWriterList = vssWriterList;
                        this._vssWriterSetting.PreScriptPath = "";
                        this._vssWriterSetting.PostScriptPath = "";
                    }
                }
                catch (Exception e)
                {
                    // Failures are logged at Info level with the exception text and stack trace,
                    // and the caller gets false.
                    _log.Info("SnapAgent config format is incorrect. Try to re-register NAS and try again.");
                    _log.Info(e.ToString());
                    _log.Info(e.StackTrace);
                    return false;
                }
            }

            // Reached only when every section parsed without throwing.
            return true;
        }
        /// <summary>
        /// For each NAS registered under each agent, looks for a NasData whose first controller's
        /// SerialNumber or ControllerID contains the stored serial number without being exactly
        /// equal to it, and replaces the stored value with that controller's full SerialNumber. For
        /// example, a stored "ABC12" with a controller serial of "ABC123X" becomes "ABC123X", while
        /// a stored "ABC123X" is left alone. Equals and Contains here compare case-sensitively.
        /// </summary>
        protected void _fixDbNasSerialNumberAndControllerIDInconsistent()
        {
            foreach (var agent in this.AgentList) 
            {
                foreach (var simpleNas in agent.NasList)
                {
                    string targetSerialNumber = simpleNas.SerialNumber;
                    foreach (var nasData in this.NasDataList)
                    {
                        // Only the first controller is consulted; a NasData with an empty CtrlList
                        // throws, and inside ReadFromDatabase that makes the read return false.
                        NasController controller = nasData.CtrlList[0];
                        // Exact equality means nothing needs changing; without this guard the
                        // Contains test would also match identical strings.
                        bool isAlreadyMatch = targetSerialNumber.Equals(controller.SerialNumber); //if match already, don't fix it.
                        // alreadyMatch: "aaaa".contains("aaaa") = true
                        if ((controller.SerialNumber.Contains(targetSerialNumber) || controller.ControllerID.Contains(targetSerialNumber))
                            && (!isAlreadyMatch)) //isAlreadyMatch: AAAA vs AaAA, don't replace
                        {
                            simpleNas.SerialNumber = controller.SerialNumber; 
                            // Stops at the first matching NasData, so later entries are not
                            // considered for this NAS.
                            break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Rewrites the whole file from the in-memory state each call, in the element order
        /// ReadFromDatabase expects.
        /// </summary>
        public override bool WriteToDatabase()
        {
            // Creates or overwrites the file at _dbFilePath using the UTF-8, indented settings set
            // up in the constructor.
            using (XmlWriter writer = XmlWriter.Create(this._dbFilePath, this._xmlSettings))
            {
                try
                {
                    writer.WriteStartDocument();

                    // QDocRoot is the single root; GlobalInfo, NasList, VMwareSettings,
                    // VSSWriterSetting and Scripts are written as its children in that order.
                    writer.WriteStartElement("QDocRoot");
                    {
                        writer.WriteStartElement("GlobalInfo");
                        {
                            writer.WriteStartElement("Version");
                            // CDATA lets text containing characters such as < or & be stored
                            // without escaping; ReadElementContentAsString returns the CDATA text
                            // unchanged.
                            writer.WriteCData(this.Version);
                            writer.WriteEndElement();

                            writer.WriteStartElement("AgentVersion");
                            // AgentVersion is written for the file's readers, but ReadFromDatabase
                            // skips over it.
                            writer.WriteCData(this.AgetntVersion);
                            writer.WriteEndElement();

                            writer.WriteStartElement("Language");
                            writer.WriteCData(this.Language);
                            writer.WriteEndElement();

                            writer.WriteStartElement("AgentID");
                            writer.WriteCData(this.AgentID);
                            writer.WriteEndElement();

                            // SnapAgent
                            writer.WriteStartElement("SnapAgentList");
                            foreach (SnapAgent agent in this._agentList)
                            {
                                writer.WriteStartElement("SnapAgent");

                                writer.WriteStartElement("Type");
                                // The enum is written as its integer value, which ReadFromDatabase
                                // casts back.
                                writer.WriteValue((int)agent.AgentType);
                                writer.WriteEndElement();

                                writer.WriteStartElement("NasList");
                                foreach (SimpleNas simpleNas in agent.NasList)
                                {
                                    writer.WriteStartElement("Nas");

                                    writer.WriteStartElement("NasId");
                                    writer.WriteCData(simpleNas.NasId);
                                    writer.WriteEndElement();

                                    writer.WriteStartElement("SerialNumber");
                                    writer.WriteCData(simpleNas.SerialNumber);
                                    writer.WriteEndElement();

                                    // The SecurityKey property is stored under the element name
                                    // SaSecurityKey, which the reader looks for.
                                    writer.WriteStartElement("SaSecurityKey");
                                    writer.WriteCData(simpleNas.SecurityKey);
                                    writer.WriteEndElement();

                                    writer.WriteEndElement();
                                }
                                writer.WriteEndElement();

                                writer.WriteEndElement();
                            }
                            writer.WriteEndElement();

                        }
                        writer.WriteEndElement();

                        // Top-level NAS details, separate from the per-agent NAS references inside
                        // GlobalInfo.
                        writer.WriteStartElement("NasList");
                        {
                            foreach (NasData nasData in this._nasDataList)
                            {
                                writer.WriteStartElement("Nas");

                                // NAS Data
                                {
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

                                    writer.WriteStartElement("ForVss");
                                    // bool.ToString gives "True" or "False", which bool.Parse
                                    // reads back.
                                    writer.WriteCData(nasData.ForVss.ToString());
                                    writer.WriteEndElement();

                                    writer.WriteStartElement("ForSmis");
                                    writer.WriteCData(nasData.ForSmis.ToString());
                                    writer.WriteEndElement();

                                    writer.WriteStartElement("ForSnapAgentWindows");
                                    writer.WriteCData(nasData.ForSnapAgentWindows.ToString());
                                    writer.WriteEndElement();

                                    writer.WriteStartElement("ForSnapAgentVMware");
                                    writer.WriteCData(nasData.ForSnapAgentVMware.ToString());
                                    writer.WriteEndElement();
                                }

                                // Controller List
                                {
                                    // Written even when CtrlList is empty, producing an empty
                                    // ControllerList element.
                                    writer.WriteStartElement("ControllerList");

                                    foreach (NasController ctrl in nasData.CtrlList)
                                    {
                                        writer.WriteStartElement("Controller");
                                        writer.WriteStartElement("Name"); writer.WriteCData(ctrl.Name); writer.WriteEndElement();
                                        writer.WriteStartElement("SerialNumber"); writer.WriteCData(ctrl.SerialNumber); writer.WriteEndElement();
                                        writer.WriteStartElement("ControllerID"); writer.WriteCData(ctrl.ControllerID); writer.WriteEndElement();

                                        writer.WriteStartElement("PortList");

                                        // Port List
                                        foreach (NasPort port in ctrl.PortList)
                                        {
                                            writer.WriteStartElement("NasPort");

                                            // Plain integer text, read back with int.Parse.
                                            writer.WriteStartElement("InterfaceID"); writer.WriteValue(port.interfaceID); writer.WriteEndElement();
                                            writer.WriteStartElement("IPv4"); writer.WriteCData(port.IPv4); writer.WriteEndElement();
                                            writer.WriteStartElement("IPv6"); writer.WriteCData(port.IPv6); writer.WriteEndElement();
                                            writer.WriteStartElement("MAC"); writer.WriteCData(port.MAC); writer.WriteEndElement();
                                            writer.WriteStartElement("Port"); writer.WriteValue(port.Port); writer.WriteEndElement();
                                            writer.WriteStartElement("ConnectionType"); writer.WriteValue((int)port.ConnectionType); writer.WriteEndElement();
                                            writer.WriteStartElement("PortType"); writer.WriteValue((int)port.PortType); writer.WriteEndElement();
                                            writer.WriteStartElement("IsMaster"); writer.WriteValue(port.IsMaster); writer.WriteEndElement();
                                            writer.WriteStartElement("IsFixedIpV4"); writer.WriteValue(port.IsFixedIpV4); writer.WriteEndElement();
                                            writer.WriteStartElement("IsFixedIpV6"); writer.WriteValue(port.IsFixedIpV6); writer.WriteEndElement();

                                            // Always written here, although the reader treats it
                                            // as optional so older files still load.
                                            writer.WriteStartElement("RegisterNasIP"); writer.WriteValue(port.RegisterNasIP); writer.WriteEndElement();

                                            writer.WriteEndElement();
                                        }

                                        writer.WriteEndElement();

                                        writer.WriteEndElement();
                                    }

                                    writer.WriteEndElement();
                                }

                                writer.WriteEndElement();
                            }
                        }
                        writer.WriteEndElement();


                        // Field order here must match the sibling searches in the VMware part of
                        // ReadFromDatabase.
                        writer.WriteStartElement("VMwareSettings");
                        {
                            writer.WriteStartElement("VcServer");
                            writer.WriteCData(this._vmwareSetting.VcServer);
                            writer.WriteEndElement();

                            writer.WriteStartElement("VcUsername");
                            writer.WriteCData(this._vmwareSetting.VcUsername);
                            writer.WriteEndElement();

                            writer.WriteStartElement("VcPassword");
                            writer.WriteCData(this._vmwareSetting.VcPassword);
                            writer.WriteEndElement();

                            writer.WriteStartElement("SnapVmMemoryEnabled");
                            writer.WriteCData(this._vmwareSetting.SnapVmMemoryEnabled.ToString());
                            writer.WriteEndElement();

                            writer.WriteStartElement("SnapVmQuiesceEnabled");
                            writer.WriteCData(this._vmwareSetting.SnapVmQuiesceEnabled.ToString());
                            writer.WriteEndElement();
                        }
                        writer.WriteEndElement();


                         // VSS
                         writer.WriteStartElement("VSSWriterSetting");
                         {
                             // WriteValue(bool) emits lowercase "true"/"false", unlike the CDATA
                             // bool fields elsewhere; both forms are accepted by bool.Parse.
                             writer.WriteStartElement("Configured"); writer.WriteValue(this._vssWriterSetting.Configured); writer.WriteEndElement();
                             writer.WriteStartElement("IsAllVSSWriterSelected"); writer.WriteValue(this._vssWriterSetting.IsAllVSSWriterSelected); writer.WriteEndElement();

                             writer.WriteStartElement("VSSWriterList");
                             {
                                 // writer1 is a VSSWriter entry; writer remains the XmlWriter.
                                 foreach (VSSWriter writer1 in this._vssWriterSetting.VSSWriterList)
                                 {
                                     writer.WriteStartElement("VSSWriter");
                                     writer.WriteStartElement("VSSWriterName"); writer.WriteCData(writer1.VSSWriterName); writer.WriteEndElement();
                                     writer.WriteStartElement("VSSWriterID"); writer.WriteCData(writer1.VSSWriterID); writer.WriteEndElement();
                                     writer.WriteEndElement();
                                 }
                             }
                             writer.WriteEndElement();
                         }
                         writer.WriteEndElement();

                         // Scripts closes after VSSWriterSetting has ended, as its sibling, which
                         // is why the reader finds it with ReadToFollowing.
                         writer.WriteStartElement("Scripts");
                         {
                             writer.WriteStartElement("PreScriptPath"); writer.WriteCData(this._vssWriterSetting.PreScriptPath); writer.WriteEndElement();
                             writer.WriteStartElement("PostScriptPath"); writer.WriteCData(this._vssWriterSetting.PostScriptPath); writer.WriteEndElement();
                         }
                         writer.WriteEndElement();
                    }
                    // Closes QDocRoot.
                    writer.WriteEndElement();

                    // Ends the document so the XmlWriter can complete its output when the using
                    // block disposes it.
                    writer.WriteEndDocument();
                }
                catch (Exception e)
                {
                    // Errors go to the console and the error log, and the caller receives false.
                    Console.WriteLine("WriteToDatabase e:" + e.ToString());
                    _log.Error(e.StackTrace);
                    return false;
                }
            }

            // True only when every element was written without an exception.
            return true;
        }

    }
}
