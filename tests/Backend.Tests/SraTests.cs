using System.IO;
using Xunit;

namespace Backend.Tests {
    // The SRA (QSRA.exe) as SRM starts it: the command XML on stdin, run from the exe's folder.
    public class SraTests {
        static readonly string Exe = Run.Exe("004_StorageReplication", "QSRA.exe");

        static string RunSra(string name, string connection) {
            string dir = Run.TempDir();
            string output = Path.Combine(dir, "out.xml");
            string command = "<Command xmlns=\"http://www.vmware.com/srm/sra/v2\"><Name>" + name + "</Name>"
                + "<OutputFile>" + output + "</OutputFile><LogDirectory>" + Path.Combine(dir, "logs") + "</LogDirectory>"
                + connection + "</Command>";
            Run.Output("mono", "\"" + Exe + "\"", Path.GetDirectoryName(Exe), command);
            return File.ReadAllText(output);
        }

        [Fact]
        public void QueryInfoWritesTheAdapterInfo() {
            string response = RunSra("queryInfo", "");
            Assert.Contains("<Name>ZENRATEC Storage Replication Adapter</Name>", response);
            Assert.Contains("<Version>5.5.0</Version>", response);
        }

        [Fact]
        public void MalformedManagementUrlGivesError1002() {
            string response = RunSra("discoverArrays",
                "<Connections><Connection id=\"nas\"><Addresses><Address id=\"ManagementURL\">nas.example:8080</Address></Addresses>"
                + "<Username>admin</Username><Password>pw</Password></Connection></Connections><DiscoverArraysParameters/>");
            Assert.Contains("<Error code =\"1002\"/>", response);
        }
    }
}
