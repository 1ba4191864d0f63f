/*
 * Describes an iTach, and through inheritance a Flex. Setting Version splits text like
 * 710-2000-10Z into major 710, device ID 2000, minor 10 and suffix Z, and the checks read those
 * parts or the model name. A trailing letter marks a dev build, which is all NeedsUpgrade asks,
 * while CanUpgrade only needs the version to parse.
 */
using System.Text.RegularExpressions;
using jallano.Learners;

namespace jallano.Devices
{
    /// <summary>
    /// An iTach, with versions such as 710-1005-05, or 710-2000-10Z for a special build
    /// </summary>
    public class iTach : Device
    {
        private static readonly Regex VERSION_FORMAT = new Regex(@"^(\d+)-(\d+)-(\d+)([A-Za-z]?)$");
        private string version;

        public override string Version
        {
            get { return version; }
            set
            {
                version = value;
                // A null or nonmatching version leaves all four parts as "", so IsDevBuild is then
                // false.
                Match match = VERSION_FORMAT.Match(value ?? "");
                MajorVersion = match.Groups[1].Value;
                DeviceID = match.Groups[2].Value;
                MinorVersion = match.Groups[3].Value;
                BuildSuffix = match.Groups[4].Value;
            }
        }

        public override bool isValidVersion()
        {
            return VERSION_FORMAT.IsMatch(version ?? "");
        }

        public override bool IsIRDevice()
        {
            return Model != null && Model.Contains("IR");
        }

        public override bool IsWifi()
        {
            return Model != null && Model.Contains("WF");
        }

        public override bool HasPOEOption()
        {
            // Any model without "WF", null included, reports the PoE option.
            return !IsWifi();
        }

        public override bool IsDevBuild()
        {
            return BuildSuffix != "";
        }

        public override bool CanUpgrade()
        {
            return isValidVersion();
        }

        public override bool NeedsUpgrade()
        {
            return IsDevBuild();
        }

        public override Learner GetNewLearner()
        {
            return new Learner(this);
        }
    }
}
