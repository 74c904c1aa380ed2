/*
 * Holds a scanner's identifier and name; both default to empty strings, never null.
 */
namespace EasyScan.Services
{
    public class ScannerDeviceInfo
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }
}
