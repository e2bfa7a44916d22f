/*
 * Publishes a JSON index describing a GitHub release as an asset of that same release, with one
 * publication at a time behind a shared gate. The core method re-reads the release, builds the
 * index from a copy of it with the index assets removed, uploads it under a unique pending name
 * and downloads it back to compare. It then swaps names: the old previous index is deleted, the
 * current index is renamed to previous, and the pending asset takes the index name. If the swap
 * fails, the old index is restored where one existed. On any failure the pending asset is removed
 * in a separate cleanup with its own timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Brinevan;

namespace AlveBex
{
    sealed partial class GitHubReleaseClient : IDisposable
    {
        public async Task PublishReleaseIndexAsync(
            RepositoryRef repository,
            GitHubRelease release,
            string token,
            CancellationToken cancellationToken)
        {
            RequireToken(token);

            // The wait sits outside the try so that a cancelled wait, which never took the gate,
            // does not release it.
            await IndexPublicationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await PublishReleaseIndexCoreAsync(repository, release, token, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                IndexPublicationGate.Release();
            }
        }

        async Task PublishReleaseIndexCoreAsync(
            RepositoryRef repository,
            GitHubRelease release,
            string token,
            CancellationToken cancellationToken)
        {
            // The name is set before the upload, so cleanup can still find the asset by name when
            // the upload fails and pending stays null.
            string pendingName = null;
            GitHubAsset pending = null;
            Exception primaryFailure = null;
            try
            {
                GitHubRelease current = await GetReleaseApiAsync(repository, release.tag_name, token, cancellationToken, false)
                    .ConfigureAwait(false);
                // A missing release or a different id means the tag no longer names the release
                // the caller holds, so nothing is published.
                if (current == null || current.id != release.id) throw InvalidIndex();
                // The pending upload briefly adds one asset, so a release already at the limit is
                // refused; with the limit at N and N assets present, the message reports N+1.
                if (current.assets.Count >= SyncService.MaximumReleaseAssets)
                    throw new InvalidOperationException(Locale.T(
                        "Для безопасной публикации временно потребуется ") + (current.assets.Count + 1) +
                        Locale.T(" assets, а GitHub Release допускает максимум ") + SyncService.MaximumReleaseAssets +
                        Locale.T(". Создайте новый release tag или увеличьте размер пакета."));
                // SingleOrDefault throws on duplicate names, and that failure goes to the outer
                // catch like any other.
                GitHubAsset existingIndex = current.assets.SingleOrDefault(asset => asset.name == ReleaseIndexName);
                GitHubAsset existingPrevious = current.assets.SingleOrDefault(asset => asset.name == ReleaseIndexPreviousName);

                PublicReleaseIndex index = new PublicReleaseIndex();
                index.Schema = 1;
                index.Repository = repository.FullName;
                index.Release = CopyRelease(current);
                // The index lists the release without its own index assets.
                index.Release.assets.RemoveAll(asset => IsReleaseIndexAsset(asset.name));
                ValidateIndex(index, repository, release.tag_name);
                byte[] payload = Encoding.UTF8.GetBytes(JsonStore.Serialize(index));
                // The size is checked before anything is uploaded.
                if (payload.Length > MaximumIndexBytes) throw InvalidIndex();

                // A GUID in "N" format gives 32 hex digits, so pending names from different
                // attempts do not collide.
                pendingName = ReleaseIndexPendingPrefix + Guid.NewGuid().ToString("N") + ".json";
                pending = await UploadBytesAsync(repository, current, pendingName, payload, token, cancellationToken)
                    .ConfigureAwait(false);
                byte[] uploaded = await DownloadAssetBytesAsync(pending, token, cancellationToken).ConfigureAwait(false);
                // A byte-for-byte round trip confirms that the stored asset matches what was
                // serialized.
                if (!payload.SequenceEqual(uploaded)) throw InvalidIndex();
                // Last cancellation point; after this the live assets start changing, so the swap
                // below runs to its end.
                cancellationToken.ThrowIfCancellationRequested();

                Exception publicationFailure = null;
                try
                {
                    // The previous slot is cleared only when an index exists to move into it,
                    // since the rename needs that name free; the swap steps use
                    // CancellationToken.None.
                    if (existingIndex != null && existingPrevious != null)
                        await DeleteAssetAsync(repository, existingPrevious.id, token, CancellationToken.None).ConfigureAwait(false);
                    if (existingIndex != null)
                        await RenameAssetAsync(
                            repository,
                            existingIndex.id,
                            ReleaseIndexPreviousName,
                            token,
                            CancellationToken.None).ConfigureAwait(false);
                    await RenameAssetAsync(repository, pending.id, ReleaseIndexName, token, CancellationToken.None)
                        .ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    // Материализованный ответ List-assets нельзя считать авторитетом после преждевременной отмены:
                    // сам DELETE мог уже завершиться. Такая неоднозначность требует прямого чтения release.
                    publicationFailure = exception;
                }
                finally
                {
                    // The cached metadata for this release is dropped whether or not the swap
                    // succeeded.
                    lock (MetadataLock) Metadata.Remove(repository.FullName + "/" + release.tag_name);
                }
                if (publicationFailure != null)
                {
                    // When neither old asset existed, nothing is restored and the failure is
                    // rethrown alone.
                    GitHubAsset rollbackCandidate = existingIndex ?? existingPrevious;
                    if (rollbackCandidate != null)
                    {
                        try
                        {
                            await RestoreReleaseIndexAsync(repository, current, rollbackCandidate.id, token).ConfigureAwait(false);
                        }
                        catch (Exception rollbackException)
                        {
                            // Both the swap failure and the rollback failure are kept.
                            publicationFailure = new AggregateException(publicationFailure, rollbackException);
                        }
                    }
                    // Rethrowing through ExceptionDispatchInfo keeps the original stack trace, and
                    // the outer catch then runs the pending cleanup.
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(publicationFailure).Throw();
                }
            }
            catch (Exception exception)
            {
                primaryFailure = exception;
            }
            if (primaryFailure != null)
            {
                if (pendingName != null)
                {
                    try
                    {
                        // Cleanup errors are swallowed so the caller sees the publication failure.
                        await CleanupPendingReleaseIndexAsync(repository, release, pendingName, pending, token)
                            .ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        // Ошибка самой публикации важнее вторичной очистки временного asset'а.
                    }
                }
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(primaryFailure).Throw();
            }
        }

        async Task CleanupPendingReleaseIndexAsync(
            RepositoryRef repository,
            GitHubRelease release,
            string name,
            GitHubAsset pending,
            string token)
        {
            // The cleanup uses its own 30-second timeout because the caller's token may already be
            // cancelled.
            using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
            {
                GitHubRelease current = await GetReleaseApiAsync(repository, release.tag_name, token, timeout.Token, false)
                    .ConfigureAwait(false);
                // If the release is gone or replaced, nothing is deleted.
                if (current == null || current.id != release.id) return;
                // With no uploaded asset known, the match is by name only; otherwise the id must
                // also match the asset this call uploaded.
                GitHubAsset stale = current.assets.SingleOrDefault(
                    asset => asset.name == name && (pending == null || asset.id == pending.id));
                if (stale != null)
                    await DeleteAssetAsync(repository, stale.id, token, timeout.Token).ConfigureAwait(false);
            }
        }
    }
}
