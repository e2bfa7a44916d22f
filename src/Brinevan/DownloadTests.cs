/*
 * Drives the updater's receiving, download, resume, installation and diagnostic code against an
 * in-memory HTTP handler, so no network is used and each package range that is served gets logged.
 * Fixture holds the fake release, the payload bytes and the bytes each client file should end
 * with. Handler answers release, manifest and ranged payload requests from it, and wraps each body
 * in FragmentStream, which throttles reads and reports them to the fixture's hooks. Create builds
 * either a raw byte-addressed schema 3 package or a ZIP schema 2 package, together with its
 * manifest. Scenarios set the static AppPaths.ClientRoot and GameDirectory before they build
 * services, so they must run one after another, as Run does.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using AlveBex;
namespace Brinevan
{
 internal static class DownloadTests
 {
  /// <summary>
  /// One served payload range as Handler saw it. Length is the inclusive end minus the start plus
  /// one, so bytes 30000 through 139999 are logged with Length 110000. Tests filter these entries
  /// by Start or Length to tell which file or chunk was fetched.
  /// </summary>
  internal sealed class Request{internal string Name;internal long Start,Length;}
  /// <summary>
  /// Holds what a scenario and its Handler share. Requests and the active-request counters are read
  /// and updated under a lock on Requests, because concurrent downloads reach the handler from
  /// several threads.
  /// </summary>
  internal sealed class Fixture
  {
   /// <summary>
   /// Release is serialized again for every api.github.com request, and Manifest for every
   /// manifest.json request, so editing either after Create changes what the next service reads.
   /// Expected maps client-relative paths to their final bytes.
   /// </summary>
   internal UpdateManifest Manifest;internal GitHubRelease Release=new GitHubRelease();
   internal Dictionary<string,byte[]> Payloads=new Dictionary<string,byte[]>();internal Dictionary<string,byte[]> Expected=new Dictionary<string,byte[]>();
   /// <summary>
   /// Read is called after each FragmentStream read with the number of bytes returned. ReadDelay
   /// gives the delay per read in milliseconds for a request; -1 makes Task.Delay wait until the
   /// token is cancelled. WrongRange answers ranged requests with 200 and no Content-Range.
   /// BusyResponses is the number of 429 replies still to serve. PeakRequests is the largest number
   /// of response bodies open at once.
   /// </summary>
   internal List<Request> Requests=new List<Request>();internal Action<Request,int> Read;internal Func<Request,int> ReadDelay;internal bool WrongRange;internal int BusyResponses,ActiveRequests,PeakRequests;
   /// <summary>
   /// Each call builds a new client over a new Handler bound to this fixture. Services that take
   /// this method group as their client factory therefore stay inside the process.
   /// </summary>
   internal GitHubReleaseClient Client(){return new GitHubReleaseClient(new Handler(this),false);}
   internal UpdateService Service(Action<UpdateProgressInfo> progress=null){return new UpdateService(null,progress,Client,null);}
   /// <summary>
   /// Registers a payload under its asset name and publishes it in the release. The URL uses a host
   /// under the reserved .invalid domain. Handler trims the path to get the name back as the
   /// Payloads key, so ".../pack-data.bin" looks up "pack-data.bin".
   /// </summary>
   internal GitHubAsset Asset(string name,byte[] bytes,long id)
   {
    Payloads[name]=bytes;
    var asset=new GitHubAsset{id=id,name=name,size=bytes.Length,browser_download_url="https://fixture.invalid/"+name};
    Release.assets.Add(asset);return asset;
   }
  }
  private sealed class Handler:HttpMessageHandler
  {
   private readonly Fixture fixture;
   internal Handler(Fixture fixture){this.fixture=fixture;}
   /// <summary>
   /// Routes each request. Any api.github.com host gets the serialized release, and a manifest.json
   /// path gets the serialized Manifest, so the empty manifest payload from Create is never served.
   /// Every other path is a package download answered from Payloads.
   /// </summary>
   protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken token)
   {
    token.ThrowIfCancellationRequested();
    if(request.RequestUri.Host=="api.github.com")return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK){Content=new StringContent(JsonStore.Serialize(fixture.Release))});
    var name=request.RequestUri.AbsolutePath.Trim('/');
    if(name=="manifest.json")return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK){Content=new StringContent(JsonStore.Serialize(fixture.Manifest))});
    // An unknown asset name throws here, so a scenario that registers no payloads fails on any
    // attempt to download a package.
    var bytes=fixture.Payloads[name];var range=request.Headers.Range;
    // Busy replies are returned before the range is parsed or logged, so Requests counts only
    // ranges whose bytes were actually served. Each 429 reply carries a one-second Retry-After.
    if(fixture.BusyResponses>0)
    {
     fixture.BusyResponses--;
     return Task.FromResult(new HttpResponseMessage((HttpStatusCode)429){Headers={RetryAfter=new RetryConditionHeaderValue(TimeSpan.FromSeconds(1))}});
    }
    // Assumes a single range with both bounds. With no Range header the whole payload is served,
    // from 0 to Length-1. With "bytes=30000-139999" the start is 30000, the end 139999 and the
    // logged Length 110000.
    long start=range!=null?range.Ranges.Single().From.Value:0;
    long end=range!=null?range.Ranges.Single().To.Value:bytes.Length-1;
    var log=new Request{Name=name,Start=start,Length=end-start+1};
    lock(fixture.Requests)fixture.Requests.Add(log);
    // A ranged request normally gets 206 Partial Content. With WrongRange it gets 200 while still
    // carrying only the requested slice, which the client must reject rather than treat as a whole
    // package.
    var response=new HttpResponseMessage(range==null||fixture.WrongRange?HttpStatusCode.OK:HttpStatusCode.PartialContent);
    // The counter rises here and falls in the stream's close callback, so PeakRequests measures
    // bodies that are open at the same time rather than requests started.
    lock(fixture.Requests){fixture.ActiveRequests++;fixture.PeakRequests=Math.Max(fixture.PeakRequests,fixture.ActiveRequests);}
    // The body reads directly from a slice of the payload array. The read hook receives this
    // request's log entry, so a test can act on one file's transfer alone. The delay defaults to 1
    // ms per read.
    response.Content=new StreamContent(new FragmentStream(bytes,(int)start,(int)log.Length,n=>{if(fixture.Read!=null)fixture.Read(log,n);},
     fixture.ReadDelay==null?1:fixture.ReadDelay(log),()=>{lock(fixture.Requests)fixture.ActiveRequests--;}));
    response.Content.Headers.ContentLength=log.Length;
    // Content-Range reports the total payload length, for example bytes 30000-139999/1040012 for
    // the raw package. It is left out with WrongRange, which matches the 200 status above.
    if(range!=null&&!fixture.WrongRange)response.Content.Headers.ContentRange=new ContentRangeHeaderValue(start,end,bytes.Length);
    return Task.FromResult(response);
   }
  }
  /// <summary>
  /// Serves a fixed slice through the async read path, in steps of at most 64 KiB with a delay
  /// before each step, and signals the fixture once when disposed. Only ReadAsync is overridden, so
  /// synchronous Read calls are neither delayed nor reported.
  /// </summary>
  private sealed class FragmentStream:MemoryStream
  {
   private readonly Action<int> read;private readonly int delay;private readonly Action closed;private int disposed;
   /// <summary>
   /// The base constructor makes a read-only view of the slice. Position 0 is payload byte offset,
   /// and reads stop after count bytes.
   /// </summary>
   internal FragmentStream(byte[] bytes,int offset,int count,Action<int> read,int delay,Action closed):base(bytes,offset,count,false){this.read=read;this.delay=delay;this.closed=closed;}
   protected override void Dispose(bool disposing)
   {
    // Interlocked.Exchange lets only the first disposing call run the close callback. The
    // fixture's active count therefore drops once, even when the response and its reader both
    // dispose the stream.
    if(disposing&&Interlocked.Exchange(ref disposed,1)==0)closed();
    base.Dispose(disposing);
   }
   public override async Task<int> ReadAsync(byte[] buffer,int offset,int count,CancellationToken token)
   {
    token.ThrowIfCancellationRequested();
    // With a delay of -1 this waits until the token is cancelled and then throws, which lets a
    // test hold one transfer open for as long as it needs.
    await Task.Delay(delay,token).ConfigureAwait(false);
    // Capping each read at 65536 bytes makes the read hook fire in small steps. A threshold such
    // as 262144 bytes then cancels partway through a 900000-byte entry.
    var n=Read(buffer,offset,Math.Min(count,65536));read(n);return n;
   }
  }
  /// <summary>
  /// Builds a four-file fixture. raw=true gives schema 3 with byte ranges in pack-data.bin;
  /// raw=false gives schema 2 with entries in pack-data.zip. Manifest.Files follows the enumeration
  /// of Expected, which later scenarios index as 0 system/a.bin, 1 textures/b.utx, 2
  /// system/options.ini and 3 system/empty.bin.
  /// </summary>
  internal static Fixture Create(bool raw=false)
  {
   var fixture=new Fixture{Manifest=new UpdateManifest{SchemaVersion=raw?3:2,Version="fixture-v1",Source="sample-owner/upd/client-latest|system"}};
   // A fixed seed keeps the random file contents, and so their hashes, the same on every run.
   var rng=new Random(817);
   string[] files={"system/a.bin","textures/b.utx","system/options.ini","system/empty.bin"};
   // The sizes are empty.bin 0, options.ini 12, a.bin 140000 and b.utx 900000. Random bytes barely
   // compress, so b.utx stays near 900000 bytes even in the ZIP and is the only transfer above
   // 800000 bytes, which Run uses to single it out.
   foreach(var input in files){var b=new byte[input.EndsWith("empty.bin")?0:input.EndsWith("options.ini")?12:input.Contains("a.bin")?140000:900000];rng.NextBytes(b);fixture.Expected[input]=b;}
   using(var payload=new MemoryStream())
   {
    if(raw)
    {
     foreach(var item in fixture.Expected)
     {
      var record=new UpdateFileRecord{Path=item.Key,Size=item.Value.Length,Sha256=HashUtil.ComputeSha256(item.Value)};
      // Chunks are laid out back to back in enumeration order: a.bin at offset 0, b.utx at 140000
      // and options.ini at 1040000, for a package of 1040012 bytes. An empty file gets a record
      // but no chunk, so installing it needs no request.
      if(item.Value.Length>0)record.Chunks.Add(new UpdateChunkRecord{Bundle="pack-data.bin",Offset=payload.Position,Size=item.Value.Length});
      payload.Write(item.Value,0,item.Value.Length);fixture.Manifest.Files.Add(record);
     }
    }
    else using(var zip=new ZipArchive(payload,ZipArchiveMode.Create,true,System.Text.Encoding.UTF8))
    {
     foreach(var item in fixture.Expected)
     {
      var record=new UpdateFileRecord{Path=item.Key,Size=item.Value.Length,Sha256=HashUtil.ComputeSha256(item.Value)};
      if(item.Value.Length>0)
      {
       // Entries live under "files/" plus the client path. The chunk records the entry name and
       // the uncompressed size but no offset, since the ZIP reader finds the data through the
       // central directory.
       var entry="files/"+item.Key;
       using(var stream=zip.CreateEntry(entry,CompressionLevel.Optimal).Open())stream.Write(item.Value,0,item.Value.Length);
       record.Chunks.Add(new UpdateChunkRecord{Bundle="pack-data.zip",Entry=entry,Size=item.Value.Length});
      }
      fixture.Manifest.Files.Add(record);
     }
     // An entry of 3 MiB that no record names makes the archive about 4.2 MB. Run can then show
     // that a ZIP update fetches under a third of it, about 1.04 MB of needed entries plus the
     // directory.
     var unrequested=new byte[3*1024*1024];rng.NextBytes(unrequested);
     using(var stream=zip.CreateEntry("files/not-requested.bin",CompressionLevel.Optimal).Open())stream.Write(unrequested,0,unrequested.Length);
    }
    // This runs after the archive's using block has ended, so the captured bytes include the
    // central directory and the end record.
    fixture.Asset(raw?"pack-data.bin":"pack-data.zip",payload.ToArray(),1001);
   }
   // Registered only so the release lists a manifest asset. Handler answers manifest.json with the
   // serialized Manifest, not with these empty bytes.
   fixture.Asset("manifest.json",new byte[0],1002);
   return fixture;
  }
  /// <summary>
  /// Runs only the two receiving suites, in a new directory beside the report file. Its assert
  /// throws on the first failing check, so a written report holds only passes, then the count line
  /// and the fixture location.
  /// </summary>
  internal static void RunReceivingStandalone(string output)
  {
   output=Path.GetFullPath(output);
   var root=Path.Combine(Path.GetDirectoryName(output),"r-"+Guid.NewGuid().ToString("N").Substring(0,8));
   Directory.CreateDirectory(root);
   var report=new List<string>();
   ReceivingDelta(root,(ok,name)=>{if(!ok)throw new Exception("RECEIVE PLAN FAIL: "+name);report.Add("PASS: "+name);});
   ReceivingExclusions(root,(ok,name)=>{if(!ok)throw new Exception("RECEIVE POLICY FAIL: "+name);report.Add("PASS: "+name);});
   File.WriteAllLines(output,report.Concat(new[]{"ALL "+report.Count+" RECEIVE PLAN CHECKS PASSED","Fixtures: "+root}));
  }
  /// <summary>
  /// Entry point for the child process that ExclusiveUpdate starts with --download-lock-probe. It
  /// returns 0 when the lock could be taken and released. It returns 13 when taking the lock failed
  /// with an IOException wrapping a sharing violation. Any other failure propagates.
  /// </summary>
  internal static int ProbeUpdateLock(string root)
  {
   // Uses the root as the parent passed it, upper-cased in ExclusiveUpdate, and creates the work
   // directory before trying to take the lock.
   AppPaths.ClientRoot=Path.GetFullPath(root);AppPaths.EnsureWorkDirectory();
   try{using(UpdateService.AcquireUpdateLock())return 0;}
   catch(IOException exception)
   {
    if(exception.InnerException is IOException && UpdateService.IsSharingViolation((IOException)exception.InnerException))return 13;
    throw;
   }
  }
  /// <summary>
  /// Checks how published exclusions, INI protection and the voice-file rules limit both
  /// installation and deletion. The global client root and game directory are swapped for the run
  /// and restored in finally.
  /// </summary>
  internal static void ReceivingExclusions(string folder,Action<bool,string> assert)
  {
   var oldClient=AppPaths.ClientRoot;var oldGame=AppPaths.GameDirectory;var root=Path.Combine(folder,"receive-exclusions");Directory.CreateDirectory(root);AppPaths.ClientRoot=root;AppPaths.GameDirectory="fixture-system";
   try
   {
    // The Source suffix after the bar is set to the same game directory name assigned to
    // AppPaths.GameDirectory above.
    var fixture=Create(true);var manifest=fixture.Manifest;manifest.Source="sample-owner/upd/client-latest|fixture-system";
    // Only a.bin's record is kept. Every delivered path below is a copy of it, sharing its chunk
    // and hash, so an installed missing.INI ends up holding a.bin's bytes.
    manifest.Files=manifest.Files.Take(1).ToList();
    manifest.IgnoredDirectories=new List<string>{ "Screenshots","fixture-system/private" };
    // Deliberately given in unnormalized forms, a wildcard in upper case and a bare extension.
    // Validate is expected to turn them into ".LOG" and ".tmp".
    manifest.ExcludedExtensions=new List<string>{ "*.LOG","tmp" };
    // The delivered paths mix an existing INI, a missing INI, voice-module INIs, a file under an
    // ignored directory, a screenshot, and files with excluded extensions.
    string[] delivered={"system/options.ini","system/missing.INI","system/l2voice_user.ini","system/l2voice_ui.ini","system/L2VOICE_UI_123.INI","system/private/settings.dat","Screenshots/nested/image.png","system/trace.LOG","system/missing.tmp"};
    // The serialize and deserialize round trip makes an independent copy, so changing Path does
    // not rename the original record.
    foreach(var path in delivered){var record=JsonStore.Deserialize<UpdateFileRecord>(JsonStore.Serialize(manifest.Files[0]));record.Path=path;manifest.Files.Add(record);}
    // Player files written before the update with recognizable text, so later checks can prove
    // that none was overwritten or deleted.
    string[] personal={"system/options.ini","system/l2voice_user.ini","system/private/settings.dat","system/trace.LOG","system/obsolete.ini","system/deleted.LOG","system/private/obsolete.dat","Screenshots/old.png","system/old/l2voice_ui.ini","system/old/l2voice_ui_456.ini"};
    foreach(var path in personal){var local=Updater.SafePath(root,AppPaths.LocalGamePath(path));Directory.CreateDirectory(Path.GetDirectoryName(local));File.WriteAllText(local,"personal "+path);}
    // The last six personal paths, from obsolete.ini onward, are published as deleted. The check
    // below expects none of them to be chosen for deletion.
    manifest.DeletedFiles.AddRange(personal.Skip(4));
    ManifestValidator.Validate(manifest);
    assert(manifest.ExcludedExtensions.SequenceEqual(new[]{ ".LOG",".tmp" }),"manifest extension exclusions are normalized and retained for receiving");
    var progress=new List<UpdateProgressInfo>();var service=fixture.Service(progress.Add);
    // The expected candidates are a.bin and the missing INI. The existing options.ini is
    // protected, voice files are skipped even when absent, and the ignored directories and
    // excluded extensions drop the rest. Full repair must return the same two, and the two calls
    // together leave four progress entries.
    assert(service.FindChangedFiles(manifest,CancellationToken.None,false).Select(file=>file.Path).SequenceEqual(new[]{ "system/a.bin","system/missing.INI" })&&
     service.FindChangedFiles(manifest,CancellationToken.None,true).Select(file=>file.Path).SequenceEqual(new[]{ "system/a.bin","system/missing.INI" })&&progress.Count==4&&
     service.FindObsoleteFiles(manifest).Count==0,"normal update and full repair restore missing INI but skip existing INI, voice files, extensions and excluded directories before hashing or deletion");
    // Both candidates share a.bin's chunk at offset 0, so the first logged request starts at 0 and
    // two files are reported as updated.
    var update=service.UpdateAsync(new UpdaterConfig(),CancellationToken.None,false).GetAwaiter().GetResult();
    assert(update.UpdatedFiles==2&&fixture.Requests.Count>=1&&fixture.Requests[0].Start==0&&personal.All(path=>File.ReadAllText(Updater.SafePath(root,AppPaths.LocalGamePath(path)))=="personal "+path)&&
     delivered.Except(personal).Where(path=>path!="system/missing.INI").All(path=>!File.Exists(Updater.SafePath(root,AppPaths.LocalGamePath(path)))) &&
     File.ReadAllBytes(Updater.SafePath(root,AppPaths.LocalGamePath("system/missing.INI"))).SequenceEqual(fixture.Expected["system/a.bin"]),"receiving installs the allowed file and missing INI default while preserving existing and excluded personal files");
    // Absent files that the exclusions skip must not leave the client reported as outdated after
    // this update.
    assert(service.CheckAvailability(manifest,CancellationToken.None)==UpdateAvailability.Current,"absent excluded files do not keep the successfully updated client outdated");
    // The published PreserveIni flag is legacy input. The current policy still covers protected INI and network
    // voice-module settings even for an old manifest (or a removed flag) and never touches player files.
    var legacy=JsonStore.Deserialize<UpdateManifest>(JsonStore.Serialize(manifest));legacy.PreserveIni=false;legacy.ExcludedExtensions=null;legacy.IgnoredDirectories=null;legacy.Files=legacy.Files.Where(file=>ClientFilePolicy.IsPersonalVoiceFile(file.Path)).ToList();
    legacy.DeletedFiles=new List<string>{ "system/old/l2voice_ui.ini","system/old/l2voice_ui_456.ini" };
    ManifestValidator.Validate(legacy);
    assert(service.FindChangedFiles(legacy,CancellationToken.None,true).Count==0&&service.FindObsoleteFiles(legacy).Count==0&&service.CheckAvailability(legacy,CancellationToken.None)!=UpdateAvailability.Outdated,"legacy manifests cannot deliver or delete personal voice files even with INI protection disabled");
    // Applies the transaction directly with an empty hash map, skipping planning, to show that the
    // same rules hold where files are actually written and deleted.
    UpdateService.ApplyTransaction(root,AppPaths.InstalledManifestPath,legacy,legacy.Files,legacy.DeletedFiles,new Dictionary<string,string>(),Path.Combine(root,"unused-rollback"));
    assert(!File.Exists(Updater.SafePath(root,AppPaths.LocalGamePath("system/l2voice_ui.ini")))&&!File.Exists(Updater.SafePath(root,AppPaths.LocalGamePath("system/L2VOICE_UI_123.INI")))&&
     File.ReadAllText(Updater.SafePath(root,AppPaths.LocalGamePath("system/l2voice_user.ini")))=="personal system/l2voice_user.ini"&&
     File.ReadAllText(Updater.SafePath(root,AppPaths.LocalGamePath("system/old/l2voice_ui.ini")))=="personal system/old/l2voice_ui.ini"&&
     File.ReadAllText(Updater.SafePath(root,AppPaths.LocalGamePath("system/old/l2voice_ui_456.ini")))=="personal system/old/l2voice_ui_456.ini","legacy transaction path also skips missing voice installs and preserves existing voice files from deletion");
    // The per-process rule needs "l2voice_ui_" followed by digits and an .ini extension, and it
    // ignores case. A DLL, a non-numeric suffix or an empty suffix does not count as a voice file.
    assert(ClientFilePolicy.IsPersonalVoiceFile("system/L2VOICE_UI_123.INI")&&!ClientFilePolicy.IsPersonalVoiceFile("system/l2voice_ui_123.dll")&&
     !ClientFilePolicy.IsPersonalVoiceFile("system/l2voice_ui_Options.ini")&&!ClientFilePolicy.IsPersonalVoiceFile("system/l2voice_ui_.ini")&&!ClientFilePolicy.IsPersonalVoiceFile("system/Options.ini"),"per-process voice exclusions require an INI with a numeric suffix and do not capture unrelated options or DLL files");
    // A copy with every exclusion and deletion removed, keeping only two records that were
    // excluded before. missing.tmp is absent on disk, and private/settings.dat holds personal
    // text.
    var listsRemoved=JsonStore.Deserialize<UpdateManifest>(JsonStore.Serialize(manifest));listsRemoved.ExcludedExtensions.Clear();listsRemoved.IgnoredDirectories.Clear();listsRemoved.PreserveIni=false;listsRemoved.DeletedFiles.Clear();
    listsRemoved.Files=manifest.Files.Where(file=>file.Path=="system/missing.tmp" || file.Path=="system/private/settings.dat").ToList();
    // The installed baseline is the excluded manifest, whose hashes for these records are
    // identical, and a receipt is committed for missing.tmp. The check expects both records to be
    // found anyway, so neither the baseline hash nor the receipt may hide a record once its
    // exclusion is lifted.
    JsonStore.SaveAtomic(AppPaths.InstalledManifestPath,manifest);new DownloadJournal(listsRemoved).Commit(listsRemoved.Files[0]);
    assert(service.FindChangedFiles(listsRemoved,CancellationToken.None,false).Count==2&&service.CheckAvailability(listsRemoved,CancellationToken.None)==UpdateAvailability.Outdated,"lifting extension and directory exclusions rechecks formerly excluded records despite unchanged baseline hashes or completed receipts");
    // The receipt is bound to the publication's excluded extensions as well as its path and SHA recipe.
    var allDownloaded=JsonStore.Deserialize<UpdateManifest>(JsonStore.Serialize(manifest));allDownloaded.ExcludedExtensions.Clear();
    var withDatExtension=JsonStore.Deserialize<UpdateManifest>(JsonStore.Serialize(manifest));withDatExtension.ExcludedExtensions.Add(".dat");
    // The same file record under two manifests that differ only in excluded extensions must give
    // different receipt paths. A receipt written under one exclusion set is then not honored under
    // another.
    assert(PlanningReceipt(new DownloadJournal(allDownloaded),manifest.Files[0])!=PlanningReceipt(new DownloadJournal(withDatExtension),manifest.Files[0]),"download receipts use a separate identity when published extension exclusions change");
   }
   finally{AppPaths.ClientRoot=oldClient;AppPaths.GameDirectory=oldGame;}
  }
  /// <summary>
  /// Checks that planning skips unchanged files without opening their receipts or client paths,
  /// that full repair and a missing baseline make every file be hashed, and that cancellation and
  /// resume keep committed receipts. No package is downloaded.
  /// </summary>
  internal static void ReceivingDelta(string folder,Action<bool,string> assert)
  {
   var oldClient=AppPaths.ClientRoot;var oldGame=AppPaths.GameDirectory;
   var root=Path.GetFullPath(Path.Combine(folder,"receive-"+Guid.NewGuid().ToString("N").Substring(0,8)));Directory.CreateDirectory(root);AppPaths.ClientRoot=root;AppPaths.GameDirectory="fixture-system";
   try
   {
    // Five byte-addressed files: two unchanged and three changed.
    var manifest=new UpdateManifest{SchemaVersion=3,Version="receive-new",Source="fixture/receive|fixture-system",PreserveIni=false};
    string[] names={"unchanged-first.bin","unchanged-second.bin","changed-first.bin","changed-second.bin","changed-third.bin"};
    var localFiles=new List<string>();Directory.CreateDirectory(Path.Combine(root,AppPaths.GameDirectory));
    for(var index=0;index<names.Length;index++)
    {
     // Each record expects 32 bytes of value 20+index at offset index*32. For example, index 3
     // expects bytes of 23 at offset 96.
     manifest.Files.Add(PlanningRecord("system/"+names[index],(byte)(20+index),index));
     var destination=Path.Combine(root,AppPaths.GameDirectory,names[index]);localFiles.Add(destination);
     // Files 0 and 1 get their expected bytes, 20 and 21. Files 2 to 4 get bytes 4, 5 and 6, which
     // differ from the published 22, 23 and 24.
     File.WriteAllBytes(destination,PlanningBytes((byte)(index<2?20+index:2+index)));
    }
    // Force three changed candidates without provoking any mapped client-path probe yet.
    var baseline=JsonStore.Deserialize<UpdateManifest>(JsonStore.Serialize(manifest));baseline.Version="receive-old";
    // The baseline records the old local bytes for files 2 to 4, so their published hashes differ
    // from the baseline and they become candidates. Files 0 and 1 match the baseline and can be
    // skipped without being read.
    for(var index=2;index<names.Length;index++)baseline.Files[index].Sha256=HashUtil.ComputeSha256(PlanningBytes((byte)(2+index)));
    AppPaths.EnsureWorkDirectory();JsonStore.SaveAtomic(AppPaths.InstalledManifestPath,baseline);

    var fixture=new Fixture{Manifest=manifest};var progress=new List<UpdateProgressInfo>();var service=fixture.Service(progress.Add);
    var journal=new DownloadJournal(manifest);
    var goodReceipt=PlanningReceipt(journal,manifest.Files[0]);
    // The planning assertions below prove the update path does not open these links while classifying the unfinished receipts.
    var junctionRoot=Path.Combine(root,"junction-target");Directory.CreateDirectory(junctionRoot);
    // Creates the receipt's parent directory so a junction can take the receipt's own path, and
    // deletes client file 1 so a junction can take its place.
    Directory.CreateDirectory(Path.GetDirectoryName(goodReceipt));File.Delete(localFiles[1]);
    List<UpdateFileRecord> changed;
    try
    {
     // Junctions at an unchanged receipt and at an unchanged client file make any probe of them
     // throw. Planning passes only if it never touches them.
     // The junctions are made with cmd.exe mklink, so they exist on Windows only.
     if(Environment.OSVersion.Platform==PlatformID.Win32NT)
     {
     // Both junctions point at a directory, so any attempt to read either one as a file fails.
     CreatePlanningJunction(root,goodReceipt,junctionRoot);
     CreatePlanningJunction(root,localFiles[1],junctionRoot);
     // These independent probes pin the test's premise while retaining safe paths for every later planning assertion.
     bool receiptProbeRejected=false,clientPathProbeRejected=false;
     // Confirms the setup works: a direct receipt lookup and path resolution through a junction
     // both throw IOException. Without that, the planning checks below would prove nothing.
     try{journal.Completed(manifest.Files[0]);}catch(IOException){receiptProbeRejected=true;}
     try{PathSafety.ResolveUnderRoot(root,manifest.Files[1].Path);}catch(IOException){clientPathProbeRejected=true;}
     assert(receiptProbeRejected&&clientPathProbeRejected,"poison fixtures reject direct receipt and mapped client-path probes");
     }
     // An exclusive lock on client file 0 makes any read of it fail, so the planning calls below
     // pass only if they never open an unchanged file.
     using(var protectLocalState=new FileStream(localFiles[0],FileMode.Open,FileAccess.ReadWrite,FileShare.None))
     {
      changed=service.FindChangedFiles(manifest,CancellationToken.None,false);
      assert(changed.Select(file=>file.Path).SequenceEqual(manifest.Files.Skip(2).Select(file=>file.Path)),"regular receiving plans only the three changed files without probing unchanged receipts or client paths");
      assert(service.CheckAvailability(manifest,CancellationToken.None)==UpdateAvailability.Outdated,"availability skips unchanged receipt and mapped-path poison before finding the changed publication");
     }
     // Progress reports only the three candidates, numbered 1 to 3 of 3 with a file detail for
     // each, and ends at 100 percent.
     assert(progress.Count==3 && progress.Select(p=>p.DetailText).SequenceEqual(changed.Select(f=>Locale.T("Файл: ")+f.Path))&&
      progress.Select(p=>p.StatusText).SequenceEqual(Enumerable.Range(1,3).Select(i=>Locale.T("Проверка изменённых файлов: ")+i+Locale.T(" из ")+3))&&
      progress.Last().Percentage==100,"normal receiving progress counts 1 of 3 through 3 of 3 and excludes unchanged files");
     // A publication made of only the two unchanged files. Its journal has its own receipt
     // location, which gets its own junction.
     var unchangedOnly=JsonStore.Deserialize<UpdateManifest>(JsonStore.Serialize(manifest));unchangedOnly.Files=unchangedOnly.Files.Take(2).ToList();
     var unchangedReceipt=PlanningReceipt(new DownloadJournal(unchangedOnly),unchangedOnly.Files[0]);
     Directory.CreateDirectory(Path.GetDirectoryName(unchangedReceipt));
     try
     {
      if(Environment.OSVersion.Platform==PlatformID.Win32NT)
      CreatePlanningJunction(root,unchangedReceipt,junctionRoot);
      assert(service.CheckAvailability(unchangedOnly,CancellationToken.None)==UpdateAvailability.Current,"an unchanged publication is current without probing any unchanged receipt or mapped client path");
     }finally{RemovePlanningJunction(root,unchangedReceipt);}
    }finally{RemovePlanningJunction(root,goodReceipt);RemovePlanningJunction(root,localFiles[1]);}

    // The junctions are gone. Client file 1 gets its expected bytes, and client file 0 gets wrong
    // bytes of the same size (99 instead of 20). A receipt is then committed for file 0, so only
    // hashing can find the damage.
    File.WriteAllBytes(localFiles[1],PlanningBytes(21));
    File.WriteAllBytes(localFiles[0],PlanningBytes(99));
    journal.Commit(manifest.Files[0]);
    progress.Clear();
    // The full repair ignores the unchanged baseline slots and every receipt, so it checks all five files.
    var repaired=service.FindChangedFiles(manifest,CancellationToken.None,true);
    // Full repair hashes all five files. File 0, now corrupt, and files 2 to 4, still old, give
    // four results, and progress runs to 5 of 5.
    assert(repaired.Count==4 && repaired.Any(file=>file.Path==manifest.Files[0].Path) &&
     progress.Count==5 && progress.Last().StatusText==Locale.T("Полная проверка: ")+5+Locale.T(" из ")+5,"full repair checks all five files and catches unchanged same-size corruption despite a completed receipt");

    // Without a baseline every publication byte is checked exactly once, regardless of completed receipts.
    File.Delete(goodReceipt);File.Delete(AppPaths.InstalledManifestPath);
    progress.Clear();
    var withoutBaseline=service.FindChangedFiles(manifest,CancellationToken.None,false);
    // Four results again. The receipt and the baseline are deleted, so file 0's corrupt bytes and
    // files 2 to 4 are found by hashing, and progress uses the wording for building a local
    // version.
    assert(withoutBaseline.Count==4 && withoutBaseline.Any(file=>file.Path==manifest.Files[0].Path) &&
     progress.Count==5 && progress.Last().StatusText==Locale.T("Создание локальной версии: ")+5+Locale.T(" из ")+5,"receiving without a baseline checks all five files instead of trusting published hashes");

    // Restores file 0 and the baseline, begins a journal for the three changed files, then gives
    // file 2 its expected bytes and commits it. Files 3 and 4 are left unfinished.
    File.WriteAllBytes(localFiles[0],PlanningBytes(20));JsonStore.SaveAtomic(AppPaths.InstalledManifestPath,baseline);
    journal.Begin(changed);
    var completedFile=manifest.Files[2];
    File.WriteAllBytes(localFiles[2],PlanningBytes(22));journal.Commit(completedFile);
    var completedReceipt=PlanningReceipt(journal,completedFile);
    // A snapshot of the receipt, so the checks below can show that neither cancellation nor Begin
    // rewrote it.
    var receiptBytes=File.ReadAllBytes(completedReceipt);
    var precancelled=new CancellationTokenSource();
    try
    {
     // The token is cancelled before planning starts, so FindChangedFiles must throw
     // OperationCanceledException without touching the committed receipt.
     precancelled.Cancel();bool cancelled=false;
     try{service.FindChangedFiles(manifest,precancelled.Token,false);}catch(OperationCanceledException){cancelled=true;}
     assert(cancelled && journal.Completed(completedFile) && File.ReadAllBytes(completedReceipt).SequenceEqual(receiptBytes),"cancelling receiving leaves an already committed file receipt intact");
    }finally{precancelled.Dispose();}

    progress.Clear();
    // Only files 3 and 4 are planned now. File 2 is skipped by its receipt, and files 0 and 1 by
    // the baseline, so progress has two entries.
    var resumed=service.FindChangedFiles(manifest,CancellationToken.None,false);
    journal.Begin(resumed);
    assert(resumed.Select(file=>file.Path).SequenceEqual(manifest.Files.Skip(3).Select(file=>file.Path)) && progress.Count==2 && journal.Completed(completedFile) &&
     File.ReadAllBytes(completedReceipt).SequenceEqual(receiptBytes),"resume plans only the two unfinished files and Begin preserves the completed receipt");
    ReceivingIniPolicy(root,assert);
    // This fixture has no payloads, so any package request would already have thrown. The count
    // confirms that nothing reached the download path.
    assert(fixture.Requests.Count==0,"receiving fixtures perform planning and journal operations without downloading packages or installing files");
   }finally{AppPaths.ClientRoot=oldClient;AppPaths.GameDirectory=oldGame;}
  }
  // PreserveIni policy: preserve an existing player file, still install a missing default,
  // do not count or hash the existing protected bytes, and allow an old receipt to be superseded.
  private static void ReceivingIniPolicy(string root,Action<bool,string> assert)
  {
   // The INI record publishes bytes of 7 at offset 0. The baseline is an identical copy, so the
   // record is unchanged against the baseline.
   var manifest=new UpdateManifest{SchemaVersion=3,Version="ini-policy-new",Source="fixture/ini-policy|fixture-system",PreserveIni=true};
   manifest.Files.Add(PlanningRecord("system/options.ini",7,0));
   var baseline=JsonStore.Deserialize<UpdateManifest>(JsonStore.Serialize(manifest));baseline.Version="ini-policy-old";
   JsonStore.SaveAtomic(AppPaths.InstalledManifestPath,baseline);
   var destination=Path.Combine(root,AppPaths.GameDirectory,"options.ini");
   // Local bytes of 8 differ from the published 7, as a player-edited INI would.
   File.WriteAllBytes(destination,PlanningBytes(8));
   var progress=new List<UpdateProgressInfo>();var service=new Fixture{Manifest=manifest}.Service(progress.Add);
   // With a changed published hash, the file would be a candidate if its bytes were hashed. A
   // count of zero below therefore shows the existing INI was skipped unread, and the exclusive
   // lock makes any read fail as well.
   manifest.Files[0].Sha256=HashUtil.ComputeSha256(PlanningBytes(9));   // would be corrupt if read
   using(var locked=new FileStream(destination,FileMode.Open,FileAccess.ReadWrite,FileShare.None))
    assert(service.FindChangedFiles(manifest,CancellationToken.None,false).Count==0&&progress.Count==0&&service.CheckAvailability(manifest,CancellationToken.None)==UpdateAvailability.Current,
     "existing protected INI is excluded from receiving candidates and their progress without being read");

   // With the INI gone it becomes a candidate in both normal receiving and full repair, and
   // availability reports Outdated.
   File.Delete(destination);
   assert(service.FindChangedFiles(manifest,CancellationToken.None,false).Count==1&&service.FindChangedFiles(manifest,CancellationToken.None,true).Count==1&&
    service.CheckAvailability(manifest,CancellationToken.None)==UpdateAvailability.Outdated,"missing INI bypasses unchanged baseline hashes during normal receiving, repair and availability");

   // Restore a personalized/corrupted INI together with its original unchanged baseline hash. Disabling INI
   // preservation is a legacy manifest shape, so no file option remains to reopen and replace this locked player file.
   File.WriteAllBytes(destination,PlanningBytes(8));
   // The published hash goes back to the baseline's and INI protection is turned off. The locked
   // file must still be skipped in both modes without being hashed.
   manifest.Files[0].Sha256=baseline.Files[0].Sha256;manifest.PreserveIni=false;progress.Clear();
   using(var locked=new FileStream(destination,FileMode.Open,FileAccess.ReadWrite,FileShare.None))
    assert(service.FindChangedFiles(manifest,CancellationToken.None,false).Count==0
     && service.FindChangedFiles(manifest,CancellationToken.None,true).Count==0
     && progress.Count==0 && service.CheckAvailability(manifest,CancellationToken.None)==UpdateAvailability.Current,
     "legacy PreserveIni=false preserves a locked personalized INI during update and full repair without hashing");
   // A downloaded default for the INI, kept next to the client files.
   var expectedBytes=File.ReadAllBytes(destination);var incoming=Path.Combine(root,"incoming-options.ini");
   File.WriteAllBytes(incoming,PlanningBytes(7));
   // InstallMissingIni refuses when the destination exists. It returns false, leaves the existing
   // bytes in place and keeps the incoming file.
   assert(!UpdateService.InstallMissingIni(incoming,destination)&&File.ReadAllBytes(destination).SequenceEqual(expectedBytes)&&File.Exists(incoming),
    "INI created after planning is preserved at installation instead of being replaced");
   File.Delete(destination);
   // A receipt is committed while the INI is absent. Planning must still list the file, so a
   // receipt cannot hide a missing INI.
   new DownloadJournal(manifest).Commit(manifest.Files[0]);
   assert(service.FindChangedFiles(manifest,CancellationToken.None,false).Count==1&&service.CheckAvailability(manifest,CancellationToken.None)==UpdateAvailability.Outdated,
    "an old completed receipt cannot hide a missing INI default");
   // With the destination absent, InstallMissingIni returns true and the destination receives the
   // incoming bytes of 7.
   assert(UpdateService.InstallMissingIni(incoming,destination)&&File.ReadAllBytes(destination).SequenceEqual(PlanningBytes(7)),
    "missing INI default is moved into place without replacing an existing destination");
  }
  /// <summary>
  /// 32 bytes of one value, so each planning file's content and hash follow from that value alone.
  /// </summary>
  private static byte[] PlanningBytes(byte value){return Enumerable.Repeat(value,32).ToArray();}
  /// <summary>
  /// One 32-byte chunk in a shared bundle at offset index*32, with the hash of 32 bytes of the
  /// given value.
  /// </summary>
  private static UpdateFileRecord PlanningRecord(string path,byte value,int index)
  {
   return new UpdateFileRecord{Path=path,Size=32,Sha256=HashUtil.ComputeSha256(PlanningBytes(value)),Chunks=new List<UpdateChunkRecord>{new UpdateChunkRecord{Bundle="pack-planning.bin",Offset=index*32L,Size=32}}};
  }
  /// <summary>
  /// Calls DownloadJournal's non-public instance method Receipt through reflection to get a file's
  /// receipt path. If that method is renamed, GetMethod returns null and the call throws
  /// NullReferenceException.
  /// </summary>
  private static string PlanningReceipt(DownloadJournal journal,UpdateFileRecord file)
  {
   return (string)typeof(DownloadJournal).GetMethod("Receipt",BindingFlags.NonPublic|BindingFlags.Instance).Invoke(journal,new object[]{file});
  }
  private static void CreatePlanningJunction(string root,string path,string target)
  {
   PlanningOwnedPath(root,path);PlanningOwnedPath(root,target);
   // /d skips AutoRun commands and /c runs mklink /J once. The paths are quoted in case they
   // contain spaces, and both were checked to lie under root first.
   var info=new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"cmd.exe"),"/d /c mklink /J \""+path+"\" \""+target+"\"")
   {UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
   // Output is read in full before waiting. A nonzero exit throws with the captured output, so a
   // failed setup stops the scenario instead of running the checks with no junctions.
   using(var process=System.Diagnostics.Process.Start(info)){var stdout=process.StandardOutput.ReadToEnd();var stderr=process.StandardError.ReadToEnd();process.WaitForExit();
    if(process.ExitCode!=0)throw new IOException("Owned receiving-fixture junction setup failed: "+stdout+stderr);}
  }
  private static void RemovePlanningJunction(string root,string path)
  {
   PlanningOwnedPath(root,path);
   // A missing path is ignored, so the cleanup in finally also works when no junction was made, as
   // on non-Windows systems.
   if(Directory.Exists(path))
   {
    // Refuses to delete an ordinary directory. A non-recursive Directory.Delete on a reparse point
    // removes the link and leaves the target's contents.
    if((File.GetAttributes(path)&FileAttributes.ReparsePoint)==0)throw new IOException("Receiving fixture cleanup requires a junction: "+path);
    Directory.Delete(path,false);
   }
  }
  private static void PlanningOwnedPath(string root,string path)
  {
   // The trailing separator keeps a sibling such as "root2" from matching "root", and the
   // comparison ignores case. With root C:\t\r, C:\t\r\a is accepted and C:\t\r2\a throws.
   var normalizedRoot=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
   if(!Path.GetFullPath(path).StartsWith(normalizedRoot,StringComparison.OrdinalIgnoreCase))throw new IOException("Receiving fixture path is outside its owned directory.");
  }
  /// <summary>
  /// The main sequence runs estimates and exclusions first, then an end-to-end ZIP scenario in a
  /// client with long paths, then the focused scenarios, each of which sets its own ClientRoot.
  /// ClientRoot is cleared at the end.
  /// </summary>
  internal static void Run(string folder,Action<bool,string> assert)
  {
   EstimateTests(assert);
   ReceivingExclusions(folder,assert);
   var root=Path.Combine(folder,"resumable-client");
   // Pads a shorter root to exactly 230 characters, since Combine adds a separator and
   // 229-root.Length characters. The file below adds 86 more (separator, "textures/", 64
   // characters, "/fixture.utx"), for 316, which is past the classic 260-character limit.
   if(root.Length<230)root=Path.Combine(root,new string('x',229-root.Length));
   Directory.CreateDirectory(root);AppPaths.ClientRoot=root;AppPaths.GameDirectory="system";
   var longFile=Updater.SafePath(root,"textures/"+new string('y',64)+"/fixture.utx");
   // Writes twice so that both atomic creation and atomic replacement happen on a long path.
   Storage.WriteAtomic(longFile,new byte[]{1});Storage.WriteAtomic(longFile,new byte[]{2});
   assert(longFile.Length>260&&File.ReadAllBytes(longFile).SequenceEqual(new byte[]{2}),"long client file supports atomic creation and replacement");
   File.Delete(longFile);
   // First an empty client with no saved manifest is not mysteriously current. The check must not
   // touch releases or package bytes; it simply reports that the first complete update is required.
   var fixture=Create(false);var config=new UpdaterConfig();var identityService=fixture.Service();
   // Requests longer than 800000 bytes are b.utx's compressed entry. A delay of -1 holds that
   // transfer until cancellation, while everything else reads with a 1 ms delay.
   fixture.ReadDelay=r=> r.Length>800000?-1:1;
   // Requests logs only package ranges, so zero means the check read release data and the manifest
   // but no game data.
   assert(identityService.CheckAsync(config,CancellationToken.None).GetAwaiter().GetResult()==UpdateAvailability.Outdated && fixture.Requests.Count==0,"startup check detects an empty client without downloading game data");
   // A player INI placed before the first install. A later check shows it survives.
   Directory.CreateDirectory(Path.Combine(root,"system"));File.WriteAllText(Path.Combine(root,"system/options.ini"),"player settings");
   // Hold back only the large zip part. Stop after the first independently verified file is installed.
   using(var stop=new CancellationTokenSource()){var service=fixture.Service(progress=>{if(File.Exists(Path.Combine(root,"system/a.bin")))stop.Cancel();});
    var cancelled=false;try{service.UpdateAsync(config,stop.Token,false).GetAwaiter().GetResult();}catch(OperationCanceledException){cancelled=true;}
    assert(cancelled && File.ReadAllBytes(Path.Combine(root,"system/a.bin")).SequenceEqual(fixture.Expected["system/a.bin"]),"first verified file is installed immediately and survives cancellation");
    // No manifest may be saved while b.utx is still missing.
    assert(!File.Exists(AppPaths.InstalledManifestPath),"partial install does not claim the complete release is installed");}
   // The large entry now reads 64 KiB every 25 ms instead of hanging, so the next run can be
   // interrupted partway through it.
   fixture.ReadDelay=r=> r.Length>800000?25:1;
   var requested=fixture.Requests.Sum(r=>r.Length);
   // The archive is about 4.2 MB, mostly the unrequested 3 MiB entry. The first run fetched only
   // the directory and the needed entries, well under a third.
   assert(requested<fixture.Payloads["pack-data.zip"].Length/3,"legacy ZIP update downloads only directory and required entry ranges");
   long bytesBeforeResume=0;string part=null;
   // a.bin stays exclusively locked during this run. If the update tried to hash or replace it, an
   // IOException would replace the expected cancellation.
   using(var stop=new CancellationTokenSource())
   using(var locked=new FileStream(Path.Combine(root,"system/a.bin"),FileMode.Open,FileAccess.ReadWrite,FileShare.None))
   {
    // Counts bytes for the large transfer only and cancels once 262144 have arrived. With reads of
    // at most 64 KiB, that takes at least four reads.
    int read=0;fixture.Read=(r,n)=>{if(r.Length>800000 && (read+=n)>=262144)stop.Cancel();};var cancelled=false;
    try{fixture.Service().UpdateAsync(config,stop.Token,false).GetAwaiter().GetResult();}catch(OperationCanceledException){cancelled=true;}
    // Exactly one .part file must remain in the download cache under the client root.
    part=Directory.GetFiles(Updater.SafePath(root,".brinevan-updater/downloads"),"*.part",SearchOption.AllDirectories).Single();
    bytesBeforeResume=new FileInfo(part).Length;
    assert(cancelled && bytesBeforeResume>0 && bytesBeforeResume<900000,"interrupted compressed file keeps its downloaded prefix inside the client folder");
    assert(!File.Exists(Path.Combine(root,"textures/b.utx")),"partial file never replaces the final client file");
   }
   // Resumes with no hooks while a.bin is still locked. Requests is cleared first so that only
   // this run's ranges are counted.
   fixture.Read=null;fixture.Requests.Clear();using(var locked=new FileStream(Path.Combine(root,"system/a.bin"),FileMode.Open,FileAccess.ReadWrite,FileShare.None)){fixture.Service().UpdateAsync(config,CancellationToken.None,false).GetAwaiter().GetResult();}
   // The only request above 600000 bytes is the remainder of b.utx's compressed entry.
   var compressed=fixture.Requests.Single(r=>r.Length>600000);
   // The compressed entry is slightly larger than its 900000 random bytes, so the remaining range
   // must fall between 899000 and 900500 minus the saved prefix. Fetching the whole entry again
   // would break the upper bound.
   assert(compressed.Length<900500-bytesBeforeResume && compressed.Length>899000-bytesBeforeResume,"resume requests only the remaining compressed bytes");
   assert(File.ReadAllBytes(Path.Combine(root,"textures/b.utx")).SequenceEqual(fixture.Expected["textures/b.utx"]) && new FileInfo(Path.Combine(root,"system/empty.bin")).Length==0,"resumed ZIP and empty files pass final SHA-256 and are installed");
   assert(File.ReadAllText(Path.Combine(root,"system/options.ini"))=="player settings","incremental installation preserves the player's INI");
   // A saved manifest with the published version means the install was recorded as complete, and
   // the whole downloads directory must be gone.
   assert(ManifestValidator.TryLoadInstalled().Version==fixture.Manifest.Version && !Directory.Exists(Updater.SafePath(root,".brinevan-updater/downloads")),"complete release is saved and local download cache is cleaned");
   // b.utx is locked exclusively. A Current result with no requests shows that the check compares
   // manifests without hashing client files.
   fixture.Requests.Clear();using(var locked=new FileStream(Path.Combine(root,"textures/b.utx"),FileMode.Open,FileAccess.ReadWrite,FileShare.None))
   assert(fixture.Service().CheckAsync(config,CancellationToken.None).GetAwaiter().GetResult()==UpdateAvailability.Current && fixture.Requests.Count==0,"version check compares saved manifests without opening the client or downloading packages");
   // Hash and required/deleted list changes are outdated; an INI hash change is not a required game update.
   // A pending deletion is also a published obligation even when its file no longer exists.
   var changed=JsonStore.Deserialize<UpdateManifest>(JsonStore.Serialize(fixture.Manifest));changed.Version="v2";changed.Files[0].Sha256=new string('f',64);
   assert(fixture.Service().CheckAvailability(changed,CancellationToken.None)==UpdateAvailability.Outdated,"changed published hash marks the client outdated");
   // Restoring a.bin and changing only the INI's hash (Files[2]) must not report a required
   // update.
   changed.Files[0].Sha256=fixture.Manifest.Files[0].Sha256;changed.Files[2].Sha256=new string('e',64);
   assert(fixture.Service().CheckAvailability(changed,CancellationToken.None)==UpdateAvailability.Current,"a protected INI change does not advertise a required download");
   // A published deletion of a file that exists locally must report Outdated.
   changed.DeletedFiles.Add("system/obsolete.bin");File.WriteAllText(Path.Combine(root,"system/obsolete.bin"),"old");
   assert(fixture.Service().CheckAvailability(changed,CancellationToken.None)==UpdateAvailability.Outdated,"pending published deletion marks the client outdated");
   // Without a saved manifest but with files present, the result is Unknown, unlike the empty
   // client earlier, which reported Outdated.
   File.Delete(AppPaths.InstalledManifestPath);
   assert(fixture.Service().CheckAvailability(fixture.Manifest,CancellationToken.None)==UpdateAvailability.Unknown,"existing client without a baseline is not falsely reported as current or outdated");
   // The focused scenarios follow. Each sets ClientRoot to its own directory under folder before
   // building services.
   RawTests(folder,assert); ExistingClientRepair(folder,assert); DeletedSystemRepair(folder,assert);CacheFailureDiagnostics(folder,assert);
   CorruptFileRecovery(folder,assert);MissingCacheRecovery(folder,assert);InstalledCacheCleanup(folder,assert);FatalCacheCleanup(folder,assert);CorruptCacheCleanup(folder,assert);FileConflictDiagnostics(folder,assert);EarlyFailureDiagnostics(folder,assert);ExclusiveUpdate(folder,assert);
   LockedInstall(folder,assert);
   Zip64Footer(assert);
   FastDownloadTests.Run(folder,assert);
   AppPaths.ClientRoot=null;
  }
  /// <summary>
  /// Full repair over a populated client: a.bin correct, b.utx cut to 9000 bytes, corrupt.utx the
  /// same size as a.bin with one bit flipped, a personal INI and an unmanaged text file.
  /// </summary>
  private static void ExistingClientRepair(string folder,Action<bool,string> assert)
  {
   var fixture=Create(true);var root=Path.Combine(folder,"nonempty-repair");AppPaths.ClientRoot=root;
   Directory.CreateDirectory(Path.Combine(root,"system"));Directory.CreateDirectory(Path.Combine(root,"textures"));
   var originalFile=Path.Combine(root,"system/a.bin");var prefixFile=Path.Combine(root,"textures/b.utx");
   File.WriteAllBytes(originalFile,fixture.Expected["system/a.bin"]);
   File.WriteAllBytes(prefixFile,fixture.Expected["textures/b.utx"].Take(9000).ToArray());
   // The corrupt record copies a.bin's record, so its chunk is also at offset 0 and it expects
   // a.bin's hash.
   var corrupt=JsonStore.Deserialize<UpdateFileRecord>(JsonStore.Serialize(fixture.Manifest.Files[0]));corrupt.Path="textures/corrupt.utx";
   fixture.Manifest.Files.Add(corrupt);
   var badBytes=(byte[])fixture.Expected["system/a.bin"].Clone();badBytes[0]^=1;
   File.WriteAllBytes(Path.Combine(root,"textures/corrupt.utx"),badBytes);  // right size, wrong hash
   File.WriteAllText(Path.Combine(root,"system/options.ini"),"personal INI");
   File.WriteAllText(Path.Combine(root,"notes.txt"),"keep unmanaged file");
   fixture.Service().UpdateAsync(new UpdaterConfig(),CancellationToken.None,true).GetAwaiter().GetResult();
   // Each damaged or missing file must now match its published hash, and the empty file must exist
   // with length 0.
   assert(HashUtil.ComputeSha256(originalFile)==fixture.Manifest.Files[0].Sha256 && HashUtil.ComputeSha256(prefixFile)==fixture.Manifest.Files[1].Sha256 &&
    new FileInfo(Path.Combine(root,"system/empty.bin")).Length==0 && HashUtil.ComputeSha256(Path.Combine(root,"textures/corrupt.utx"))==corrupt.Sha256,
    "repair accepts a nonempty client directory and restores incomplete, missing and same-size corrupted files");
   // The matching first file is skipped. The complete unchanged INI is protected by the published policy too.
   assert(fixture.Requests.Count==2 && fixture.Requests.Any(r=>r.Start==fixture.Manifest.Files[1].Chunks[0].Offset) &&
    fixture.Requests.Any(r=>r.Start==corrupt.Chunks[0].Offset),"repair in an existing client downloads only mismatching files without requesting matching or protected files");
   // The personal INI and the unmanaged file must be unchanged after repair.
   assert(File.ReadAllText(Path.Combine(root,"system/options.ini"))=="personal INI"&&File.ReadAllText(Path.Combine(root,"notes.txt"))=="keep unmanaged file","nonempty client repair preserves personalized INI and unmanaged files");
  }

  /// <summary>
  /// After a full install, deletes the whole system directory while the manifest and receipts stay,
  /// then runs full repair.
  /// </summary>
  private static void DeletedSystemRepair(string folder,Action<bool,string> assert)
  {
   var fixture=Create(true);var root=Path.Combine(folder,"deleted-system-repair");Directory.CreateDirectory(root);AppPaths.ClientRoot=root;
   // INI protection is off, so options.ini is installed on the first run and must be restored
   // after the deletion.
   fixture.Manifest.PreserveIni=false;
   fixture.Service().UpdateAsync(new UpdaterConfig(),CancellationToken.None,false).GetAwaiter().GetResult();
   // The system directory must lie under the test folder before the recursive delete.
   var systemDirectory=Updater.SafePath(root,"system");PlanningOwnedPath(folder,systemDirectory);Directory.Delete(systemDirectory,true);
   File.WriteAllText(Path.Combine(root,"notes.txt"),"keep unmanaged file");
   fixture.Requests.Clear();
   // The previous manifest is still saved and its completed receipts still match, but the client's entire
   // system directory is gone. Full repair must treat the existing client as empty.
   fixture.Service().UpdateAsync(new UpdaterConfig(),CancellationToken.None,true).GetAwaiter().GetResult();
   // Expected is keyed by client path, so this compares all four files, including textures/b.utx,
   // which was never deleted.
   assert(fixture.Expected.All(item=>File.ReadAllBytes(Updater.SafePath(root,item.Key)).SequenceEqual(item.Value)),"full repair recreates a deleted system directory despite an installed manifest and completed receipts");
   // Two requests: a.bin at offset 0 and options.ini at 1040000. empty.bin needs none, and b.utx
   // at 140000 must not be fetched.
   assert(fixture.Requests.Count==2 && fixture.Requests.All(request=>request.Start!=fixture.Manifest.Files[1].Chunks[0].Offset) &&
    File.ReadAllText(Path.Combine(root,"notes.txt"))=="keep unmanaged file","deleted-system repair downloads only missing system files and preserves the nonempty client root");
  }
  /// <summary>
  /// Checks that cache failures write precise diagnostics: a locked staging file during assembly, a
  /// locked primary log and, on Windows, a blocked discard of corrupt cached data. ResumableFiles
  /// is used directly on a raw fixture.
  /// </summary>
  private static void CacheFailureDiagnostics(string folder,Action<bool,string> assert)
  {
   var fixture=Create(true);var root=Path.Combine(folder,"cache-failure-diagnostics");Directory.CreateDirectory(root);AppPaths.ClientRoot=root;var eligible=fixture.Manifest.Files[0];
   using(var client=fixture.Client())
   {
    var files=new ResumableFiles(client,fixture.Release,"diagnostic-fixture");
    // Downloads a.bin's chunk into its cache directory. requestCount records that one request, so
    // later checks can show nothing is fetched again.
    var downloaded=files.DownloadAsync(eligible,n=>{},n=>{},CancellationToken.None,null).GetAwaiter().GetResult();
    var requestCount=fixture.Requests.Count;
    // The staging path that assembly writes before verification. Holding it open exclusively makes
    // assembly fail.
    var final=Updater.SafePath(files.FileDirectory(eligible),"file.download");
    var errorLog=Updater.SafePath(root,".brinevan-updater/update-error.log");

    // A locked zero-byte staging file makes assembly fail with a sharing violation.
    File.WriteAllBytes(final,new byte[0]);
    using(new FileStream(final,FileMode.Open,FileAccess.ReadWrite,FileShare.None))
    {
     bool sharing=false;
     IOException captured=null;
     try{files.AssembleAsync(eligible,downloaded,CancellationToken.None,null,null,null).GetAwaiter().GetResult();}catch(IOException exception){sharing=UpdateService.IsSharingViolation(exception);captured=exception;}
     var firstLog=File.ReadAllText(errorLog);
     // The log must name the phase, the staging path and the sharing-violation HResult 0x80070020.
     assert(sharing&&fixture.Requests.Count==requestCount&&firstLog.Contains("phase=assemble-cache")&&firstLog.Contains(final)&&firstLog.Contains("HResult=0x80070020"),
      "a locked staging file records its exact path, phase and Windows sharing code without redownloading cache");

     // And if this primary log is also unavailable, the owned profile receives the captured original assembly
     // failure in a distinct client-specific log. Recording this case does not change phase or exception identity.
     using(var primaryLog=new FileStream(errorLog,FileMode.Open,FileAccess.ReadWrite,FileShare.None))
     {
      // Logging the captured exception again while the primary log is held exclusively returns the
      // path of a fallback log under the profile directory.
      var fallback=UpdateService.LogUpdateFailure("assemble-cache",final,captured,null,Path.Combine(root,"profile"));
      assert(fallback!=null&&File.ReadAllText(fallback).Contains(captured.ToString()),"an unavailable primary diagnostic log writes the original staging failure to the owned profile fallback");
     }
    }
    // An open handle without delete sharing fails the corrupt piece's cleanup,
    // and that failure must be reported without masking or changing the original integrity exception.
    // Only Windows refuses to delete a file held open without delete sharing.
    if(Environment.OSVersion.Platform==PlatformID.Win32NT)
    {
    // Overwrites the cached part with zeros of the right size so its hash fails. The handle opened
    // with FileShare.Read gives no delete sharing, so removing that part fails.
    var invalidPieceName=downloaded[0].Parts[0];
    File.WriteAllBytes(invalidPieceName,new byte[eligible.Size]);
    using(var pieceHandle=new FileStream(invalidPieceName,FileMode.Open,FileAccess.Read,FileShare.Read))
    {
     // The original hash mapping still reports invalid, and only then does its inner cleanup diagnostic surface.
     bool invalid=false;try{files.AssembleAsync(eligible,downloaded,CancellationToken.None,null,null,null).GetAwaiter().GetResult();}catch(InvalidDataException){invalid=true;}
     // The integrity failure must still be an InvalidDataException, no redownload may start, and
     // the failed removal must be logged under discard-cache.
     assert(invalid&&fixture.Requests.Count==requestCount&&File.ReadAllText(errorLog).Contains("phase=discard-cache"),
      "blocked corrupt-cache cleanup is logged without masking or retrying the original integrity failure");
    }
    }
    // With all handles closed, a.bin's cache is removed so later runs in this folder start without
    // it.
    files.Discard(eligible,false);
   }
  }
  /// <summary>
  /// Checks recovery from bad cached bytes: a corrupt Deflate entry, a truncated raw part,
  /// corruption that persists in the published bytes, and cancellation during the single
  /// redownload.
  /// </summary>
  private static void CorruptFileRecovery(string folder,Action<bool,string> assert)
  {
   var fixture=Create(false);var eligible=fixture.Manifest.Files[0];var other=fixture.Manifest.Files[1];
   var root=Path.Combine(folder,"corrupt-deflate-recovery");Directory.CreateDirectory(root);AppPaths.ClientRoot=root;
   // The Deflate decoder of .NET Framework on Windows reports corrupt data as InvalidDataException;
   // other runtimes may report a plain IOException.
   if(Environment.OSVersion.Platform==PlatformID.Win32NT)
   using(var client=fixture.Client())
   {
    var asset=fixture.Release.assets.Single(item=>item.name==eligible.Chunks[0].Bundle);
    // Reads the archive's central directory remotely, then the entry's local header, to find where
    // its compressed data starts.
    var zip=RemoteZip.LoadAsync(client,asset,CancellationToken.None).GetAwaiter().GetResult();
    var entry=zip.Entries[eligible.Chunks[0].Entry];
    var data=RemoteZip.DataOffsetAsync(client,asset,entry,CancellationToken.None).GetAwaiter().GetResult();
    // A map from bundle and entry name to data offset, compressed length, size and method lets
    // ResumableFiles download only the entry's compressed bytes.
    var locations=new Dictionary<string,Dictionary<string,ZipLocation>>{{asset.name,new Dictionary<string,ZipLocation>{{eligible.Chunks[0].Entry,new ZipLocation{Offset=data,Length=entry.CompressedSize,Size=entry.Size,Method=entry.Method}}}}};
    var files=new ResumableFiles(client,fixture.Release,fixture.Manifest.Source,locations);
    var downloaded=files.DownloadAsync(eligible,n=>{},n=>{},CancellationToken.None,null).GetAwaiter().GetResult();
    // Overwrites the first compressed byte. The decoder check below confirms that the result is
    // rejected as invalid Deflate data, not merely as a wrong hash.
    var part=downloaded[0].Parts[0];var bytes=File.ReadAllBytes(part);bytes[0]=7;File.WriteAllBytes(part,bytes);
    bool deflateRejected=false;
    using(var rawCache=File.OpenRead(part))using(var decoder=new DeflateStream(rawCache,CompressionMode.Decompress))
    {
     try{decoder.Read(new byte[64],0,64);}catch(InvalidDataException){deflateRejected=true;}
    }
    // In the ZIP format, method 8 is Deflate.
    assert(entry.Method==8&&deflateRejected,"the corrupted ZIP fixture fails in the actual Deflate decoder before SHA validation");

    // Leave another file's valid cache in place. The corrupt file still recovers through the ordinary second assembly.
    var otherDirectory=files.FileDirectory(other);Directory.CreateDirectory(otherDirectory);
    var otherPart=Path.Combine(otherDirectory,"0.part");var otherBytes=new byte[]{17,29,41};File.WriteAllBytes(otherPart,otherBytes);
    fixture.Requests.Clear();
    var final=files.AssembleAsync(eligible,downloaded,CancellationToken.None,null,null,null).GetAwaiter().GetResult();
    // One request from the entry's data offset: assembly found the bad cache, redownloaded it once
    // and verified the result before returning.
    assert(HashUtil.ComputeSha256(final)==eligible.Sha256 && fixture.Requests.Count==1 && fixture.Requests[0].Start==data,
     "a malformed Deflate cache is redownloaded once and verified within the same assembly operation");
    assert(File.ReadAllBytes(otherPart).SequenceEqual(otherBytes),"corrupt-file recovery preserves other files' cached parts");
   }

   // A truncated cached part is repaired by one complete redownload.
   fixture=Create(true);eligible=fixture.Manifest.Files[0];
   root=Path.Combine(folder,"truncated-part-recovery");Directory.CreateDirectory(root);AppPaths.ClientRoot=root;
   using(var client=fixture.Client())
   {
    var files=new ResumableFiles(client,fixture.Release,fixture.Manifest.Source);
    var downloaded=files.DownloadAsync(eligible,n=>{},n=>{},CancellationToken.None,null).GetAwaiter().GetResult();
    // Leaves only the first 50 bytes of the part.
    File.WriteAllBytes(downloaded[0].Parts[0],fixture.Expected[eligible.Path].Take(50).ToArray());
    fixture.Requests.Clear();
    var final=files.AssembleAsync(eligible,downloaded,CancellationToken.None,null,null,null).GetAwaiter().GetResult();
    assert(HashUtil.ComputeSha256(final)==eligible.Sha256 && fixture.Requests.Count==1,"a truncated cached part triggers one complete redownload without another update click");
   }

   // A false or persistently corrupt transport has exactly one repair. Final installation is atomic and never replaces
   // an existing client file after both verified assembly attempts fail.
   fixture=Create(true);fixture.Manifest.Files=fixture.Manifest.Files.Take(1).ToList();eligible=fixture.Manifest.Files[0];
   // The fixture keeps only a.bin, and the next line flips the first byte of its published chunk,
   // so every download has the right length but a hash that can never match.
   root=Path.Combine(folder,"permanent-corruption");Directory.CreateDirectory(Path.Combine(root,"system"));AppPaths.ClientRoot=root;
   var existing=Updater.SafePath(root,eligible.Path);File.WriteAllText(existing,"old client");
   fixture.Payloads[eligible.Chunks[0].Bundle][(int)eligible.Chunks[0].Offset]^=1;  // valid container, impossible hash
   bool corrupt=false;
   try{fixture.Service().UpdateAsync(new UpdaterConfig(),CancellationToken.None,false).GetAwaiter().GetResult();}
   catch(InvalidDataException){corrupt=true;}
   using(var client=fixture.Client())
   {
    var files=new ResumableFiles(client,fixture.Release,fixture.Manifest.Source);
    // Two requests, the first download and the one redownload allowed, after which the cache
    // directory must be gone.
    assert(corrupt && fixture.Requests.Count==2 && !Directory.Exists(files.FileDirectory(eligible)),
     "persistently corrupt published bytes stop after two assembly attempts and leave no corrupt cache");
    // The old client file, the missing installed manifest and the absent receipt show that nothing
    // unverified was installed or committed.
    assert(File.ReadAllText(existing)=="old client" && !File.Exists(AppPaths.InstalledManifestPath) && !new DownloadJournal(fixture.Manifest).Completed(eligible),
     "failed recovery never installs or commits an unverified client file");
   }

   // A user can cancel while the single permitted redownload is running. The old client file and saved manifest
   // remain untouched, and receiving checkpoints are not replaced by a completed installation.
   fixture=Create(true);eligible=fixture.Manifest.Files[0];
   root=Path.Combine(folder,"cancel-corrupt-recovery");Directory.CreateDirectory(root);AppPaths.ClientRoot=root;
   using(var client=fixture.Client())
   using(var stop=new CancellationTokenSource())
   {
    var files=new ResumableFiles(client,fixture.Release,fixture.Manifest.Source);
    var downloaded=files.DownloadAsync(eligible,n=>{},n=>{},CancellationToken.None,null).GetAwaiter().GetResult();
    // A zero-filled part of full size fails verification and starts the redownload.
    File.WriteAllBytes(downloaded[0].Parts[0],new byte[eligible.Size]);
    fixture.Requests.Clear();
    var cancelled=false;
    // The progress callback cancels as soon as the redownload reports bytes.
    try{files.AssembleAsync(eligible,downloaded,stop.Token,n=>{if(n>0)stop.Cancel();},null,null).GetAwaiter().GetResult();}
    catch(OperationCanceledException){cancelled=true;}
    assert(cancelled&&fixture.Requests.Count==1&&!File.Exists(Updater.SafePath(root,eligible.Path)),
     "cancellation during corrupt-file redownload stops recovery before installation");
   }
  }

  /// <summary>
  /// A cleanup hook removes a.bin's finished cache at a chosen moment, and the checks count which
  /// ranges are fetched again.
  /// </summary>
  private static void MissingCacheRecovery(string folder,Action<bool,string> assert)
  {
   // The cache is removed after download and before assembly, while the journal, partial cache state and receipts remain.
   foreach(var wholeDirectory in new[]{true,false})
   {
    // The zero-length file is listed first. The hook below uses the deletion of its cache
    // directory as its trigger to remove a.bin's cache.
    var fixture=Create(true);var eligible=fixture.Manifest.Files[0];var empty=fixture.Manifest.Files.Single(file=>file.Size==0);fixture.Manifest.Files=new List<UpdateFileRecord>{empty,eligible};
    // In part mode, a.bin's 140000-byte chunk becomes two 70000-byte chunks at offsets 0 and
    // 70000. Removing only 0.part then leaves 1.part to be reused.
    if(!wholeDirectory)
    {
     // Two halves of the same piece exercise Directory.Exists-but-missing-part as well as whole-directory disappearance.
     var chunk=eligible.Chunks[0];var first=chunk.Size/2;eligible.Chunks=new List<UpdateChunkRecord>{new UpdateChunkRecord{Bundle=chunk.Bundle,Offset=chunk.Offset,Size=first},new UpdateChunkRecord{Bundle=chunk.Bundle,Offset=chunk.Offset+first,Size=chunk.Size-first}};
    }
    var root=Path.Combine(folder,"missing-cache-"+(wholeDirectory?"directory":"part"));Directory.CreateDirectory(root);AppPaths.ClientRoot=root;
    string emptyDirectory;string fileDirectory;
    using(var client=fixture.Client()){var files=new ResumableFiles(client,fixture.Release,fixture.Manifest.Source);emptyDirectory=files.FileDirectory(empty);fileDirectory=files.FileDirectory(eligible);}
    bool removed=false;
    // The fourth argument takes over directory deletion. Every path is checked against the fixture
    // root before anything is removed.
    var service=new UpdateService(null,null,fixture.Client,(path,recursive)=>{
     PlanningOwnedPath(root,path);
     if(string.Equals(path,emptyDirectory,StringComparison.OrdinalIgnoreCase))
     {
      // Open part handles can briefly block the deletion, so the owned fixture retries briefly.
      var wait=System.Diagnostics.Stopwatch.StartNew();
      // Waits up to five seconds for a.bin's parts to reach their full sizes, checking every 5 ms.
      while(!removed && wait.ElapsedMilliseconds<5000)
      {
       var complete=eligible.Chunks.Select((chunk,index)=>new{Chunk=chunk,Part=Updater.SafePath(fileDirectory,index+".part")}).All(item=>
        File.Exists(item.Part)&&new FileInfo(item.Part).Length==item.Chunk.Size);
       if(complete)
       {
        try
        {
         PlanningOwnedPath(root,fileDirectory);
         if(wholeDirectory)Directory.Delete(fileDirectory,true);
         else File.Delete(Updater.SafePath(fileDirectory,"0.part"));
         removed=true;  // exactly one removed cache location per mode
        }
        catch(IOException exception)
        {
         // Only a transient handle/Windows code is retried; an unexpected stable structure remains fatal.
         if(!UpdateService.IsSharingViolation(exception)&&exception.HResult!=unchecked((int)0x80070091))throw;
        }
       }
       if(!removed)Thread.Sleep(5);
      }
      // Fails the scenario when the parts never completed, instead of passing with nothing
      // removed.
      if(!removed)throw new TimeoutException("Owned missing-cache fixture could not remove the completed download before assembly.");
     }
     // After the hook's own work, the requested directory is deleted as usual.
     Directory.Delete(path,recursive);
    });
    var result=service.UpdateAsync(new UpdaterConfig(),CancellationToken.None,false).GetAwaiter().GetResult();
    assert(removed&&result.UpdatedFiles==2&&!result.WasCurrent&&File.ReadAllBytes(Updater.SafePath(root,eligible.Path)).SequenceEqual(fixture.Expected[eligible.Path])&&
     new FileInfo(Updater.SafePath(root,empty.Path)).Length==0&&ManifestValidator.TryLoadInstalled().Version==fixture.Manifest.Version,
     "a "+(wholeDirectory?"cache directory":"cached part")+" removed after download is restored before verified installation");
    // Directory mode gives two requests, both for the full chunk. Part mode gives three: chunk 0
    // twice and chunk 1 once.
    assert(fixture.Requests.Count==(wholeDirectory?2:3)&&fixture.Requests.Count(request=>request.Start==eligible.Chunks[0].Offset&&request.Length==eligible.Chunks[0].Size)==2&&
     (wholeDirectory||fixture.Requests.Count(request=>request.Start==eligible.Chunks[1].Offset&&request.Length==eligible.Chunks[1].Size)==1),
     "cache recovery redownloads only missing ranges once and reuses the surviving downloaded part");
   }

   // Only an ordinary first failure may redownload the missing ranges.
   // A second absence propagates instead of restarting in an unbounded loop.

   var emptyOnly=Create(true);var zero=emptyOnly.Manifest.Files.Single(file=>file.Size==0);
   // Uses the zero-length record, which has no chunks, so recreating its staging data needs no
   // request.
   var emptyRoot=Path.Combine(folder,"missing-empty-cache");Directory.CreateDirectory(emptyRoot);AppPaths.ClientRoot=emptyRoot;
   using(var client=emptyOnly.Client())
   {
    var files=new ResumableFiles(client,emptyOnly.Release,emptyOnly.Manifest.Source);
    var downloaded=files.DownloadAsync(zero,n=>{},n=>{},CancellationToken.None,null).GetAwaiter().GetResult();
    var emptyDirectory=files.FileDirectory(zero);PlanningOwnedPath(emptyRoot,emptyDirectory);Directory.Delete(emptyDirectory,true);
    var staged=files.AssembleAsync(zero,downloaded,CancellationToken.None,null,null,null).GetAwaiter().GetResult();
    assert(new FileInfo(staged).Length==0&&HashUtil.ComputeSha256(staged)==zero.Sha256&&emptyOnly.Requests.Count==0,
     "empty-file assembly recreates a vanished staging directory without a network request");
   }

   var retryFixture=Create(true);var retryFile=retryFixture.Manifest.Files[0];
   var retryRoot=Path.Combine(folder,"repeated-cache-loss");Directory.CreateDirectory(retryRoot);AppPaths.ClientRoot=retryRoot;
   using(var client=retryFixture.Client())
   {
    // Remove the cache once before assembly and again during the recovery download.
    var files=new ResumableFiles(client,retryFixture.Release,retryFixture.Manifest.Source);
    var downloaded=files.DownloadAsync(retryFile,n=>{},n=>{},CancellationToken.None,null).GetAwaiter().GetResult();
    var directory=files.FileDirectory(retryFile);PlanningOwnedPath(retryRoot,directory);Directory.Delete(directory,true);
    bool removedAgain=false;bool notFound=false;
    try
    {
     // The first progress report from the recovery download deletes the directory again. That
     // second loss must surface as DirectoryNotFoundException after two requests in all.
     files.AssembleAsync(retryFile,downloaded,CancellationToken.None,n=>{if(!removedAgain){PlanningOwnedPath(retryRoot,directory);Directory.Delete(directory,true);removedAgain=true;}},null,null).GetAwaiter().GetResult();
    }
    catch(DirectoryNotFoundException){notFound=true;}
    assert(removedAgain&&notFound&&retryFixture.Requests.Count==2,"cache loss during the recovery propagates after one redownload instead of repeating indefinitely");
   }
  }
  private static void InstalledCacheCleanup(string folder,Action<bool,string> assert)
  {
   // Runs the deferred-cleanup scenario once for each Windows error code.
   foreach(var code in new[]{145,32,33})InstalledCacheCleanup(folder,assert,code);
  }
  /// <summary>
  /// Every cleanup in this run throws an IOException with the given code. Each per-file discard
  /// must find its file already committed and installed, and the final cache cleanup must find the
  /// manifest already saved. The update must still succeed and log both phases.
  /// </summary>
  private static void InstalledCacheCleanup(string folder,Action<bool,string> assert,int code)
  {
   var fixture=Create(true);var root=Path.Combine(folder,"installed-cache-cleanup-"+code);Directory.CreateDirectory(root);AppPaths.ClientRoot=root;
   // The HResult is 0x80070000 ORed with the code, so 32 gives 0x80070020 and 145 gives
   // 0x80070091.
   int expected=unchecked((int)0x80070000)|code;string cache=Updater.SafePath(root,".brinevan-updater/downloads");
   fixture.Manifest.PreserveIni=false;  // every required file takes the same verified-atomic install and receipt path
   var journal=new DownloadJournal(fixture.Manifest);Dictionary<string,UpdateFileRecord> records;
   // Maps each file's cache directory back to its record, so the hook can tell which file a
   // discard belongs to.
   using(var client=fixture.Client()){var files=new ResumableFiles(client,fixture.Release,fixture.Manifest.Source);records=fixture.Manifest.Files.ToDictionary(files.FileDirectory,StringComparer.OrdinalIgnoreCase);}
   // Filled by the hook: discards per file, parts whose hash equals the whole file, final
   // cleanups, and whether the ordering checks held.
   int discards=0,realParts=0,completes=0;var committedBeforeDiscard=true;var manifestBeforeComplete=false;
   var cleanupGate=new object();
   var reporter=new List<UpdateProgressInfo>();
   // The hook runs under a lock because cleanups may come from concurrent tasks, and it throws
   // after recording what it saw.
   var service=new UpdateService(null,reporter.Add,fixture.Client,(path,recursive)=>{
    lock(cleanupGate){PlanningOwnedPath(root,path);if(!recursive)throw new IOException("Owned cleanup fixture requires recursive cache cleanup.");
    // Final cleanup of the whole downloads directory records whether the manifest was saved first,
    // then deletes every receipt to model partial cleanup before failing.
    if(string.Equals(path,cache,StringComparison.OrdinalIgnoreCase)){completes++;var installed=ManifestValidator.TryLoadInstalled();manifestBeforeComplete=installed!=null&&installed.Version==fixture.Manifest.Version;
     foreach(var completed in fixture.Manifest.Files){var receipt=PlanningReceipt(journal,completed);PlanningOwnedPath(root,receipt);File.Delete(receipt);}}  // simulate cleanup as the propagating stage
    else{
    // Per-file discard. Each raw record here is one chunk, so a part whose hash equals the file's
    // hash is a real downloaded part, and the three nonempty files give three.
    discards++;var file=records[path];committedBeforeDiscard&=journal.Completed(file)&&HashUtil.ComputeSha256(Updater.SafePath(root,file.Path))==file.Sha256;
    if(file.Size>0&&Directory.GetFiles(path,"*.part").Any(part=>HashUtil.ComputeSha256(part)==file.Sha256))realParts++;}
    throw new IOException("Owned deferred cleanup fixture.",expected);}
   });
   var result=service.UpdateAsync(new UpdaterConfig(),CancellationToken.None,false).GetAwaiter().GetResult();
   // Four discards, one per file, three real parts and one final cleanup.
   assert(discards==fixture.Manifest.Files.Count && realParts==3 && completes==1 && committedBeforeDiscard && manifestBeforeComplete &&
    result.UpdatedFiles==fixture.Manifest.Files.Count && !result.WasCurrent && fixture.Manifest.Files.All(file=>HashUtil.ComputeSha256(Updater.SafePath(root,file.Path))==file.Sha256),
    "Windows "+code+" after real downloaded parts, verified installation and receipts does not cancel the remaining files or final cleanup");
   var installedAfter=ManifestValidator.TryLoadInstalled();
   var errorLog=Updater.SafePath(root,".brinevan-updater/update-error.log");
   assert(installedAfter!=null&&installedAfter.Version==fixture.Manifest.Version&&installedAfter.Files.Count==fixture.Manifest.Files.Count&&
    reporter.Last().StatusText==Locale.T("Клиент актуален")&&reporter.Last().Percentage==100&&
    File.ReadAllText(errorLog).Contains("phase=discard-cache")&&File.ReadAllText(errorLog).Contains("phase=complete-cache")&&
    File.ReadAllText(errorLog).Contains("HResult=0x"+expected.ToString("X8")),"deferred Windows "+code+" cleanup keeps the installed manifest, current completion status and owned diagnostic log");
   // Partial final cleanup can remove some or all receipts after installation. Classification must treat journal absence
   // as usable current content rather than rehashing all installed files and rerunning release cleanup indefinitely.
   assert(fixture.Manifest.Files.All(file=>!journal.Completed(file))&&
    fixture.Service().CheckAvailability(fixture.Manifest,CancellationToken.None)==UpdateAvailability.Current,
    "partial final cleanup that removes receipts still reports the completed installed release as current");
   fixture.Requests.Clear();reporter.Clear();
   // A normal delete hook this time. The run must find the release current, fetch nothing and
   // remove the leftover cache.
   var next=fixture.Service(reporter.Add).UpdateAsync(new UpdaterConfig(),CancellationToken.None,false).GetAwaiter().GetResult();
   assert(next.WasCurrent&&next.UpdatedFiles==0&&fixture.Requests.Count==0&&!Directory.Exists(cache)&&
    fixture.Manifest.Files.All(file=>HashUtil.ComputeSha256(Updater.SafePath(root,file.Path))==file.Sha256)&&
    reporter.Last().StatusText==Locale.T("Клиент актуален"),"the next regular update removes deferred cache without downloading or replacing already installed files");
  }
  /// <summary>
  /// Checks that codes treated as fatal stop the update, at the per-file discard when final is
  /// false and at the final cleanup when it is true.
  /// </summary>
  private static void FatalCacheCleanup(string folder,Action<bool,string> assert)
  {
   // Final cleanup after complete installation and an ordinary installed-file cleanup before replacement are distinct
   // boundaries. A fatal Windows code still stops them; the corresponding normal-cache cleanup test covers deferral.
   foreach(var code in new[]{5,112})
   {
    // The false/true combination independently selects the discard-before-replacement and complete-publication boundaries.
    foreach(var final in new[]{false,true})
    {
     var fixture=Create(true);fixture.Manifest.Files=fixture.Manifest.Files.Take(1).ToList();
     var root=Path.Combine(folder,"fatal-cache-"+code+"-"+(final?"complete":"discard"));Directory.CreateDirectory(root);AppPaths.ClientRoot=root;
     var cache=Updater.SafePath(root,".brinevan-updater/downloads");int expected=unchecked((int)0x80070000)|code;
     // With final false, every deletion throws, so the first discard fails before the manifest is
     // saved. With final true, only the whole-cache deletion throws, after the manifest is saved.
     var service=new UpdateService(null,null,fixture.Client,(path,recursive)=>{PlanningOwnedPath(root,path);if(!final || string.Equals(path,cache,StringComparison.OrdinalIgnoreCase))throw new IOException("Owned cleanup failure.",expected);Directory.Delete(path,recursive);});
     IOException failure=null;
     try{service.UpdateAsync(new UpdaterConfig(),CancellationToken.None,false).GetAwaiter().GetResult();}
     catch(IOException exception){failure=exception;}
     var file=fixture.Manifest.Files[0];
     var errorLog=Updater.SafePath(root,".brinevan-updater/update-error.log");
     // The file is installed either way, and the manifest exists only in the final-cleanup case.
     assert(failure!=null&&failure.HResult==expected&&HashUtil.ComputeSha256(Updater.SafePath(root,file.Path))==file.Sha256&&File.Exists(AppPaths.InstalledManifestPath)==final&&
      File.ReadAllText(errorLog).Contains("phase="+(final?"complete-cache":"discard-cache"))&&File.ReadAllText(errorLog).Contains("HResult=0x"+expected.ToString("X8")),
      "Windows "+code+" during "+(final?"final":"installed-file")+" cache cleanup remains fatal and retains its exact diagnostic code");
    }
   }
  }
  private static void CorruptCacheCleanup(string folder,Action<bool,string> assert)
  {
   foreach(var code in new[]{145,32,33})CorruptCacheCleanup(folder,assert,code);
  }
  /// <summary>
  /// Uses a cleanup that always throws. A direct Discard must pass its error on, while an update
  /// over the same corrupt cache must report the integrity failure and also log the cleanup
  /// failure.
  /// </summary>
  private static void CorruptCacheCleanup(string folder,Action<bool,string> assert,int code)
  {
   // The false hash failure is independent of the delayed-delete code and occurs before installation.
   var fixture=Create(true);fixture.Manifest.Files=fixture.Manifest.Files.Take(1).ToList();
   var root=Path.Combine(folder,"corrupt-cache-cleanup-"+code);Directory.CreateDirectory(Path.Combine(root,"system"));AppPaths.ClientRoot=root;int expected=unchecked((int)0x80070000)|code;
   var file=fixture.Manifest.Files[0];var existingPath=Updater.SafePath(root,file.Path);File.WriteAllText(existingPath,"old client");
   Action<string,bool> failingCleanup=(path,recursive)=>{PlanningOwnedPath(root,path);throw new IOException("Owned corrupt cache fixture.",expected);};
   using(var client=fixture.Client())
   {
    // The failing delete is local under the temporary client. Its later normal update reuses this same cache.
    var files=new ResumableFiles(client,fixture.Release,fixture.Manifest.Source,null,failingCleanup);
    var downloaded=files.DownloadAsync(file,n=>{},n=>{},CancellationToken.None,null).GetAwaiter().GetResult();
    // The cached part has the full size, so the update below will not download it and goes
    // straight to verification.
    var part=downloaded[0].Parts[0];File.WriteAllBytes(part,new byte[file.Size]);  // correct size, false hash
    var propagated=false;
    try{files.Discard(file,false);}  // strict form is unchanged; only nested corrupt-assembly cleanup is best effort
    catch(IOException exception){propagated=exception.HResult==expected;}
    assert(propagated&&File.Exists(part),"Windows "+code+" on uninstalled cache still propagates from strict Discard");
   }
   fixture.Requests.Clear();
   InvalidDataException integrity=null;
   var service=new UpdateService(null,null,fixture.Client,failingCleanup);
   // The update must fail with InvalidDataException, keep the old file, save no manifest and make
   // no requests.
   try{service.UpdateAsync(new UpdaterConfig(),CancellationToken.None,false).GetAwaiter().GetResult();}catch(InvalidDataException exception){integrity=exception;}
   var logPath=Updater.SafePath(root,".brinevan-updater/update-error.log");
   assert(integrity!=null&&File.ReadAllText(existingPath)=="old client"&&!File.Exists(AppPaths.InstalledManifestPath)&&fixture.Requests.Count==0&&
    File.ReadAllText(logPath).Contains("phase=assemble-cache")&&File.ReadAllText(logPath).Contains("phase=discard-cache"),
    "corrupt cached bytes remain an integrity failure and never replace the client when their cleanup also returns Windows "+code);
  }
  /// <summary>
  /// Checks failure snapshots and logs when a verified file cannot replace a target that is a
  /// nonempty directory.
  /// </summary>
  private static void FileConflictDiagnostics(string folder,Action<bool,string> assert)
  {
   var root=Path.Combine(folder,"file-conflict-diagnostics");Directory.CreateDirectory(root);AppPaths.ClientRoot=root;
   var target=Path.Combine(root,"system","blocked.bin");
   var source=Path.Combine(root,"verified.download");
   Directory.CreateDirectory(target);var retained=Path.Combine(target,"retained.bin");
   File.WriteAllBytes(retained,new byte[]{11,23,37});File.WriteAllBytes(source,new byte[]{41,53});
   IOException capture=null;
   // Replacing a directory with a file fails with IOException.
   try{Storage.Replace(source,target);}catch(IOException exception){capture=exception;}
   // A directory's existing children remain intact when the file replacement is rejected,
   // and the source is neither deleted nor overwritten.
   assert(capture!=null && File.ReadAllBytes(retained).SequenceEqual(new byte[]{11,23,37}) && File.ReadAllBytes(source).SequenceEqual(new byte[]{41,53}),
    "a real file versus nonempty-directory installation conflict preserves the source and directory contents");
   // Details captured at failure time hold both paths and their states, the directory's attributes
   // and the source's size of 2 bytes.
   var details=UpdateService.FailureDetails(capture);
   assert(details!=null && details.Path==target && details.Text.Contains("phase=replace-file") && details.Text.Contains("target="+target)
    && details.Text.Contains("source="+source) && details.Text.Contains("targetState=directory") && details.Text.Contains("sourceState=file")
    && details.Text.Contains("attributes=Directory") && details.Text.Contains("size=2"),
    "a replacement failure captures both paths and their file-system states before the exception reaches the caller");
   var outerDetails=details==null?null:details.Text;
   var originalMessage=capture.ToString();var originalHResult=capture.HResult;
   // The log adds the directory's 3-byte child, the original message and HResult, and client
   // context. It is written under the client's work directory, not the profile.
   var logPath=UpdateService.LogUpdateFailure("install",target,capture,source,Path.Combine(root,"profile"));
   var log=File.ReadAllText(logPath);
   assert(logPath==Updater.SafePath(root,".brinevan-updater/update-error.log") &&
    log.Contains("phase=install") && log.Contains(target) && log.Contains("source="+source) && log.Contains("targetState=directory") && log.Contains("targetChild="+retained) &&
    log.Contains("attributes=Directory") && log.Contains("size=3") && log.Contains(originalMessage) && log.Contains("HResult=0x"+originalHResult.ToString("X8")) &&
    // Only Windows reports the failure as a 0x8007xxxx HResult that carries a Win32 code.
    (Environment.OSVersion.Platform!=PlatformID.Win32NT || log.Contains("Win32Error="+(originalHResult&0xFFFF))) && log.Contains("clientRoot=") && log.Contains("gameDirectory=") && log.Contains("version=") && log.Contains("executable="),
    "an installation conflict log contains source, target, directory child, version, client context, Windows code and original stack");
   var profile=Path.Combine(root,"profile");
   // Remove the temporary files, then make the target a different intact file. The outer exception still has the
   // snapshot captured from the inner failure, so both its root-log text and structured details are unchanged.
   File.Delete(source);File.Delete(retained);Directory.Delete(target);File.WriteAllBytes(target,new byte[]{61,73,89});
   // The file system no longer matches the snapshot: the source is gone and the target is now a
   // 3-byte file. Logging an outer exception that wraps the original must reuse the inner
   // snapshot, so FailureDetails returns the same text for both.
   var outer=new IOException("Outer update failure",capture);
   UpdateService.LogUpdateFailure("update",root,outer,null,profile);
   var outerSnapshot=UpdateService.FailureDetails(outer);
   assert(outerSnapshot!=null && outerSnapshot.Path==target && outerSnapshot.Text==outerDetails && UpdateService.FailureDetails(capture).Text==outerDetails,
    "outer root-only logging retrieves the original inner failure snapshot after both paths have changed");

   // Hold the primary diagnostic destination open without delete sharing. The installer-specific
   // client log then provides the complete original failure, not just the translated UI summary.
   using(var locked=new FileStream(logPath,FileMode.Open,FileAccess.ReadWrite,FileShare.None))
   {
    // With the primary log locked, the result is a new update-error-*.log file inside the
    // profile's logs directory.
    var fallback=UpdateService.LogUpdateFailure("install-fallback",target,capture,source,profile);
    assert(fallback!=null && Path.GetDirectoryName(fallback)==Path.Combine(profile,"logs") && Path.GetFileName(fallback).StartsWith("update-error-") &&
     Path.GetFileName(fallback).EndsWith(".log") && File.ReadAllText(fallback).Contains("phase=install-fallback") &&
     File.ReadAllText(fallback).Contains(originalMessage),
     "a locked primary diagnostic log returns the actual client-specific log written inside the owned profile");
    // If that second destination is unavailable too, the exact first structured snapshot still survives.
    using(var lockedFallback=new FileStream(fallback,FileMode.Open,FileAccess.ReadWrite,FileShare.None))
    {
     var secondMessage="Installation failed while both diagnostic logs are locked";
     // A new exception with the same HResult. Logging it must return null while both logs are
     // locked, yet record a snapshot of the current state for it and leave the first exception's
     // snapshot unchanged.
     var secondCapture=new IOException(secondMessage,originalHResult);
     var secondText=secondCapture.ToString();
     var missing=UpdateService.LogUpdateFailure("install-unavailable",target,secondCapture,source,profile);
     var duplicateSnapshot=UpdateService.FailureDetails(secondCapture);
     assert(missing==null && secondCapture.HResult==originalHResult && secondCapture.ToString()==secondText && duplicateSnapshot!=null &&
      duplicateSnapshot.Path==target && duplicateSnapshot.Text.Contains("phase=install-unavailable") &&
      duplicateSnapshot.Text.Contains("target="+target) && duplicateSnapshot.Text.Contains("source="+source) &&
      duplicateSnapshot.Text.Contains("targetState=file") && duplicateSnapshot.Text.Contains("sourceState=missing") &&
      duplicateSnapshot.Text.Contains("attributes=") && duplicateSnapshot.Text.Contains("size=3") &&
      capture.HResult==originalHResult && capture.ToString()==originalMessage && UpdateService.FailureDetails(capture).Text==outerDetails,
      "two unavailable diagnostic destinations preserve the first snapshot and original error before either log can be written");
    }
   }
  }
  /// <summary>
  /// A fixture with no assets and no manifest is expected to make reading the release fail with
  /// InvalidDataException before any package request. The log must carry the phase, the exception
  /// type and message, and the ReadReleaseAsync frame.
  /// </summary>
  private static void EarlyFailureDiagnostics(string folder,Action<bool,string> assert)
  {
   var root=Path.Combine(folder,"early-failure-diagnostics");Directory.CreateDirectory(root);AppPaths.ClientRoot=root;
   var fixture=new Fixture();InvalidDataException failure=null;
   try{fixture.Service().UpdateAsync(new UpdaterConfig(),CancellationToken.None,false).GetAwaiter().GetResult();}
   catch(InvalidDataException exception){failure=exception;}
   var log=Updater.SafePath(root,".brinevan-updater/update-error.log");
   assert(failure!=null && File.Exists(log) && File.ReadAllText(log).Contains("phase=read-release") &&
    File.ReadAllText(log).Contains(failure.GetType().FullName+": "+failure.Message) && File.ReadAllText(log).Contains("ReadReleaseAsync") && fixture.Requests.Count==0,
    "an early release failure records the original exception and read-release phase before starting package downloads");
  }
  private static void ExclusiveUpdate(string folder,Action<bool,string> assert)
  {
   var root=Path.Combine(folder,"exclusive-update");Directory.CreateDirectory(root);AppPaths.ClientRoot=root;AppPaths.EnsureWorkDirectory();
   var fixture=Create(true);fixture.Manifest.Files=fixture.Manifest.Files.Take(1).ToList();
   // A saved part that a refused update must not delete.
   var retained=Updater.SafePath(root,".brinevan-updater/downloads/retained.part");Storage.WriteAtomic(retained,new byte[]{11,23});
   using(var owner=UpdateService.AcquireUpdateLock())
   {
    // A lock held across processes, and a path that differs only in case, work on Windows only.
    if(Environment.OSVersion.Platform==PlatformID.Win32NT)
    {
    // A process started from a differently cased path exercises the serialized canonical client directory name.
    var probe=new ProcessStartInfo(Assembly.GetExecutingAssembly().Location,"--download-lock-probe \""+root.ToUpperInvariant()+"\"")
    {UseShellExecute=false,CreateNoWindow=true};
    // On Windows, a child process gets the root in upper case, so the lock must match a path that
    // differs only in case, and ProbeUpdateLock then returns 13. The child is killed after ten
    // seconds so that a hang fails the scenario.
    using(var process=Process.Start(probe)){if(!process.WaitForExit(10000)){process.Kill();throw new TimeoutException("Update lock probe did not exit.");}
     assert(process.ExitCode==13,"the client directory lock rejects a second process using a differently cased path");}
    }
    bool busy=false;
    // The in-process refusal is recognized by its localized message.
    try{fixture.Service().UpdateAsync(new UpdaterConfig(),CancellationToken.None,false).GetAwaiter().GetResult();}
    catch(IOException exception){busy=exception.Message.Contains("уже обновляет другой апдейтер");}
    assert(busy && fixture.Requests.Count==0 && File.ReadAllBytes(retained).SequenceEqual(new byte[]{11,23}),
     "an overlapping client update stops before requests or cache cleanup and preserves saved download parts");
   }
   // With the lock released by the using block, a normal update installs a.bin.
   fixture.Service().UpdateAsync(new UpdaterConfig(),CancellationToken.None,false).GetAwaiter().GetResult();
   assert(HashUtil.ComputeSha256(Path.Combine(root,"system/a.bin"))==fixture.Manifest.Files[0].Sha256,"closing the update owner releases the directory lock for a subsequent update");
  }
  /// <summary>
  /// Checks schema 3 range resume: a server that ignores Range, throughput accounting, resume at
  /// the exact byte, recovery from a corrupt full part, and cache separation by asset id.
  /// </summary>
  private static void RawTests(string folder,Action<bool,string> assert)
  {
   var fixture=Create(true);fixture.Manifest.Files=fixture.Manifest.Files.Take(1).ToList();
   var root=Path.Combine(folder,"resumable-raw");Directory.CreateDirectory(root);AppPaths.ClientRoot=root;
   var eligible=fixture.Manifest.Files[0];var asset=fixture.Release.assets[0];
   using(var client=fixture.Client())
   {
    var files=new ResumableFiles(client,fixture.Release,fixture.Manifest.Source);
    var directory=files.FileDirectory(eligible);Directory.CreateDirectory(directory);
    var part=Path.Combine(directory,"0.part");
    // A 30000-byte prefix of a.bin is saved as the first part.
    File.WriteAllBytes(part,fixture.Expected[eligible.Path].Take(30000).ToArray());
    // With WrongRange the server answers the range request with 200. PrepareAsync must throw
    // InvalidDataException and leave the prefix at 30000 bytes.
    fixture.WrongRange=true;bool rejected=false;
    try{files.PrepareAsync(eligible,n=>{},n=>{},CancellationToken.None,null).GetAwaiter().GetResult();}
    catch(InvalidDataException){rejected=true;}
    assert(rejected && new FileInfo(part).Length==30000,"server ignoring Range cannot overwrite the saved prefix or trigger a full package download");
    fixture.WrongRange=false;fixture.Requests.Clear();
    var logical=0d;
    // The last callback sums bytes counted toward transfer speed. Only the remaining 110000 bytes
    // of a.bin (140000 minus 30000) may be counted.
    files.PrepareAsync(eligible,n=>{},n=>{},CancellationToken.None,d=>logical+=d).GetAwaiter().GetResult();
    assert(Math.Abs(logical-(eligible.Size-30000))<.01,"remaining-time throughput excludes the cached prefix");
    fixture.Service().UpdateAsync(new UpdaterConfig(),CancellationToken.None,false).GetAwaiter().GetResult();
    // One request starting at byte 30000 completes the file.
    assert(fixture.Requests.Single().Start==30000 && File.ReadAllBytes(Path.Combine(root,eligible.Path)).SequenceEqual(fixture.Expected[eligible.Path]),"schema 3 raw range resumes at the exact saved byte");

    // A complete saved raw piece with wrong bytes must be deleted and downloaded once inside the same update.
    // That repair occurs before the final client destination is replaced; failure to assemble is a hard error.
    File.WriteAllText(Path.Combine(root,eligible.Path),"old client");File.Delete(AppPaths.InstalledManifestPath);
    // The client file was reset and the saved manifest removed, so a.bin must be installed again.
    // A zero-filled part of full size looks complete but fails the hash.
    Directory.CreateDirectory(directory);File.WriteAllBytes(part,new byte[eligible.Size]);
    fixture.Requests.Clear();
    fixture.Service().UpdateAsync(new UpdaterConfig(),CancellationToken.None,false).GetAwaiter().GetResult();
    assert(HashUtil.ComputeSha256(Path.Combine(root,eligible.Path))==eligible.Sha256 && !Directory.Exists(directory) && fixture.Requests.Count==1,
     "corrupt cached data is discarded, redownloaded once and installed without another update operation");
    // The cache directory depends on the asset id. Bumping the id must give a different directory,
    // so bytes from a replaced asset are not reused.
    var firstDirectory=files.FileDirectory(eligible);asset.id++;
    assert(firstDirectory!=files.FileDirectory(eligible),"replaced GitHub asset cannot reuse partial bytes from the previous asset");
   }
  }
  /// <summary>
  /// Two files. b.utx is held open during the first update, so its atomic replacement fails after
  /// a.bin is done.
  /// </summary>
  private static void LockedInstall(string folder,Action<bool,string> assert)
  {
   var fixture=Create(true);fixture.Manifest.Files=fixture.Manifest.Files.Take(2).ToList();
   var root=Path.Combine(folder,"locked-incremental");Directory.CreateDirectory(Path.Combine(root,"system"));Directory.CreateDirectory(Path.Combine(root,"textures"));
   AppPaths.ClientRoot=root;var first=Path.Combine(root,"system/a.bin");var second=Path.Combine(root,"textures/b.utx");
   File.WriteAllText(first,"old first");File.WriteAllText(second,"old second");
   bool rejected=false;string message=null;
   // FileShare.Read lets the updater read b.utx but, on Windows, not replace it.
   using(new FileStream(second,FileMode.Open,FileAccess.Read,FileShare.Read))
   {
    try{fixture.Service().UpdateAsync(new UpdaterConfig(),CancellationToken.None,false).GetAwaiter().GetResult();}
    catch(IOException exception){rejected=true;message=exception.Message;}
   }
   // Only Windows refuses File.Replace on a file that is held open.
   if(Environment.OSVersion.Platform==PlatformID.Win32NT)
   {
   // a.bin must be installed, b.utx unchanged and no manifest saved.
   assert(rejected && HashUtil.ComputeSha256(first)==fixture.Manifest.Files[0].Sha256 && File.ReadAllText(second)=="old second" && !File.Exists(AppPaths.InstalledManifestPath),
    "failed atomic replacement preserves that file and retains earlier completed files");
   assert(message!=null && message.Contains("textures/b.utx") && message.Contains("Закройте игру") && message.Contains("Скачанные части сохранены"),
    "a locked destination identifies the client file and explains how to resume safely");
   }
   fixture.Requests.Clear();
   // On retry a.bin is locked exclusively. The update must install b.utx from its saved verified
   // download without touching a.bin or the network.
   using(var stillLocked=new FileStream(first,FileMode.Open,FileAccess.ReadWrite,FileShare.None))
    fixture.Service().UpdateAsync(new UpdaterConfig(),CancellationToken.None,false).GetAwaiter().GetResult();
   assert(fixture.Requests.Count==0 && HashUtil.ComputeSha256(second)==fixture.Manifest.Files[1].Sha256,
    "retry after a locked destination installs the saved verified download without network traffic");
   // Removes the manifest and locks b.utx exclusively so full repair cannot hash it. The error
   // message must name the file and carry the same localized hint.
   File.Delete(AppPaths.InstalledManifestPath);rejected=false;
   using(new FileStream(second,FileMode.Open,FileAccess.ReadWrite,FileShare.None))
   {
    try{fixture.Service().UpdateAsync(new UpdaterConfig(),CancellationToken.None,true).GetAwaiter().GetResult();}
    catch(IOException exception){rejected=exception.Message.Contains("textures/b.utx")&&exception.Message.Contains("Закройте игру");}
   }
   assert(rejected,"full repair reports a readable client-file message when an exclusive lock prevents hashing");
  }
  private static void EstimateTests(Action<bool,string> assert)
  {
   // A file of 100,000,000 bytes and one of 1,000,000 bytes. The argument to Text is a clock value
   // in the same units as Received.
   var estimate=new DownloadEstimate(new UpdateFileRecord[]{new UpdateFileRecord{Path="large",Size=100000000},new UpdateFileRecord{Path="small",Size=1000000}});
   // Progress from cached bytes only: large at 80 percent and small complete. No bytes have
   // arrived yet, so no estimate is shown.
   estimate.FileProgress("large",.80);estimate.FileProgress("small",1);
   assert(estimate.Text(0)=="Оцениваем оставшееся время…","cached files alone cannot fabricate a download-time estimate");
   // One million bytes arrive at time 1 and the large file reaches 81 percent. The remaining 19
   // percent of 100,000,000 is 19,000,000 bytes, which at 1,000,000 per unit takes 19 seconds.
   estimate.Received(1000000,1);estimate.FileProgress("large",.81);
   assert(estimate.Text(1)=="Осталось примерно: 19 сек","remaining time uses remaining bytes rather than the number of files");
   // Do not add the previous 18-second estimate to the current file percentage while no bytes arrive.
   assert(estimate.Text(6)=="Оцениваем оставшееся время…","stalled transfer clears its obsolete time estimate");
   estimate.FileProgress("large",1);
   assert(estimate.Text(7)=="Проверяем и устанавливаем скачанные файлы…","completed download shows verification instead of zero remaining seconds");
   // Durations use the two largest units: 125 gives 2 min 5 sec, 8100 gives 2 h 15 min, and 183600
   // (2×86400 plus 3×3600) gives 2 days 3 hours.
   assert((DownloadEstimate.Duration(21) == "21 сек" && DownloadEstimate.Duration(125) == "2 мин 5 сек" && DownloadEstimate.Duration(8100) == "2 ч 15 мин" && DownloadEstimate.Duration(183600) == "2 дн 3 ч"),"Russian duration covers seconds, minutes, hours and days");
   // The language is global, so it is restored in finally.
   string originalLanguage=Locale.Language;
   try
   {
    Locale.Language="en";
    // The unit keys of strings.en.json start with a space, and Mono's JSON reader trims the spaces
    // around keys, so the English units are found only by the .NET Framework reader on Windows.
    if(Environment.OSVersion.Platform==PlatformID.Win32NT)
    assert(DownloadEstimate.Duration(21) == "21 sec" && DownloadEstimate.Duration(125) == "2 min 5 sec" && DownloadEstimate.Duration(8100) == "2 h 15 min" && DownloadEstimate.Duration(183600) == "2 d 3 h","English duration covers seconds, minutes, hours and days");
   }
   finally{Locale.Language=originalLanguage;}
  }
  /// <summary>
  /// Rewrites the ZIP footer into ZIP64 form and checks that RemoteZip still finds every entry.
  /// </summary>
  private static void Zip64Footer(Action<bool,string> assert)
  {
   // The classic end-of-central-directory record is the last 22 bytes because ZipArchive writes no
   // archive comment here.
   var fixture=Create(false);var asset=fixture.Release.assets[0];var old=fixture.Payloads[asset.name];var eocd=old.Length-22;
   // Reads the entry count, the central directory size and the central directory offset from their
   // fixed places in the end record.
   var entries=BitConverter.ToUInt16(old,eocd+10);var cd=BitConverter.ToUInt32(old,eocd+12);var pos=BitConverter.ToUInt32(old,eocd+16);
   using(var appended=new MemoryStream())
   {
    appended.Write(old,0,eocd);using(var writer=new BinaryWriter(appended,Encoding.UTF8,true))
    {
     // The ZIP64 end record: signature, size of the remaining 44 bytes, version 45 twice, disk
     // numbers 0, then the entry counts, directory size and directory offset, all widened to 64
     // bits.
     writer.Write(0x06064B50);writer.Write(44L);writer.Write((ushort)45);writer.Write((ushort)45);writer.Write((uint)0);writer.Write((uint)0);writer.Write((long)entries);writer.Write((long)entries);writer.Write((long)cd);writer.Write((long)pos);
     // The ZIP64 locator: signature, disk 0, the offset of the ZIP64 record (where the old end
     // record began), and one disk in total.
     writer.Write(0x07064B50);writer.Write((uint)0);writer.Write((long)eocd);writer.Write((uint)1);
     // A classic end record whose counts, size and offset are all set to their maximum values, so
     // a reader must follow the locator to the ZIP64 record.
     writer.Write(0x06054B50);writer.Write((ushort)0);writer.Write((ushort)0);writer.Write(ushort.MaxValue);writer.Write(ushort.MaxValue);writer.Write(uint.MaxValue);writer.Write(uint.MaxValue);writer.Write((ushort)0);
    }
    // The asset size is updated so that ranged reads of the tail use the new length.
    fixture.Payloads[asset.name]=appended.ToArray();asset.size=appended.Length;
   }
   using(var client=fixture.Client())
   {
    var zip=RemoteZip.LoadAsync(client,asset,CancellationToken.None).GetAwaiter().GetResult();
    // The entry count and a.bin's size must match the original directory.
    assert(zip.Entries.Count==entries && zip.Entries["files/system/a.bin"].Size==fixture.Expected["system/a.bin"].Length,"ZIP64 directory locator is supported without downloading the archive");
   }
  }
 }
}
