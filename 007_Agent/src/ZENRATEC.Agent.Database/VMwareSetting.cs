/*
 * vCenter server, credentials and two snapshot options, saved under VMwareSettings with the two
 * flags written as True or False.
 */
namespace ZENRATEC.Agent.Database
{
    public class VMwareSetting
    {
        public string VcServer;
        public string VcUsername;
        public string VcPassword;
        public bool SnapVmMemoryEnabled;
        public bool SnapVmQuiesceEnabled;
        
        public VMwareSetting() {}
    }
}
