using System;
using System.IO;
using System.Text.Json;

namespace Sellalix.Companion
{
    /// <summary>
    /// The sign-in that "이 PC에서 로그인 유지" keeps for this PC user, in the user's own AppData.
    /// It holds the session token, never the password.
    /// </summary>
    internal sealed class RememberedSession
    {
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Sellalix", "remembered-session.json");

        public string Identity { get; set; } = "";
        public string Token { get; set; } = "";
        /// <summary>The server's sessionExpiresAt.</summary>
        public string? ExpiresAt { get; set; }

        /// <summary>Null when nothing is saved, or when the server's expiry has passed.</summary>
        public static RememberedSession? Load()
        {
            if (!File.Exists(FilePath)) return null;
            var saved = JsonSerializer.Deserialize<RememberedSession>(File.ReadAllText(FilePath));
            return DateTimeOffset.TryParse(saved?.ExpiresAt, out var expires) && expires <= DateTimeOffset.UtcNow ? null : saved;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }

        public static void Delete()
        {
            // File.Delete throws on .NET Framework when the folder itself is missing.
            if (File.Exists(FilePath)) File.Delete(FilePath);
        }
    }
}
