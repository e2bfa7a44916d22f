/*
 * Turns a repository reference, given as owner/name or as an https GitHub URL, into its owner and
 * name. Any other form, including null or empty input, throws InvalidDataException.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace AlveBex {
    /// <summary>Репозиторий сборки на GitHub.</summary>
    internal sealed class RepositoryRef {
        public string Owner { get; private set; }
        public string Name { get; private set; }
        private RepositoryRef(string owner, string name) { Owner = owner; Name = name; }
        public static RepositoryRef Parse(string value) {
            string text = (value ?? string.Empty).Trim();
            Uri parsed;
            // For an absolute URL only the path is kept, so any query or fragment is ignored.
            if (Uri.TryCreate(text, UriKind.Absolute, out parsed)) {
                if (!parsed.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase)
                    || (!parsed.Host.Equals("github.com", StringComparison.OrdinalIgnoreCase)
                        && !parsed.Host.Equals("www.github.com", StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException(Brinevan.Locale.T("Поддерживается только ссылка https://github.com/owner/repository."));
                text = parsed.AbsolutePath;
            }
            text = text.Trim().Trim('/');
            if (text.EndsWith(".git", StringComparison.OrdinalIgnoreCase)) text = text.Substring(0, text.Length - 4);
            var parts = text.Split('/');
            // Exactly two segments are required, so "a/b/tree/main" is rejected.
            if (parts.Length != 2 || string.IsNullOrWhiteSpace(parts[0]) || string.IsNullOrWhiteSpace(parts[1]))
                throw new InvalidDataException(Brinevan.Locale.T("Репозиторий должен быть указан как owner/repository или https://github.com/owner/repository."));
            return new RepositoryRef(parts[0].Trim(), parts[1].Trim());
        }
        public string FullName { get { return Owner + "/" + Name; } }
    }
}
