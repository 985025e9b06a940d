using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Sellalix.Companion
{
    /// <summary>
    /// Signs in through NativeApiClient with this PC's device key, then keeps the lease with signed
    /// heartbeats. Server refusals reach the caller as SellalixApiException. The awaits keep the
    /// caller's context, so in the program all of this state is touched on the UI thread only.
    /// </summary>
    internal sealed class CompanionSession
    {
        private static readonly byte[] RsaEncryptionOid = { 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01 };
        private readonly NativeApiClient _api;
        // A named key container in the user's key store, so the device key pair persists across runs.
        private readonly RSACryptoServiceProvider _deviceKey = new(2048, new CspParameters { KeyContainerName = "Sellalix.Companion.Device" });
        private string? _token;
        private CancellationTokenSource? _beats;

        public CompanionSession(NativeApiClient api) { _api = api; }

        public async Task LoginAsync(string identity, string password, bool rememberMe)
        {
            var challenge = await _api.RequestChallengeAsync(identity, password, Environment.MachineName, HwidHash(),
                PublicKeyPem(), rememberMe);
            var login = await _api.RequestLoginAsync(challenge.ChallengeId!, Sign(challenge.Nonce!));
            Run(login.Token!, login);
            if (rememberMe) new RememberedSession { Identity = identity, Token = login.Token!, ExpiresAt = login.SessionExpiresAt }.Save();
            else RememberedSession.Delete();
        }

        /// <summary>One heartbeat with a remembered token. The session runs on it only if the server accepts.</summary>
        public async Task<bool> ResumeAsync(RememberedSession saved)
        {
            try { await BeatAsync(saved.Token, CancellationToken.None); }
            catch (Exception) { return false; }
            // The remembered sign-in keeps no timing, so LoginResponse's defaults apply.
            Run(saved.Token, new LoginResponse());
            return true;
        }

        /// <summary>Ends the session and forgets the remembered sign-in, whatever the server answers.</summary>
        public async Task LogoutAsync()
        {
            var token = _token;
            Stop();
            RememberedSession.Delete();
            if (token == null) return;
            var (timestamp, nonce, signature) = Signed();
            try { await _api.RequestLogoutAsync(token, timestamp, nonce, signature); }
            catch (Exception) { }
        }

        /// <summary>Stops the heartbeats and drops the token.</summary>
        public void Stop()
        {
            _beats?.Cancel();
            _beats = null;
            _token = null;
        }

        private void Run(string token, LoginResponse timing)
        {
            Stop();
            _token = token;
            _beats = new CancellationTokenSource();
            _ = KeepLeaseAsync(token, timing, _beats);
        }

        private async Task KeepLeaseAsync(string token, LoginResponse timing, CancellationTokenSource beats)
        {
            var lastAccepted = DateTime.UtcNow;
            while (!beats.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(timing.HeartbeatIntervalSeconds), beats.Token);
                    await BeatAsync(token, beats.Token);
                    lastAccepted = DateTime.UtcNow;
                }
                catch (Exception error) when (!beats.IsCancellationRequested)
                {
                    // A refusal ends the session at once. Other failures are tried again at the next
                    // beat, until the lease has run out since the last accepted one.
                    if (error is SellalixApiException || DateTime.UtcNow - lastAccepted >= TimeSpan.FromSeconds(timing.LeaseSeconds)) Stop();
                }
            }
        }

        private Task BeatAsync(string token, CancellationToken cancellationToken)
        {
            var (timestamp, nonce, signature) = Signed();
            return _api.RequestHeartbeatAsync(token, timestamp, nonce, signature, cancellationToken);
        }

        /// <summary>The current Unix time and a fresh random nonce, with the device key's signature over both.</summary>
        private (long, string, string) Signed()
        {
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var bytes = new byte[16];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            var nonce = Convert.ToBase64String(bytes);
            return (timestamp, nonce, Sign(timestamp + "." + nonce));
        }

        private string Sign(string text)
            => Convert.ToBase64String(_deviceKey.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

        private static string HwidHash()
        {
            // Windows' MachineGuid identifies the PC. The machine name stands in where it cannot be read.
            var id = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string
                ?? Environment.MachineName;
            using var sha = SHA256.Create();
            return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(id)).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// .NET Framework cannot export PEM, so the SubjectPublicKeyInfo is written out in DER here.
        /// </summary>
        private string PublicKeyPem()
        {
            var key = _deviceKey.ExportParameters(false);
            var rsaKey = Der(0x30, Der(0x02, Unsigned(key.Modulus)), Der(0x02, Unsigned(key.Exponent)));
            var info = Der(0x30, Der(0x30, RsaEncryptionOid, new byte[] { 0x05, 0x00 }), Der(0x03, new byte[] { 0 }, rsaKey));
            return "-----BEGIN PUBLIC KEY-----\n" + Regex.Replace(Convert.ToBase64String(info), ".{1,64}", "$0\n")
                + "-----END PUBLIC KEY-----\n";
        }

        // A DER INTEGER is signed, so a leading byte with its high bit set needs a zero before it.
        private static byte[] Unsigned(byte[] value) => value[0] >= 0x80 ? new byte[] { 0 }.Concat(value).ToArray() : value;

        private static byte[] Der(byte tag, params byte[][] parts)
        {
            var body = parts.SelectMany(part => part).ToArray();
            var length = body.Length < 0x80 ? new[] { (byte)body.Length }
                : new byte[] { 0x82, (byte)(body.Length >> 8), (byte)body.Length };
            return new[] { tag }.Concat(length).Concat(body).ToArray();
        }
    }
}
