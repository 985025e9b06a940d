using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Sellalix.Lease;
using Xunit;

namespace Sellalix.Companion.Tests
{
    /// <summary>
    /// One class, so the tests that share this user's remembered sign-in never run side by side.
    /// </summary>
    public sealed class CompanionTests : IDisposable
    {
        /// <summary>
        /// The message the form must show after its failure prefix.
        /// </summary>
        private const string Refusal = "{\"error\":{\"message\":\"no licence\"}}";
        private readonly HttpListener _listener = new();
        private readonly List<string> _requests = new();
        private readonly string _origin;

        /// <summary>A server on 127.0.0.1 that issues challenges and refuses everything else, as the real one does without a licence.</summary>
        public CompanionTests() : this(path => path == "/api/client/challenge"
            ? (200, "{\"data\":{\"challengeId\":\"c1\",\"nonce\":\"n1\"}}") : (403, Refusal)) { }

        private CompanionTests(Func<string, (int Status, string Body)> answer)
        {
            // A new control would install the WinForms context on the test's thread, and nothing pumps it.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            // Port 0 lets the system pick a free port, which is released for the HttpListener to
            // take.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _origin = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add(_origin + "/");
            _listener.Start();
            // Runs until Dispose closes the listener, which makes GetContextAsync throw and ends
            // this task.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var context = await _listener.GetContextAsync();
                    // Locked because tests read the list from another thread.
                    lock (_requests) _requests.Add(context.Request.Url.AbsolutePath);
                    var (status, body) = answer(context.Request.Url.AbsolutePath);
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = status;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
            // Clears any remembered sign-in left by an earlier run so each test starts without
            // one.
            RememberedSession.Delete();
        }

        public void Dispose()
        {
            _listener.Close();
            RememberedSession.Delete();
        }

        private CompanionSession NewSession() => new(new NativeApiClient(_origin));

        private LoginForm NewLoginForm(CompanionSession? session = null) => new(session ?? NewSession(), new TrustConfig(_origin));

        private static void Remember(TimeSpan expiresIn)
            => new RememberedSession { Identity = "player", Token = "t", ExpiresAt = DateTimeOffset.UtcNow.Add(expiresIn).ToString("o") }.Save();

        /// <summary>
        /// Private fields are reached by name, so renaming them breaks these tests only at run
        /// time.
        /// </summary>
        private static T Field<T>(LoginForm form, string name)
            => (T)typeof(LoginForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

        private static async Task SubmitAsync(LoginForm form, string identity, string password)
        {
            Field<TextBox>(form, "_identity").Text = identity;
            Field<TextBox>(form, "_password").Text = password;
            await (Task)typeof(LoginForm).GetMethod("SubmitAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, null)!;
        }

        /// <summary>
        /// The first case has a 2-character identity with a password of exactly 12; the second has
        /// an 11-character password.
        /// </summary>
        [Theory]
        [InlineData("ab", "twelve chars")]
        [InlineData("  abc  ", "eleven char")]
        public async Task ShortIdentityOrPasswordIsRefusedBeforeAnyRequest(string identity, string password)
        {
            using var form = NewLoginForm();
            await SubmitAsync(form, identity, password);
            Assert.Equal("사용자명 3자 이상, 비밀번호 12자 이상이 필요합니다.", Field<Label>(form, "_status").Text);
            Assert.Empty(_requests);
        }

        [Fact]
        public async Task RefusedSignInShowsServerMessageAndKeepsPassword()
        {
            using var form = NewLoginForm();
            await SubmitAsync(form, "player", "correct horse battery");
            Assert.Equal("실패: no licence", Field<Label>(form, "_status").Text);
            Assert.Equal("correct horse battery", Field<TextBox>(form, "_password").Text);
            // The challenge succeeds and the login is refused, so no heartbeat follows.
            Assert.Equal(new[] { "/api/client/challenge", "/api/client/login" }, _requests);
            Assert.True(Field<Button>(form, "_submit").Enabled);
        }

        [Fact]
        public void RememberedIdentityFillsFormAndTicksBox()
        {
            Remember(TimeSpan.FromDays(1));
            using var form = NewLoginForm();
            Assert.Equal("player", Field<TextBox>(form, "_identity").Text);
            Assert.True(Field<CheckBox>(form, "_remember").Checked);
            // The password is never remembered, so it stays empty.
            Assert.Equal("", Field<TextBox>(form, "_password").Text);
        }

        [Fact]
        public void ExpiredRememberedSignInIsNotLoaded()
        {
            Remember(TimeSpan.FromMinutes(-1));
            Assert.Null(RememberedSession.Load());
        }

        [Fact]
        public async Task RefusedResumeShowsWindowAndSignOutStillForgetsSignIn()
        {
            Remember(TimeSpan.FromDays(1));
            var session = NewSession();
            using var form = NewLoginForm(session);
            await Program.StartAsync(session, form);
            Assert.True(form.Visible);
            // Resume sends exactly one heartbeat; its refusal shows the window.
            Assert.Equal(new[] { "/api/client/heartbeat" }, _requests);
            await session.LogoutAsync();
            // Resume failed, so there is no token, yet logout still deletes the remembered
            // sign-in.
            Assert.Null(RememberedSession.Load());
        }

        [Theory]
        [InlineData(403, "{\"error\":{\"message\":\"banned\"}}", "banned")]
        [InlineData(503, "<html>busy</html>", "Request failed (503)")]
        [InlineData(400, "{\"error\":{}}", "Request failed (400)")]
        [InlineData(200, "{\"challengeId\":\"c1\"}", "Response did not contain a data envelope")]
        public async Task ClientErrorRules(int status, string body, string message)
        {
            // A second listener on its own port that gives every path the same answer.
            using var test = new CompanionTests(_ => (status, body));
            using var api = new NativeApiClient(test._origin);
            var error = await Assert.ThrowsAsync<SellalixApiException>(() => api.RequestChallengeAsync("player", "pw", "pc", "h", "k"));
            Assert.Equal((status, message), (error.StatusCode, error.Message));
        }
    }
}
