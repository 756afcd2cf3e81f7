/*
 * Constant plugin identity strings; the version is also sent as the downloader's User-Agent
 * version.
 */
namespace LethalTubeTV
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "LethalTubeTV";
        public const string PLUGIN_NAME = "LethalTubeTV";
        public const string PLUGIN_VERSION = "0.3.5";
    }
}
