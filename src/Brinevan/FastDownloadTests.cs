using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using AlveBex;
namespace Brinevan
{
 /// <summary>The parallel download queue, its transfer slots and its back-off on busy (429) answers.</summary>
 internal static class FastDownloadTests
 {
  internal static void Run(string folder,Action<bool,string> assert)
  {
   var fixture=DownloadTests.Create(true);var root=Path.Combine(folder,"fast-download");Directory.CreateDirectory(root);AppPaths.ClientRoot=root;
   // Each read of a response body waits 20 ms, so the three data files are on the wire together.
   fixture.ReadDelay=r=>20;
   var result=fixture.Service().UpdateAsync(new UpdaterConfig(),CancellationToken.None,false).GetAwaiter().GetResult();
   assert(result.UpdatedFiles==fixture.Manifest.Files.Count&&fixture.Expected.All(item=>File.ReadAllBytes(Updater.SafePath(root,item.Key)).SequenceEqual(item.Value)),"the download queue installs every file of a release");
   // The transfer slots start at four, more than the three ranges of this release.
   assert(fixture.PeakRequests>1&&fixture.PeakRequests<=new TransferSlots().Limit&&fixture.ActiveRequests==0,"ranges of different files download in parallel within the transfer slots and every response is closed");

   // A busy answer costs one retry after its Retry-After and halves the transfer slots.
   fixture=DownloadTests.Create(true);fixture.Manifest.Files=fixture.Manifest.Files.Take(1).ToList();var file=fixture.Manifest.Files[0];
   root=Path.Combine(folder,"busy-download");Directory.CreateDirectory(root);AppPaths.ClientRoot=root;
   fixture.BusyResponses=1;
   using(var client=fixture.Client())
   {
    var before=client.Transfers.Limit;var clock=Stopwatch.StartNew();
    var staged=new ResumableFiles(client,fixture.Release,fixture.Manifest.Source).PrepareAsync(file,n=>{},n=>{},CancellationToken.None).GetAwaiter().GetResult();
    assert(fixture.BusyResponses==0&&fixture.Requests.Count==1&&clock.Elapsed.TotalSeconds>=.9&&HashUtil.ComputeSha256(staged)==file.Sha256,"a busy answer is retried once after its Retry-After delay");
    assert(client.Transfers.Limit<before,"a busy answer lowers the number of parallel transfers");
   }
   // Throughput that rises with each step raises the limit; an overload steps it back down.
   var limit=new DownloadLimit();var start=limit.Limit;
   for(var sample=1;sample<=4;sample++)limit.Sample(sample*1000000d,true);
   var raised=limit.Limit;limit.Sample(0d,true,true);
   assert(raised>start&&limit.Limit<raised,"the download limit grows with throughput and backs off on overload");
  }
 }
}
