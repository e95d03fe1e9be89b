// Stand-in for the Unity engine (UnityEngine): Application, SystemInfo and their enums.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8,
        Android = 11, LinuxPlayer = 13, LinuxEditor = 16
    }

    // The host sets these properties.
    public static class Application
    {
        static readonly string root = Path.Combine(Path.GetTempPath(), "unity-standin");

        public static bool isPlaying { get; set; } = true;
        public static string persistentDataPath { get; set; } = Path.Combine(root, "persistent");
        public static string temporaryCachePath { get; set; } = Path.Combine(root, "cache");
        public static string dataPath { get; set; } = Path.Combine(root, "data");
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;
        public static RuntimePlatform platform { get; set; } =
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer
            : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer
            : RuntimePlatform.LinuxPlayer;

        /// <summary>
        /// This only sends OnApplicationQuit to the live behaviours and returns, whereas a Unity
        /// player exits after the message.
        /// </summary>
        public static void Quit() { Engine.CallOnAll("OnApplicationQuit"); }
    }

    public static class SystemInfo
    {
        public static int processorCount => Environment.ProcessorCount;

        // Stable on one machine: a hash of the machine and user names.
        public static string deviceUniqueIdentifier =>
            Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "/" + Environment.UserName))).ToLowerInvariant();
    }
}
