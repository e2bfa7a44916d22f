/*
 * Tests the updater's publish, stage, install and delete paths against throwaway folders,
 * reporting each check through the caller's assert callback with a condition and a message. Run
 * builds a small source tree and packages it into ZIP chunks. It then stages and verifies them,
 * and drives change detection, transactional install, deletion policy, executable selection and
 * game-folder mapping in one sequence where each step relies on files left by the one before. The
 * shared static AppPaths.ClientRoot and GameDirectory are pointed at test folders and reset
 * afterwards. Live checks a real GitHub release read-only, downloading only one small bundle set,
 * and writes PASS lines to a file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Text;
using AlveBex;

namespace Brinevan
{
    static class GitHubTests
    {
        /// <summary>
        /// Steps share the client folder and the manifest objects, so moving a step changes what
        /// later asserts see. For example, the INI edit made after the first install is what the
        /// final INI assert expects to find.
        /// </summary>
        internal static void Run(string folder, Action<bool, string> assert)
        {
            ReleaseMetadataTests.Run(assert);
            // The client folder starts empty and has no installed manifest yet, so the first
            // FindChangedFiles calls treat this as a first baseline where every published file is
            // missing.
            string client=Path.Combine(folder,"github-client");Directory.CreateDirectory(client);AppPaths.ClientRoot=client;
            var updater=new UpdateService(null);var sync=new SyncService(null,8);
            string source=Path.Combine(folder,"github-source");Directory.CreateDirectory(source);
            var local=new List<LocalFileRecord>();
            // The three files become local[0..2] in this order, and local[1] (options.INI) is read
            // back later. empty.bin is written with zero bytes to cover empty payloads, and each
            // record's size and SHA-256 come from the file as written.
            foreach(var rel in new[]{"system/a.bin","system/options.INI","system/empty.bin"}){string path=Updater.SafePath(source,rel);Directory.CreateDirectory(Path.GetDirectoryName(path));File.WriteAllText(path,rel.EndsWith("empty.bin")?"":"new payload "+rel);local.Add(new LocalFileRecord{RelativePath=rel,FullPath=path,Size=new FileInfo(path).Length,Sha256=HashUtil.ComputeSha256(path)});}
            string bundles=Path.Combine(folder,"github-bundles"),staged=Path.Combine(folder,"github-staged"),rollback=Path.Combine(folder,"github-rollback");Directory.CreateDirectory(bundles);Directory.CreateDirectory(staged);Directory.CreateDirectory(rollback);
            var files=new List<UpdateFileRecord>();
            // BuildZipBundles fills files with one record per local file and returns the bundles
            // it wrote. The assert below expects a.bin's record to be split over more than one
            // chunk and more than one bundle to exist.
            var buildBundles = sync.BuildZipBundles(local,files,bundles,CancellationToken.None);
            // Validate signals a bad manifest with InvalidDataException, as the traversal and
            // self-deletion checks further down rely on.
            var manifest=new UpdateManifest{SchemaVersion=2,Version="v1",Source="fixture/client-latest",Files=files}; ManifestValidator.Validate(manifest);
            assert(files[0].Chunks.Count>1 && buildBundles.Count>1,"legacy ZIP chunk publisher splits files and preserves schema 2");
            // verified maps each manifest path to its staged file. Rehashing every staged file
            // against the record, including empty.bin, proves the chunks were joined in the right
            // order.
            var verified=updater.StageAndVerify(files,bundles,staged,CancellationToken.None); assert(files.All(f=>HashUtil.ComputeSha256(verified[f.Path])==f.Sha256),"ZIP chunks including empty files reassemble with verified hashes");
            // The last argument false is the normal, non-repair check. With an empty client all
            // three files are missing, and the INI is included because a missing INI is installed
            // as a default.
            var changed=updater.FindChangedFiles(manifest,CancellationToken.None,false); assert(changed.Count==3 && changed.Any(f=>UpdateService.IsIni(f.Path)),"first update includes missing INI defaults");
            string outdated=Path.Combine(client,"system","a.bin");Directory.CreateDirectory(Path.GetDirectoryName(outdated));File.WriteAllText(outdated,new string('x',(int)files[0].Size));
            assert(updater.FindChangedFiles(manifest,CancellationToken.None,false).Any(f=>f.Path=="system/a.bin"),"first baseline detects outdated files even when sizes match");
            File.Delete(outdated);
            // This install writes the manifest to InstalledManifestPath. From here on,
            // FindChangedFiles has a baseline to compare with instead of a first install.
            UpdateService.ApplyTransaction(client,AppPaths.InstalledManifestPath,manifest,changed,new List<string>(),verified,rollback);
            assert(File.ReadAllText(Path.Combine(client,"system","options.INI"))==File.ReadAllText(local[1].FullPath),"missing INI default is installed");
            // The user edit to the INI must survive every later repair, skipped release and
            // deletion, which the assert after the deletion transaction checks.
            File.WriteAllText(Path.Combine(client,"system","options.INI"),"personal settings");
            string payload=Path.Combine(client,"system","a.bin");
            // With a.bin held under FileShare.None, any attempt to read it would fail. An empty
            // result therefore shows that files matching the installed baseline are skipped
            // without reading, and that the edited INI is not reported.
            using(var locked=new FileStream(payload,FileMode.Open,FileAccess.ReadWrite,FileShare.None)) assert(updater.FindChangedFiles(manifest,CancellationToken.None,false).Count==0,"unchanged published files are not opened or hashed");
            File.WriteAllText(payload,new string('x',(int)files[0].Size));
            // Repair mode (true) rehashes files, so same-size corruption of a.bin is found. The
            // edited INI is still left out.
            assert(updater.FindChangedFiles(manifest,CancellationToken.None,true).Select(f=>f.Path).SequenceEqual(new[]{"system/a.bin"}),"full repair detects same-size corruption and preserves existing INI");
            File.Delete(payload);
            assert(updater.FindChangedFiles(manifest,CancellationToken.None,true).Count==1,"explicit repair recovers files removed after installation");
            File.WriteAllText(payload,"outdated payload");
            // The JSON round trip gives an independent copy, so changing the version and a.bin's
            // hash leaves manifest intact. The copy keeps manifest's PreserveIni value.
            var skipped=JsonStore.Deserialize<UpdateManifest>(JsonStore.Serialize(manifest)); skipped.Version="v3";skipped.Files[0].Sha256=new string('f',64);
            assert(updater.FindChangedFiles(skipped,CancellationToken.None,false).Count==1,"skipping releases still detects changed remote hashes");
            skipped.Files[1].Sha256=new string('e',64);
            // With the INI's remote hash also changed, the count stays at one: only a.bin is
            // returned while INI preservation is on.
            assert(updater.FindChangedFiles(skipped,CancellationToken.None,false).Count==1,"changed INI is not overwritten with preserve enabled");
            // PreserveIni is switched back to true at once so the deletion checks below run with
            // the usual policy.
            manifest.PreserveIni=false;assert(!updater.FindChangedFiles(manifest,CancellationToken.None,true).Any(f=>UpdateService.IsIni(f.Path)),"legacy disabled INI protection still preserves personal settings during full repair");manifest.PreserveIni=true;
            var deleteConfig=new UpdaterConfig(); var kept=new List<UpdateFileRecord>();
            // An empty present set makes all three manifest files count as missing from the
            // publish source. With the default config, none is marked obsolete and all three are
            // kept.
            assert(SyncService.RetainOrDeleteMissing(deleteConfig,manifest,new HashSet<string>(),kept).Count==0 && kept.Count==3,"default publish retains missing managed files and INI defaults");
            // The DeleteMissingFiles opt-in stays set for the rest of Run, including the
            // GameDirectory exclusion check further on.
            deleteConfig.DeleteMissingFiles=true; kept.Clear(); var obsolete=SyncService.RetainOrDeleteMissing(deleteConfig,manifest,new HashSet<string>(),kept);
            // a.bin and empty.bin become the two obsolete paths, while the INI default is kept
            // instead of deleted.
            assert(obsolete.Count==2 && kept.Count==1 && UpdateService.IsIni(kept[0].Path),"deletion requires opt-in and INI defaults are retained without deletion");
            deleteConfig.ExcludedDirectories="system"; kept.Clear();
            // Excluding the whole system folder must leave no deletion candidates even with
            // deletion enabled.
            assert(SyncService.RetainOrDeleteMissing(deleteConfig,manifest,new HashSet<string>(),kept).Count==0,"excluded directories cannot be deleted by publication");
            // Only a.bin is listed in DeletedFiles, so the next checks show that deletion follows
            // this list alone.
            var final=new UpdateManifest{SchemaVersion=2,Files=kept.Where(f=>f.Path!="system/a.bin").ToList(),DeletedFiles=new List<string>{"system/a.bin"}};
            // unmanaged.bin appears in no manifest and must still exist after the deletion
            // transaction.
            File.WriteAllText(Path.Combine(client,"system","unmanaged.bin"),"keep");
            ManifestValidator.Validate(final);
            assert(updater.FindObsoleteFiles(final).SequenceEqual(new[]{"system/a.bin"}),"only explicit deletion list is considered");
            // No files are installed here, so the payload map is empty and only the obsolete list
            // drives the transaction.
            UpdateService.ApplyTransaction(client,AppPaths.InstalledManifestPath,final,new List<UpdateFileRecord>(),updater.FindObsoleteFiles(final),new Dictionary<string,string>(),rollback);
            assert(!File.Exists(payload)&&File.Exists(Path.Combine(client,"system","unmanaged.bin")),"requested deletion leaves unmanaged player files intact");
            assert(File.ReadAllText(Path.Combine(client,"system","options.INI"))=="personal settings","INI survives the entire update and deletion cycle");
            // Only InvalidDataException counts as a rejection; any other exception type would
            // escape Run.
            bool traversal=false;final.DeletedFiles.Add("../outside");try{ManifestValidator.Validate(final);}catch(InvalidDataException){traversal=true;}assert(traversal,"traversal rejected in deletion list");
            final.DeletedFiles=new List<string>{"AlveBex.exe"};bool self=false;try{ManifestValidator.Validate(final);}catch(InvalidDataException){self=true;}assert(self,"updater cannot delete itself");
            // executable is system/l2.exe and legacyPath is system/L2.bin. The checks below expect
            // every saved setting to resolve to system/l2.exe.
            string executable=Path.Combine(client,"system","l2.exe"),legacyPath=Path.Combine(client,"system","L2.bin");
            File.WriteAllText(executable,"fixture");
            assert(AutoLogin.SelectExecutable(client,"system/L2.bin")==executable,"legacy L2.bin setting selects l2.exe");
            // A matching l2.exe is created inside each named folder, so a pass shows that a real
            // executable there still loses to system/l2.exe.
            foreach(string folderName in new[]{"BrinevanDev","Brinevan"})
            {
                string gameExecutable=Path.Combine(client,folderName,"l2.exe");Directory.CreateDirectory(Path.GetDirectoryName(gameExecutable));File.WriteAllText(gameExecutable,"fixture");
                assert(AutoLogin.SelectExecutable(client,folderName+"/L2.bin")==executable,"legacy "+folderName+" setting selects system/l2.exe");
            }
            // A saved path that climbs out of the client root still yields system/l2.exe.
            assert(AutoLogin.SelectExecutable(client,"../l2.exe")==executable,"saved executable path cannot redirect game launch");
            File.WriteAllText(legacyPath,"fixture");
            assert(AutoLogin.SelectExecutable(client,"system/l2.exe")==executable,"existing L2.bin cannot replace l2.exe");
            assert(AutoLogin.SelectExecutable(client,"system/L2.bin")==executable,"existing L2.bin with legacy setting selects l2.exe");
            // After l2.exe is deleted, SelectExecutable must still return the system/l2.exe path
            // rather than the existing L2.bin. The file is recreated at the end of the next line
            // for the ResolveGame checks.
            File.Delete(executable);assert(AutoLogin.SelectExecutable(client,"system/l2.exe")==executable,"missing l2.exe does not fall back to existing L2.bin");
            assert(AutoLogin.SelectExecutable(client,"BrinevanDev/l2.exe")==executable,"missing system/l2.exe does not fall back to another game folder");File.WriteAllText(executable,"fixture");
            // ResolveGame receives the current process, and the asserts expect the same process Id
            // back. That only holds if it returns this process rather than waiting for a child to
            // appear.
            using(var current=Process.GetCurrentProcess())
            {
                assert(AutoLogin.ResolveGame(current,legacyPath,CancellationToken.None).GetAwaiter().GetResult().Id==current.Id,"direct L2.bin launch does not wait for another child process");
                // With L2.bin deleted, the second call sees a client that has only l2.exe.
                File.Delete(legacyPath);
                assert(AutoLogin.ResolveGame(current,executable,CancellationToken.None).GetAwaiter().GetResult().Id==current.Id,"l2.exe-only client uses the same process for autologin");
            }
            AppPaths.GameDirectory="BrinevanDev";
            // With GameDirectory set to BrinevanDev, a published system/ path resolves into that
            // folder, and PublishedGamePath maps it back the other way.
            assert(PathSafety.ResolveUnderRoot(client,"system/test.dat")==Path.Combine(client,"BrinevanDev","test.dat"),"published system files target the selected game folder");
            assert(AppPaths.PublishedGamePath("BrinevanDev/e/test.dat")=="system/e/test.dat","admin publishes the selected folder using existing system paths");
            // With GameDirectory set to BrinevanDev, the manifest's system/ paths land in that
            // folder, so excluding it must also empty the deletion list even though
            // DeleteMissingFiles is still on.
            deleteConfig.ExcludedDirectories="BrinevanDev";kept.Clear();
            assert(SyncService.RetainOrDeleteMissing(deleteConfig,manifest,new HashSet<string>(),kept).Count==0,"excluded selected system folder cannot become a deletion list");
            // GameDirectory goes back to system before the transaction test, whose paths sit
            // directly under the new root.
            AppPaths.GameDirectory="system";
            // A separate client root keeps this test away from the files installed above.
            string transactionClient=Path.Combine(folder,"transaction-client");
            Directory.CreateDirectory(transactionClient);AppPaths.ClientRoot=transactionClient;
            string transactionBundles=Path.Combine(folder,"transaction-staged"),transactionBackups=Path.Combine(folder,"transaction-backups");Directory.CreateDirectory(transactionBundles);Directory.CreateDirectory(transactionBackups);
            var transactionFiles=new List<UpdateFileRecord>();var transactionPayloads=new Dictionary<string,string>();
            // Each file starts with original content in the client and a different staged payload.
            // Its record's size and hash come from the staged file, as a real install would
            // expect.
            foreach(var name in new[]{"a.bin","b.bin"})
            {
                File.WriteAllText(Path.Combine(transactionClient,name),"original "+name);
                string stagedFile=Path.Combine(transactionBundles,name);File.WriteAllText(stagedFile,"new "+name);
                transactionPayloads[name]=stagedFile;
                transactionFiles.Add(new UpdateFileRecord{Path=name,Size=new FileInfo(stagedFile).Length,Sha256=HashUtil.ComputeSha256(stagedFile)});
            }
            string versionPath=Path.Combine(transactionClient,"installed.json");File.WriteAllText(versionPath,"original state");
            // b.bin stays open for the whole call, so replacing it fails after a.bin may already
            // have been replaced. The assert then requires a.bin restored from the backups and
            // installed.json untouched, meaning the version file must not advance before every
            // file is in place.
            // Only Windows refuses File.Replace on a file that is held open.
            if(Environment.OSVersion.Platform==PlatformID.Win32NT)
            {
            // Only InvalidOperationException counts as a safe failure. Any other exception type
            // from ApplyTransaction would leave the using block and escape Run.
            bool failedSafely=false;using(var locked=new FileStream(Path.Combine(transactionClient,"b.bin"),FileMode.Open,FileAccess.Read,FileShare.Read)) try{UpdateService.ApplyTransaction(transactionClient,versionPath,new UpdateManifest(),transactionFiles,new List<string>(),transactionPayloads,transactionBackups);}catch(InvalidOperationException){failedSafely=true;}
            assert(failedSafely && File.ReadAllText(Path.Combine(transactionClient,"a.bin"))=="original a.bin" && File.ReadAllText(versionPath)=="original state","failed multi-file install rolls back files and does not advance installed version");
            }
            // ClientRoot still points at the transaction client here. SelectedPublishing saves it
            // and restores it when done.
            SelectedPublishing(folder,sync,assert);
            // Clearing ClientRoot stops later tests from reusing these fixture folders.
            AppPaths.ClientRoot=null;
        }
        /// <summary>
        /// Covers publishing only chosen files from a local game folder named systemLocal whose
        /// paths are published under system/. It checks rejection of selections, cancellation and
        /// read failures, and then, for schemas 2 and 3, merging the selection with an existing
        /// remote manifest.
        /// </summary>
        static void SelectedPublishing(string folder,SyncService sync,Action<bool,string> assert)
        {
            // Both statics are shared with Run, so they are saved here and restored in the finally
            // block even when an assert or scan throws.
            string liveClient=AppPaths.ClientRoot,liveFolder=AppPaths.GameDirectory;
            string client=Path.Combine(folder,"selected-client"),game=Path.Combine(client,"systemLocal");
            Directory.CreateDirectory(game);AppPaths.ClientRoot=client;AppPaths.GameDirectory="systemLocal";
            try
            {
                // Three selected files, one of them zero bytes, cover both hashing and the
                // no-chunk path.
                string included1=Path.Combine(game,"Interface.u"),included2=Path.Combine(game,"root.dll"),includedEmpty=Path.Combine(game,"chatfilter.ini");
                File.WriteAllText(included1,"selected interface payload");File.WriteAllText(included2,"selected native payload");File.WriteAllText(includedEmpty,"");
                string unselected=Path.Combine(game,"unselected.bin"),unselectedDirectory=Path.Combine(game,"unselected-directory"),unselectedChild=Path.Combine(unselectedDirectory,"unselected.bin");
                // These two files are locked under FileShare.None during the scan. Any attempt to
                // open or walk them would fail, so a successful scan proves that only the selected
                // paths are touched.
                Directory.CreateDirectory(unselectedDirectory);File.WriteAllText(unselected,"must not be opened");File.WriteAllText(unselectedChild,"must not be scanned");
                // The directory filter lists one local path and one published path. The later
                // rejection checks show both forms block files under systemLocal.
                var extensions=new ExtensionFilter(".log,.tmp");var directories=new DirectoryFilter("systemLocal/ignored,system/private");
                ClientScanResult selected;
                using(var lockedOutside=new FileStream(unselected,FileMode.Open,FileAccess.ReadWrite,FileShare.None))
                using(var lockedNested=new FileStream(unselectedChild,FileMode.Open,FileAccess.ReadWrite,FileShare.None))
                    // Windows file names ignore case, so there the upper-cased repeat names the same file.
                    selected=sync.ScanSelectedFiles(client,new[]{included1,included2,includedEmpty,Environment.OSVersion.Platform==PlatformID.Win32NT?included1.ToUpperInvariant():included1},extensions,directories,CancellationToken.None,false);
                // Output keeps the selection order and drops the repeated path, and each
                // systemLocal path is published under system/.
                assert(selected.IncludedFiles.Select(f=>f.RelativePath).SequenceEqual(new[]{"system/Interface.u","system/root.dll","system/chatfilter.ini"}),"selected publication hashes only the three requested files, deduplicates local paths and maps the selected game folder");
                assert(selected.ExcludedPaths.Count==0 && selected.IncludedFiles[2].Size==0,"selected publication accepts a zero-byte file without scanning unselected locked files or directories");
                RejectSelected(sync,client,new string[]{},extensions,directories,assert,"empty selection rejected");
                // The sibling folder name begins with the client folder's name, so a bare
                // string-prefix check on the path would not reject it.
                RejectSelected(sync,client,new[]{Path.Combine(folder,"selected-client-other","Interface.u")},extensions,directories,assert,"selected path outside the client root rejected");
                RejectSelected(sync,client,new[]{Path.Combine(client,"AlveBex.exe")},extensions,directories,assert,"selected updater executable rejected");
                RejectSelected(sync,client,new[]{Path.Combine(client,".brinevan-updater","internal.bin")},extensions,directories,assert,"selected work-directory file rejected");
                RejectSelected(sync,client,new[]{Path.Combine(client,".git","config")},extensions,directories,assert,"selected Git file rejected");
                RejectSelected(sync,client,new[]{Path.Combine(game,"excluded.tmp")},extensions,directories,assert,"selected excluded extension rejected");
                RejectSelected(sync,client,new[]{Path.Combine(game,"ignored","file.dat")},extensions,directories,assert,"selected locally ignored directory rejected");
                RejectSelected(sync,client,new[]{Path.Combine(game,"private","file.dat")},extensions,directories,assert,"selected published ignored directory rejected");
                // system/Interface.u under the real system folder publishes to the same
                // system/Interface.u as systemLocal/Interface.u. Selecting both must fail instead
                // of letting one overwrite the other.
                string otherGameFile=Path.Combine(client,"system","Interface.u");Directory.CreateDirectory(Path.GetDirectoryName(otherGameFile));File.WriteAllText(otherGameFile,"second system folder");
                RejectSelected(sync,client,new[]{included1,otherGameFile},extensions,directories,assert,"different local files mapping to one published path rejected");
                // The junction is made with cmd.exe mklink, so this check runs on Windows only.
                if(Environment.OSVersion.Platform==PlatformID.Win32NT)
                {
                // A directory junction exercises selected-path reparse validation without requiring symlink privileges.
                string reparseTarget=Path.Combine(client,"reparse-target"),reparseLink=Path.Combine(client,"reparse-link");Directory.CreateDirectory(reparseTarget);File.WriteAllText(Path.Combine(reparseTarget,"payload.bin"),"fixture payload");
                var junctionStart=new ProcessStartInfo("cmd.exe","/c mklink /J \""+reparseLink+"\" \""+reparseTarget+"\"")
                {
                    UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true
                };
                using(var junction=Process.Start(junctionStart))
                {
                    // Both streams are read before WaitForExit, and their text is added to the
                    // assert message so a failed mklink shows its reason.
                    string output=junction.StandardOutput.ReadToEnd(),error=junction.StandardError.ReadToEnd();
                    junction.WaitForExit();assert(junction.ExitCode==0,"selected fixture creates an owned directory junction: "+output+error);
                }
                RejectSelected(sync,client,new[]{Path.Combine(reparseLink,"payload.bin")},extensions,directories,assert,"selected normal file under a reparse parent rejected");
                }
                // An already-canceled token must raise OperationCanceledException before any
                // selected file is read.
                bool canceled=false;try{sync.ScanSelectedFiles(client,new[]{included1,included2,includedEmpty},extensions,directories,new CancellationToken(true),false);}catch(OperationCanceledException){canceled=true;}
                assert(canceled,"selected publication honors cancellation before reading files");
                // A selected file locked against reading must make the whole scan throw
                // IOException rather than drop the file.
                bool lockedFailed=false;using(var lockedIncluded=new FileStream(included1,FileMode.Open,FileAccess.ReadWrite,FileShare.None)) try{sync.ScanSelectedFiles(client,new[]{included1,included2,includedEmpty},extensions,directories,CancellationToken.None,false);}catch(IOException){lockedFailed=true;}
                assert(lockedFailed,"unreadable selected file aborts instead of publishing a partial selection");
                bool missingFailed=false;try{sync.ScanSelectedFiles(client,new[]{Path.Combine(game,"missing.bin")},extensions,directories,CancellationToken.None,false);}catch(IOException){missingFailed=true;}
                assert(missingFailed,"missing selected file aborts instead of being omitted");
                // The set compares published paths case-insensitively. The merge uses it to decide
                // which remote records count as selected.
                var selectedPaths=new HashSet<string>(selected.IncludedFiles.Select(f=>f.RelativePath),StringComparer.OrdinalIgnoreCase);
                // Schema 2 chunks name entries inside .zip bundles at offset 0. Schema 3 chunks
                // have no entry name and address byte ranges in .bin bundles by offset.
                foreach(int schema in new[]{2,3})
                {
                    string suffix=schema==2?".zip":".bin";
                    // PreserveIni, IgnoredDirectories and DeletedFiles are policy fields. The
                    // serialized comparison after packaging expects them unchanged.
                    var remote=new UpdateManifest{SchemaVersion=schema,Source="fixture/client-latest",PreserveIni=false,IgnoredDirectories=new List<string>{"system/private"},DeletedFiles=new List<string>{"system/deleted.bin"}};
                    // root.dll is also selected locally, so its remote record must be replaced.
                    // Its bundle is left out of retainedBundles, and the merge must not need it.
                    remote.Files.Add(new UpdateFileRecord{Path="system/root.dll",Sha256=new string('a',64),Size=1,Chunks=new List<UpdateChunkRecord>{new UpdateChunkRecord{Bundle="pack-selected"+suffix,Entry=schema==2?"files/selected.bin":null,Offset=0,Size=1}}});
                    // unselected.dat spans two bundles, and its chunk sizes add up to its size: 2
                    // + 3 = 5.
                    remote.Files.Add(new UpdateFileRecord{Path="system/unselected.dat",Sha256=new string('b',64),Size=5,Chunks=new List<UpdateChunkRecord>{new UpdateChunkRecord{Bundle="pack-keep"+suffix,Entry=schema==2?"files/one.bin":null,Offset=schema==3?37:0,Size=2},new UpdateChunkRecord{Bundle="pack-second"+suffix,Entry=schema==2?"files/two.bin":null,Offset=schema==3?88:0,Size=3}}});
                    remote.Files.Add(new UpdateFileRecord{Path="textures/remote-only.utx",Sha256=new string('c',64),Size=9,Chunks=new List<UpdateChunkRecord>{new UpdateChunkRecord{Bundle="pack-keep"+suffix,Entry=schema==2?"files/remote.bin":null,Offset=schema==3?101:0,Size=9}}});
                    // A zero-byte remote file has no chunks and carries the SHA-256 of an empty
                    // byte array.
                    remote.Files.Add(new UpdateFileRecord{Path="system/remote-empty.bin",Sha256=HashUtil.ComputeSha256(new byte[0]),Size=0});
                    ManifestValidator.Validate(remote);string remoteBefore=JsonStore.Serialize(remote);
                    var retainedBundles=new HashSet<string>(new[]{"pack-keep"+suffix,"pack-second"+suffix},StringComparer.Ordinal);
                    var records=new List<UpdateFileRecord>();
                    // The merge appends copies of every remote record whose path is not selected.
                    // That gives the three records after root.dll, in manifest order.
                    SyncService.RetainUnselectedFiles(remote,selectedPaths,retainedBundles,records);
                    assert(records.Count==3 && records.Select(f=>f.Path).SequenceEqual(remote.Files.Skip(1).Select(f=>f.Path)),"selected merge retains all unselected remote files, including files absent locally, for schema "+schema);
                    assert(records.Select(f=>JsonStore.Serialize(f)).SequenceEqual(remote.Files.Skip(1).Select(f=>JsonStore.Serialize(f))),"selected merge preserves unselected hashes, sizes and ZIP/range chunks for schema "+schema);
                    // Retained records must be fresh copies down to each chunk, so later packaging
                    // cannot mutate the remote baseline through shared references. A later assert
                    // checks this by comparing the serialized remote with its earlier form.
                    assert(!ReferenceEquals(records[0],remote.Files[1])&&!ReferenceEquals(records[0].Chunks,remote.Files[1].Chunks)&&records[0].Chunks.Zip(remote.Files[1].Chunks,(a,b)=>!ReferenceEquals(a,b)).All(v=>v),"selected merge deep-clones unselected file and chunk records for schema "+schema);
                    string bundles=Path.Combine(folder,"selected-bundles-"+schema);Directory.CreateDirectory(bundles);
                    var zipIndex=new Dictionary<string,Dictionary<string,ZipLocation>>(StringComparer.Ordinal);
                    if(schema==2)
                    {
                        // This index entry is seeded before packaging, and the assert expects
                        // BuildZipBundles to keep it untouched while adding entries for the new
                        // bundles.
                        zipIndex["pack-keep.zip"]=new Dictionary<string,ZipLocation>{{"files/one.bin",new ZipLocation{Offset=7,Length=2,Size=2,Method=0}}};
                        sync.BuildZipBundles(selected.IncludedFiles,records,bundles,CancellationToken.None,zipIndex);
                        assert(zipIndex["pack-keep.zip"]["files/one.bin"].Offset==7 && zipIndex.Count>1,"selected ZIP packaging preserves the existing ZIP index and adds only new bundles");
                    }
                    else sync.BuildBundles(selected.IncludedFiles,records,bundles,CancellationToken.None);
                    // Four remote files, minus selected root.dll, leave three retained records.
                    // Adding three selected records gives 6 = 4 + 2, and exactly three of them are
                    // selected paths.
                    assert(records.Count==remote.Files.Count+2 && records.Count(f=>selectedPaths.Contains(f.Path))==3,"selected packaging replaces the selected remote record and adds only newly selected files for schema "+schema);
                    assert(records.Single(f=>f.Path=="system/chatfilter.ini").Chunks.Count==0,"selected zero-byte file needs no ZIP/range chunks for schema "+schema);
                    // ZipIndex is passed only for schema 2, matching the ZIP-entry chunks made
                    // above.
                    ManifestValidator.Validate(new UpdateManifest{SchemaVersion=schema,Files=records,ZipIndex=schema==2?zipIndex:null});
                    assert(JsonStore.Serialize(remote)==remoteBefore,"selected merge and packaging leave the remote baseline and policy unchanged for schema "+schema);
                    // Without pack-second, unselected.dat points at a bundle that is not kept. The
                    // merge must throw InvalidDataException rather than publish that record.
                    bool missingBundleFailed=false;retainedBundles.Remove("pack-second"+suffix);try{SyncService.RetainUnselectedFiles(remote,selectedPaths,retainedBundles,new List<UpdateFileRecord>());}catch(InvalidDataException){missingBundleFailed=true;}
                    assert(missingBundleFailed,"missing bundle for an unselected remote file aborts selected publication for schema "+schema);
                }
            }
            finally{AppPaths.ClientRoot=liveClient;AppPaths.GameDirectory=liveFolder;}
        }
        /// <summary>
        /// Passes only when ScanSelectedFiles throws InvalidDataException. A normal return fails
        /// the assert, and any other exception type propagates to the caller.
        /// </summary>
        static void RejectSelected(SyncService sync,string root,IEnumerable<string> selected,ExtensionFilter extensions,DirectoryFilter directories,Action<bool,string> assert,string message)
        {
            bool rejected=false;try{sync.ScanSelectedFiles(root,selected,extensions,directories,CancellationToken.None,false);}catch(InvalidDataException){rejected=true;}
            assert(rejected,message);
        }
        internal static void Live(string output)
        {
            // A fresh folder named with a GUID, placed beside the output file, is used as
            // ClientRoot so nothing touches an existing client.
            string folder=Path.Combine(Path.GetDirectoryName(Path.GetFullPath(output)),"github-live-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(folder);AppPaths.ClientRoot=folder;var lines=new List<string>();
            using(var client=new GitHubReleaseClient())
            {
                var release=client.GetReleaseAsync(RepositoryRef.Parse("example-owner/client-updates"),"client-latest").GetAwaiter().GetResult();
                // Manifest asset names are sorted ordinally in descending order and the first is
                // taken. First() throws if the release has none.
                var asset=release.assets.Where(a=>AppPaths.IsManifestAssetName(a.name)).OrderByDescending(a=>a.name,StringComparer.Ordinal).First();
                var m=JsonStore.Deserialize<UpdateManifest>(Encoding.UTF8.GetString(client.DownloadAssetBytesAsync(asset).GetAwaiter().GetResult()));ManifestValidator.Validate(m);lines.Add("PASS: live GitHub manifest "+m.Version+", schema "+m.SchemaVersion+", files "+m.Files.Count);
                var assets=release.assets.ToDictionary(a=>a.name,StringComparer.Ordinal);
                // Only files whose chunks all name a ZIP entry in a bundle present in the release
                // qualify. The one whose distinct bundles have the smallest combined asset size is
                // picked.
                var small=m.Files.Where(f=>f.Chunks.Count>0 && f.Chunks.All(c=>!String.IsNullOrEmpty(c.Entry)&&assets.ContainsKey(c.Bundle))).OrderBy(f=>f.Chunks.Select(c=>c.Bundle).Distinct().Sum(b=>assets[b].size)).First();
                var bytes=small.Chunks.Select(c=>c.Bundle).Distinct().Sum(b=>assets[b].size);
                // The limit is 1024 × 1024 = 1,048,576 bytes of bundle assets.
                if(bytes>1024L*1024L) throw new InvalidOperationException("No small legacy fixture found; refusing bulk download.");
                // Reconstruct and verify the real packaged artifact bytes.
                foreach(string bundle in small.Chunks.Select(c=>c.Bundle).Distinct()) client.DownloadAssetToFileAsync(assets[bundle],null,Path.Combine(folder,bundle),CancellationToken.None).GetAwaiter().GetResult();
                // The bundles just downloaded into folder serve as StageAndVerify's input, so the
                // reconstructed file is checked against the manifest hash.
                string staged=Path.Combine(folder,"staged");Directory.CreateDirectory(staged);new UpdateService(null).StageAndVerify(new List<UpdateFileRecord>{small},folder,staged,CancellationToken.None);lines.Add("PASS: downloaded live package bytes "+bytes+"; reconstructed SHA-256 matches "+small.Path);
                var resumable=new ResumableFiles(client,release,"live-range-check");var chunk=small.Chunks[0];var bundleAsset=assets[chunk.Bundle];
                var remote=RemoteZip.LoadAsync(client,bundleAsset,CancellationToken.None).GetAwaiter().GetResult();
                var entry=remote.Entries[chunk.Entry]; var dataOffset=RemoteZip.DataOffsetAsync(client,bundleAsset,entry,CancellationToken.None).GetAwaiter().GetResult();
                // Up to 64 bytes of the entry's data, read by range from its data offset, are
                // written as 0.part in the file's resumable directory. PrepareAsync then starts
                // with part of the data already present.
                int prefix=(int)Math.Min(64,entry.CompressedSize); if(prefix>0){string dir=resumable.FileDirectory(small);Directory.CreateDirectory(dir);File.WriteAllBytes(Path.Combine(dir,"0.part"),client.ReadRangeAsync(bundleAsset,dataOffset,prefix,CancellationToken.None).GetAwaiter().GetResult());}
                // resumedBytes adds up the counts passed to the progress callback, which the PASS
                // line reports as bytes fetched.
                long resumedBytes=0;var file=resumable.PrepareAsync(small,n=>resumedBytes+=n,_=>{},CancellationToken.None).GetAwaiter().GetResult();
                // The PASS line is added before the hash check, but a mismatch throws first and
                // skips File.WriteAllLines, so no report file is written.
                lines.Add("PASS: live ZIP entry Range download resumed after "+prefix+" bytes, fetched "+resumedBytes+"; SHA-256 "+HashUtil.ComputeSha256(file));if(HashUtil.ComputeSha256(file)!=small.Sha256) throw new InvalidDataException("Live range file hash mismatch");
                lines.Add("Read-only GitHub check; no release changes, no game client installation.");
            }
            // The report is written only when every step above succeeded, and ClientRoot is then
            // cleared.
            File.WriteAllLines(output,lines);AppPaths.ClientRoot=null;
        }
    }
}
