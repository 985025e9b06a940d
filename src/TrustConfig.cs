using System.Configuration;

namespace Sellalix.Lease
{
    /// <summary>
    /// Where the licence server lives. The origin ships in the program's App.config.
    /// </summary>
    internal sealed class TrustConfig
    {
        public string ApiOrigin { get; }

        public TrustConfig(string apiOrigin) { ApiOrigin = apiOrigin; }

        public static TrustConfig Load() => new(ConfigurationManager.AppSettings["ApiOrigin"]);
    }
}
