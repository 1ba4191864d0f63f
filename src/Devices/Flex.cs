namespace jallano.Devices
{
    /// <summary>
    /// A Flex: an iTach whose DeviceID is 2000 (Wi-Fi) or 3000 (Ethernet), and that sends IR through its ports
    /// </summary>
    public class Flex : iTach
    {
        public override bool IsWifi()
        {
            return DeviceID == "2000";
        }

        public override bool IsIRDevice()
        {
            return true;
        }

        /// <summary>
        /// Firmware before 710-XXXX-13 moves on only through the intermediate image
        /// </summary>
        public override bool NeedsUpgrade()
        {
            return base.NeedsUpgrade() || (isValidVersion() && int.Parse(MinorVersion) <= 12);
        }
    }
}
