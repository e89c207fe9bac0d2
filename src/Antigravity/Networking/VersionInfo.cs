/*
 * Plain data holder pairing a version string with a download URL.
 */
using System;

namespace Antigravity.Networking
{
    [Serializable]
    internal class VersionInfo
    {
        public string version;
        public string download_url;
    }
}
