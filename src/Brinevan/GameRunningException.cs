namespace Brinevan
{
    /// <summary>
    /// Derives from IOException so callers catching I/O failures also catch this.
    /// </summary>
    public sealed class GameRunningException : System.IO.IOException
    {
        /// <summary>
        /// Message passes through Locale.T, so translations can replace it.
        /// </summary>
        public GameRunningException()
            : base(Locale.T("Закройте Lineage II из этой папки перед обновлением." /* Close Lineage II from this folder before updating. */))
        {
        }
    }
}
