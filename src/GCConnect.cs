using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace jallano
{
    /// <summary>
    /// A client for the TCP text protocol of iTach, Flex and GC100 devices
    /// </summary>
    public class GCConnect
    {
        private TcpClient client;
        private NetworkStream stream;

        public void ConnectTcp(string address, int port)
        {
            client = new TcpClient(address, port);
            stream = client.GetStream();
        }

        public void DisconnectTcp()
        {
            client.Close();
        }

        public void SendData(string data)
        {
            byte[] bytes = StrToByteArray(data);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Waits up to timeout ms for the device to say something, and returns what arrived ("" when nothing did)
        /// </summary>
        public string WaitForResponse(int timeout)
        {
            return ReadUntil(new string[0], timeout);
        }

        /// <summary>
        /// Sends a command and returns what arrived once it contains one of responses, or after a few seconds
        /// </summary>
        public string RunCommand(string command, string[] responses)
        {
            SendData(command);
            return ReadUntil(responses, 5000);
        }

        /// <summary>
        /// Returns what arrived once it contains text
        /// </summary>
        /// <exception cref="TimeoutException">text did not come within timeout ms, or the connection closed</exception>
        public string WaitForResponseWith(string text, int timeout)
        {
            string response = ReadUntil(new string[] { text }, timeout);
            if (!response.Contains(text))
            {
                throw new TimeoutException("Timed out waiting for \"" + text + "\"");
            }
            return response;
        }

        public static byte[] StrToByteArray(string str)
        {
            return Encoding.ASCII.GetBytes(str);
        }

        /// <summary>
        /// Reads until what arrived contains one of responses (or anything, when there are none),
        /// the connection closes, or timeout ms pass
        /// </summary>
        private string ReadUntil(string[] responses, int timeout)
        {
            StringBuilder received = new StringBuilder();
            byte[] buffer = new byte[4096];
            Stopwatch watch = Stopwatch.StartNew();

            while (responses.Length == 0 ? received.Length == 0 : !responses.Any(received.ToString().Contains))
            {
                long left = timeout - watch.ElapsedMilliseconds;
                if (left <= 0 || !client.Client.Poll((int)left * 1000, SelectMode.SelectRead))
                {
                    break;
                }

                int read = stream.Read(buffer, 0, buffer.Length);
                if (read == 0)
                {
                    break;
                }
                received.Append(Encoding.ASCII.GetString(buffer, 0, read));
            }
            return received.ToString();
        }
    }
}
