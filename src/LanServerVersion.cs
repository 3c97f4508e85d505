/*
 * Version string handed to the server and used to name the per-user runtime extraction folder.
 */
namespace Lightrans
{
    internal static class LanServerVersion
    {
        public const string Value = "2.6.3";
    }
}
