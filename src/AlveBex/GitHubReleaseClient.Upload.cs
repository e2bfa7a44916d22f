/*
 * Moves release assets between local disk and GitHub. A download streams an asset's browser URL
 * into a file, reports progress and then checks the written length. Two upload methods post a file
 * stream or a byte array to the release's uploads endpoint and parse the asset JSON that comes
 * back. All three share this class's SendAsync, ReadBodyAsync and EnsureSuccess helpers, and the
 * two uploads call RequireToken first.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Brinevan;
namespace AlveBex
{
    internal sealed partial class GitHubReleaseClient : IDisposable
    {
        /// <summary>
        /// Makes a single download attempt, with no retry here, and throws InvalidDataException
        /// when the asset has no URL or the saved size differs from the size GitHub lists.
        /// </summary>
        private async Task DownloadAssetOnceAsync(GitHubAsset asset, string token, string destination, Action<long, long> progress, CancellationToken cancellationToken)
        {
            if (asset == null || string.IsNullOrWhiteSpace(asset.browser_download_url))
            {
                throw new InvalidDataException(Locale.T("У release asset отсутствует ссылка на скачивание."));
            }
            // GetDirectoryName gives an empty or null result for a bare file name, so creating the
            // directory is skipped and the file lands in the current directory.
            string directory = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // ResponseHeadersRead returns once the headers arrive, so a large asset is streamed to
            // disk instead of being buffered in memory.
            using (HttpResponseMessage response = await SendAsync(HttpMethod.Get, asset.browser_download_url, null, HttpCompletionOption.ResponseHeadersRead, token, cancellationToken).ConfigureAwait(continueOnCapturedContext: false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    // On a failure status the error body is read and handed to EnsureSuccess
                    // together with the response.
                    string body = await ReadBodyAsync(response).ConfigureAwait(continueOnCapturedContext: false);
                    EnsureSuccess(response, body);
                }
                // FileMode.Create truncates any existing file at the destination, and the 1 MiB
                // buffer matches the one used for uploads.
                using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(continueOnCapturedContext: false))
                using (FileStream target = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 1048576, FileOptions.SequentialScan))
                {
                    // If the server sends no Content-Length, the size from the asset metadata is
                    // used, so progress can still show a total.
                    long total = response.Content.Headers.ContentLength.HasValue ? response.Content.Headers.ContentLength.Value : asset.size;
                    if (progress != null)
                    {
                        progress(0L, total);
                    }
                    await CopyToAsync(source, target, total, progress, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }
            }
            // The length is measured only after both streams are disposed, so all buffered data
            // has been flushed. For example, with asset.size 1000 and 900 bytes written, this
            // throws; with asset.size 0 the check is skipped.
            long received = new FileInfo(destination).Length;
            if (asset.size > 0 && received != asset.size)
            {
                throw new InvalidDataException(Locale.T("GitHub asset скачан не полностью: ") + asset.name + Locale.T(". Ожидалось ") + asset.size + Locale.T(", получено ") + received + ".");
            }
        }

        public async Task<GitHubAsset> UploadFileAsync(RepositoryRef repository, GitHubRelease release, string assetName, string filePath, string token, CancellationToken cancellationToken)
        {
            RequireToken(token);
            // Uploads go to the uploads.github.com host rather than the API host, and the asset
            // name travels as an escaped query parameter.
            string url = "https://uploads.github.com/repos/" + Escape(repository.Owner) + "/" + Escape(repository.Name) + "/releases/" + release.id + "/assets?name=" + Uri.EscapeDataString(assetName);
            using (FileStream file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576, FileOptions.SequentialScan))
            using (StreamContent content = new StreamContent(file, 1048576))
            {
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                // Setting the length from the open file gives the request an explicit
                // Content-Length.
                content.Headers.ContentLength = file.Length;
                using (HttpResponseMessage response = await SendAsync(HttpMethod.Post, url, content, null, token, cancellationToken).ConfigureAwait(continueOnCapturedContext: false))
                {
                    string body = await ReadBodyAsync(response).ConfigureAwait(continueOnCapturedContext: false);
                    EnsureSuccess(response, body);
                    // A successful response can still deserialize to null, and that case is
                    // reported as an error instead of returning null.
                    GitHubAsset uploaded = JsonStore.Deserialize<GitHubAsset>(body);
                    if (uploaded == null)
                    {
                        throw new InvalidDataException(Locale.T("GitHub не вернул загруженный asset ") + assetName + ".");
                    }
                    return uploaded;
                }
            }
        }

        public async Task<GitHubAsset> UploadBytesAsync(RepositoryRef repository, GitHubRelease release, string assetName, byte[] bytes, string token, CancellationToken cancellationToken)
        {
            RequireToken(token);
            string url = "https://uploads.github.com/repos/" + Escape(repository.Owner) + "/" + Escape(repository.Name) + "/releases/" + release.id + "/assets?name=" + Uri.EscapeDataString(assetName);
            using (ByteArrayContent content = new ByteArrayContent(bytes))
            {
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                using (HttpResponseMessage response = await SendAsync(HttpMethod.Post, url, content, null, token, cancellationToken).ConfigureAwait(continueOnCapturedContext: false))
                {
                    string body = await ReadBodyAsync(response).ConfigureAwait(continueOnCapturedContext: false);
                    EnsureSuccess(response, body);
                    GitHubAsset uploaded = JsonStore.Deserialize<GitHubAsset>(body);
                    if (uploaded == null)
                    {
                        throw new InvalidDataException(Locale.T("GitHub не вернул загруженный asset ") + assetName + ".");
                    }
                    return uploaded;
                }
            }
        }
    }
}
