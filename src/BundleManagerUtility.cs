using UnityEngine;

public class BundleManagerUtility
{
    /// <summary>
    /// The bundle platform name for the running platform. The manifest bundle carries this name,
    /// and the config URL uses it in lower case.
    /// </summary>
    public static string GetPlatformName()
    {
        switch (Application.platform)
        {
        case RuntimePlatform.Android:
            return "Android";
        case RuntimePlatform.IPhonePlayer:
            return "iOS";
        case RuntimePlatform.WindowsPlayer:
        case RuntimePlatform.WindowsEditor:
            return "Windows";
        case RuntimePlatform.OSXPlayer:
        case RuntimePlatform.OSXEditor:
            return "OSX";
        case RuntimePlatform.LinuxPlayer:
        case RuntimePlatform.LinuxEditor:
            return "Linux";
        default:
            return null;
        }
    }
}
