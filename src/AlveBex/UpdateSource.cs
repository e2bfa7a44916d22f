/*
 * Fixes a GitHub release tag location and defines three update-availability states.
 */
namespace AlveBex
{
    internal static class EmbeddedUpdateSource
    {
        internal const string Repository = "sample-owner/upd";
        internal const string ReleaseTag = "client-latest";
        /// <summary>
        /// A compile-time constant combining both values above.
        /// </summary>
        internal const string Url = "https://github.com/" + Repository + "/releases/tag/" + ReleaseTag;
    }

    internal enum UpdateAvailability
    {
        Unknown,
        Current,
        Outdated
    }
}
