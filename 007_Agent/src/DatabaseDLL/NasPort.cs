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
} 
