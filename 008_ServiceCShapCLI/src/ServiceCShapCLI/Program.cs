/*
 * Hosts an XML-RPC service through .NET Remoting HTTP channels and declares bindings into a native
 * library for volume and iSCSI queries. Main sets up log4net from the executable's folder and
 * tunes outbound HTTP settings. It then registers an IPv4 and an IPv6 channel on the same port and
 * publishes QRemoteApiServer as a singleton at "qremoteapi.rem". A numeric first command-line
 * argument overrides the port for both channels.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using ZENRATEC.RemoteAPI.XmlRpcServer;
using System.Collections;
using CookComputing.XmlRpc;
using System.IO;
using System.Reflection;
using System.Net;
using log4net.Config;
namespace ServiceCShapCLI
{

    class Program
    {
        [DllImport("QDll.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]  
        private static extern void echo(string message);
        [DllImport("QDll.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern int sum(int a, int b);
        [DllImport("QDll.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.LPStr)]
        private static extern string GetVolumePathByLunNaa(string lunNaa);

        /// <summary>
        /// Sequential layout with ANSI string pointers, so field order and types must mirror the
        /// native structure exactly, or every field after a mismatch is read from the wrong offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        [Serializable]
        public struct VolumeInfo {
            public int deviceNumber;
            [MarshalAs(UnmanagedType.LPStr)]
            public string legacyName;
            [MarshalAs(UnmanagedType.LPStr)]
            public string venderId;
            [MarshalAs(UnmanagedType.LPStr)]
            public string productId;
            [MarshalAs(UnmanagedType.LPStr)]
            public string serialNumber;
            [MarshalAs(UnmanagedType.LPStr)]
            public string lunNaa;
            [MarshalAs(UnmanagedType.LPStr)]
            public string volPath;
            [MarshalAs(UnmanagedType.LPStr)]
            public string nasIp;
        }

        [DllImport("QDll.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern int GetVolumesByVenderId(string venderId, out IntPtr volInfos);
        
        /// <summary>
        /// The native call returns a count and a pointer to a contiguous array; each element is
        /// copied out, then the pointer advances by one struct size, so with 3 volumes it reads at
        /// ptr, ptr+size and ptr+2*size; a count of zero gives an empty array.
        /// </summary>
        private static VolumeInfo [] GetVolumesByVenderId(string venderId) {
            IntPtr ptr;
            int length = GetVolumesByVenderId(venderId, out ptr);
            VolumeInfo[] infos = new VolumeInfo[length];
            for (int i = 0; i < length; i++)
            {
                infos[i] = (VolumeInfo)Marshal.PtrToStructure(ptr, typeof(VolumeInfo));
                ptr = ptr + Marshal.SizeOf(typeof(VolumeInfo));
            }
            return infos;
        }

        [DllImport("QDll.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern int GetHostIscsiInitiatorIqns(out IntPtr hostIscsiInfos);

        /// <summary>
        /// register server channel.
        /// </summary>

        public static void RegisterChannel(String[] args,string name,int port,string bindIP)
        {
            IDictionary tcpChannelProperty = new  Hashtable();
            tcpChannelProperty["name"] = name;
            tcpChannelProperty["port"] = port;
            if (bindIP != IPAddress.Any.ToString()) tcpChannelProperty["bindTo"] = bindIP;   // Mono's listener answers every host only without bindTo
            try
            {
                // With no arguments this indexing throws, the empty catch swallows it, and the
                // default port stays.
                String search = args[0];
                System.Text.RegularExpressions.Regex re = new System.Text.RegularExpressions.Regex("^[0-9]+$");
                System.Text.RegularExpressions.MatchCollection ma = re.Matches(search);

                // Only all-digit strings replace the port, so "8080" overrides it while "0" or
                // "80a" leave the default; the override is stored as a string, not an int.
                if (ma.Count > 0)
                {
                    if (search != "0")
                        tcpChannelProperty["port"] = search;
                }
            }
            catch (Exception)
            {
            }

            XmlRpcServerFormatterSinkProvider XmlRpcServerProvider = new XmlRpcServerFormatterSinkProvider();
            // The XML-RPC formatter sink provider makes incoming requests decoded as XML-RPC; null
            // is passed for the client sink provider.
            HttpChannel channel =new HttpChannel(tcpChannelProperty,null, XmlRpcServerProvider);
            ChannelServices.RegisterChannel(channel, false);
        }

        static void Main(string[] args)
        {
            string sExeDIR = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            // ConfigureAndWatch reloads the logging configuration whenever the file changes while
            // the service runs.
            XmlConfigurator.ConfigureAndWatch(new FileInfo(sExeDIR + "\\log4net.config"));

            System.Net.ServicePointManager.CheckCertificateRevocationList = false;
            System.Net.ServicePointManager.DefaultConnectionLimit = 50;

            RegisterChannel(args, "QRemoteAPI", QRemoteApiServer.SERVICE_PORT, IPAddress.Any.ToString());     // for ipv4 client
            // A failed IPv6 registration is only reported, so the service still starts on IPv4.
            try { RegisterChannel(args, "QRemoteAPIIPv6", QRemoteApiServer.SERVICE_PORT, IPAddress.IPv6Any.ToString()); }   // for ipv6 client
            catch (Exception e) { Console.WriteLine("IPv6 channel not registered: " + e.Message); }
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(QRemoteApiServer), "qremoteapi.rem", WellKnownObjectMode.Singleton);

            Console.WriteLine("Press <ENTER> to shutdown");
            // Main must block here, since the process, and with it every registered channel, ends
            // when Main returns.
            Console.ReadLine();   // wait for close service.
        }
    }
}
