using System.Collections.Generic;
using System.Linq;

namespace Brinevan {
    /// <summary>
    /// Counts Telegram posts newer than the last read one. The first feed observed is the
    /// baseline, so posts that existed before the launcher started are not counted as unread.
    /// </summary>
    internal sealed class TelegramUnreadCursor {
        private List<int> latest = new List<int>();
        private int? read;

        internal int Unread { get { return read.HasValue ? latest.Count(id => id > read.Value) : 0; } }

        internal void Observe(List<int> ids) {
            latest = ids.ToList();
            if (!read.HasValue) read = latest.Count == 0 ? 0 : latest.Max();
        }

        internal void MarkRead() {
            if (latest.Count > 0) read = System.Math.Max(read ?? 0, latest.Max());
        }
    }
}
