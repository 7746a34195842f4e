// Stand-in for AppUtil, the VMware vSphere SDK sample library (ExtendedAppUtil, SvcConnectionV25,
// ServiceUtilV25): only the members 009_VSCUtility calls. connect() logs in to the vCenter stand-in of
// Inventory.cs (inventory file named by the environment variable VIM25_INVENTORY) with the --username and
// --password options; the --url option is not used.
using System;
using System.Collections;
using System.Linq;
using System.Net;
using System.Threading;
using Vim25Api;

namespace AppUtil
{
    public class ExtendedAppUtil
    {
        public SvcConnectionV25 _connection;
        private ServiceUtilV25 _serviceUtil;
        private readonly Hashtable _options = new Hashtable();

        public static ExtendedAppUtil initialize(string name, string[] args)
        {
            return initialize(name, args, new Hashtable());
        }

        // args: "--option value" pairs; optionValues: option name to value
        public static ExtendedAppUtil initialize(string name, string[] args, Hashtable optionValues)
        {
            ExtendedAppUtil cb = new ExtendedAppUtil();
            for (int i = 0; args != null && i + 1 < args.Length; i += 2)
            {
                cb._options[args[i].TrimStart('-')] = args[i + 1];
            }
            foreach (DictionaryEntry option in optionValues)
            {
                cb._options[option.Key] = option.Value;
            }
            return cb;
        }

        public void connect()
        {
            Inventory inventory = Inventory.Open();
            Connected(inventory, inventory.Login((string)_options["username"], (string)_options["password"]));
        }

        // resumes the session whose key the cookie holds
        public void connect(Cookie sessionCookie)
        {
            Inventory inventory = Inventory.Open();
            Connected(inventory, inventory.Resume(sessionCookie.Value));
        }

        private void Connected(Inventory inventory, string session)
        {
            _connection = new SvcConnectionV25(new VimService(inventory, session), inventory.Content());
            _serviceUtil = new ServiceUtilV25(_connection);
        }

        public void disConnect()
        {
            _connection.Service.Logout();
        }

        public ServiceUtilV25 getServiceUtilV25() { return _serviceUtil; }
        public SvcConnectionV25 getServiceConnectionV25() { return _connection; }
    }

    public class SvcConnectionV25
    {
        public ServiceContent _sic;

        internal SvcConnectionV25(VimService service, ServiceContent sic)
        {
            Service = service;
            _sic = sic;
        }

        public VimService Service { get; private set; }
    }

    public class ServiceUtilV25
    {
        private readonly SvcConnectionV25 _connection;

        internal ServiceUtilV25(SvcConnectionV25 connection)
        {
            _connection = connection;
        }

        public object GetDynamicProperty(ManagedObjectReference mor, string propertyName)
        {
            return _connection.Service.Get(mor, propertyName);
        }

        public ManagedObjectReference GetMoRefProp(ManagedObjectReference mor, string propertyName)
        {
            return (ManagedObjectReference)_connection.Service.Get(mor, propertyName);
        }

        // items are object[] { mor }, as the SDK sample gives them
        public ArrayList GetDecendentMoRefs(ManagedObjectReference root, string type)
        {
            ArrayList list = new ArrayList();
            foreach (ManagedObjectReference mor in _connection.Service.Descendants(root, type))
            {
                list.Add(new object[] { mor });
            }
            return list;
        }

        public ManagedObjectReference GetDecendentMoRef(ManagedObjectReference root, string type, string name)
        {
            return _connection.Service.Descendants(root, type).FirstOrDefault(mor => name.Equals(_connection.Service.Get(mor, "name")));
        }

        public ObjectContent[] GetObjectProperties(ManagedObjectReference collector, ManagedObjectReference mor, string[] properties)
        {
            return new[] { new ObjectContent {
                propSet = properties.Select(p => new DynamicProperty { val = _connection.Service.Get(mor, p) }).ToArray() } };
        }

        // waits until a filter property ending with an end-wait property name holds one of its expected values;
        // returns the filter properties' values
        public object[] WaitForValues(ManagedObjectReference mor, string[] filterProps, string[] endWaitProps, object[][] expectedVals)
        {
            while (true)
            {
                object[] values = filterProps.Select(p => GetDynamicProperty(mor, p)).ToArray();
                for (int i = 0; i < endWaitProps.Length; i++)
                {
                    for (int j = 0; j < filterProps.Length; j++)
                    {
                        if (filterProps[j].EndsWith(endWaitProps[i]) && expectedVals[i].Contains(values[j]))
                        {
                            return values;
                        }
                    }
                }
                Thread.Sleep(1000);
            }
        }
    }
}
