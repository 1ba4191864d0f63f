/*
 * Describes a GC100. Setting Version splits text like 3.0-12 into major 3.0 and minor 12, and each
 * capability check answers a fixed value, with CanUpgrade and NeedsUpgrade both false.
 */
using System.Text.RegularExpressions;
using jallano.Learners;

namespace jallano.Devices
{
    /// <summary>
    /// A GC100, with versions such as 3.0-12
    /// </summary>
    public class GC100 : Device
    {
        private static readonly Regex VERSION_FORMAT = new Regex(@"^(\d+\.\d+)-(\d+)$");
        private string version;

        public override string Version
        {
            get { return version; }
            set
            {
                version = value;
                // Null is matched as "", and a failed match leaves empty groups, so a bad version
                // such as 710-1005-05 sets both parts to "" instead of throwing.
                Match match = VERSION_FORMAT.Match(value ?? "");
                MajorVersion = match.Groups[1].Value;
                MinorVersion = match.Groups[2].Value;
            }
        }

        public override bool isValidVersion()
        {
            return VERSION_FORMAT.IsMatch(version ?? "");
        }

        public override bool IsIRDevice() { return true; }
        public override bool IsWifi() { return false; }
        public override bool HasPOEOption() { return false; }
        public override bool IsDevBuild() { return false; }

        // FirmwareUpdater has no GC100 path
        public override bool CanUpgrade() { return false; }
        public override bool NeedsUpgrade() { return false; }

        public override Learner GetNewLearner()
        {
            return new Learner(this);
        }
    }
}
