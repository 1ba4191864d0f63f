/*
 * Runs a whole device upgrade as a chain of callbacks. It first maps the Device subclass to a
 * catalogue device name and to a wifi or ethernet type. It then downloads and uploads the
 * firmware, and only from the upload's completion callback does it fetch and push the web pages. A
 * Flex gets its pages through FirmwareUploader's queued uploads once it answers pings again; an
 * iTach gets them unpacked into a temporary folder and posted one by one. A missing catalogue
 * entry, a failed or cancelled upload, or an unreachable unit ends the chain by returning without
 * reporting. Exceptions such as FlexVersionException propagate out of Update.
 */
using System.IO;
using System.Net;
using System.Text;
using jallano.Devices;


namespace jallano
{
    public class FirmwareUpdater
    {
        /// <summary>
        /// This class deals with downloading the firmware to the various devices
        /// </summary>

        private Device device;
        /// <summary>
        /// Stays null for Device subclasses other than Flex, iTach and GC100. Update then matches
        /// no branch, and GC100 likewise has no update branch.
        /// </summary>
        private string devicestring;
        private string type;

        public FirmwareUpdater(Device device)
        {
            this.device = device;
            // Both mappings need a non-null device; mapTypeToString calls device.IsWifi, so a null
            // device throws here.
            mapDeviceToString();
            mapTypeToString();
        }

        public void Update()
        {
            if (devicestring == FirmwareRecord.DEVICE_FLEX)
            {
                updateFlex();
                return;
            }

            if (devicestring == FirmwareRecord.DEVICE_ITACH)
            {
                updateiTach();
                return;
            }

        }

        private void updateFlex()
        {
            FirmwareDownloader firmwareDownloader = new FirmwareDownloader();
            FirmwareUploader firmwareUploader = new FirmwareUploader(device);

            // Get the firmware from Box.net
            byte[] firmware  =  firmwareDownloader.DownloadFile(devicestring, FirmwareRecord.ASSET_FIRMWARE, type);
            // Null means the catalogue had no firmware row for this device and type, so nothing is
            // sent.
            if (firmware == null)
            {
                return;
            }

            // Upload the firmware.
            firmwareUploader.UploadFlexFirmware(firmware, updateFlexWebpages);

        }

        /// <summary>
        /// Runs as the Flex firmware upload's completion callback. It receives the device from
        /// FirmwareUploader, which is why it builds its own uploader instead of reusing the one
        /// from updateFlex.
        /// </summary>
        private void updateFlexWebpages(Device device, UploadDataCompletedEventArgs e)
        {        
            if (e.Error != null || e.Cancelled)
            {
                return;
            }

            FirmwareUploader firmwareUploader = new FirmwareUploader(device);
            // Makes up to 60 ping attempts, paced about one per second, for the unit to answer
            // again before pages are sent; if it never answers, the chain stops.
            if (!firmwareUploader.WaitUntilAvailable(60))
            {
                return;
            }

            string zipPath = downloadWebpages();
            if (zipPath == null)
            {
                return;
            }
            // AddFlexZippedPages reads every entry into memory and closes the archive, so the zip
            // can be deleted before the queued upload starts.
            firmwareUploader.AddFlexZippedPages(zipPath);
            File.Delete(zipPath);
            // Starts the queued page upload with the default of 4 concurrent files and discards
            // the result.
            firmwareUploader.StartFlexUpload((d, wasCancelled, error) => { });
        }

        private void updateiTach()
        {
            FirmwareDownloader firmwareDownloader = new FirmwareDownloader();
            FirmwareUploader firmwareUploader = new FirmwareUploader(device);

            // Get the firmware from Box.net
            byte[] firmware = firmwareDownloader.DownloadFile(devicestring, FirmwareRecord.ASSET_FIRMWARE, type);
            if (firmware == null)
            {
                return;
            }

            // UploadiTachFirmware sends text over a TCP session, so the downloaded bytes are
            // decoded as UTF-8 first.
            firmwareUploader.UploadiTachFirmware(Encoding.UTF8.GetString(firmware), uploadiTachWebpages);
        }

        /// <summary>
        /// The iTach firmware upload's callback. On lock or login failure it runs synchronously on
        /// the caller's thread; otherwise it runs on a background task after the unit reports
        /// success. Any status other than ITACH_SUCCESS stops here.
        /// </summary>
        private void uploadiTachWebpages(int status, string message)
        {
            if (status != FirmwareUploader.ITACH_SUCCESS)
            {
                return;
            }

            FirmwareUploader firmwareUploader = new FirmwareUploader(device);
            string zipPath = downloadWebpages();
            if (zipPath == null)
            {
                return;
            }
            // Extraction flattens entry paths to bare file names. Entries with the same name in
            // different archive folders therefore overwrite each other in this one folder.
            string folder = Directory.CreateTempSubdirectory().FullName;
            firmwareUploader.ExtractZipFile(zipPath, null, folder);
            File.Delete(zipPath);

            // Only top-level files are listed, which holds everything ExtractZipFile wrote. Each
            // file is posted under its bare name, and UploadiTachPage's true or false result is
            // ignored.
            foreach (string path in Directory.GetFiles(folder))
            {
                firmwareUploader.UploadiTachPage(path, Path.GetFileName(path));
            }
            // Recursive delete removes the extracted pages once they are posted.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Downloads the web pages of this device and type into a temporary zip file, and returns its path, or null when the catalogue lists none
        /// </summary>
        private string downloadWebpages()
        {
            // Each call builds a new FirmwareDownloader, so the catalogue CSV is downloaded again
            // before the pages are fetched.
            byte[] pages = new FirmwareDownloader().DownloadFile(devicestring, FirmwareRecord.ASSET_WEB, type);
            if (pages == null)
            {
                return null;
            }
            // GetTempFileName creates an empty file; WriteAllBytes then replaces its contents with
            // the downloaded zip.
            string zipPath = Path.GetTempFileName();
            File.WriteAllBytes(zipPath, pages);
            return zipPath;
        }

        /// <summary>
        /// Sets devicestring from the first type test that succeeds; any other device leaves it
        /// null.
        /// </summary>
        private void mapDeviceToString()
        {
            if (device is Flex){
                devicestring = FirmwareRecord.DEVICE_FLEX;
                return; 
            } 
        
            if (device is iTach){
                devicestring = FirmwareRecord.DEVICE_ITACH;
                return;
            }

            if (device is GC100)
            {
                devicestring = FirmwareRecord.DEVICE_GC100;
                return;
            }

            
        }

        private void mapTypeToString()
        {
            // Any device that does not report Wi-Fi is treated as ethernet when catalogue rows are
            // chosen.
            if (device.IsWifi())
            {
                type = FirmwareRecord.TYPE_WIFI;
                return; 
            }
          
            type = FirmwareRecord.TYPE_ETHERNET;
        }

    }

}
