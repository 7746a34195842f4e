/*
 * Holds the agent's in-memory database: agents with their registered NAS entries, full NAS
 * records, and the VMware and VSS writer settings, loaded from and saved to an XML file whose
 * folder comes from the registry. GetInstance creates one shared instance by testing the file
 * against each versioned subclass from V4 down to V1, and turns an older match into a V4 object.
 * Callers then query and edit the lists through methods that share one lock, while reading and
 * writing the file are left to the subclass. ReloadDatabase throws away the lists and reads the
 * file again.
 */
using log4net;
using Microsoft.Win32;
using ZENRATEC.Agent;
using ZENRATEC.Agent.Database;
using System;
using System.Collections.Generic;
using System.Xml;

namespace ZENRATEC.Agent.Database {
    public abstract class AgentDatabase {
        /// <summary>
        /// _thisLock guards creation of the shared instance and _dbLock guards the agent and NAS
        /// lists; both are static, so every instance shares the same two locks.
        /// </summary>
        private static object _thisLock = new object();
        private static object _dbLock = new object();

        /// <summary>
        /// Shared instance returned by GetInstance; stays null until some version check succeeds.
        /// </summary>
        private static AgentDatabase _this;

        protected XmlWriterSettings _xmlSettings;

        /// <summary>
        /// Each agent keeps its own list of SimpleNas entries carrying serial number, security key
        /// and NAS id, which the lookups below use to reach the full NasData records.
        /// </summary>
        protected List<SnapAgent> _agentList;
        protected List<NasData> _nasDataList;
        protected VMwareSetting _vmwareSetting;
        protected VSSWriterSetting _vssWriterSetting;

        public List<SnapAgent> AgentList {
            get { return _agentList; }
        }
        public List<NasData> NasDataList {
            get { return _nasDataList; }
        }
        public VMwareSetting VMwareSettings {
            get { return _vmwareSetting; }
        }
        public VSSWriterSetting vssWriterSetting
        {
            get { return _vssWriterSetting; }
        }

        /// <summary>
        /// Computed for each instance before the constructor body runs: the ProgramData value under
        /// the agent's registry key, or "C:" when that value is absent, followed by
        /// \NasInfoList.xml, so a value of D:\Data gives D:\Data\NasInfoList.xml.
        /// </summary>
        protected string _dbFilePath = ((string)(Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\ZENRATEC\\Snapshot Agent", "ProgramData", "C:"))) + @"\NasInfoList.xml";
        public string Version { get; set; }

        /// <summary>
        /// Installed agent version, read from the registry on every access, as opposed to Version,
        /// which holds the format version loaded from the database file.
        /// </summary>
        public string AgetntVersion {
            get { return (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\ZENRATEC\\Snapshot Agent", "Version", ""); }
        }

        public string Language { get; set; }

        protected AgentDatabase() {
        }
        /// <summary>
        /// Tests formats newest first: a V4 match is used as is, and a V3, V2 or V1 match is handed
        /// to a V4 constructor, so any non-null result is an AgentDatabaseV4. If no check passes,
        /// null is returned and _this stays null, so the next call tests again. V1's check also
        /// succeeds when the file does not exist, so a missing file ends in a V4 built from V1
        /// defaults unless an earlier check has already accepted it.
        /// </summary>
        public static AgentDatabase GetInstance() {
            lock (_thisLock) {
                if (_this != null) {
                    return _this;
                }

                var v4 = new AgentDatabaseV4();
                if (v4.CheckVersion()) {
                    _this = v4;
                    return _this;
                }

                var v3 = new AgentDatabaseV3();
                if (v3.CheckVersion()) {
                    v4 = new AgentDatabaseV4(v3);
                    _this = v4;
                    return _this;
                }

                var v2 = new AgentDatabaseV2();
                if (v2.CheckVersion()) {
                    v4 = new AgentDatabaseV4(v2);
                    _this = v4;
                    return _this;
                }

                var v1 = new AgentDatabaseV1();
                if (v1.CheckVersion()) {
                    v4 = new AgentDatabaseV4(v1);
                    _this = v4;
                    return _this;
                }
                return _this;
            }
        }

        /// <summary>
        /// Replaces the serial number in every agent's NAS entries that carry the old one; NasData
        /// records are not touched.
        /// </summary>
        public void UpdateAgentNasSerialNumber(String previousSn, String currentSn) {
            lock (_dbLock) {
                foreach (SnapAgent agent in AgentList) {
                    foreach (SimpleNas nas in agent.NasList) {
                        if (nas.SerialNumber == previousSn) {
                            nas.SerialNumber = currentSn;
                        }
                    }
                }
            }
        }

        public void AddNasData(NasData nasData) {
            lock (_dbLock) {
                _nasDataList.Add(nasData);
            }
        }

        /// <summary>
        /// Replaces the record with the same serial number at its current list position, or appends
        /// when none exists. The nested AddNasData call takes _dbLock again, which works because a
        /// C# lock can be re-entered by the thread that holds it.
        /// </summary>
        public void UpdateNasData(NasData nasData) {
            lock (_dbLock) {
                int index = FindNasDataIndexBySerialNumber(nasData.SerialNumber);
                if (index >= 0) {
                    _nasDataList.RemoveAt(index);
                    _nasDataList.Insert(index, nasData);
                }
                else {
                    AddNasData(nasData);
                }
            }
        }

        /// <summary>
        /// If no record matches, Find returns null and Remove(null) finds nothing to remove, so the
        /// list stays unchanged.
        /// </summary>
        public void RemoveNasDataBySerialNumber(String nasSn) {
            lock (_dbLock) {
                var nasData = FindNasDataBySerialNumber(nasSn);
                _nasDataList.Remove(nasData);
            }
        }

        public void RemoveNasDataByNasId(String nasId) {
            lock (_dbLock) {
                var nasData = FindNasDataByNasId(nasId);
                _nasDataList.Remove(nasData);
            }
        }

        public NasData FindNasDataBySerialNumber(String nasSn) {
            lock (_dbLock) {
                return _nasDataList.Find(nasData => nasData.SerialNumber == nasSn);
            }
        }

        public int FindNasDataIndexBySerialNumber(String nasSn) {
            lock (_dbLock) {
                return _nasDataList.FindIndex(nasData => nasData.SerialNumber == nasSn);
            }
        }

        public NasData FindNasDataByNasId(String nasId) {
            lock (_dbLock) {
                return _nasDataList.Find(nasData => nasData.NasId == nasId);
            }
        }

        public NasData FindNasDataByIp(String nasIp) {
            lock (_dbLock) {
                return _nasDataList.Find(nasData => nasData.ContainedIp(nasIp));
            }
        }

        /// <summary>
        /// Looks the key up in the agents' NAS entries rather than in NasData, then resolves the
        /// first matching entry's NasId with CompareNasId. The search stops at that first key
        /// match, so the result is null both when no entry has the key and when the matching
        /// entry's id fits no NasData.
        /// </summary>
        public NasData FindNasDataBySecurityKey(String saKey) {
            lock (_dbLock) {
                foreach (SnapAgent snapAgent in _agentList) {
                    foreach (SimpleNas simpleNas in snapAgent.NasList) {
                        if (simpleNas.SecurityKey == saKey) {
                            return _nasDataList.Find(nasData => nasData.CompareNasId(simpleNas.NasId));
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Walks controllers and their ports in list order and returns the first non-empty
        /// RegisterNasIP; returns null when every port's value is empty.
        /// </summary>
        public String FindClientIpByNas(NasData nas) {
            lock (_dbLock) {
                foreach (NasController ctrl in nas.CtrlList) {
                    foreach (NasPort port in ctrl.PortList) {
                        if (port.RegisterNasIP.Length > 0) {
                            return port.RegisterNasIP;
                        }
                    }
                }
                return null;
            }
        }

        public SnapAgent FindSnapAgentByType(SnapAgentType snapAgentType) {
            lock (_dbLock) {
                return _agentList.Find(snapAgent => snapAgent.AgentType == snapAgentType);
            }
        }

        public int FindSnapAgentIdxByType(SnapAgentType snapAgentType) {
            lock (_dbLock) {
                return _agentList.FindIndex(snapAgent => snapAgent.AgentType == snapAgentType);
            }
        }

        /// <summary>
        /// The loops keep going after a match, so when several agents hold an entry with both this
        /// serial number and this key, the last such agent in _agentList wins; returns null when
        /// none match.
        /// </summary>
        public SnapAgent FindSnapAgentByNasIdentityAndSaKey(String nasIdentity, String saKey) {
            lock (_dbLock) {
                SnapAgent snapAgent = null;
                foreach (SnapAgent agent in _agentList) {
                    foreach (SimpleNas simpleNas in agent.NasList) {
                        if (simpleNas.SerialNumber == nasIdentity && simpleNas.SecurityKey == saKey) {
                            snapAgent = agent;
                        }
                    }
                }
                return snapAgent;
            }
        }

        /// <summary>
        /// Expects an agent of this type to exist, because the result of the type lookup is
        /// dereferenced directly. Returns that agent only if its NAS list holds the serial number,
        /// otherwise null.
        /// </summary>
        public SnapAgent FindSnapAgentByTpyeAndSerialNumber(SnapAgentType snapAgentType, String nasSn) {
            lock (_dbLock) {
                var snapAgent = FindSnapAgentByType(snapAgentType);
                if (snapAgent.NasList.FindIndex(simpleNas => simpleNas.SerialNumber == nasSn) < 0) {
                    return null;
                }
                return snapAgent;
            }
        }

        /// <summary>
        /// Collects every agent whose NAS list holds the serial number; returns an empty list, not
        /// null, when none do.
        /// </summary>
        public List<SnapAgent> FindSnapAgentsBySerialNumber(String nasSn) {
            lock (_dbLock) {
                List<SnapAgent> snapAgents = new List<SnapAgent>();
                foreach (SnapAgent snapAgent in _agentList) {
                    if (snapAgent.NasList.Find(simpleNas => simpleNas.SerialNumber == nasSn) != null) {
                        snapAgents.Add(snapAgent);
                    }
                }
                return snapAgents;
            }
        }

        /// <summary>
        /// Appends without looking for an existing entry with the same serial number, so the same
        /// NAS can be listed twice for one agent.
        /// </summary>
        public void AddSimpleNasForSnapAgent(SnapAgentType snapAgentType, SimpleNas simpleNas) {
            lock (_dbLock) {
                var snapAgent = this.FindSnapAgentByType(snapAgentType);
                snapAgent.NasList.Add(simpleNas);
            }
        }

        /// <summary>
        /// Removes the serial number from the agent of this type and clears the matching usage flag
        /// on the NasData record; other agent types leave the flags as they are. The agent and a
        /// NasData record with this serial number must both exist, since the index and the record
        /// are used without checks.
        /// </summary>
        public void RemoveSimpleNasForSnapAgent(SnapAgentType snapAgentType, String nasSn) {
            lock (_dbLock) {
                var idx = this.FindSnapAgentIdxByType(snapAgentType);
                var nas = _agentList[idx].NasList.Find(sNas => sNas.SerialNumber == nasSn);
                if (nas != null) {
                    _agentList[idx].NasList.Remove(nas);
                }
                var nasData = FindNasDataBySerialNumber(nasSn);
                switch (snapAgentType) {
                    case SnapAgentType.VMware:
                        nasData.ForSnapAgentVMware = false;
                        break;
                    case SnapAgentType.Windows:
                        nasData.ForSnapAgentWindows = false;
                        break;
                }
            }
        }

        /// <summary>
        /// Copies the fields into the existing settings object instead of replacing it, so code
        /// that already holds the object from VMwareSettings sees the new values.
        /// </summary>
        public void ModifyVMwareSettings(VMwareSetting vmwareSettings) {
            _vmwareSetting.VcServer = vmwareSettings.VcServer;
            _vmwareSetting.VcUsername = vmwareSettings.VcUsername;
            _vmwareSetting.VcPassword = vmwareSettings.VcPassword;
            _vmwareSetting.SnapVmMemoryEnabled = vmwareSettings.SnapVmMemoryEnabled;
            _vmwareSetting.SnapVmQuiesceEnabled = vmwareSettings.SnapVmQuiesceEnabled;
        }

        /// <summary>
        /// Copies field by field into the current VSS writer settings object, in the same way as
        /// the VMware settings above.
        /// </summary>
        public void ModifyVSSWriterSettings(VSSWriterSetting vssWriterSetting)
        {
            this.vssWriterSetting.Configured = vssWriterSetting.Configured;
            this.vssWriterSetting.IsAllVSSWriterSelected = vssWriterSetting.IsAllVSSWriterSelected;
            this.vssWriterSetting.VSSWriterList = vssWriterSetting.VSSWriterList;
            this.vssWriterSetting.PreScriptPath = vssWriterSetting.PreScriptPath;
            this.vssWriterSetting.PostScriptPath = vssWriterSetting.PostScriptPath;
        }

        /// <summary>
        /// True only when server, user name and password are all non-null and non-empty.
        /// </summary>
        public bool isVMwareSettingsAvailable {
            get {
                return (VMwareSettings.VcServer != "" && VMwareSettings.VcServer != null &&
                    VMwareSettings.VcUsername != "" && VMwareSettings.VcUsername != null &&
                    VMwareSettings.VcPassword != "" && VMwareSettings.VcPassword != null);
            }
        }

        public string AgentID { get; set; }

        /// <summary>
        /// New lists are created first because the subclass reader appends into them; reading into
        /// the old lists would add every entry a second time.
        /// </summary>
        public void ReloadDatabase() {
            lock (_dbLock) {
                _agentList = new List<SnapAgent>();
                _nasDataList = new List<NasData>();
                ReadFromDatabase();
            }
        }

        /// <summary>
        /// CheckVersion reports whether the file matches the subclass's format (in V1 it also loads
        /// the file or sets defaults), ReadFromDatabase fills the lists from the file, and
        /// WriteToDatabase saves the current state; each returns false on failure.
        /// </summary>
        protected abstract bool CheckVersion();
        protected abstract bool ReadFromDatabase();
        public abstract bool WriteToDatabase();
    }
}
