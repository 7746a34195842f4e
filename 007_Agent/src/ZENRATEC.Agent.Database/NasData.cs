/*
 * Holds what the agent knows about one NAS: role flags, identity, login credentials and a list of
 * controllers, each with its ports. Lookups walk CtrlList and each controller's PortList, and the
 * IsMaster flag picks the controller and port listed first. A registration constructor starts from
 * a single address as one controller with one master port, which later controller updates fill in.
 * Password is kept in plain form in memory; XmlPwd and EncodePwd convert to and from a
 * repeating-key XOR form, and LoginPwd converts to Base64.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

using log4net;

namespace ZENRATEC.Agent.Database
{
    public class NasData {
        private static readonly ILog _log = LogManager.GetLogger(typeof(NasData));

        /// <summary>
        /// IsUpdating, the Is...Supportted flags, lunList, RegisterNasIp, InternalModelName,
        /// SessionId, SaSecurityKey, StorageV2 and HostName are not written by AgentDatabaseV2, so
        /// they do not survive a save and reload.
        /// </summary>
        public bool IsUpdating {
            get;
            set;
        }

        public bool IsSmisProviderSupportted {
            get;
            set;
        }

        public bool IsVssHwProviderSupportted {
            get;
            set;
        }

        public bool IsSnapAgentSupportted {
            get;
            set;
        }


        /// <summary>
        /// ForSmis, ForVss, ForSnapAgentWindows and ForSnapAgentVMware are saved by AgentDatabaseV2
        /// as "True"/"False" text.
        /// </summary>
        public bool ForSmis {
            get;
            set;
        }

        public bool ForVss {
            get;
            set;
        }

        public bool ForSnapAgentWindows {
            get;
            set;
        }

        public bool ForSnapAgentVMware {
            get;
            set;
        }

        public List<string> lunList {
            get;
            set;
        }

        public string RegisterNasIp {
            get;
            set;
        }

        public string NasId {
            get;
            set;
        }

        public string Model {
            get;
            set;
        }

        public string ModelName {
            get;
            set;
        }

        public string InternalModelName {
            get;
            set;
        }

        public string Firmware {
            get;
            set;
        }

        public string Username {
            get;
            set;
        }

        public string Password {
            get;
            set;
        }

        public string SessionId {
            get;
            set;
        }

        public string SaSecurityKey
        {
            get;
            set;
        }

        public bool StorageV2
        {
            get;
            set;
        }

        public string HostName {
            get;
            set;
        }

        public List<NasController> CtrlList {
            get;
            set;
        }

        /// <summary>
        /// Starts with an empty controller list, which AgentDatabaseV2 replaces when reading.
        /// </summary>
        public NasData() {
            CtrlList = new List<NasController>();
        }

        /// <summary>
        /// Registration form: the address becomes the master port of a single controller. That
        /// controller has no ControllerID, so FindControllerByID matches it for any ID, and the
        /// first UpdateControllerWithoutPortList fills it in rather than adding a new controller.
        /// </summary>
        public NasData(string ip, int port, NasPortConnectionType connType, string username, string password)
        {
            this.Username = username;
            this.Password = password;

            this.RegisterNasIp = ip;
            NasPort nasPort = new NasPort();
            // A hostname or unparsable text is not IPv6, so it is stored in the IPv4 field.
            if (IsIPv6(ip)) {
                nasPort.IPv6 = ip;
                nasPort.RegisterNasIP = ip;
            } else {
                nasPort.IPv4 = ip;
                nasPort.RegisterNasIP = ip;
            }
            nasPort.Port = port;            
            nasPort.ConnectionType = connType;
            nasPort.IsMaster = true;

            NasController nasCtrl = new NasController();
            nasCtrl.PortList = new List<NasPort>();
            nasCtrl.PortList.Add(nasPort);

            this.CtrlList = new List<NasController>();
            this.CtrlList.Add(nasCtrl);
        }

        /// <summary>
        /// Serial of the first controller; throws ArgumentOutOfRangeException when CtrlList is
        /// empty.
        /// </summary>
        public string SerialNumber {
            get
            {
                return this.CtrlList[0].SerialNumber;            
            }            
        }
 
        /// <summary>
        /// First controller, in list order, that holds at least one master port, or null if there
        /// is none.
        /// </summary>
        public NasController MasterNasController {
            get {
                return this.CtrlList.Find( nasCtrl => nasCtrl.PortList.FindIndex( nasPort => nasPort.IsMaster == true ) >= 0 );
            }
        }

        /// <summary>
        /// Scans controllers and their ports in list order and returns the first master port, or
        /// null when none is marked.
        /// </summary>
        public NasPort MasterNasPort {
            get {
                foreach (NasController nasCtrl in this.CtrlList) {
                    foreach (NasPort nasPort in nasCtrl.PortList) {
                        if (nasPort.IsMaster == true) {
                            return nasPort;
                        }
                    }
                }
                
                return null;
            }
        }

        /// <summary>
        /// Builds a new list on each call: master managed ports, then other managed ports, then
        /// service ports; data ports are left out. Example: ports [service A, managed B, managed
        /// master C, data D] give [C, B, A].
        /// </summary>
        public List<NasPort> AvailablePortList {
            get
            {
                List<NasPort> allPortList = new List<NasPort>();
                foreach (NasController nasCtrl in this.CtrlList) {
                    allPortList.AddRange(nasCtrl.PortList);
                }
                
                List<NasPort> portList = new List<NasPort>();
                
                portList.AddRange(allPortList.FindAll( (nasPort) => { return nasPort.IsMaster == true && nasPort.PortType == NasPortType.ManagedPort; } ));
                portList.AddRange(allPortList.FindAll( (nasPort) => { return nasPort.IsMaster == false && nasPort.PortType == NasPortType.ManagedPort; } ));
                portList.AddRange(allPortList.FindAll( (nasPort) => { return nasPort.PortType == NasPortType.ServicePort; } ));
                
                return portList;
            }
        }
        
        /// <summary>
        /// Returns the first controller whose ControllerID equals controllerNo or is null, so a
        /// controller without an ID matches any request.
        /// </summary>
        public NasController FindControllerByID(string controllerNo)
        {
        	return this.CtrlList.Find( (nasCtrl) => { 
            	return nasCtrl.ControllerID == null || nasCtrl.ControllerID == controllerNo; 
			} ); 	
        }
        
        /// <summary>
        /// Compares IPv4 addresses only, unlike ContainedIp, which also checks IPv6.
        /// </summary>
        public NasController FindControllerByIP(string ip)
        {        	
        	return this.CtrlList.Find( (nasCtrl) => { 
            	return nasCtrl.PortList.Contains(nasCtrl.PortList.Find( (nasPort) => nasPort.IPv4 == ip ) ); 
			} );
        }
        
        /// <summary>
        /// Removes from each controller the ports that its own FindInvaildPort returns.
        /// </summary>
        public void DeleteInvaildPort()
        {
        	foreach (NasController nasCtrl in this.CtrlList) {        		
				foreach (NasPort nasPort in nasCtrl.FindInvaildPort()) {					
        			nasCtrl.PortList.Remove(nasPort);
        		}
        	}
        }

        /// <summary>
        /// Clearing CtrlList removes every controller and every port with it; AvailablePortList is
        /// rebuilt from CtrlList on each read, so it is empty afterward.
        /// </summary>
        public void ResetPort()
        {            
            AvailablePortList.Clear();
            this.CtrlList.Clear();
        }

        /// <summary>
        /// True when any port of any controller has ip as its IPv4 or IPv6 address.
        /// </summary>
        public bool ContainedIp(string ip)
        {
            return ( this.CtrlList.FindIndex( nasCtrl => nasCtrl.PortList.FindIndex( nasPort => nasPort.IPv4 == ip || nasPort.IPv6 == ip ) >= 0 ) >= 0 );        	
        }

        /// <summary>
        /// Ordinal, case-sensitive comparison; throws NullReferenceException if NasId is unset.
        /// </summary>
        public bool CompareNasId(string nasId)
        {
            return NasId.Equals(nasId);
        }

        /// <summary>
        /// Merges a controller's identity without touching ports. A match found by
        /// FindControllerByID has its serial, name and ID overwritten and keeps its PortList; with
        /// no match, the given controller is appended with whatever ports it carries.
        /// </summary>
        public void UpdateControllerWithoutPortList(NasController nasCtrl)
        {
            NasController curCtrl = this.FindControllerByID(nasCtrl.ControllerID);

            if (curCtrl == null) {
                this.CtrlList.Add(nasCtrl);
                return;
            }

            curCtrl.SerialNumber = nasCtrl.SerialNumber;
            curCtrl.Name = nasCtrl.Name;
            curCtrl.ControllerID = nasCtrl.ControllerID;
        }

        /// <summary>
        /// Write-only: takes the XOR form without Base64 and stores the decoded plain password.
        /// </summary>
        public string EncodePwd
        {
            set { this.Password = this.Decode(value); }
        }

        /// <summary>
        /// The getter XORs the password, takes its ASCII bytes and Base64-encodes them; the setter
        /// undoes these steps in reverse order.
        /// </summary>
        public string XmlPwd
        {
            get
            {
                return Convert.ToBase64String(Encoding.ASCII.GetBytes(Encode(Password)));
            }
            set
            {
                string v = Encoding.ASCII.GetString(Convert.FromBase64String(value));
                Password = this.Decode(v);
            }
        }

        /// <summary>
        /// Base64 of the plain password's ASCII bytes, with no XOR step.
        /// </summary>
        public string LoginPwd
        {
            get
            {
                return Convert.ToBase64String(Encoding.ASCII.GetBytes(this.Password));
            }
        }

        protected string Encode(string plainText)
        {
            return this.XOR(plainText);
        }

        /// <summary>
        /// Same as Encode, because applying the same XOR twice gives back the original characters.
        /// </summary>
        protected string Decode(string encryptedText)
        {
            return this.XOR(encryptedText);
        }

        /// <summary>
        /// Character i is XORed with key character i modulo the key length, so the key repeats over
        /// longer text; an empty text gives an empty string.
        /// </summary>
        protected string XOR(string text)
        {
            String key = "EXAMPLE_XOR_KEY";

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++) {
                char c = text[i];
                int j = i % key.Length;
                uint k = key[j];
                char c2 = (char)(c ^ k);
                sb.Append(c2);
            }

            return sb.ToString();
        }

        /// <summary>
        /// False for anything IPAddress.TryParse rejects, so only a parsable IPv6 literal counts.
        /// </summary>
        public bool IsIPv6(string addr) {
            IPAddress ip;
            if (IPAddress.TryParse(addr, out ip)) {
                if (ip.AddressFamily == AddressFamily.InterNetworkV6) {
                    return true;
                }
            }
            return false;
        }
    }
}
