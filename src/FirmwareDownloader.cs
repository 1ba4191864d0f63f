/*
 * Downloads a firmware catalogue CSV as soon as it is constructed, and serves asset bytes from it.
 * The constructor fetches and parses the catalogue into FirmwareRecord rows. DownloadFile then
 * walks those rows and downloads the Location of the first row whose device, asset and type all
 * match exactly. It returns null when no row matches.
 */
using System.IO;
using CsvHelper;
using System.Net;
using System;
using System.Collections.Generic;


namespace jallano
{
    class FirmwareDownloader
    {
        /// <summary>
        /// This class downloads firmware files from a file-sharing account.
        /// Assets are mapped by the firmware.csv file in the root of the 
        /// account.
        /// </summary>

        private WebClient client;
        private IEnumerable<FirmwareRecord> records;

        /// <summary>
        /// The field initializer runs before the constructor body, so the address is settled before
        /// loadFirmwareRecords uses it. It comes from the FIRMWARE_CSV_LOCATION environment
        /// variable, or from a built-in fallback when that variable is unset.
        /// </summary>
        private string FIRMWARE_CSV_LOCATION = Environment.GetEnvironmentVariable("FIRMWARE_CSV_LOCATION") ?? "https://files.example/shared/static/firmware.csv";

        public FirmwareDownloader()
        {
            client = new WebClient();
            loadFirmwareRecords();
        }

        public byte[] DownloadFile(string device, string asset, string type){
            foreach (FirmwareRecord record in records)
            {
                // The comparison is case-sensitive string equality, so catalogue cells must match
                // the FirmwareRecord constants exactly.
                if (record.Device == device && record.Asset == asset && record.Type == type)
                {
                    return client.DownloadData(record.Location);
                }
            }
            return null;
        }
        
        private void loadFirmwareRecords()
        {
            string fileContents = client.DownloadString(FIRMWARE_CSV_LOCATION);
            TextReader textReader = new StringReader(fileContents);
            CsvReader csvReader = new CsvReader(textReader);

            records = csvReader.GetRecords<FirmwareRecord>();
        }                    
    }
}
