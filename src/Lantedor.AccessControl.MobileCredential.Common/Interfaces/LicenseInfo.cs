/*
 * Describes one license through plain settable properties: available and consumed quantities are
 * separate ints, the start and end dates are DateTime values, and State is free text.
 */
using System;

namespace Lantedor.AccessControl.MobileCredential.Common.Interfaces
{
    #region Models
    public class LicenseInfo
    {
        public string Name { get; set; }
        public string PartNumber { get; set; }
        public int AvailableQuantity { get; set; }
        public int ConsumedQuantity { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string State { get; set; }
    }
    #endregion
}
