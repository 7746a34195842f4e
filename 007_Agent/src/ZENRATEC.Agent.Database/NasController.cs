using System.Collections.Generic;

namespace ZENRATEC.Agent.Database
{
    public class NasController
    {
        public string Name { get; set; }
        public string SerialNumber { get; set; }
        public string ControllerID { get; set; }
        public List<NasPort> PortList { get; set; }

        // ports with no address; a new list, so the caller can remove them from PortList
        public List<NasPort> FindInvaildPort()
        {
            // A port is invalid only when both IPv4 and IPv6 are null or empty; PortList must be
            // non-null here.
            return PortList.FindAll(port => string.IsNullOrEmpty(port.IPv4) && string.IsNullOrEmpty(port.IPv6));
        }
    }
}
