using System;

namespace jallano.Learners
{
    /// <summary>
    /// Learns IR codes with one device, over its TCP text API on port 4998
    /// </summary>
    public class Learner
    {
        private Device device;

        public Learner(Device device)
        {
            this.device = device;
        }

        /// <summary>
        /// Enables the device's IR learner and returns the first code it captures
        /// </summary>
        /// <param name="timeout">how many ms to wait for a code</param>
        /// <exception cref="TimeoutException">No code came within timeout ms</exception>
        public string Learn(int timeout)
        {
            GCConnect gcCon = new GCConnect();
            gcCon.ConnectTcp(device.Address, 4998);

            string response = gcCon.RunCommand("get_IRL\r", new string[] { "\r" });
            if (!response.Contains("IR Learner Enabled"))
            {
                gcCon.DisconnectTcp();
                throw new Exception("IR Learner could not be enabled: " + response.Trim());
            }

            try
            {
                response = gcCon.WaitForResponseWith("sendir,", timeout);
            }
            finally
            {
                gcCon.SendData("stop_IRL\r");
                gcCon.DisconnectTcp();
            }

            return response.Substring(response.IndexOf("sendir,")).Split('\r', '\n')[0];
        }
    }
}
