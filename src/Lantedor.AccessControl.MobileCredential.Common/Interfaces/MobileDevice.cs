/*
 * Represents a device with its status, application version and the credentials it holds.
 * Credentials is an IEnumerable that stays null until it is set.
 */
using System.Collections.Generic;

namespace Lantedor.AccessControl.MobileCredential.Common.Interfaces
{
    #region Models
    public class MobileDevice
    {
        public string Id { get; set; }
        public string Status { get; set; }
        public string ApplicationVersion { get; set; }
        public IEnumerable<MobileCredential> Credentials { get; set; }
    }
    #endregion
}
