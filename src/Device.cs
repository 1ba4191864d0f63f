/*
 * Abstract base for a controllable unit. It holds identification and network strings that other
 * code reads: for example, the firmware classes use Address, MinorVersion, BuildSuffix and
 * DeviceID. Each concrete subclass answers the capability and upgrade questions, reports whether
 * it is Wi-Fi, and supplies a new Learner.
 */
using System;
using System.IO.Ports;
using System.Net.NetworkInformation;
using jallano.Learners;
using jallano.Devices;

namespace jallano
{
    public abstract class Device
    {
        
        /// <summary>
        /// The Flex upload checks pass MinorVersion to int.Parse, so for those units it must hold
        /// digits; null or text throws before any upload starts.
        /// </summary>
        public string MajorVersion { get; set; } 
        public string DeviceID { get; set; } 
        public string MinorVersion { get; set; }
        public string BuildSuffix { get; set; }
        public string Address { get; set; }
        public abstract string Version { get; set; }
        public string Model { get; set; }
        public string MAC_Address { get; set; } 
        public string SDK { get; set; } 
        public string Make { get; set; }
        public string Status { get; set; }
        public string PKG { get; set; } 
        public string PCB { get; set; }
        public string ConfigName { get; set; }

        public abstract bool isValidVersion();
        public abstract bool IsIRDevice();
        public abstract bool IsDevBuild();
        public abstract bool NeedsUpgrade();
        public abstract bool CanUpgrade();
        public abstract bool HasPOEOption();
        public abstract bool IsWifi();
        public abstract Learner GetNewLearner(); 
    }
}
