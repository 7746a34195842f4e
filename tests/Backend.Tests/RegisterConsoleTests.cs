/*
 * Runs the register console executable under mono and checks both its text output and the NAS list
 * XML files it writes into the test's own AllUsersProfile folder. Most tests start a NAS process
 * with Run.Nas and add it, then read the lists after that process is disposed, since the files
 * stay on disk. The discovery test instead builds a private network namespace, runs both the NAS
 * process and the console inside it, and deletes the namespace in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace Backend.Tests {
    // The register console (qsmiscli.exe) as the README starts it: as root, AllUsersProfile set, MONO_IOMAP=all.
    public class RegisterConsoleTests {
        static readonly string Exe = Run.Exe("003_Lib", "qsmiscli.exe");
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets a fresh profile whose
        /// lists start empty.
        /// </summary>
        readonly string _profile = Run.TempDir();

        public RegisterConsoleTests() {
            // Listed reads the console's lists from this folder.
            Directory.CreateDirectory(Path.Combine(_profile, "ZENRATEC", "QSMIS"));
        }

        // Runs the console with this test's AllUsersProfile; 'netns' runs it inside that network namespace.
        string Cli(string args, string netns = null) {
            // env sets AllUsersProfile for the console process only.
            string env = "AllUsersProfile=" + _profile + " mono " + Exe + " " + args;
            // With a namespace, the whole env command runs under ip netns exec, so the console
            // sees only that namespace's interfaces.
            return netns == null ? Run.Output("env", env) : Run.Output("ip", "netns exec " + netns + " env " + env);
        }

        XElement[] Listed(string file = "NASInfoListAll.xml") {
            // Each Nas element is one registered NAS. If the file is missing, XDocument.Load
            // throws.
            return XDocument.Load(Path.Combine(_profile, "ZENRATEC", "QSMIS", file)).Descendants("Nas").ToArray();
        }

        string Add(Run.Nas nas, string ip = "127.0.0.1") {
            // Adds the NAS with admin credentials on that NAS process's own port.
            return Cli("a -ip " + ip + " -u admin -pwd admin -p " + nas.Port);
        }

        [Fact]
        public void AddTsNasWritesBothLists() {
            using (var nas = new Run.Nas("TS")) {
                Assert.Contains("Add OK!", Add(nas));
            }
            foreach (string file in new[] { "NASInfoListAll.xml", "NASInfoList.xml" }) {
                var listed = Assert.Single(Listed(file));
                Assert.Equal("TS-453B", (string)listed.Element("ModelName"));
                Assert.Equal("4.3.6", (string)listed.Element("Firmware"));
                var controller = Assert.Single(listed.Descendants("Controller"));
                Assert.Equal("NAS-TS", (string)controller.Element("Name"));
                Assert.Equal("True", (string)controller.Descendants("Port").First(p => (string)p.Element("IPv4") == "127.0.0.1").Attribute("isMaster"));
            }
        }

        [Fact]
        public void AddEsNasThroughItsServicePort() {
            using (var nas = new Run.Nas("ES")) {
                Assert.Contains("Add OK!", Add(nas));
            }
            var listed = Assert.Single(Listed());
            Assert.Equal("ES1686dc", (string)listed.Element("ModelName"));
            // ES lists two controllers, and its master port must be of type "1".
            Assert.Equal(new[] { "NAS-ESA", "NAS-ESB" }, listed.Descendants("Controller").Select(c => (string)c.Element("Name")));
            var master = listed.Descendants("Port").Single(p => (string)p.Attribute("isMaster") == "True");
            Assert.Equal("1", (string)master.Attribute("type"));   // NasPortType.ServicePort
        }

        [Fact]
        public void ListsAllAndOneWithTheNasName() {
            using (var nas = new Run.Nas("TS")) {
                Add(nas);
                // The listing line shows IP, name and model separated by two spaces.
                Assert.Contains("127.0.0.1  NAS-TS  TS-453B", Cli("i"));
                string one = Cli("i -ip 127.0.0.1");
                Assert.Contains("NAS Name = NAS-TS", one);
                Assert.Contains("Port = " + nas.Port, one);
            }
        }

        [Fact]
        public void ModifyRewritesTheStoredSettings() {
            using (var nas = new Run.Nas("TS")) {
                Add(nas);
            }
            // The stored password is read before the modify, and afterwards it must differ in both
            // files.
            string password = (string)Listed()[0].Element("Password");
            // The "-https true" option must be stored as lowercase "true".
            Assert.Contains("Modify OK!", Cli("m -ip 127.0.0.1 -u bob -pwd secret -p 9090 -https true"));
            foreach (string file in new[] { "NASInfoListAll.xml", "NASInfoList.xml" }) {
                var listed = Assert.Single(Listed(file));
                Assert.Equal("bob", (string)listed.Element("Username"));
                Assert.Equal("9090", (string)listed.Element("Port"));
                Assert.Equal("true", (string)listed.Element("HttpsEnabled"));
                Assert.NotEqual(password, (string)listed.Element("Password"));
            }
        }

        [Fact]
        public void RemoveEmptiesBothLists() {
            using (var nas = new Run.Nas("TS")) {
                Add(nas);
            }
            Assert.Contains("Remove OK!", Cli("r -ip 127.0.0.1"));
            Assert.Empty(Listed("NASInfoListAll.xml"));
            Assert.Empty(Listed("NASInfoList.xml"));
        }

        [Fact]
        public void AddWithInvalidIpIsRefused() {
            // An IP with an octet of 300 is refused, and no list file is written.
            Assert.Contains("IP format error", Cli("a -ip 300.1.1.1 -u admin -pwd admin"));
            Assert.False(File.Exists(Path.Combine(_profile, "ZENRATEC", "QSMIS", "NASInfoListAll.xml")));
        }

        // 's' broadcasts: the console and the stand-in run in a network namespace made for this test
        // (two veth ends with private addresses, both inside it), never on the machine's interfaces.
        [Fact]
        public void DiscoverFindsTheNasInANamespace() {
            // A random eight-hex suffix gives each run its own namespace name.
            string ns = "qsmis-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            System.Diagnostics.Process nas = null;
            try {
                foreach (string cmd in new[] { "netns add " + ns, "-n " + ns + " link set lo up",
                        "-n " + ns + " link add v0 type veth peer name v1", "-n " + ns + " addr add 10.231.0.1/24 dev v0",
                        "-n " + ns + " addr add 10.231.0.2/24 dev v1", "-n " + ns + " link set v0 up",
                        "-n " + ns + " link set v1 up", "-n " + ns + " route add default dev v0" }) {
                    Run.Output("ip", cmd);
                }
                nas = Run.Start("ip", "netns exec " + ns + " python3 stubs/nas/nas.py --port 8080 --model TS --host 10.231.0.1 --discovery");
                // Waits up to 50 × 100 ms for UDP port 8097 to be listening in the namespace. The
                // loop does not fail if the port never appears.
                for (int i = 0; i < 50 && !Run.Output("ip", "netns exec " + ns + " ss -uln").Contains(":8097"); i++) Thread.Sleep(100);

                string output = Cli("s", ns);
                // The output must begin with the count of NAS found, 1, and include a line with
                // the IP, name, model and firmware.
                Assert.Matches(@"^1\r?\n", output);
                Assert.Matches(@"10\.231\.0\.1 +NAS-TS +TS-453B +4\.3\.6\r?\n", output);
            }
            finally {
                // The NAS process is killed and waited for before the namespace is deleted.
                // finally runs even when an assertion fails.
                if (nas != null) { nas.Kill(); nas.WaitForExit(); }
                Run.Output("ip", "netns del " + ns);
            }
        }
    }
}
