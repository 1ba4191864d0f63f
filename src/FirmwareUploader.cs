/*
 * Pushes firmware and web pages to devices over two protocols. A Flex takes firmware as an async
 * HTTP POST to its version endpoint, with version guards that force the intermediate image between
 * minor versions 12 and 13. A Flex takes pages through an internal UploadQueue that keeps a
 * bounded number of files in flight and reports once through a CallBack. An iTach takes firmware
 * as text over a GCConnect TCP session, answering optional username and password prompts, and
 * takes pages as individual multipart POSTs using Username and Password. For Flex pages, queue
 * files with AddFlexZippedPages or AddFlexPageFile first, then call StartFlexUpload.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace jallano
{
    public class FirmwareUploader
    {
        /// <summary>
        /// Thrown by the Flex firmware methods when the installed MinorVersion and BuildSuffix do
        /// not allow the requested image; the message tells the caller which step to take instead.
        /// </summary>
        public class FlexVersionException : Exception
        {
            public FlexVersionException(string message) : base(message) { }
        }

        #region Upload queue
        /// <summary>
        /// One queued Flex page. It holds either string or byte content, and isBytes records which
        /// constructor was used so that Upload picks UploadStringAsync or UploadDataAsync.
        /// </summary>
        private class FileUpload
        {
            #region constructors

            /// <summary>
            /// Used for page files
            /// </summary>
            /// <param name="filename"></param>
            /// <param name="content"></param>
            public FileUpload(string filename, string content)
            {
                isBytes = false;
                StringContent = content;
                Filename = filename;
                FailureCount = 0;
            }

            /// <summary>
            /// Used for firmware
            /// </summary>
            /// <param name="filename"></param>
            /// <param name="content"></param>
            public FileUpload(string filename, byte[] content)
            {
                isBytes = true;
                ByteContent = content;
                Filename = filename;
                FailureCount = 0;
            }

            #endregion
            #region Accessors
            /// <summary>
            /// Tells the upload which upload type to use
            /// </summary>
            private bool isBytes { get; set; }
            private string StringContent { get; set; }
            private byte[] ByteContent { get; set; }
            private Device device { get; set; }
            private string Filename { get; set; }

            public int FailureCount { get; set; }
            #endregion
            #region methods
            public void Upload(WebClient client , Device device)
            {
                // Every file except success.html (compared case-insensitively) is labelled gzip.
                // The content is sent unchanged, so the header only labels bytes that must already
                // be compressed.
                if (Filename.ToLower() != "success.html")
                {
                    client.Headers.Add("Content-Encoding", "gzip");
                }

                if (isBytes)
                    client.UploadDataAsync(new Uri(string.Format("http://{0}/api/v1/files/{1}", device.Address, Filename)), ByteContent);
                else
                    client.UploadStringAsync(new Uri(string.Format("http://{0}/api/v1/files/{1}", device.Address, Filename)),StringContent);
            }
            #endregion
        }

        /// <summary>
        /// FIFO of FileUploads for one device. Starting and completing uploads happens under
        /// lock(this), so the queue and its counters are changed by one event at a time. Each
        /// successful completion starts the next file until the queue drains.
        /// </summary>
        private class UploadQueue : Queue<FileUpload>
        {
            #region Fields
            /// <summary>
            /// Called exactly once per run: on the first failed or cancelled upload, or when the
            /// last file finishes. If the queue is empty when uploading starts, no upload begins
            /// and it is never called.
            /// </summary>
            private CallBack finishedCallback;
            /// <summary>
            /// Number of uploads started but not yet completed. It is incremented in Upload before
            /// the async call starts, so a completion never sees a count that is too low.
            /// </summary>
            private int inProcess;
            /// <summary>
            /// Set by the first failure. Later completions only decrement inProcess, nothing more
            /// is started, and the remaining files stay in the queue.
            /// </summary>
            private bool Cancelled;
            #endregion
            #region Constructor
            public UploadQueue(Device device)
            {
                this.Device = device;
            }
            #endregion
            #region Accessors
            private Device Device { get; set; }
            #endregion
            #region Methods

            /// <summary>
            /// The callback is stored before any upload begins, and the lock keeps completion
            /// events from interleaving with the first batch. Example: 10 files and howManyAtOnce 4
            /// start 4 uploads; each success starts one more, and the callback fires after the 10th
            /// finishes. With 2 files, the extra UploadNext calls simply return false.
            /// </summary>
            public void StartUploading(CallBack callback, int howManyAtOnce)
            {
                finishedCallback = callback;

                lock (this)
                {
                    for (int i = 0; i < howManyAtOnce; i++)
                        UploadNext();
                }
            }

            /// <summary>
            /// String and data completions both funnel into UploadDone under the same lock.
            /// </summary>
            private void StringUploadDone(object sender, UploadStringCompletedEventArgs response)
            {
                lock (this)
                {
                    UploadDone(response.Cancelled, response.Error);
                }
            }

            private void DataUploadDone(object sender, UploadDataCompletedEventArgs response)
            {
                lock (this)
                {
                    UploadDone(response.Cancelled, response.Error);
                }
            }

            private void UploadDone(bool wasCancelled, Exception error)
            {
                // The decrement happens before the Cancelled check, so the in-flight count stays
                // accurate even after a failure.
                inProcess--;

                if (Cancelled)
                {
                    return;
                }

                if (wasCancelled || error != null)
                {
                    Cancelled = true;
                    finishedCallback(Device, wasCancelled, error);
                }
                else
                {

                    // Both counts must be zero. An empty queue alone would fire while other files
                    // are still in flight; that case starts nothing, since UploadNext finds the
                    // queue empty.
                    if (inProcess == 0 && Count == 0)
                    {
                        finishedCallback(Device, wasCancelled, error);
                    }
                    else
                    {
                        UploadNext();
                    }
                }
            }

            private bool UploadNext()
            {
                FileUpload upload; // Get the next upload
                try
                {
                    // Queue.Dequeue throws InvalidOperationException when empty, which is the
                    // normal way this method learns there is nothing left to start.
                    upload = Dequeue();
                }
                catch (InvalidOperationException)
                {
                    // No more to upload
                    return false;
                }

                if (upload != null)
                {
                    return Upload(upload);
                }
                return false;
            }

            private bool Upload(FileUpload upload)
            {
                // Each file gets its own WebClient, because one WebClient runs only one async
                // operation at a time. Both completion events are wired because FileUpload decides
                // which kind of upload it makes.
                using (WebClient client = new WebClient())
                {
                    inProcess++;
                    client.UploadStringCompleted += new UploadStringCompletedEventHandler(StringUploadDone);
                    client.UploadDataCompleted += new UploadDataCompletedEventHandler(DataUploadDone);
                    upload.Upload(client, Device);
                }
                return true;
            }
            #endregion
        }
        #endregion

        #region Delegates
        /// <summary>
        /// Reports the end of a queued Flex page upload: the queue's device, plus whether the
        /// failing upload was cancelled or its error. Both are false and null on full success.
        /// </summary>
        public delegate void CallBack(Device device, bool wasCancelled, Exception error);
        /// <summary>
        /// Hands back the raw upload event args, so the receiver must check Error and Cancelled
        /// itself.
        /// </summary>
        public delegate void FlexFirmwareCallBack(Device device, UploadDataCompletedEventArgs e);
        /// <summary>
        /// Receives one of the ITACH_ status constants and a message; the message is empty on
        /// success.
        /// </summary>
        public delegate void iTachFirmwareCallback(int status, string message);

        #endregion
        #region UploadQueueing
        /// <summary>
        /// Bound to the device given to the constructor; assigning the Device property later does
        /// not change where queued pages go.
        /// </summary>
        private UploadQueue queue;
        #endregion

        #region Constructor
        public FirmwareUploader(Device device)
        {
            this.Device = device;
            queue = new UploadQueue(device);
        }
        #endregion
        #region Accessors

        public Device Device { get; set; }
        /// <summary>
        /// Used to answer the iTach login prompts and as the credentials for iTach page uploads;
        /// they stay null unless set here or through SetLogin.
        /// </summary>
        public string Username { get; set; }
        public string Password { get; set; }

        public const int ITACH_SUCCESS = 0;
        public const int ITACH_LOCKED = 1;
        public const int ITACH_AUTHENTICATION_FAILED = 2;
        public const int ITACH_UPLOAD_FAILED = 3;

        #endregion

        #region methods
        /// <summary>
        /// This method will wait secondToWait seconds until the device is pingable
        /// </summary>
        /// <param name="secondsToWait"></param>
        /// <returns></returns>
        public bool WaitUntilAvailable(int secondsToWait)
        {
            // Each ping waits up to 1000 ms, and the sleep pads every failed attempt out to
            // interval*1000 ms since the start, so attempts run about once per second. Example:
            // secondsToWait 60 returns false on the 60th failed attempt, after about 60 seconds; 0
            // or 1 allows one attempt.
            Ping ping = new Ping();
            int interval = 0; 
            Stopwatch watch = Stopwatch.StartNew();

            // ping every second until we get a response
            PingReply reply;
            do
            {
                reply = ping.Send(Device.Address,1000);
                interval ++;

                // The attempt count is checked only after a failed ping, so a reply on the last
                // allowed attempt still returns true.
                if (interval >= secondsToWait && reply.Status != IPStatus.Success)
                {
                    return false;
                }

                if (reply.Status != IPStatus.Success)
                {
                    // Max clamps the sleep to zero when a ping overran its slot. Example: a third
                    // failure at 2400 ms elapsed sleeps 600 ms; one at 3100 ms does not sleep.
                    Thread.Sleep(Math.Max(0, interval * 1000 - (int)watch.ElapsedMilliseconds));
                }
            } while (reply.Status != IPStatus.Success);

            return true; 

        }

        /// <summary>
        /// Treats an image as the old format when its first 10 bytes, read as UTF-8, begin with
        /// "&lt;710-". Array.Copy throws if the image is shorter than 10 bytes.
        /// </summary>
        public bool isOldFlexFirmwareFormat(byte[] firmware)
        {
            byte[] firmwareHeader = new byte[10];
            Array.Copy(firmware, 0, firmwareHeader, 0, 10);
            String header = Encoding.UTF8.GetString(firmwareHeader);

            return header.StartsWith("<710-");
        }

        /// <summary>
        /// The intermediate image shows as minor version "10" with build suffix "Z";
        /// UploadFlexFirmwareIntermediate repeats this test inline.
        /// </summary>
        public bool hasIntermediateFirmware()
        {
            return Device.MinorVersion == "10" && Device.BuildSuffix == "Z";
        }

        /// <summary>
        /// Upload firmware to the flex. This can be from box.net or a local firmware blob. 
        /// </summary>
        /// <param name="firmware">firmware file </param>
        /// <param name="callback">Function to call when complete</param>

        public void UploadFlexFirmware(byte[] firmware, FlexFirmwareCallBack callback)
        {
            // Parsed before any check, so a null or non-numeric MinorVersion throws and nothing is
            // uploaded.
            int version = int.Parse(Device.MinorVersion);

            // An old-format image is refused while the intermediate is installed, and refused at
            // minor version 13 or later because that would be a downgrade. A new-format image is
            // refused at 12 or earlier unless the intermediate is installed. Example: version 12
            // with suffix other than Z plus a new image throws; version 10 with suffix Z plus a
            // new image proceeds.
            if (isOldFlexFirmwareFormat(firmware))
            {
                if (hasIntermediateFirmware())
                {
                    throw new FlexVersionException("Intermediate upgrade firmware image is currently installed.\nFlex Firmware version 710-XXXX-13 or later must now be installed.");
                }
                else if (version >= 13)
                {
                    throw new FlexVersionException("Flex firmware, once upgraded to 710-XXXX-13 or over can not be downgraded to an earlier version than 710-XXXX-13.");
                }

            }
            else
            {
                if (version <= 12 && !hasIntermediateFirmware())
                {
                    throw new FlexVersionException("Before upgrading Flex firmware from 710-XXXX-12 or earlier to 710-XXXX-13 or later, \n" +
                                                   "Please call \"UploadFlexFirmwareIntermediate\" first, and wait for the Flex to restart\n" +
                                                   "Then call this method again with the firmware to install");
                            
                }
            }

            using (WebClient client = new WebClient())
            {
                // The callback gets the raw event args, so the caller decides how to treat Error
                // or Cancelled, as updateFlexWebpages does. The method returns as soon as the
                // async POST has started.
                client.UploadDataCompleted += new UploadDataCompletedEventHandler(
                    (s, e) => { callback(Device, e); }
                );
                client.UploadDataAsync(new Uri(string.Format("http://{0}/api/v1/version", Device.Address)), firmware);
            }

        }

        /// <summary>
        /// This method collects the intermediate firmware from the resource folder. 
        /// </summary>
        /// <param name="callback"></param>
        /// <exception cref="FlexVersionException">Throws an exception if inaccurate data is passed or if intermediate firmware is already newer than the 12 version</exception>

        public void UploadFlexFirmwareIntermediate(FlexFirmwareCallBack callback)
        {
            // Same parse as UploadFlexFirmware; a malformed MinorVersion throws before the checks.
            int version = int.Parse(Device.MinorVersion);

            if (version >= 13)
            {
                throw new FlexVersionException("Firmware is already newer than 710-XXXX-13, so there is no need to install the intermediate image.\n" +
                                                "Call UploadFlexFirmware to upload new firmware.");
            }

            // A unit already on the intermediate image is refused, so the image is never installed
            // twice.
            if (version == 10 && Device.BuildSuffix == "Z")
            {
                throw new FlexVersionException("Intermediate upgrade firmware image is currently installed.\nCall UploadFlexFirmware to upload new firmware.");
            }

            byte[] firmware;
            // DeviceID "2000" picks the Wi-Fi intermediate resource and "3000" the ethernet one;
            // any other ID throws a plain Exception with no message.
            if (Device.DeviceID == "2000")
            {
                firmware = Properties.Resources.iTachFlexWifiIntermediate;
            }
            else if (Device.DeviceID == "3000")
            {
                firmware = Properties.Resources.iTachFlexEthernetIntermediate;
            }
            else
            {
                //Throw exception
                throw new Exception();
            }

            using (WebClient client = new WebClient())
            {
                client.UploadDataCompleted += new UploadDataCompletedEventHandler(
                    (s, e) => { callback(Device, e); }
                );
                client.UploadDataAsync(new Uri(string.Format("http://{0}/api/v1/version", Device.Address)), firmware);
            }

        }

        public void UploadiTachFirmware(string firmware, iTachFirmwareCallback callback)
        {
            
            GCConnect gcCon = new GCConnect();
            // Connects, then reads the greeting. Depending on that greeting, the unit is reported
            // locked, walked through the username and password prompts, or sent the firmware
            // directly.
            gcCon.ConnectTcp(Device.Address, 49990);

            string response = gcCon.WaitForResponse(5000);
         
            // Lock and login failures disconnect and call back synchronously on the caller's
            // thread, then return.
            if(response.Contains("System Is Locked")){
                gcCon.DisconnectTcp();
                callback(ITACH_LOCKED, "Unit is Locked");
                return;
            }

            if (response.Contains("UserName")){
                // Each reply ends with a carriage return, and the call waits for either marker. A
                // reply containing neither skips the password step and falls through to the
                // readiness check below.
                response = gcCon.RunCommand(Username + "\r", new string[] { "ERROR", "Password" });
                if (response.Contains("ERROR")){
                    gcCon.DisconnectTcp();
                    callback(ITACH_AUTHENTICATION_FAILED, "Username not recognized");
                    return;
                } else if (response.Contains("Password")){
                    // After the password, a reply containing "710" or "700" is what the task below
                    // treats as ready for firmware.
                    response = gcCon.RunCommand(Password + "\r", new string[] {"ERROR", "710", "700"});
                    if (response.Contains("ERROR")){
                        gcCon.DisconnectTcp();
                        callback(ITACH_AUTHENTICATION_FAILED, "Invalid Password");
                        return;
                    }
                }
            }
            
            // The firmware transfer runs on a background task, so this method returns before the
            // upload finishes and the callback arrives from that task. The task reads the last
            // response captured above.
            Task.Factory.StartNew(() =>
            {
                // If the latest response (the greeting when no login was asked) contains neither
                // marker, nothing is sent and the response text is reported as
                // ITACH_UPLOAD_FAILED.
                if (response.Contains("710") || response.Contains("700"))
                {
                    gcCon.SendData(firmware);
                    try
                    {
                        // Waits for "Update Success"; any exception, including the wait failing,
                        // is reported as ITACH_UPLOAD_FAILED with its message.
                        response = gcCon.WaitForResponseWith("Update Success", 120000);
                    }
                    catch (Exception e)
                    {
                        callback(ITACH_UPLOAD_FAILED, e.Message);
                        gcCon.DisconnectTcp();
                        return;
                    }
                    
                    // The callback runs before the disconnect on the success path, so a handler
                    // that starts page uploads does so while the TCP session is still open.
                    callback(ITACH_SUCCESS, "");
                    gcCon.DisconnectTcp();
                }
                else
                {
                    gcCon.DisconnectTcp();
                    callback(ITACH_UPLOAD_FAILED, "Unexpected response: " + response);
                }

                return;
            });
        }


        /// <summary>
        /// Unzips a Flex webpages archive and queues the files
        /// </summary>
        /// <param name="zipPath">Archive to extract from</param>
        /// <exception cref="Exception">
        /// System.Exception with details on what went wrong
        /// </exception>

        public void AddFlexZippedPages(string zipPath)
        {
            ZipFile zipFile = null;
            try
            {
                // Directory entries are skipped, and each file's entry path is cut to its bare
                // name. Each file is read fully into memory and queued as a byte upload, which is
                // sent as given and labelled gzip unless it is success.html.
                zipFile = new ZipFile(File.OpenRead(zipPath));

                foreach (ZipEntry entry in zipFile)
                {
                    if (entry.IsFile)
                    {
                        #region Filename
                        string filename = Path.GetFileName(entry.Name);
                        #endregion

                        #region Read contents
                        Stream stream = zipFile.GetInputStream(entry);
                        MemoryStream filedata = new MemoryStream();
                        stream.CopyTo(filedata);

                        #endregion
                        queue.Enqueue(new FileUpload(filename, filedata.ToArray()));
                    }
                }
            }
            finally
            {
                if (zipFile != null)
                {
                    // Making the ZipFile own the stream lets Close also close the FileStream
                    // opened on zipPath, so the caller can delete the archive afterwards.
                    zipFile.IsStreamOwner = true;
                    zipFile.Close();
                }
            }
        }

        public void ExtractZipFile(string archiveFilenameIn, string password, string outFolder)
        {
            ZipFile zipFile = null;
            try
            {
                zipFile = new ZipFile(File.OpenRead(archiveFilenameIn));
                // A null password is passed for unprotected archives, as the updater does.
                zipFile.Password = password;

                foreach (ZipEntry entry in zipFile)
                {

                    if (!entry.IsFile)
                    {
                        continue;
                    }

                    string entryFileName = Path.GetFileName(entry.Name);

                    Stream zipStream = zipFile.GetInputStream(entry);
                    // Files land flat in outFolder, which must already exist; File.Create
                    // overwrites an earlier entry with the same name.
                    using (FileStream streamWriter = File.Create(Path.Combine(outFolder, entryFileName)))
                    {
                        zipStream.CopyTo(streamWriter);
                    }
                }
            }
            finally
            {
                if (zipFile != null)
                {
                    zipFile.IsStreamOwner = true; // Makes close also shut the underlying stream
                    zipFile.Close(); // Ensure we release resources
                }
            }
        }

        /// <summary>
        /// This method adds a file to update to the queue.
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="content"></param>
        public void AddFlexPageFile(string filename, string content)
        {
            // Enqueue runs outside the queue's lock, so all files should be added before
            // StartFlexUpload.
            queue.Enqueue(new FileUpload(filename, content));

        }

        /// <summary>
        /// This method adds a file to update to the queue.
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="content"></param>
        public void AddFlexPageFile(string filename, byte[] content)
        {
            queue.Enqueue(new FileUpload(filename, content));

        }

        /// <summary>
        /// This method initiates an upload after the queue is full of the webpages to upload
        /// </summary>
        /// <param name="callback">A call back that returns whether the final file was cancelled, and what error if any </param>
        /// <param name="concurrentUploads">how many files to upload at the same time</param>

        public void StartFlexUpload(CallBack callback, int concurrentUploads=4)
        {   
               // Returns once the first batch has started; the result arrives later through the
               // callback, and with an empty queue it never arrives.
               queue.StartUploading(callback, concurrentUploads); 
        }


        /// <summary>
        /// Sets login information for iTach Uploads
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        public void SetLogin(string username, string password)
        {
            Username = username;
            Password = password;
        }

        public bool UploadiTachPage(string sourceFilename, string targetFilename)
        {
            // Reads the whole file into memory and posts it under targetFilename; it returns false
            // on any request failure.
            return UploadiTachPage(File.ReadAllBytes(sourceFilename), targetFilename);
        }

        /// <summary>
        /// Uploads an *Uncompressed* webpage to iTach devices. 
        /// You cannot upload a compressed webpage with this method to an iTach and expect it to work
        /// </summary>
        /// <param name="targetFilename"></param>
        /// <param name="filecontents"></param>
        public bool UploadiTachPage(byte[] filecontents, string targetFilename)
        { 
            #region Header
            // Posts to the unit's /mpfsupload endpoint as one multipart form with a single part
            // named "i".
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://" + Device.Address + "/mpfsupload");

            request.Credentials = new NetworkCredential(Username, Password);
            request.Method = "POST";
            request.Headers.Add("Authorization", request.Credentials.ToString());            
            request.Accept = "*/*";            
            // The boundary declared here must match the delimiters written into the body: "--"
            // plus the boundary before the part, and the same with a trailing "--" to close it.
            request.ContentType = "multipart/form-data; boundary=125282808721657";
            request.Headers.Add("Pragma", "no-cache");
            #endregion

            #region Body

            var data = new List<byte>();

            // --------125282808721657

            // Content-Disposition: form-data; name="i"; filename="index.htm"
            // Content-Type: application/octet-stream

            // file contents

            // --------125282808721657--
            data.AddRange(GCConnect.StrToByteArray("--125282808721657"));
            // Bytes 13 and 10 are the CRLF line endings that multipart form data requires after
            // each line.
            data.Add(13);
            data.Add(10);
            data.AddRange(GCConnect.StrToByteArray("Content-Disposition: form-data; name=\"i\"; filename=\""));
            data.AddRange(GCConnect.StrToByteArray(targetFilename));
            // Byte 34 closes the double quote opened before the filename.
            data.Add(34);
            data.Add(13);
            data.Add(10);
            data.AddRange(GCConnect.StrToByteArray("Content-Type: application/octet-stream"));
            data.Add(13);
            data.Add(10);
            // The second CRLF leaves a blank line, which separates the part headers from the file
            // bytes.
            data.Add(13);
            data.Add(10);
            foreach (byte content in filecontents)
                data.Add(content);
            data.Add(13);
            data.Add(10);
            data.AddRange(GCConnect.StrToByteArray("--125282808721657--"));
            data.Add(13);
            data.Add(10);
            #endregion

            // GetResponse throws WebException on an error status, so network errors and HTTP
            // failures both end in false. The response body is read and discarded.
            try
            {
                Stream requestStream = request.GetRequestStream();
                for (int i = 0; i < data.Count; i++)
                    requestStream.WriteByte(data[i]);
                requestStream.Close();

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                StreamReader reader = new StreamReader(response.GetResponseStream());
                reader.ReadToEnd();
                response.Close();
                reader.Close();
            }
            catch (Exception) { return false; }
            
            return true;
        }
        #endregion
    }

}
