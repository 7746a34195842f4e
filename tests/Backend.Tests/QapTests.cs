using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using CookComputing.XmlRpc;
using Xunit;
using ZENRATEC.RemoteAPI.XmlRpcClient;

namespace Backend.Tests {
    // The QAP cloud stand-in on 127.0.0.1:443; while it runs, the code's host names point at it
    // (/etc/hosts) and its certificate is in Mono's trust store of this user (the server runs as the same user).
    public sealed class Qap : IDisposable {
        public const string Id = "qap-test-id", Secret = "qap-test-secret";
        /// <summary>
        /// Every hosts line added ends with this mark, so Dispose can remove exactly those lines.
        /// </summary>
        const string Mark = " # QapTests";
        static readonly string[] Hosts = {
            "auth.api.cloud-service.example", "auth.api.alpha-cloud-service.example",
            "auth.api.vendorcloud.example", "auth.api.alpha-vendorcloud.example",
            "analytics.api.vendorcloud.example", "analytics.api.alpha-vendorcloud.example" };
        /// <summary>
        /// _dir is the stub's working folder, holding state.json and cert.pem. _trusted is the path
        /// of the certificate copy in the trust store.
        /// </summary>
        readonly string _dir = Run.TempDir(), _trusted;
        readonly Process _p;

        public Qap() {
            _p = Run.Start("python3", "stubs/qap/qap.py --dir \"" + _dir + "\" --client " + Id + ":" + Secret);
            // The appearance of state.json is taken as the stub being up. The loop allows 100
            // tries of 100 ms, about 10 seconds, and stops early if the process exits.
            for (int i = 0; !File.Exists(Path.Combine(_dir, "state.json")); i++) {
                if (i == 100 || _p.HasExited) throw new Exception("QAP stand-in did not start (port 443 taken, or not root?)");
                Thread.Sleep(100);
            }
            File.AppendAllText("/etc/hosts", string.Concat(Hosts.Select(h => "127.0.0.1 " + h + Mark + "\n")));
            // Mono's TLS reads trusted roots from new-certs/Trust, one PEM file named by the subject hash
            string trust = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "new-certs", "Trust");
            Directory.CreateDirectory(trust);
            // openssl runs in _dir and prints the hash of cert.pem. The copy made next overwrites
            // any file of the same name.
            _trusted = Path.Combine(trust, Run.Output("openssl", "x509 -hash -noout -in cert.pem", _dir).Trim() + ".0");
            File.Copy(Path.Combine(_dir, "cert.pem"), _trusted, true);
        }

        // What the stand-in holds: tokens (token, client_id), revoked, records (type, client_id, record).
        public XElement State() {
            // The JSON reader exposes the file as XML: each object member becomes an element of
            // the same name, and array entries become item elements. Max quotas lift the reader's
            // size limits.
            using (var r = JsonReaderWriterFactory.CreateJsonReader(File.ReadAllBytes(Path.Combine(_dir, "state.json")), XmlDictionaryReaderQuotas.Max))
                return XElement.Load(r);
        }

        public void Dispose() {
            // Rewrites /etc/hosts without the marked lines and keeps every other line.
            File.WriteAllLines("/etc/hosts", File.ReadAllLines("/etc/hosts").Where(l => !l.EndsWith(Mark)));
            File.Delete(_trusted);
            // Kill throws if the process has already exited, and that exception is ignored.
            try { _p.Kill(); } catch (Exception) { }
        }
    }

    [Collection("server")]
    public class QapTests : ServerTests, IClassFixture<Qap> {
        readonly Qap _qap;
        public QapTests(Server server, Qap qap) : base(server) { _qap = qap; }

        [Fact]
        public void InitSendRecordRelease() {
            using (var c = new QRemoteApiClient()) {
                // An init with the right id and secret returns 0. The record sent afterwards must
                // be the only one the stub holds, tagged with the URI type's name and the client
                // id.
                Assert.Equal(0, c.QapInit(Qap.Id, Qap.Secret, false)["resultCode"]);
                var context = new XmlRpcStruct { ["os_name"] = "Windows", ["app_version"] = "1.0" };
                var data = new XmlRpcStruct { ["record_type"] = "install", ["result_code"] = "0" };
                Assert.Equal(0, c.QapSendRecord((int)QRemoteApiClient.URI_TYPE.VSPHERE_WEB_CLIENT, context, data, false)["resultCode"]);
                var record = _qap.State().Element("records").Elements().Single();
                Assert.Equal("vsphere_web_client", (string)record.Element("type"));
                Assert.Equal(Qap.Id, (string)record.Element("client_id"));
                Assert.Equal("Windows", (string)record.Element("record").Element("context").Element("os_name"));

                // Release must revoke the token issued to this client, after which sends return
                // the not-initialised message.
                c.QapRelease();
                var state = _qap.State();
                string token = state.Element("tokens").Elements().Single(t => (string)t.Element("client_id") == Qap.Id).Element("token").Value;
                Assert.Contains(token, state.Element("revoked").Elements().Select(e => e.Value));
                Assert.Equal("Qap does not init.", c.QapSendRecord(0, context, data, false)["resultMessage"]);
            }
        }

        [Fact]
        public void InitWithWrongSecret() {
            using (var c = new QRemoteApiClient()) {
                var init = c.QapInit(Qap.Id, "wrong-secret", true);
                // A wrong secret gives -1 together with the stub's authentication error text.
                Assert.Equal(-1, init["resultCode"]);
                Assert.Equal("Client authentication failed.", init["resultMessage"]);
                c.QapRelease();
            }
        }

        [Fact]
        public void OsVersionFromRegistry() {
            // The registry values 6.3 with installation type Server must be reported as 2012R2.
            _server.RegistryKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentVersion", "6.3", "InstallationType", "Server");
            using (var c = new QRemoteApiClient())
                Assert.Equal("2012R2", c.QapGetOSVersion()["osVersion"]);
        }
    }
}
