using System;

namespace Ralverio.Core
{
    public static class Endpoints
    {
        /// <summary>
        /// Base for every API call and for the forgot-password and dashboard links below.
        /// </summary>
        public const string ApiBaseUrl = "https://ralverio.com";
        public const bool IsDev = false;
        private const string BaseDomain = "ralverio.com";

        public static string ForgotPasswordUrl { get { return ApiBaseUrl + "/forgot-password"; } }
        public static string DashboardUrl { get { return ApiBaseUrl + "/dashboard"; } }

        /// <summary>True when the realtime URL (https:// or wss://) is the ralverio.com
        /// host or one of its subdomains.</summary>
        public static bool IsAllowedRealtimeUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            Uri u; if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
            if (u.Scheme != "https" && u.Scheme != "wss") return false;
            string h = u.Host.ToLowerInvariant();
            // The leading dot matters: "evilralverio.com" fails, while "rt.ralverio.com" passes.
            return h == BaseDomain || h.EndsWith("." + BaseDomain);
        }
    }
}
