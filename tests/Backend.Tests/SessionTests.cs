using Xunit;
using ZENRATEC.RemoteAPI.XmlRpcClient;

namespace Backend.Tests {
    [Collection("server")]
    public class SessionTests {
        readonly Server _server;
        public SessionTests(Server server) { _server = server; }

        [Fact]
        public void ApiInfoInitLoginSessionRelease() {
            using (var client = new QRemoteApiClient()) {
                Assert.Equal("1.0.0", client.GetApiInfo()["version"]);
                var init = client.Init("127.0.0.1", _server.Es.Port, QRemoteApiClient.CONNECTION_TYPE.HTTP);
                Assert.Equal(0, init["resultCode"]);
                Assert.True(client.getClientId() > 0);
                Assert.Equal(0, client.Login("admin", "admin")["resultCode"]);
                var session = client.GetSessionId();
                Assert.Equal(0, session["resultCode"]);
                Assert.False(string.IsNullOrEmpty((string)session["sessionId"]));
                client.Release();
                Assert.Equal(-1, client.getClientId());
            }
        }

        [Fact]
        public void InitWhereNoNasAnswers() {
            using (var client = new QRemoteApiClient()) {
                var init = client.Init("127.0.0.1", Run.FreePort(), QRemoteApiClient.CONNECTION_TYPE.HTTP, 5000);
                Assert.Equal("Failed to connect NAS.", init["resultMessage"]);
                Assert.True((int)init["clientID"] < 0);
            }
        }
    }
}
