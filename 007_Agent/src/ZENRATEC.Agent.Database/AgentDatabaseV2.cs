/*
 * Stores the agent's configuration as one XML file at _dbFilePath and loads it back into the base
 * class's fields: version, language, agent ID, per-agent NAS references, full NAS records with
 * controllers and ports, vCenter settings and VSS writer settings. WriteToDatabase emits the
 * elements in a fixed order, and ReadFromDatabase walks them forward with ReadToFollowing and
 * ReadToNextSibling, so the two must keep the same element order. CheckVersion is the entry point:
 * it seeds and writes defaults when no file exists, otherwise it reads the file and accepts it
 * only when its Version is "2". The copying constructor lifts another database object into this
 * format.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;

using log4net;

namespace ZENRATEC.Agent.Database
{
    internal class AgentDatabaseV2 : AgentDatabase
    {
        /// <summary>
        /// Written into GlobalInfo/Version and compared by CheckVersion; a file holding any other
        /// value is still read but reported as not matching.
        /// </summary>
        private static readonly string VERSION = "2";

        private static readonly ILog _log = LogManager.GetLogger(typeof(AgentDatabaseV2));

        /// <summary>
        /// Creates empty collections and settings so a read can add to them; the writer settings
        /// give UTF-8 output with indented elements.
        /// </summary>
        public AgentDatabaseV2()
        {
            _xmlSettings = new XmlWriterSettings();
            _xmlSettings.Encoding = System.Text.Encoding.UTF8;
            _xmlSettings.Indent = true;

            _nasDataList = new List<NasData>();
            _agentList = new List<SnapAgent>();
            _vmwareSetting = new VMwareSetting();
            _vssWriterSetting = new VSSWriterSetting();
        }

        /// <summary>
        /// Builds a version-2 database from another AgentDatabase so that a following
        /// WriteToDatabase stores its contents in this layout. It chains to the default constructor
        /// first so that _vmwareSetting exists before its fields are filled.
        /// </summary>
        public AgentDatabaseV2(AgentDatabase db)
            : this()
        {
            // Version is set to "2" rather than copied, so the saved file passes CheckVersion on
            // the next start.
            this.Version = VERSION;
            this.Language = db.Language;            
            this.AgentID = db.AgentID;

            // The agent list, the NAS list and, below, the VSS setting are assigned from db as
            // they are; only the VMware settings are copied field by field into the object made by
            // this().
            this._agentList = db.AgentList;
            this._nasDataList = db.NasDataList;

            this._vmwareSetting.VcServer = db.VMwareSettings.VcServer;
            this._vmwareSetting.VcUsername = db.VMwareSettings.VcUsername;
            this._vmwareSetting.VcPassword = db.VMwareSettings.VcPassword;

            this._vmwareSetting.SnapVmMemoryEnabled = db.VMwareSettings.SnapVmMemoryEnabled;
            this._vmwareSetting.SnapVmQuiesceEnabled = db.VMwareSettings.SnapVmQuiesceEnabled;
            this._vssWriterSetting = db.vssWriterSetting;
        }        

        /// <summary>
        /// Returns true when the file is missing (defaults are created and written) or when it
        /// reads without error and its Version equals "2". Returns false on a read failure or a
        /// different version. _dbFilePath must already be set.
        /// </summary>
        protected override bool CheckVersion()
        {
            // No file yet: seeds English as the language, a fresh GUID as the agent ID, and one
            // Windows and one VMware agent, each with an empty NAS list.
            if (!File.Exists(_dbFilePath)) {
                this.Version = VERSION;
                this.Language = "En";
                this.AgentID = Guid.NewGuid().ToString();

                SnapAgent snapAgent = new SnapAgent();
                snapAgent.AgentType = SnapAgentType.Windows;
                snapAgent.NasList = new List<SimpleNas>();
                this._agentList.Add(snapAgent);

                snapAgent = new SnapAgent();
                snapAgent.AgentType = SnapAgentType.VMware;
                snapAgent.NasList = new List<SimpleNas>();
                this._agentList.Add(snapAgent);

                // Default VSS setting: not configured, all writers selected, an empty writer list
                // and empty script paths. ReadFromDatabase applies the same defaults when a file
                // has no VSSWriterSetting.
                VSSWriterSetting vssWriterSetting = new VSSWriterSetting();
                vssWriterSetting.Configured = false;
                vssWriterSetting.IsAllVSSWriterSelected = true;
                vssWriterSetting.IsAllVSSWriterSelected = true;
                vssWriterSetting.VSSWriterList = new List<VSSWriter>();
                vssWriterSetting.PreScriptPath = "";
                vssWriterSetting.PostScriptPath = "";
                this._vssWriterSetting = vssWriterSetting;

                // Writes the defaults so the next start finds a file; true is returned whatever
                // the write returns.
                WriteToDatabase();
                return true;
            }

            // A malformed file makes the read return false, and that is passed on without checking
            // the version.
            if (!ReadFromDatabase()) {
                return false;
            }

            // Version was filled by ReadFromDatabase; this is an ordinal string comparison with
            // "2".
            return this.Version == VERSION;
        }

        /// <summary>
        /// Parses the file in one forward pass and fills the fields in place, adding agents, NAS
        /// records and VSS writers to the existing lists. Each list is walked with a subtree
        /// reader, so a loop's ReadToFollowing stops at the end of that element instead of matching
        /// a same-named element further on, such as a per-agent Nas against a top-level Nas. Any
        /// exception, including a parse error from Boolean.Parse or Int32.Parse, is logged and
        /// turns into false.
        /// </summary>
        protected override bool ReadFromDatabase()
        {
            // DTD processing is prohibited and XmlResolver is null, so a DOCTYPE makes the reader
            // throw and no external resource is fetched.
            using (XmlReader rw = new XmlTextReader(this._dbFilePath) { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })
            {
                try {
                    // Version, Language, AgentID and SnapAgentList are read in that order as
                    // siblings inside GlobalInfo. ReadElementContentAsString moves past each
                    // element, so the next ReadToNextSibling starts from there.
                    rw.ReadToFollowing("GlobalInfo");
                    XmlReader gInfoRw = rw.ReadSubtree();

                    gInfoRw.ReadToFollowing("Version");
                    this.Version = gInfoRw.ReadElementContentAsString();

                    gInfoRw.ReadToNextSibling("Language");
                    this.Language = gInfoRw.ReadElementContentAsString();

                    gInfoRw.ReadToNextSibling("AgentID");
                    this.AgentID = gInfoRw.ReadElementContentAsString();

                    gInfoRw.ReadToNextSibling("SnapAgentList");
                    XmlReader snapRw = gInfoRw.ReadSubtree();

                    while (snapRw.ReadToFollowing("SnapAgent")) {
                        SnapAgent snapAgent = new SnapAgent();

                        snapRw.ReadToFollowing("Type");
                        // The stored integer is cast straight to SnapAgentType: 1 gives Windows
                        // and 4 gives VMware, and an unlisted number yields an undefined enum
                        // value without an error.
                        snapAgent.AgentType = (SnapAgentType)snapRw.ReadElementContentAsInt();

                        snapRw.ReadToNextSibling("NasList");
                        // Bounding the Nas search to this agent's NasList keeps it from running on
                        // into the next SnapAgent or into the top-level NasList.
                        XmlReader snapNasListRw = snapRw.ReadSubtree();
                        snapAgent.NasList = new List<SimpleNas>();
                        while (snapNasListRw.ReadToFollowing("Nas"))
                        {
                            SimpleNas simpleNas = new SimpleNas();

                            snapNasListRw.ReadToFollowing("NasId");
                            simpleNas.NasId = snapNasListRw.ReadElementContentAsString();
                            snapNasListRw.ReadToNextSibling("SerialNumber");
                            simpleNas.SerialNumber = snapNasListRw.ReadElementContentAsString();
                            // The element is named SaSecurityKey in the file but maps to
                            // SimpleNas.SecurityKey.
                            snapNasListRw.ReadToNextSibling("SaSecurityKey");
                            simpleNas.SecurityKey = snapNasListRw.ReadElementContentAsString();
                            snapAgent.NasList.Add(simpleNas);
                        }

                        this.AgentList.Add(snapAgent);
                    }

                    // The subtree readers advance rw as they read, so this search starts after the
                    // agent list and lands on the top-level NasList of full NAS records.
                    rw.ReadToFollowing("NasList");
                    XmlReader nasListRw = rw.ReadSubtree();

                    while (nasListRw.ReadToFollowing("Nas")) {
                        NasData nasData = new NasData();

                        nasListRw.ReadToDescendant("NasId");
                        nasData.NasId = nasListRw.ReadElementContentAsString();

                        nasListRw.ReadToNextSibling("ModelName");
                        nasData.ModelName = nasListRw.ReadElementContentAsString();

                        nasListRw.ReadToNextSibling("Model");
                        nasData.Model = nasListRw.ReadElementContentAsString();

                        nasListRw.ReadToNextSibling("Firmware");
                        nasData.Firmware = nasListRw.ReadElementContentAsString();

                        nasListRw.ReadToNextSibling("Username");
                        nasData.Username = nasListRw.ReadElementContentAsString();

                        nasListRw.ReadToNextSibling("Password");
                        nasData.Password = nasListRw.ReadElementContentAsString();

                        nasListRw.ReadToNextSibling("ForVss");
                        // These flags are written as bool.ToString(), giving "True" or "False".
                        // Boolean.Parse accepts them regardless of case and throws on anything
                        // else, which ends the whole read with false.
                        nasData.ForVss = Boolean.Parse(nasListRw.ReadElementContentAsString());

                        nasListRw.ReadToNextSibling("ForSmis");
                        nasData.ForSmis = Boolean.Parse(nasListRw.ReadElementContentAsString());

                        nasListRw.ReadToNextSibling("ForSnapAgentWindows");
                        nasData.ForSnapAgentWindows = Boolean.Parse(nasListRw.ReadElementContentAsString());

                        nasListRw.ReadToNextSibling("ForSnapAgentVMware");
                        nasData.ForSnapAgentVMware = Boolean.Parse(nasListRw.ReadElementContentAsString());

                        nasData.CtrlList = new List<NasController>();

                        rw.ReadToFollowing("ControllerList");
                        XmlReader ctrlListRw = nasListRw.ReadSubtree();

                        while (ctrlListRw.ReadToFollowing("Controller")) {
                            NasController nasCtrl = new NasController();

                            ctrlListRw.ReadToDescendant("Name");
                            nasCtrl.Name = nasListRw.ReadElementContentAsString();

                            ctrlListRw.ReadToNextSibling("SerialNumber");
                            nasCtrl.SerialNumber = nasListRw.ReadElementContentAsString();
                            // ControllerID is not stored in the file; it is rebuilt from the
                            // serial number, so after a load a controller's ID equals its serial.
                            nasCtrl.ControllerID = nasCtrl.SerialNumber;

                            nasCtrl.PortList = new List<NasPort>();

                            rw.ReadToFollowing("PortList");
                            XmlReader portListRw = ctrlListRw.ReadSubtree();

                            while (portListRw.ReadToFollowing("NasPort")) {
                                NasPort nasPort = new NasPort();

                                portListRw.ReadToDescendant("InterfaceID");
                                // Int32.Parse throws on non-numeric text, which aborts the read.
                                nasPort.interfaceID = System.Int32.Parse(portListRw.ReadString());

                                portListRw.ReadToNextSibling("IPv4");
                                nasPort.IPv4 = nasListRw.ReadElementContentAsString();

                                portListRw.ReadToNextSibling("IPv6");
                                nasPort.IPv6 = nasListRw.ReadElementContentAsString();

                                portListRw.ReadToNextSibling("MAC");
                                nasPort.MAC = nasListRw.ReadElementContentAsString();

                                portListRw.ReadToNextSibling("Port");
                                nasPort.Port = nasListRw.ReadElementContentAsInt();

                                portListRw.ReadToNextSibling("ConnectionType");
                                // ConnectionType and PortType are stored as their enum integers;
                                // for example 1 reads back as Https, and 2 as DataPort.
                                nasPort.ConnectionType = (NasPortConnectionType)(nasListRw.ReadElementContentAsInt());

                                portListRw.ReadToNextSibling("PortType");
                                nasPort.PortType = (NasPortType)(nasListRw.ReadElementContentAsInt());

                                portListRw.ReadToNextSibling("IsMaster");
                                // Port flags are written with WriteValue as xs:boolean text such
                                // as "true", which ReadElementContentAsBoolean reads.
                                nasPort.IsMaster = nasListRw.ReadElementContentAsBoolean();

                                portListRw.ReadToNextSibling("IsFixedIpV4");
                                nasPort.IsFixedIpV4 = nasListRw.ReadElementContentAsBoolean();

                                portListRw.ReadToNextSibling("IsFixedIpV6");
                                nasPort.IsFixedIpV6 = nasListRw.ReadElementContentAsBoolean();

                                nasCtrl.PortList.Add(nasPort);
                            }

                            nasData.CtrlList.Add(nasCtrl);
                        }

                        _nasDataList.Add(nasData);
                    }

                    rw.ReadToFollowing("VMwareSettings");
                    XmlReader vmwareSettingsRw = rw.ReadSubtree();

                    vmwareSettingsRw.ReadToFollowing("VcServer");
                    this._vmwareSetting.VcServer = vmwareSettingsRw.ReadElementContentAsString();
                    vmwareSettingsRw.ReadToNextSibling("VcUsername");
                    this._vmwareSetting.VcUsername = vmwareSettingsRw.ReadElementContentAsString();
                    vmwareSettingsRw.ReadToNextSibling("VcPassword");
                    this._vmwareSetting.VcPassword = vmwareSettingsRw.ReadElementContentAsString();
                    vmwareSettingsRw.ReadToNextSibling("SnapVmMemoryEnabled");
                    this._vmwareSetting.SnapVmMemoryEnabled = Boolean.Parse(vmwareSettingsRw.ReadElementContentAsString());
                    vmwareSettingsRw.ReadToNextSibling("SnapVmQuiesceEnabled");
                    this._vmwareSetting.SnapVmQuiesceEnabled = Boolean.Parse(vmwareSettingsRw.ReadElementContentAsString());

                    // Created before the branch so that both the stored setting and the default
                    // setting get a non-null list.
                    List<VSSWriter> vssWriterList = new List<VSSWriter>();

                    // VSSWriterSetting is optional: when it is absent, ReadToFollowing returns
                    // false at the end of the document and the same defaults that CheckVersion
                    // seeds are applied.
                    if (rw.ReadToFollowing("VSSWriterSetting")) {
                        rw.ReadToDescendant("Configured");
                        // Written with WriteValue as "true" or "false"; Boolean.Parse ignores
                        // case, so these parse as well as "True" does.
                        this._vssWriterSetting.Configured = Boolean.Parse(rw.ReadString());
                        rw.ReadToNextSibling("IsAllVSSWriterSelected");
                        this._vssWriterSetting.IsAllVSSWriterSelected = Boolean.Parse(rw.ReadString());

                        rw.ReadToFollowing("VSSWriterList");
                        XmlReader vssWriterListRw = rw.ReadSubtree();

                        while (vssWriterListRw.ReadToFollowing("VSSWriter")) {
                            VSSWriter vssWriter = new VSSWriter();

                            vssWriterListRw.ReadToDescendant("VSSWriterName");
                            vssWriter.VSSWriterName = vssWriterListRw.ReadElementContentAsString();

                            vssWriterListRw.ReadToNextSibling("VSSWriterID");
                            vssWriter.VSSWriterID = vssWriterListRw.ReadElementContentAsString();

                            vssWriterList.Add(vssWriter);
                        }

                        this._vssWriterSetting.VSSWriterList = vssWriterList;

                        // In the written file, Scripts follows VSSWriterSetting as a sibling;
                        // ReadToFollowing finds it there as long as no other Scripts element comes
                        // first.
                        rw.ReadToFollowing("Scripts");
                        rw.ReadToDescendant("PreScriptPath");
                        this._vssWriterSetting.PreScriptPath = rw.ReadElementContentAsString();

                        rw.ReadToNextSibling("PostScriptPath");
                        this._vssWriterSetting.PostScriptPath = rw.ReadElementContentAsString();
                    }
                    else {
                        this._vssWriterSetting.Configured = false;
                        this._vssWriterSetting.IsAllVSSWriterSelected = true;
                        this._vssWriterSetting.VSSWriterList = vssWriterList;
                        this._vssWriterSetting.PreScriptPath = "";
                        this._vssWriterSetting.PostScriptPath = "";
                    }

                }
                catch (Exception e) {
                    // Failures are logged at Info level with the exception text and stack trace,
                    // then reported as false. Fields assigned before the failure keep their new
                    // values.
                    _log.Info("SnapAgent config format is incorrect. Try to re-register NAS and try again.");
                    _log.Info(e.ToString());
                    _log.Info(e.StackTrace);

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Rewrites the whole file from the in-memory fields, using the UTF-8 and indentation
        /// settings from _xmlSettings. Returns false if any write throws; the exception text goes
        /// to the console and the stack trace to the error log.
        /// </summary>
        public override bool WriteToDatabase()
        {
            // XmlWriter.Create with a path creates or overwrites the file, so the previous
            // contents are gone from this point on.
            using (XmlWriter w = XmlWriter.Create(this._dbFilePath, this._xmlSettings))
            {
                try {
                    // Layout: QDocRoot holds GlobalInfo (Version, Language, AgentID,
                    // SnapAgentList), then NasList, VMwareSettings, VSSWriterSetting and Scripts.
                    // ReadFromDatabase expects exactly this order.
                    w.WriteStartDocument();

                    w.WriteStartElement("QDocRoot");

                    w.WriteStartElement("GlobalInfo");

                    w.WriteStartElement("Version");
                    // Strings go into CDATA sections, so characters such as < and & in names or
                    // passwords need no escaping. WriteCData throws on text that contains "]]>",
                    // and the method then returns false.
                    w.WriteCData(Version);
                    w.WriteEndElement();

                    w.WriteStartElement("Language");
                    w.WriteCData(Language);
                    w.WriteEndElement();                    

                    w.WriteStartElement("AgentID");
                    w.WriteCData(AgentID);
                    w.WriteEndElement();

                    w.WriteStartElement("SnapAgentList");
                    foreach (SnapAgent snapAgent in this._agentList) {
                        w.WriteStartElement("SnapAgent");

                        w.WriteStartElement("Type");
                        // The enum is stored as its integer (Windows 1, VMware 4) and cast back on
                        // read.
                        w.WriteValue((int)snapAgent.AgentType);
                        w.WriteEndElement();

                        w.WriteStartElement("NasList");
                        foreach (SimpleNas simpleNas in snapAgent.NasList)
                        {
                            w.WriteStartElement("Nas");

                            w.WriteStartElement("NasId");
                            w.WriteCData(simpleNas.NasId);
                            w.WriteEndElement();

                            w.WriteStartElement("SerialNumber");
                            w.WriteCData(simpleNas.SerialNumber);
                            w.WriteEndElement();

                            w.WriteStartElement("SaSecurityKey");
                            w.WriteCData(simpleNas.SecurityKey);
                            w.WriteEndElement();

                            w.WriteEndElement();
                        }
                        w.WriteEndElement();

                        w.WriteEndElement();

                    }
                    w.WriteEndElement();

                    // Closes GlobalInfo; SnapAgentList sits inside it, while the NasList below is
                    // its sibling.
                    w.WriteEndElement();

                    w.WriteStartElement("NasList");
                    foreach (NasData nasData in this._nasDataList) {
                        w.WriteStartElement("Nas");

                        w.WriteStartElement("NasId");
                        w.WriteCData(nasData.NasId);
                        w.WriteEndElement();

                        w.WriteStartElement("ModelName");
                        w.WriteCData(nasData.ModelName);
                        w.WriteEndElement();

                        w.WriteStartElement("Model");
                        w.WriteCData(nasData.Model);
                        w.WriteEndElement();

                        w.WriteStartElement("Firmware");
                        w.WriteCData(nasData.Firmware);
                        w.WriteEndElement();

                        w.WriteStartElement("Username");
                        w.WriteCData(nasData.Username);
                        w.WriteEndElement();

                        w.WriteStartElement("Password");
                        w.WriteCData(nasData.Password);
                        w.WriteEndElement();

                        w.WriteStartElement("ForVss");
                        // bool.ToString() writes "True" or "False", which the reader's
                        // Boolean.Parse turns back into the flag.
                        w.WriteCData(nasData.ForVss.ToString());
                        w.WriteEndElement();

                        w.WriteStartElement("ForSmis");
                        w.WriteCData(nasData.ForSmis.ToString());
                        w.WriteEndElement();

                        w.WriteStartElement("ForSnapAgentWindows");
                        w.WriteCData(nasData.ForSnapAgentWindows.ToString());
                        w.WriteEndElement();

                        w.WriteStartElement("ForSnapAgentVMware");
                        w.WriteCData(nasData.ForSnapAgentVMware.ToString());
                        w.WriteEndElement();

                        // Controllers are written without their ControllerID; the reader derives
                        // it from SerialNumber.
                        w.WriteStartElement("ControllerList");
                        foreach (NasController nasCtrl in nasData.CtrlList) {
                            w.WriteStartElement("Controller");

                            w.WriteStartElement("Name");
                            w.WriteCData(nasCtrl.Name);
                            w.WriteEndElement();

                            w.WriteStartElement("SerialNumber");
                            w.WriteCData(nasCtrl.SerialNumber);
                            w.WriteEndElement();

                            w.WriteStartElement("PortList");
                            foreach (NasPort nasPort in nasCtrl.PortList) {
                                w.WriteStartElement("NasPort");

                                w.WriteStartElement("InterfaceID");
                                w.WriteValue(nasPort.interfaceID);
                                w.WriteEndElement();

                                w.WriteStartElement("IPv4");
                                w.WriteCData(nasPort.IPv4);
                                w.WriteEndElement();

                                w.WriteStartElement("IPv6");
                                w.WriteCData(nasPort.IPv6);
                                w.WriteEndElement();

                                w.WriteStartElement("MAC");
                                w.WriteCData(nasPort.MAC);
                                w.WriteEndElement();

                                w.WriteStartElement("Port");
                                w.WriteValue(nasPort.Port);
                                w.WriteEndElement();

                                w.WriteStartElement("ConnectionType");
                                w.WriteValue((int)nasPort.ConnectionType);
                                w.WriteEndElement();

                                w.WriteStartElement("PortType");
                                w.WriteValue((int)nasPort.PortType);
                                w.WriteEndElement();

                                w.WriteStartElement("IsMaster");
                                w.WriteValue(nasPort.IsMaster);
                                w.WriteEndElement();

                                w.WriteStartElement("IsFixedIpV4");
                                w.WriteValue(nasPort.IsFixedIpV4);
                                w.WriteEndElement();

                                w.WriteStartElement("IsFixedIpV6");
                                w.WriteValue(nasPort.IsFixedIpV6);
                                w.WriteEndElement();
                                
                                w.WriteEndElement();
                            }
                            w.WriteEndElement();

                            w.WriteEndElement();
                        }
                        w.WriteEndElement();

                        w.WriteEndElement();

                    }
                    w.WriteEndElement();

                    w.WriteStartElement("VMwareSettings");

                    w.WriteStartElement("VcServer");
                    w.WriteCData(this._vmwareSetting.VcServer);
                    w.WriteEndElement();

                    w.WriteStartElement("VcUsername");
                    w.WriteCData(this._vmwareSetting.VcUsername);
                    w.WriteEndElement();

                    w.WriteStartElement("VcPassword");
                    w.WriteCData(this._vmwareSetting.VcPassword);
                    w.WriteEndElement();

                    w.WriteStartElement("SnapVmMemoryEnabled");
                    w.WriteCData(this._vmwareSetting.SnapVmMemoryEnabled.ToString());
                    w.WriteEndElement();

                    w.WriteStartElement("SnapVmQuiesceEnabled");
                    w.WriteCData(this._vmwareSetting.SnapVmQuiesceEnabled.ToString());
                    w.WriteEndElement();

                    w.WriteEndElement();

                    w.WriteStartElement("VSSWriterSetting");

                    w.WriteStartElement("Configured");
                    // WriteValue writes "true" or "false" here, unlike the "True"/"False" CDATA
                    // used for the NAS and VMware flags; Boolean.Parse accepts both forms.
                    w.WriteValue(this._vssWriterSetting.Configured);
                    w.WriteEndElement();

                    w.WriteStartElement("IsAllVSSWriterSelected");
                    w.WriteValue(this._vssWriterSetting.IsAllVSSWriterSelected);
                    w.WriteEndElement();

                    w.WriteStartElement("VSSWriterList");
                    foreach (VSSWriter vssWriter in this._vssWriterSetting.VSSWriterList) {
                        w.WriteStartElement("VSSWriter");

                        w.WriteStartElement("VSSWriterName");
                        w.WriteCData(vssWriter.VSSWriterName);
                        w.WriteEndElement();

                        w.WriteStartElement("VSSWriterID");
                        w.WriteCData(vssWriter.VSSWriterID);
                        w.WriteEndElement();

                        w.WriteEndElement();
                    }
                    w.WriteEndElement();

                    // Closes VSSWriterSetting before Scripts, so Scripts is its sibling rather
                    // than its child.
                    w.WriteEndElement();

                    w.WriteStartElement("Scripts");
                    w.WriteStartElement("PreScriptPath");
                    w.WriteCData(this._vssWriterSetting.PreScriptPath);
                    w.WriteEndElement();
                    w.WriteStartElement("PostScriptPath");
                    w.WriteCData(this._vssWriterSetting.PostScriptPath);
                    w.WriteEndElement();
                    w.WriteEndElement();

                    w.WriteEndElement();
                    
                    w.WriteEndDocument();
                }
                catch (Exception e) {
                    Console.WriteLine("WriteToDatabase e:" + e.ToString());
                    _log.Error(e.StackTrace);
                    return false;
                }
            }

            return true;
        }
    }
}
