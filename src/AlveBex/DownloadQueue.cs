/*
 * Downloads and installs a list of files in a single polling loop. Each job first downloads its
 * file, then waits in a queue until an installer slot is free under limit.Limit. New downloads
 * start only while fewer than 32 jobs are in flight across all stages and the bytes of started but
 * uninstalled files fit the pending budget. About every 2 seconds, the installed-byte throughput
 * and CPU load are fed into the limit. The first failure or cancellation cancels all running work,
 * waits for it to finish, and then rethrows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
namespace AlveBex {
/// <summary>Очередь скачивания и установки. Раз в 2 с выравнивает число потоков по замеру пропускной способности. Установка файла начинается сразу после его загрузки, без ожидания остальных.</summary>
internal static class DownloadQueue {
    /// <summary>Скачанные, но ещё не установленные файлы на диске — не больше 512 МиБ.</summary>
    internal const long PendingBytes = 512L * 1024 * 1024;
    /// <summary>
    /// One Job follows a file through both stages: Task holds the download task first and is
    /// replaced by the install task, and Size is the budget the file reserves.
    /// </summary>
    private sealed class Job<T> { internal T File; internal long Size; internal Task Task; }

    /// <summary>download скачивает файл. install ставит уже скачанный.</summary>
    internal static async Task RunAsync<T>(IList<T> files, Func<T, long> size, Func<T, CancellationToken, Task> download, Func<T, CancellationToken, Task> install,
        TransferSlots transfers, CancellationToken token, int processors, Func<double> cpuSample = null, Action pulse = null, long pendingBytes = PendingBytes) {
        // The linked source lets a failure cancel the running jobs without cancelling the caller's
        // token.
        using (var stop = CancellationTokenSource.CreateLinkedTokenSource(token)) {
            var downloading = new List<Job<T>>();   // качаются сейчас
            var installing = new List<Job<T>>();    // ставятся сейчас
            var downloaded = new Queue<Job<T>>();   // скачаны, ждут установщик
            // queued is the index of the next file to start, pending is the bytes reserved by
            // files not yet installed, and bytes is the bytes installed since the last sample.
            int queued = 0; long pending = 0, bytes = 0;
            // начальное число потоков — по числу процессоров, но не больше 4
            var limit = new DownloadLimit(Math.Max(1, Math.Min(4, processors)), true);
            var cpu = new CpuLoad();
            var tick = Stopwatch.StartNew();
            Exception failed = null;
            try {
                while (queued < files.Count || downloading.Count + installing.Count + downloaded.Count > 0) {
                    stop.Token.ThrowIfCancellationRequested();
                    if (pulse != null) pulse();
                    // ToArray takes a snapshot because the list is changed inside the loop, and
                    // the await rethrows a failed job's exception into the catch below.
                    foreach (var job in downloading.Where(j => j.Task.IsCompleted).ToArray()) {
                        await job.Task.ConfigureAwait(false);
                        downloading.Remove(job); downloaded.Enqueue(job);
                    }
                    foreach (var job in installing.Where(j => j.Task.IsCompleted).ToArray()) {
                        await job.Task.ConfigureAwait(false);
                        installing.Remove(job); pending -= job.Size; bytes += job.Size;
                    }
                    if (tick.Elapsed.TotalSeconds >= 2) {
                        double total = tick.Elapsed.TotalSeconds;
                        transfers.Sample(total);
                        // For example, 300 MiB installed over 2.5 s gives 120 MiB/s; the flags
                        // report that installers are backlogged and that the CPU is at 85% or
                        // above.
                        limit.Sample(bytes / total, downloaded.Count > 0, (cpuSample == null ? cpu.Sample() : cpuSample()) >= 0.85);
                        bytes = 0; tick.Restart();
                    }
                    while (downloaded.Count > 0 && installing.Count < limit.Limit) {
                        var job = downloaded.Dequeue();
                        job.Task = Task.Run(() => install(job.File, stop.Token), stop.Token);
                        installing.Add(job);
                    }
                    while (queued < files.Count && downloading.Count + installing.Count + downloaded.Count < 32) {
                        long need = Math.Max(1L, size(files[queued]));
                        // The pending > 0 test lets a single oversized file, for example 600 MiB
                        // against a 512 MiB budget, start once nothing else is reserved.
                        if (pending > 0 && need > pendingBytes - pending) break;   // ещё один файл не влезает в лимит неустановленных байт
                        var job = new Job<T> { File = files[queued++], Size = need };
                        pending += need;
                        job.Task = Task.Run(() => download(job.File, stop.Token), stop.Token);
                        downloading.Add(job);
                    }
                    var busy = downloading.Concat(installing).Select(j => j.Task).ToList();
                    // The 100 ms delay wakes the loop to run the timed sample even while jobs are
                    // slow.
                    if (busy.Count > 0) await Task.WhenAny(busy.Concat(new[] { Task.Delay(100, stop.Token) })).ConfigureAwait(false);
                }
            } catch (Exception error) {
                stop.Cancel(); failed = error;
            }
            if (failed != null) {
                // This waits so that no job outlives the call, and its own errors are discarded.
                try { await Task.WhenAll(downloading.Concat(installing).Select(j => j.Task)).ConfigureAwait(false); }
                catch { }
                // Capture keeps the original stack trace of the first error.
                ExceptionDispatchInfo.Capture(failed).Throw();
            }
        }
    }
}
}
