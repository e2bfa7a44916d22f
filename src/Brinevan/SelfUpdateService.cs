/*
 * Finds, downloads and verifies newer updater builds from a GitHub release, and publishes new
 * builds to it. Each build has a manifest asset named updater-<version>.json that names an
 * executable asset and gives its size and SHA-256. PrepareAsync picks the highest manifest version
 * and leaves the verified executable in a new work folder. PublishAsync uploads the executable,
 * then its manifest, then refreshes the release index.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AlveBex;
namespace Brinevan
{
 internal sealed class SelfUpdateService
 {
  /// <summary>
  /// An update is offered only when the highest manifest version is strictly greater than this.
  /// </summary>
  internal static readonly Version CurrentVersion=typeof(Program).Assembly.GetName().Version;
  private readonly Func<GitHubReleaseClient> clientFactory;
  /// <summary>
  /// With a null factory, a default client is used; each call creates and disposes its own client.
  /// </summary>
  internal SelfUpdateService(Func<GitHubReleaseClient> factory=null)
  {
   clientFactory=factory??(()=>new GitHubReleaseClient());
  }
  internal static string WorkPath(string root,string relative)
  {
   return Updater.SafePath(root,AppPaths.WorkDirectoryName+"/self-update/"+relative);
  }
  internal static Version AssetVersion(GitHubAsset asset)
  {
   string name=asset.name??"";
   if(!name.StartsWith("updater-",StringComparison.Ordinal)||!name.EndsWith(".json",StringComparison.Ordinal))return null;
   // Strips the 8-character prefix and 5-character suffix, so updater-1.4.2.json gives 1.4.2; a
   // null result keeps the asset out of selection.
   string version=name.Substring(8,name.Length-13);
   return UpdaterRelease.ParseVersion(version);
  }
  private static async Task<UpdaterRelease> ReadRelease(
   GitHubReleaseClient client,
   GitHubAsset asset,
   CancellationToken token)
  {
   // The size cap lets the whole manifest be read in one range request and keeps the int cast in
   // range.
   if(asset.size<=0||asset.size>16384)
    throw new InvalidDataException(Locale.T("Некорректное описание версии апдейтера."));
   byte[] bytes=await client.ReadRangeAsync(asset,0,(int)asset.size,token).ConfigureAwait(false);
   UpdaterRelease release=JsonStore.Deserialize<UpdaterRelease>(Encoding.UTF8.GetString(bytes));
   if(release==null)throw new InvalidDataException(Locale.T("Некорректное описание версии апдейтера."));
   release.Validate();
   // A manifest must carry its own asset name, so a copy uploaded under another version's name is
   // rejected.
   if(release.ManifestName!=asset.name)throw new InvalidDataException(Locale.T("Некорректное описание версии апдейтера."));
   return release;
  }
  internal async Task<PreparedUpdater> PrepareAsync(UpdaterConfig config,string root,CancellationToken token)
  {
   using(var client=clientFactory()){
    GitHubRelease remote=await client.GetReleaseAsync(RepositoryRef.Parse(config.Repository),config.ReleaseTag,null,token).ConfigureAwait(false);
    if(remote==null)return null;
    GitHubAsset asset=remote.assets.Where(a=>AssetVersion(a)!=null).OrderByDescending(AssetVersion).FirstOrDefault();
    if(asset==null||AssetVersion(asset)<=CurrentVersion)return null;
    UpdaterRelease release=await ReadRelease(client,asset,token).ConfigureAwait(false);
    string failedPath=WorkPath(root,"failed.json");
    if(File.Exists(failedPath)){
     UpdaterRelease failed=JsonStore.Deserialize<UpdaterRelease>(File.ReadAllText(failedPath));
     // A build that failed before with the same version and hash is not retried.
     if(failed!=null&&failed.Version==release.Version&&failed.Sha256==release.Sha256)return null;
    }
    GitHubAsset exeAsset=remote.assets.SingleOrDefault(a=>a.name==release.Asset);
    if(exeAsset==null||exeAsset.size!=release.Size)
     throw new InvalidDataException(Locale.T("Опубликованная версия апдейтера неполная."));
    // The partial file name depends on repository, tag, asset id and hash, so a resumed download
    // continues only the same build.
    string fingerprint=HashUtil.ComputeSha256(Encoding.UTF8.GetBytes(
     config.Repository+"/"+config.ReleaseTag+"/"+exeAsset.id+"/"+release.Sha256));
    string work=WorkPath(root,"download-"+fingerprint+".part");
    await client.DownloadResumableRangeAsync(exeAsset,0,release.Size,work,null,token)
     .ConfigureAwait(false);
    try
    {
     release.Verify(work);
    }
    catch
    {
     // A download that fails verification is deleted so the next attempt does not resume from bad
     // bytes.
     File.Delete(work);
     throw;
    }
    token.ThrowIfCancellationRequested();
    var prepared=new PreparedUpdater{Release=release,Directory=WorkPath(root,Guid.NewGuid().ToString("N"))};
    Directory.CreateDirectory(prepared.Directory);
    File.Move(work,prepared.Candidate);
    return prepared;
   }
  }
  internal async Task PublishAsync(
   UpdaterConfig config,
   string token,
   string file,
   UpdaterRelease release,
   CancellationToken cancel)
  {
   // The local file is verified before any network call, so a mismatched release uploads nothing.
   release.Verify(file);
   using(var client=clientFactory()){
    var repo=RepositoryRef.Parse(config.Repository);
    GitHubRelease remote=await client.GetReleaseAsync(repo,config.ReleaseTag,token,cancel).ConfigureAwait(false);
    if(remote==null)remote=await client.CreateReleaseAsync(repo,config.ReleaseTag,token,cancel).ConfigureAwait(false);
    GitHubAsset newer=remote.assets.Where(a=>AssetVersion(a)!=null).OrderByDescending(AssetVersion).FirstOrDefault();
    // Refuses to publish a version lower than one already on the release.
    if(newer!=null&&AssetVersion(newer)>UpdaterRelease.ParseVersion(release.Version))
     throw new InvalidDataException(Locale.T("В GitHub уже есть более новая версия апдейтера."));
    GitHubAsset manifest=remote.assets.SingleOrDefault(a=>a.name==release.ManifestName);
    if(manifest!=null){
     UpdaterRelease existing=await ReadRelease(client,manifest,cancel).ConfigureAwait(false);
     if(existing.Sha256!=release.Sha256||existing.Size!=release.Size)
      throw new InvalidDataException(Locale.T("Эта версия уже опубликована с другим EXE. Увеличьте номер версии и пересоберите."));
    }
    GitHubAsset current=remote.assets.SingleOrDefault(a=>a.name==release.Asset);
    // An executable already on the release is accepted only if its size and hash match, so
    // republishing the same build uploads nothing.
    if(current==null)await client.UploadFileAsync(repo,remote,release.Asset,file,token,cancel).ConfigureAwait(false);
    else if(current.size!=release.Size||HashUtil.ComputeSha256(await client.ReadRangeAsync(current,0,(int)release.Size,cancel).ConfigureAwait(false))!=release.Sha256)
     throw new InvalidDataException(Locale.T("Эта версия уже опубликована с другим EXE. Увеличьте номер версии и пересоберите."));
    // The manifest is added only after the executable is present.
    if(manifest==null)await client.UploadBytesAsync(repo,remote,release.ManifestName,
     Encoding.UTF8.GetBytes(JsonStore.Serialize(release)),token,cancel).ConfigureAwait(false);
    await client.PublishReleaseIndexAsync(repo,remote,token,cancel).ConfigureAwait(false);
   }
  }
 }
}
