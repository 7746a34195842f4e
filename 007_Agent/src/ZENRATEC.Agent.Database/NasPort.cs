/*
 * Describes one network port of a NAS controller, together with the enums that classify it.
 * ConnectionType and PortType are saved as integers, so those numbers are part of the file format.
 * RegisterNasIP is not saved. IsMaster and PortType set the port order in
 * NasData.AvailablePortList.
 */
namespace ZENRATEC.Agent.Database
{
    public enum NasPortConnectionType
    {
        Http = 0,
        Https = 1
    }

    public enum NasPortType
    {
        ManagedPort = 0,
        ServicePort = 1,
        DataPort = 2
    }

    public enum NasPortStatus
    {
        Offline = 0,
        Online = 1
    }

    public class NasPort
    {
        public int interfaceID { get; set; }
        public string IPv4 { get; set; }
        public string IPv6 { get; set; }
        public string MAC { get; set; }
        public string RegisterNasIP { get; set; }
        public int Port { get; set; }
        public NasPortConnectionType ConnectionType { get; set; }
        public NasPortType PortType { get; set; }
        public bool IsMaster { get; set; }
        public bool IsFixedIpV4 { get; set; }
        public bool IsFixedIpV6 { get; set; }
    }
} 
