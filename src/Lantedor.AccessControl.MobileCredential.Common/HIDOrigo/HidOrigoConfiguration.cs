namespace Lantedor.AccessControl.MobileCredential.Common.HIDOrigo
{
    public class HidOrigoConfiguration
    {
        public string BaseUrl { get; set; }
        public string IdpUrl { get; set; }
        public string LegacyIdpUrl { get; set; }
        public string ContentType { get; set; }
        public string ApplicationId { get; set; }
        public string ApplicationVersion { get; set; }
        public string ResourceType { get; set; }
        /// <summary>Seconds.</summary>
        public string ClientRequestTimeout { get; set; }
        /// <summary>Seconds.</summary>
        public string ClientAuthenticationTimeout { get; set; }
    }
}
