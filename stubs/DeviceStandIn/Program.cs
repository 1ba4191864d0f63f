// Stand-in for a Flex, iTach or GC100 device, and for the firmware file share: the hardware can't be had here.
// It plays the device on 127.0.0.1 (HTTP API on port 80, firmware update on TCP 49990, IR learner on TCP 4998)
// and, with --share DIR, serves DIR's files on 127.0.0.1:8080. It keeps what it is sent in memory,
// prints a line for each thing it receives and answers from what it holds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DeviceStandIn
{
    public class StandIn
    {
        public string Model = "iTachFlexWifi";
        public string Version = "710-2000-13";
        public bool Locked;
        public string Login;  // USER:PASS asked for on the firmware update port, or null
        public string Share;  // the folder served on port 8080, or null

        public byte[] Firmware;            // the last image posted to /api/v1/version
        public string ITachFirmware;       // the last firmware text taken on port 49990
        public JsonObject Network = new JsonObject();
        public List<string> IrSent = new List<string>();  // each code sent, as the learner reports it
        public Dictionary<string, (byte[] Content, string Encoding)> Pages = new Dictionary<string, (byte[], string)>();
        public Dictionary<string, byte[]> MpfsFiles = new Dictionary<string, byte[]>();
        private NetworkStream learner;

        public static void Main(string[] args)
        {
            StandIn device = new StandIn();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--model": device.Model = args[++i]; break;
                    case "--version": device.Version = args[++i]; break;
                    case "--locked": device.Locked = true; break;
                    case "--login": device.Login = args[++i]; break;
                    case "--share": device.Share = Path.GetFullPath(args[++i]); break;
                }
            }
            device.Start();
            Console.WriteLine("{0} {1} on 127.0.0.1{2}", device.Model, device.Version, device.Share == null ? "" : ", sharing " + device.Share);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            HttpListener http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:80/");
            if (Share != null)
            {
                http.Prefixes.Add("http://127.0.0.1:8080/");
            }
            http.Start();
            Loop(() => { HttpListenerContext context = http.GetContext(); return () => Serve(context); });
            Listen(49990, Update);
            Listen(4998, Learn);
        }

        private static void Loop(Func<Action> accept)
        {
            new Thread(() =>
            {
                while (true)
                {
                    Action serve = accept();
                    Task.Run(() =>
                    {
                        try { serve(); }
                        catch (Exception e) { Console.WriteLine("error: " + e.Message); }
                    });
                }
            }) { IsBackground = true }.Start();
        }

        private static void Listen(int port, Action<NetworkStream> serve)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Loop(() =>
            {
                TcpClient client = listener.AcceptTcpClient();
                return () => { using (client) serve(client.GetStream()); };
            });
        }

        private void Serve(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            MemoryStream received = new MemoryStream();
            request.InputStream.CopyTo(received);
            byte[] body = received.ToArray();
            string path = request.Url.AbsolutePath.TrimEnd('/');
            string answer = "";
            Console.WriteLine("{0} {1} ({2} bytes)", request.HttpMethod, request.Url, body.Length);

            lock (this)
            {
                Match irport = Regex.Match(path, @"^/api/v1/irports/(\d+)/sendir$");
                if (request.Url.Port == 8080)
                {
                    string file = Path.Combine(Share, path.TrimStart('/'));
                    if (!File.Exists(file))
                    {
                        context.Response.StatusCode = 404;
                    }
                    else
                    {
                        context.Response.OutputStream.Write(File.ReadAllBytes(file));
                    }
                }
                else if (path == "/api/v1/version" && request.HttpMethod == "POST")
                {
                    Firmware = body;
                }
                else if (path == "/api/v1/version")
                {
                    // Make is fixed as "DeviceStandIn" here, where a real device reports its own
                    // maker.
                    answer = new JsonObject { ["Make"] = "DeviceStandIn", ["Model"] = Model, ["Host"] = "127.0.0.1", ["FirmwareVersion"] = Version }.ToJsonString();
                }
                else if (path == "/api/v1/network")
                {
                    if (request.HttpMethod != "GET")
                    {
                        foreach (KeyValuePair<string, JsonNode> field in JsonNode.Parse(body).AsObject())
                        {
                            Network[field.Key] = field.Value?.DeepClone();
                        }
                    }
                    answer = Network.ToJsonString();
                }
                else if (irport.Success)
                {
                    JsonNode code = JsonNode.Parse(body);
                    string timings = string.Join(",", new[] { (string)code["preamble"], (string)code["irCode"] }).Trim(',');
                    string sendir = string.Format("sendir,1:{0},1,{1},{2},1,{3}", irport.Groups[1].Value, code["frequency"], code["repeat"], timings);
                    IrSent.Add(sendir);
                    // A code sent through this HTTP call is echoed to an open learner connection,
                    // so learning here returns what was just sent; a real device's learner reports
                    // codes captured by its IR sensor.
                    learner?.Write(Encoding.ASCII.GetBytes(sendir + "\r"));
                }
                else if (path == "/api/v1/disk/format")
                {
                    Pages.Clear();
                }
                else if (path.StartsWith("/api/v1/files/"))
                {
                    Pages[path.Substring("/api/v1/files/".Length)] = (body, request.Headers["Content-Encoding"]);
                }
                else if (path == "/mpfsupload")
                {
                    string form = Encoding.Latin1.GetString(body);
                    string boundary = "\r\n--" + request.ContentType.Split("boundary=")[1];
                    int start = form.IndexOf("\r\n\r\n") + 4;
                    string content = form.Substring(start, form.LastIndexOf(boundary) - start);
                    MpfsFiles[Regex.Match(form, "filename=\"([^\"]*)\"").Groups[1].Value] = Encoding.Latin1.GetBytes(content);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
            }
            context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(answer));
            context.Response.Close();
        }

        // Port 49990: the firmware update
        private void Update(NetworkStream stream)
        {
            if (Locked)
            {
                Say(stream, "System Is Locked");
                return;
            }
            if (Login != null)
            {
                string[] pair = Login.Split(':');
                Say(stream, "UserName:");
                if (ReadLine(stream) != pair[0])
                {
                    Say(stream, "ERROR");
                    return;
                }
                Say(stream, "Password:");
                if (ReadLine(stream) != pair[1])
                {
                    Say(stream, "ERROR");
                    return;
                }
            }
            Say(stream, Version);

            StringBuilder firmware = new StringBuilder();
            byte[] buffer = new byte[65536];
            int read;
            while (!firmware.ToString().Contains(":00000001FF") && (read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                firmware.Append(Encoding.ASCII.GetString(buffer, 0, read));
            }
            Console.WriteLine("firmware update: {0} characters", firmware.Length);
            lock (this)
            {
                ITachFirmware = firmware.ToString();
            }
            Say(stream, "Update Success");
        }

        // Port 4998: the IR learner
        private void Learn(NetworkStream stream)
        {
            string command;
            while ((command = ReadLine(stream)) != null)
            {
                lock (this)
                {
                    if (command == "get_IRL")
                    {
                        learner = stream;
                        Say(stream, "IR Learner Enabled");
                    }
                    else if (command == "stop_IRL")
                    {
                        learner = null;
                        Say(stream, "IR Learner Disabled");
                    }
                }
            }
            lock (this)
            {
                if (learner == stream)
                {
                    learner = null;
                }
            }
        }

        private static void Say(NetworkStream stream, string line)
        {
            Console.WriteLine("says: " + line);
            stream.Write(Encoding.ASCII.GetBytes(line + "\r"));
        }

        // The next line ended by \r or \n, or null once the connection closes
        private static string ReadLine(NetworkStream stream)
        {
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) != -1)
            {
                if (b != '\r' && b != '\n')
                {
                    line.Append((char)b);
                }
                else if (line.Length > 0)
                {
                    break;
                }
            }
            if (b == -1 && line.Length == 0)
            {
                return null;
            }
            Console.WriteLine("received: " + line);
            return line.ToString();
        }
    }
}
