/*
 * Supports a download phase with five cooperating pieces. DownloadEstimate turns per-file progress
 * fractions and raw byte counts into a localized time-remaining message. DownloadJournal keeps a
 * baseline manifest and per-file receipts in a directory keyed by a hash of the target manifest,
 * so an interrupted download can resume. TransferSlots gates concurrent transfers with cancellable
 * async waits and periodically feeds throughput and demand into DownloadLimit, which raises or
 * lowers the number of allowed transfers. CpuLoad reports the system busy fraction from successive
 * GetSystemTimes readings.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Web.Script.Serialization;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Forms;
using Microsoft.Win32;
using Brinevan;

namespace AlveBex
{
	/// <summary>
	/// Remaining work comes only from FileProgress fractions, while the rate comes only from
	/// Received byte counts, so the two inputs are tracked independently.
	/// </summary>
	internal sealed class DownloadEstimate
	{
		private readonly Dictionary<string, long> sizes;
		private readonly Dictionary<string, double> downloaded;
		private double lastTransfer = -1d;
		private double remaining;
		private double transferred;
		private double previousTransferred;
		private double previousSample;
		private double rate;

		internal DownloadEstimate(IEnumerable<UpdateFileRecord> files)
		{
			// ToDictionary throws ArgumentException if two records share a path that differs only
			// by case.
			sizes = files.ToDictionary(f => f.Path, f => f.Size, StringComparer.OrdinalIgnoreCase);
			downloaded = sizes.ToDictionary(p => p.Key, p => 0d, StringComparer.OrdinalIgnoreCase);
			remaining = sizes.Values.Sum(size => (double)size);
		}

		internal void FileProgress(string path, double fraction)
		{
			// The fraction is clamped to [0,1] and a file's count never decreases: for a 1000-byte
			// file already at 600, a report of 0.4 keeps 600 and leaves remaining unchanged. A
			// path missing from sizes throws KeyNotFoundException.
			double next = Math.Max(downloaded[path], Math.Max(0d, Math.Min(1d, fraction)) * sizes[path]);
			remaining = Math.Max(0d, remaining - (next - downloaded[path]));
			downloaded[path] = next;
		}

		internal void Received(double logicalBytes, double elapsed)
		{
			// Zero or negative counts are ignored, so lastTransfer moves only when data actually
			// arrives.
			if (logicalBytes <= 0d)
				return;
			transferred += logicalBytes;
			lastTransfer = elapsed;
		}

		internal string Text(double elapsed)
		{
			// previousSample starts at 0, so the first rate is measured once elapsed reaches 0.5
			// seconds; shorter intervals keep the old rate.
			double interval = elapsed - previousSample;
			if (interval >= 0.5)
			{
				double measured = (transferred - previousTransferred) / interval;
				// Exponential smoothing with a 3-second time constant.
				double weight = 1d - Math.Exp(-interval / 3d);
				// The first positive measurement is adopted directly. After that, a 0.5 s interval
				// gives a weight of 1 - e^(-1/6), about 0.15.
				rate = rate <= 0d ? measured : rate + (measured - rate) * weight;
				previousTransferred = transferred;
				previousSample = elapsed;
			}
			// Less than half a byte left counts as finished.
			if (remaining <= 0.5)
				return Locale.T("Проверяем и устанавливаем скачанные файлы…");
			// With no data yet, a stall of 5 seconds or more, or no positive rate, the estimate is
			// withheld instead of showing a stale or infinite time.
			if (lastTransfer < 0d || elapsed - lastTransfer >= 5d || rate <= 0d)
				return Locale.T("Оцениваем оставшееся время…");
			return Locale.T("Осталось примерно: ") + Duration(remaining / rate);
		}

		internal static string Duration(double seconds)
		{
			// Seconds are rounded up, raised to at least 1, and capped below TimeSpan's maximum so
			// FromSeconds cannot overflow. Only the two largest units are shown: 3725 s gives "1 ч
			// 2 мин" and drops the 5 seconds.
			TimeSpan value = TimeSpan.FromSeconds(Math.Min(TimeSpan.MaxValue.TotalSeconds - 1d, Math.Max(1d, Math.Ceiling(seconds))));
			if (value.Days > 0)
				return Part(value.Days, " дн") + (value.Hours > 0 ? " " + Part(value.Hours, " ч") : "");
			if (value.Hours > 0)
				return Part(value.Hours, " ч") + (value.Minutes > 0 ? " " + Part(value.Minutes, " мин") : "");
			if (value.Minutes > 0)
				return Part(value.Minutes, " мин") + (value.Seconds > 0 ? " " + Part(value.Seconds, " сек") : "");
			return Part(value.Seconds, " сек");
		}

		private static string Part(int value, string unit)
		{
			return value.ToString(CultureInfo.InvariantCulture) + Locale.T(unit);
		}
	}

	/// <summary>
	/// State lives under a directory named from the manifest's identity, so each distinct manifest
	/// gets its own baseline and receipts.
	/// </summary>
	internal sealed class DownloadJournal
	{
		private readonly string directory;
		private readonly UpdateManifest manifest;

		internal DownloadJournal(UpdateManifest manifest)
		{
			this.manifest = manifest;
			string payload = JsonStore.Serialize(new {
				manifest.SchemaVersion,
				manifest.Version,
				manifest.GeneratedUtc,
				manifest.Files,
				manifest.IgnoredDirectories,
				manifest.PreserveIni,
				manifest.DeletedFiles,
				manifest.Source
			});
			// ExcludedExtensions belongs in the identity, but only once it
			// actually matters. A manifest that excludes nothing then keeps
			// exactly the identity it received before the field existed, so
			// its pending journals — and the baseline needed to finish them —
			// survive the very first update to ship the field unchanged.
			if (manifest.ExcludedExtensions != null && manifest.ExcludedExtensions.Count > 0)
				payload += "|ExcludedExtensions=" + JsonStore.Serialize(manifest.ExcludedExtensions);
			// The first 32 characters of the SHA-256 text of the serialized fields form the
			// directory suffix.
			string identity = HashUtil.ComputeSha256(Encoding.UTF8.GetBytes(payload)).Substring(0, 32);
			directory = Updater.SafePath(AppPaths.RootDirectory, AppPaths.WorkDirectoryName + "/downloads/state-" + identity);
		}

		/// <summary>
		/// A stored baseline is used only if it parses, validates and has the same Source. Read,
		/// parse and validation failures of the three caught kinds fall back to the installed
		/// manifest, and the result is null when neither matches the source.
		/// </summary>
		internal UpdateManifest Baseline()
		{
			string path = Updater.SafePath(directory, "baseline.json");
			try
			{
				if (File.Exists(path))
				{
					UpdateManifest stored = JsonStore.Deserialize<UpdateManifest>(File.ReadAllText(path));
					ManifestValidator.Validate(stored);
					if (stored.Source == manifest.Source)
						return stored;
				}
			}
			catch (IOException) { }
			catch (ArgumentException) { }
			catch (InvalidOperationException) { }
			UpdateManifest installed = ManifestValidator.TryLoadInstalled();
			return installed != null && installed.Source == manifest.Source ? installed : null;
		}

		/// <summary>
		/// Each file's receipt is named from a hash of its path, so arbitrary paths map to flat
		/// file names inside the state directory.
		/// </summary>
		private string Receipt(UpdateFileRecord file)
		{
			return Updater.SafePath(directory, HashUtil.ComputeSha256(Encoding.UTF8.GetBytes(file.Path)).Substring(0, 32) + ".done");
		}

		internal bool Completed(UpdateFileRecord file)
		{
			return File.Exists(Receipt(file));
		}

		/// <summary>
		/// A one-byte marker written atomically records that the file finished. Failures are logged
		/// and rethrown so the caller does not treat the file as done.
		/// </summary>
		internal void Commit(UpdateFileRecord file)
		{
			string path = Receipt(file);
			try { Storage.WriteAtomic(path, new byte[] { 1 }); }
			catch (Exception exc) { UpdateService.LogUpdateFailure("commit-receipt", path, exc); throw; }
		}

		/// <summary>
		/// The baseline is a deep copy made by a serialization round trip, minus every file about
		/// to change, so it lists only the files that will still be valid if the download stops
		/// partway.
		/// </summary>
		internal void Begin(List<UpdateFileRecord> changed)
		{
			HashSet<string> pending = new HashSet<string>(changed.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
			UpdateManifest baseline = JsonStore.Deserialize<UpdateManifest>(JsonStore.Serialize(manifest));
			// An unfinished distribution is represented by its file records, not by its version.
			// Using an empty baseline version removes the false "baseline newer than desired" state.
			baseline.Version = "";
			baseline.Files = manifest.Files.Where(f => !pending.Contains(f.Path)).ToList();
			// Receipts for changed files are removed before the baseline is saved, so a receipt
			// left by an earlier attempt cannot mark a file as done in this one.
			foreach (UpdateFileRecord file in changed)
			{
				string receipt = Receipt(file);
				try
				{
					if (File.Exists(receipt))
						File.Delete(receipt);
				}
				catch (Exception exc) { UpdateService.LogUpdateFailure("reset-receipt", receipt, exc); throw; }
			}
			string baselinePath = Updater.SafePath(directory, "baseline.json");
			try { JsonStore.SaveAtomic(baselinePath, baseline); }
			catch (Exception exc) { UpdateService.LogUpdateFailure("begin-download", baselinePath, exc); throw; }
		}

		/// <summary>
		/// Only the baseline is deleted; receipt files stay in the directory.
		/// </summary>
		internal void Complete()
		{
			string baseline = Updater.SafePath(directory, "baseline.json");
			try { File.Delete(baseline); }
			catch (Exception exc) { UpdateService.LogUpdateFailure("complete-journal", baseline, exc); throw; }
		}
	}

	/// <summary>
	/// Converges the number of concurrent transfers around the highest observed
	/// download throughput.
	/// </summary>
	internal sealed class DownloadLimit
	{
		/// <summary>
		/// Candidate concurrency levels in ascending order; level indexes this array and best holds
		/// the last accepted index.
		/// </summary>
		private readonly int[] levels;
		private int level;
		private int best;
		private int samples;
		private int cooldown;
		private double sum;
		private double baseline;
		private bool trial;

		internal int Limit { get { return levels[level]; } }

		/// <summary>
		/// Processing mode starts at level 1. Otherwise it starts at 4, or at the largest level
		/// when maximum is below 4: maximum 3 gives levels {1,2} and a start at 2.
		/// </summary>
		internal DownloadLimit(int maximum = 32, bool processing = false)
		{
			int[] supported = processing
				? new[] { 1, 2, 4 }
				: new[] { 1, 2, 4, 8, 16, 24, 32 };
			levels = supported.Where(n => n <= maximum).ToArray();
			if (levels.Length == 0)
				levels = new[] { 1 };
			if (!processing)
				level = Array.IndexOf(levels, Math.Min(4, levels.Last()));
		}

		internal void Sample(double bytesPerSecond, bool demand, bool overloaded = false)
		{
			// Connection failures and socket-pool exhaustion are stronger evidence than a throughput
			// sample. Back off immediately instead of accepting a higher per-second rate that was
			// produced by the overload itself.
			if (overloaded)
			{
				// Overload steps down one level, makes that level the accepted one, and ignores
				// the next 5 samples.
				level = Math.Max(0, level - 1);
				best = level;
				Reset();
				cooldown = 5;
				return;
			}
			// Without demand or throughput the partial average is discarded, but the trial state
			// is kept.
			if (!demand || bytesPerSecond <= 0d)
			{
				samples = 0;
				sum = 0d;
				return;
			}
			if (cooldown > 0)
			{
				cooldown--;
				return;
			}
			sum += bytesPerSecond;
			// Two samples are averaged before any decision is made.
			if (++samples < 2)
				return;

			double measured = sum / samples;
			samples = 0;
			sum = 0d;
			// A trial level must beat the previous level's rate by 5%: with a baseline of 10 MB/s,
			// 10.4 MB/s fails and reverts to best.
			if (trial && measured < baseline * 1.05)
			{
				level = best;
				Reset();
				cooldown = 5;
				return;
			}

			// Otherwise the current level is accepted and the next level up is tried.
			best = level;
			baseline = measured;
			if (level < levels.Length - 1)
			{
				level++;
				trial = true;
			}
		}

		private void Reset()
		{
			trial = false;
			samples = 0;
			sum = 0d;
			baseline = 0d;
		}
	}

	/// <summary>
	/// A cancellation-aware gate for active transfers. Acquiring a slot is a
	/// state transition, not a spin: abandoning the wait removes its completion
	/// source from the queue, so a cancelled wait cannot later steal a slot or
	/// trigger a deferred continuation.
	/// </summary>
	internal sealed class TransferSlots
	{
		private readonly object gate = new object();
		private readonly DownloadLimit limit = new DownloadLimit();
		private long bytes;
		private long previousBytes;
		private int active;
		private int waiting;
		private bool saturated;
		/// <summary>
		/// Completed by every Wake and then replaced; waiters await it and then recheck capacity.
		/// Asynchronous continuations keep waiter code from running inline while Wake holds the
		/// lock.
		/// </summary>
		private TaskCompletionSource<bool> changed = Signal();

		internal long Bytes { get { return Interlocked.Read(ref bytes); } }
		internal int Limit { get { lock (gate) return limit.Limit; } }

		private static TaskCompletionSource<bool> Signal()
		{
			return new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
		}

		internal void Received(long count)
		{
			Interlocked.Add(ref bytes, count);
		}

		internal void Congested()
		{
			lock (gate)
			{
				limit.Sample(0d, false, true);
				Wake();
			}
		}

		internal async Task<IDisposable> EnterAsync(CancellationToken token)
		{
			// waiting is counted as demand by Sample even when no slot is free.
			lock (gate) { waiting++; }
			try
			{
				while (true)
				{
					// The cancellation source and its callback are allocated
					// per wait loop, so a signal left over from an earlier wait
					// is never shared with the next one.
					Task progress;
					TaskCompletionSource<bool> cancelled;
					CancellationTokenRegistration registration;
					token.ThrowIfCancellationRequested();
					lock (gate)
					{
						if (active < limit.Limit)
						{
							active++;
							// saturated stays set until the next Sample, so a brief moment at full
							// capacity still counts as demand.
							saturated = saturated || active == limit.Limit;
							return new Lease(this);
						}
						// The signal is captured under the lock, so a Wake that happens before the
						// await still completes this task.
						progress = changed.Task;
					}
					cancelled = Signal();
					registration = token.Register(() => cancelled.TrySetCanceled());
					try
					{
						Task completed = await Task.WhenAny(progress, cancelled.Task).ConfigureAwait(false);
						// Awaiting the finished task rethrows the cancellation when the token won;
						// otherwise the loop rechecks capacity.
						await completed.ConfigureAwait(false);
					}
					finally
					{
						registration.Dispose();
					}
				}
			}
			finally
			{
				lock (gate) { waiting--; }
			}
		}

		/// <summary>
		/// seconds is the interval since the previous call; demand is true if the slots filled
		/// during that interval or a caller is waiting.
		/// </summary>
		internal void Sample(double seconds)
		{
			long total;
			lock (gate)
			{
				total = Bytes;
				limit.Sample((total - previousBytes) / seconds, saturated || waiting > 0, false);
				previousBytes = total;
				// saturated is recomputed against the possibly changed limit, and Wake lets
				// waiters test the new limit.
				saturated = active >= limit.Limit;
				Wake();
			}
		}

		/// <summary>
		/// Always called under gate, so swapping and completing the source is atomic with respect
		/// to waiters capturing it.
		/// </summary>
		private void Wake()
		{
			// Replace the source before completing it.
			TaskCompletionSource<bool> previous = changed;
			changed = Signal();
			previous.TrySetResult(true);
		}

		private void Release()
		{
			lock (gate)
			{
				active--;
				Wake();
			}
		}

		private sealed class Lease : IDisposable
		{
			private TransferSlots owner;

			internal Lease(TransferSlots owner) { this.owner = owner; }

			public void Dispose()
			{
				// The exchange makes Dispose release the slot at most once, even if it is called
				// twice.
				TransferSlots released = Interlocked.Exchange(ref owner, null);
				if (released != null)
					released.Release();
			}
		}
	}

	/// <summary>Reads the system busy fraction.</summary>
	internal sealed class CpuLoad
	{
		private long previousIdle;
		private long previousTotal;

		[DllImport("kernel32.dll")]
		private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

		/// <summary>
		/// Priming the previous totals makes the first caller's Sample measure from construction
		/// onward.
		/// </summary>
		internal CpuLoad()
		{
			Sample();
		}

		internal double Sample()
		{
			long idle, kernel, user;
			// If the system call fails, or the system has none, the method returns 0.8.
			try
			{
				if (!GetSystemTimes(out idle, out kernel, out user))
					return 0.8;
			}
			catch (EntryPointNotFoundException) { return 0.8; }
			// Kernel time includes idle time, so busy = 1 - idle/(kernel+user): kernel 800, user
			// 200 and idle 600 give 0.4.
			long total = kernel + user;
			long elapsed = total - previousTotal;
			long quiet = idle - previousIdle;
			previousTotal = total;
			previousIdle = idle;
			// A zero or negative elapsed total returns 0; other results are clamped to [0,1].
			return elapsed <= 0 ? 0d : Math.Max(0d, Math.Min(1d, 1d - (double)quiet / elapsed));
		}
	}
}
