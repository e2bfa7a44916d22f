using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlveBex;

namespace Brinevan
{
    /// <summary>
    /// The admin panel's publisher. Client files go through SyncService, split at its review
    /// callback: PrepareAsync scans and compares, PublishPreparedAsync answers the review and lets
    /// the same run bundle and upload. The launcher itself goes through SelfUpdateService.
    /// </summary>
    internal sealed class GitHubUpdatePublisher
    {
        private readonly UpdaterConfig config;
        private readonly string token, root;

        internal GitHubUpdatePublisher(string repository, string tag, string token, string root, string excludedExtensions, string excludedDirectories, bool deleteMissingFiles = false)
        {
            config = new UpdaterConfig { Repository = repository, ReleaseTag = tag, ExcludedExtensions = excludedExtensions, ExcludedDirectories = excludedDirectories, DeleteMissingFiles = deleteMissingFiles };
            this.token = token;
            this.root = root;
        }

        internal async Task ValidateAsync(CancellationToken cancellation)
        {
            RepositoryRef repository = RepositoryRef.Parse(config.Repository);
            // An empty tag is rejected here, before any network call.
            if ((config.ReleaseTag ?? "").Length == 0) throw new InvalidDataException(Locale.T("Укажите Release tag."));
            // Built only so an invalid directory list throws during validation.
            new DirectoryFilter(config.ExcludedDirectories);
            using (GitHubReleaseClient github = new GitHubReleaseClient())
                await github.GetReleaseAsync(repository, config.ReleaseTag, token, cancellation);
        }

        /// <summary>
        /// Starts the sync (full SHA-256, quick by size and date, or the selected full paths) and
        /// returns once it reaches its review point, before anything is uploaded.
        /// </summary>
        internal async Task<PreparedPublish> PrepareAsync(string[] selectedFiles, bool full, bool preserveIni, CancellationToken cancellation, Action<string> reportStatus)
        {
            AppPaths.ClientRoot = root;
            config.PreserveIni = preserveIni;
            PreparedPublish changes = new PreparedPublish();
            TaskCompletionSource<bool> reviewed = new TaskCompletionSource<bool>();
            Func<int, List<string>, Task<bool>> review = (count, deleted) =>
            {
                changes.Changed = count;
                changes.Deleted = deleted;
                reviewed.TrySetResult(true);
                return changes.Approval.Task;
            };
            SyncService service = new SyncService(reportStatus);
            changes.Sync = selectedFiles != null ? service.SyncSelectedAsync(config, token, selectedFiles, cancellation, review) :
                full ? service.SyncAsync(config, token, cancellation, review) :
                service.SyncChangedAsync(config, token, cancellation, review);
            // A run that fails before its review point throws here.
            if (await Task.WhenAny(reviewed.Task, changes.Sync) == changes.Sync) await changes.Sync;
            return changes;
        }

        /// <summary>Answers the review (a cancelled operation answers no) and waits for the upload.</summary>
        internal async Task<PublishResult> PublishPreparedAsync(PreparedPublish changes, CancellationToken cancellation, Action<string> reportStatus)
        {
            changes.Approval.TrySetResult(!cancellation.IsCancellationRequested);
            return PublishResult.From(await changes.Sync);
        }

        /// <summary>Publishes the running executable; its own file gives the version, size and SHA-256.</summary>
        internal async Task<PublishResult> PublishUpdaterAsync(Version version, Version current)
        {
            string executable = SelfUpdateInstall.Executable;
            await new SelfUpdateService().PublishAsync(config, token, executable, UpdaterRelease.FromFile(executable), CancellationToken.None);
            return new PublishResult { Files = 1, RetainedRelease = 1 };
        }
    }

    /// <summary>A sync run held at its review point: the changed count and the files to delete for players.</summary>
    internal sealed class PreparedPublish
    {
        internal int Changed;
        internal List<string> Deleted = new List<string>();
        // Continuations run asynchronously, so answering from the UI thread does not bundle there.
        internal readonly TaskCompletionSource<bool> Approval = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        internal Task<SyncResult> Sync;
    }

    /// <summary>One publish from the admin panel: prepare, then publish, cancelled by the panel's button.</summary>
    internal sealed class SelectionUpdateOperation
    {
        private readonly string clientFolder;
        private readonly Func<string[], CancellationToken, Action<string>, Task<PreparedPublish>> prepare;
        private readonly Func<PreparedPublish, CancellationToken, Action<string>, Task<PublishResult>> publish;
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();

        internal SelectionUpdateOperation(string clientFolder, Func<string[], CancellationToken, Action<string>, Task<PreparedPublish>> prepare, Func<PreparedPublish, CancellationToken, Action<string>, Task<PublishResult>> publish)
        {
            this.clientFolder = clientFolder;
            this.prepare = prepare;
            this.publish = publish;
        }

        internal void Cancel() { cancellation.Cancel(); }

        internal async Task<PublishResult> PublishAsync(string[] selected, IProgress<string> progress)
        {
            // The panel gives selected files relative to the client folder ("data/a.pak" or
            // "/data/a.pak"); SyncSelectedAsync takes full paths.
            string[] selectedFiles = selected == null ? null : selected.Select(path => Path.Combine(clientFolder, path.TrimStart('/'))).ToArray();
            PreparedPublish changes = await prepare(selectedFiles, cancellation.Token, progress.Report);
            return await publish(changes, cancellation.Token, progress.Report);
        }
    }

    internal sealed class PublishResult
    {
        internal int Files, Reused, Deleted, RetainedRelease;

        /// <summary>Files uploaded, files left as published, deletions, and the files active in the published manifest.</summary>
        internal static PublishResult From(SyncResult result)
        {
            return new PublishResult { Files = result.ChangedFiles, Reused = result.PublishedFiles - result.ChangedFiles, Deleted = result.DeletedFiles, RetainedRelease = result.PublishedFiles };
        }
    }
}
