/*
 * Read-only model for the version endpoint; Get<Version> fills Make, Model, Host and
 * FirmwareVersion from the JSON reply.
 */
using System;

namespace jallano.FlexHttpModels{
    public class Version : GettableModel
    {
        protected override string PATH
        {
            get { return "/api/v1/version/"; }
        }

        public string Make { get; set; }
        public string Model { get; set; }
        public string Host { get; set; }
        public string FirmwareVersion { get; set; }
    }
}
