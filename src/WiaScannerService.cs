/*
 * Finds WIA scanners and scans one A4-sized page into a WPF bitmap by driving WIA through
 * late-bound COM objects. GetDevices lists scanners for selection, and Scan takes a DeviceID from
 * that list. Scan sets the resolution, caps the scan area at A4 or the reported bed size,
 * transfers the image as BMP, writes it to a temporary file and loads it into memory before the
 * file is deleted. The private helpers walk WIA property collections and swallow errors, so a
 * missing or unwritable property leaves the device's own value in place.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;

namespace EasyScan.Services
{
    public static class WiaScannerService
    {
        private const string WiaFormatBmp = "{B96B3CAB-0728-11D3-9D7B-0000F81EF32E}";

        /// <summary>
        /// These IDs are compared as text with each property's PropertyID in TrySetProperty, unlike
        /// bed size, which is looked up by name.
        /// </summary>
        private const string PropHorizontalResolution = "6147";
        private const string PropVerticalResolution = "6148";
        private const string PropHorizontalStart = "6149";
        private const string PropVerticalStart = "6150";
        private const string PropHorizontalExtent = "6151";
        private const string PropVerticalExtent = "6152";

        private const double A4WidthMm = 210.0;
        private const double A4HeightMm = 297.0;

        public static List<ScannerDeviceInfo> GetDevices()
        {
            var devices = new List<ScannerDeviceInfo>();

            // GetTypeFromProgID returns null when the ProgID is not registered, so an unavailable
            // WIA fails here before any device is touched.
            var managerType = System.Type.GetTypeFromProgID("WIA.DeviceManager")
                ?? throw new System.InvalidOperationException("WIA (Windows Image Acquisition) ist auf diesem System nicht verfügbar.");

            dynamic manager = System.Activator.CreateInstance(managerType)!;

            foreach (dynamic info in manager.DeviceInfos)
            {
                // Any error while reading one device skips only that device, so one faulty entry
                // does not empty the list.
                try
                {
                    string id = (string)info.DeviceID;
                    // Entries whose Type converts to anything other than 1 are left out.
                    if (System.Convert.ToInt32(info.Type) != 1) continue;

                    // A device without a readable Name property is shown by its id instead.
                    string name = TryGetPropertyValue(info.Properties, "Name") ?? id;
                    devices.Add(new ScannerDeviceInfo { Id = id, Name = name });
                }
                catch
                {
                }
            }

            return devices;
        }

        public static BitmapSource Scan(string deviceId, int dpi)
        {
            var managerType = System.Type.GetTypeFromProgID("WIA.DeviceManager")
                ?? throw new System.InvalidOperationException("WIA (Windows Image Acquisition) ist auf diesem System nicht verfügbar.");

            dynamic manager = System.Activator.CreateInstance(managerType)!;

            dynamic? wiaInfo = null;
            foreach (dynamic info in manager.DeviceInfos)
            {
                if ((string)info.DeviceID == deviceId)
                {
                    wiaInfo = info;
                    break;
                }
            }

            // Scan throws when the id no longer matches a connected device.
            if (wiaInfo is null)
                throw new System.InvalidOperationException("Der ausgewählte Scanner wurde nicht gefunden. Bitte Geräteliste aktualisieren.");

            dynamic device = wiaInfo.Connect();
            dynamic item = device.Items[1];

            // The resolution is set first because the extents below are pixel counts at this dpi.
            TrySetProperty(item.Properties, PropHorizontalResolution, dpi);
            TrySetProperty(item.Properties, PropVerticalResolution, dpi);

            // At 300 dpi the A4 width is 210 / 25.4 * 300 = 2480.3, rounded to 2480, and the
            // height 297 / 25.4 * 300 = 3507.9, rounded to 3508.
            int maxWidthPx = (int)System.Math.Round(A4WidthMm / 25.4 * dpi);
            int maxHeightPx = (int)System.Math.Round(A4HeightMm / 25.4 * dpi);

            int? bedWidthThousandthsInch = TryGetIntProperty(device.Properties, "Horizontal Bed Size");
            int? bedHeightThousandthsInch = TryGetIntProperty(device.Properties, "Vertical Bed Size");

            // Only positive bed sizes narrow the area, and the cast truncates: a height of 11690
            // at 300 dpi gives 3507, which replaces 3508.
            if (bedWidthThousandthsInch.HasValue && bedWidthThousandthsInch.Value > 0)
                maxWidthPx = System.Math.Min(maxWidthPx, (int)(bedWidthThousandthsInch.Value / 1000.0 * dpi));

            if (bedHeightThousandthsInch.HasValue && bedHeightThousandthsInch.Value > 0)
                maxHeightPx = System.Math.Min(maxHeightPx, (int)(bedHeightThousandthsInch.Value / 1000.0 * dpi));

            TrySetProperty(item.Properties, PropHorizontalStart, 0);
            TrySetProperty(item.Properties, PropVerticalStart, 0);
            TrySetProperty(item.Properties, PropHorizontalExtent, maxWidthPx);
            TrySetProperty(item.Properties, PropVerticalExtent, maxHeightPx);

            dynamic imageFile = item.Transfer(WiaFormatBmp);

            // The "N" format gives 32 hex digits without hyphens, so parallel scans get distinct
            // file names.
            string tempPath = Path.Combine(Path.GetTempPath(), $"scan_{System.Guid.NewGuid():N}.bmp");
            try
            {
                imageFile.SaveFile(tempPath);
                // The bitmap is fully read before the finally block deletes the file.
                return LoadFrozenBitmap(tempPath);
            }
            finally
            {
                if (File.Exists(tempPath))
                {
                    // A failed delete is ignored so it cannot replace the returned bitmap or an
                    // exception already in flight.
                    try { File.Delete(tempPath); } catch { }
                }
            }
        }

        /// <summary>
        /// Returns true at the first matching ID and false when nothing matches or any access
        /// throws; Scan ignores the result.
        /// </summary>
        private static bool TrySetProperty(dynamic properties, string propertyId, object value)
        {
            try
            {
                foreach (dynamic prop in properties)
                {
                    if (prop.PropertyID.ToString() == propertyId)
                    {
                        prop.Value = value;
                        return true;
                    }
                }
            }
            catch (System.Exception) { }
            return false;
        }

        private static int? TryGetIntProperty(dynamic properties, string propertyName)
        {
            string? val = TryGetPropertyValue(properties, propertyName);
            // A missing, null or non-numeric value yields null.
            return int.TryParse(val, out int parsed) ? parsed : null;
        }

        private static string? TryGetPropertyValue(dynamic properties, string propertyName)
        {
            try
            {
                foreach (dynamic prop in properties)
                {
                    // Names are compared ignoring case, and the first match ends the search.
                    if (string.Equals((string)prop.Name, propertyName, System.StringComparison.OrdinalIgnoreCase))
                        return prop.get_Value()?.ToString();
                }
            }
            catch { }
            return null;
        }

        private static BitmapSource LoadFrozenBitmap(string path)
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the whole file during EndInit, so the file is no longer needed after
            // this method.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new System.Uri(path, System.UriKind.Absolute);
            bitmap.EndInit();
            // Freezing makes the bitmap read-only and usable from threads other than the one that
            // created it.
            bitmap.Freeze();
            return bitmap;
        }
    }
}
