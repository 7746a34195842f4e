/*
 * Checks the client's session life cycle against the NAS processes: Init, Login, session ids,
 * cache clearing, batched calls, Logout and the login that follows, plus a wrong password, a host
 * name and a port with nothing listening. Each test builds its own client instead of using
 * Server.Client, because the results of Init and Login are what it checks.
 */
using CookComputing.XmlRpc;
using Xunit;
using ZENRATEC.RemoteAPI.XmlRpcClient;

namespace Backend.Tests {
    [Collection("server")]
    public class SessionTests : ServerTests {
        /// <summary>
        /// Authentication failures are compared with the client class's own constant, since these
        /// results come back through the client.
        /// </summary>
        const int ErrorMiscAuthentication = QRemoteApiClient.ERROR_MISC_AUTHENTICATION;
        public SessionTests(Server server) : base(server) { }

        [Fact]
        public void ApiInfoInitLoginSessionRelease() {
            using (var client = new QRemoteApiClient()) {
                // GetApiInfo answers before Init, with no NAS chosen yet.
                Assert.Equal("1.0.0", client.GetApiInfo()["version"]);
                var init = client.Init("127.0.0.1", _server.Es.Port, QRemoteApiClient.CONNECTION_TYPE.HTTP);
                Assert.Equal(0, init["resultCode"]);
                // Init assigns a positive client id; Release sets it back to -1.
                Assert.True(client.getClientId() > 0);
                Assert.Equal(0, client.Login("admin", "admin")["resultCode"]);
                var session = client.GetSessionId();
                Assert.Equal(0, session["resultCode"]);
                Assert.False(string.IsNullOrEmpty((string)session["sessionId"]));
                client.Release();
                Assert.Equal(-1, client.getClientId());
            }
        }

        [Theory, InlineData("ES"), InlineData("TS")]
        public void LoginClearCacheMultipleCallLogout(string model) {
            using (var client = new QRemoteApiClient()) {
                Assert.Equal(0, client.Init("127.0.0.1", Nas(model).Port, QRemoteApiClient.CONNECTION_TYPE.HTTP)["resultCode"]);
                var login = client.Login("admin", "admin");
                Assert.Equal(0, login["resultCode"]);
                // The login answer spells the key "sessionID", while GetSessionId uses
                // "sessionId".
                Assert.Equal(login["sessionID"], client.GetSessionId()["sessionId"]);
                Assert.Equal(0, client.ClearCache()["resultCode"]);
                // Each batch entry names its method under "_method"; the answer holds each
                // method's result under that method's name.
                var batch = client.multipleCall(new object[] {
                    new XmlRpcStruct { ["_method"] = "qRemoteAPI.clearCache" },
                    new XmlRpcStruct { ["_method"] = "qRemoteAPI.getFeatureSet" } }, false);
                Assert.Equal(0, ((XmlRpcStruct)batch["qRemoteAPI.clearCache"])["resultCode"]);
                Assert.Equal(1, ((XmlRpcStruct)batch["qRemoteAPI.getFeatureSet"])["storagePool"]);
                // the NAS drops the session: no session left to report, and the next call logs in again
                Assert.Equal(0, client.Logout()["resultCode"]);
                var session = client.GetSessionId();
                Assert.Equal(ErrorMiscAuthentication, session["resultCode"]);
                Assert.Equal("", session["sessionId"]);
                // This call succeeds after Logout, and the session id it leaves differs from the
                // first login's.
                Assert.Equal(0, client.GetSystemInfo(false)["resultCode"]);
                Assert.NotEqual(login["sessionID"], client.GetSessionId()["sessionId"]);
            }
        }

        [Theory, InlineData("ES"), InlineData("TS")]
        public void LoginWithWrongPassword(string model) {
            using (var client = new QRemoteApiClient()) {
                client.Init("127.0.0.1", Nas(model).Port, QRemoteApiClient.CONNECTION_TYPE.HTTP);
                Assert.Equal(ErrorMiscAuthentication, client.Login("admin", "wrong")["resultCode"]);
            }
        }

        [Fact]
        public void InitByHostName() {
            using (var client = new QRemoteApiClient()) {
                // The NAS is reached by the host name "localhost" rather than by an address.
                Assert.Equal(0, client.Init("localhost", _server.Ts.Port, QRemoteApiClient.CONNECTION_TYPE.HTTP)["resultCode"]);
                Assert.Equal(0, client.Login("admin", "admin")["resultCode"]);
            }
        }

        [Fact]
        public void InitWhereNoNasAnswers() {
            using (var client = new QRemoteApiClient()) {
                // FreePort returns a port that nobody listens on, so Init cannot reach a NAS.
                var init = client.Init("127.0.0.1", Run.FreePort(), QRemoteApiClient.CONNECTION_TYPE.HTTP, 5000);
                Assert.Equal("Failed to connect NAS.", init["resultMessage"]);
                // The failure shows as a negative clientID and a message, not as an exception.
                Assert.True((int)init["clientID"] < 0);
            }
        }
    }
}
