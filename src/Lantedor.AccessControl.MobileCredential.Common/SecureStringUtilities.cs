using System.Net;
using System.Security;

namespace Lantedor.AccessControl.MobileCredential.Common
{
    internal static class SecureStringUtilities
    {
        public static string ToUnsecureString(SecureString secureString)
        {
            return new NetworkCredential(string.Empty, secureString).Password;
        }
    }
}
