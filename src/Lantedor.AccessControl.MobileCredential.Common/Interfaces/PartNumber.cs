/*
 * Describes a part number by its id, name and friendly name, its available quantity, and a
 * facility code and format number that are both kept as strings.
 */
namespace Lantedor.AccessControl.MobileCredential.Common.Interfaces
{
    #region Models
    public class PartNumber
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string FriendlyName { get; set; }
        public int AvailableQuantity { get; set; }
        public string FacilityCode { get; set; }
        public string FormatNumber { get; set; }
    }
    #endregion
}
