/*
 * Persists the launcher profile as files in one folder. Settings are stored as plain JSON.
 * Accounts and the support draft are JSON encrypted with Windows DPAPI for the current user. Every
 * write goes through a temp file that is then swapped into place. The file also holds the plain
 * data types for settings, accounts, manifests and update progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace Brinevan {
public sealed class Account { public string Id { get; set; } public string Label { get; set; } public string Login { get; set; } public string Password { get; set; } }
public sealed class Settings { public string Executable { get; set; } public string ManifestSource { get; set; } public string SelectedAccount { get; set; } public bool UpdateIncomplete { get; set; } public string UiLanguage { get; set; } public string GameLanguage { get; set; } public string Renderer { get; set; } public bool RememberLaunchChoice { get; set; }
    /// <summary>
    /// These defaults apply whenever no settings file exists or the stored one cannot be parsed.
    /// </summary>
    public Settings() { Executable = "system/l2.exe"; ManifestSource = ""; UiLanguage = "ru"; GameLanguage = "ru"; Renderer = "native"; } }
public sealed class SupportDraft { public string Login { get; set; } public string Subject { get; set; } public string Message { get; set; } }
public sealed class Storage {
 public readonly string Folder;
 public Storage(string folder) { Folder = folder; }
 /// <summary>
 /// MaxJsonLength of 4194304 is 4 × 1024 × 1024 characters.
 /// </summary>
 public static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 4194304 }; }
 /// <summary>
 /// Only the four caught exception types count as a corrupt file; any other exception propagates. A
 /// corrupt or null result is replaced by defaults, which are written back so the next load
 /// succeeds.
 /// </summary>
 public Settings LoadSettings() { string settingsPath = Path.Combine(Folder, "settings.json"); if (!File.Exists(settingsPath)) return new Settings(); string text = File.ReadAllText(settingsPath); try { var parsed = Json().Deserialize<Settings>(text); if (parsed != null) return parsed; } catch (ArgumentException) {} catch (InvalidOperationException) {} catch (FormatException) {} catch (MissingMethodException) {} var fallback = new Settings(); SaveSettings(fallback); return fallback; }
 /// <summary>
 /// Properties are written under lowercase-first keys. ManifestSource is not part of the written
 /// object.
 /// </summary>
 public void SaveSettings(Settings value) { WriteAtomic(Path.Combine(Folder, "settings.json"), System.Text.Encoding.UTF8.GetBytes(Json().Serialize(new { executable = value.Executable, selectedAccount = value.SelectedAccount, updateIncomplete = value.UpdateIncomplete, uiLanguage = value.UiLanguage, gameLanguage = value.GameLanguage, renderer = value.Renderer, rememberLaunchChoice = value.RememberLaunchChoice }))); }
 public SupportDraft LoadSupportDraft() {
  string path = Path.Combine(Folder, "support-draft.dat"); if (!File.Exists(path)) return new SupportDraft();
  // Unprotect only succeeds for the Windows user that saved the file. The decrypted bytes are
  // zeroed after deserializing, whether or not it succeeds.
  byte[] bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
  try { return Json().Deserialize<SupportDraft>(System.Text.Encoding.UTF8.GetString(bytes)); }
  finally { Array.Clear(bytes, 0, bytes.Length); }
 }
 public void SaveSupportDraft(SupportDraft draft) {
  byte[] plain = System.Text.Encoding.UTF8.GetBytes(Json().Serialize(draft));
  // The plaintext buffer is cleared even if encryption or the write throws.
  try { WriteAtomic(Path.Combine(Folder, "support-draft.dat"), ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser)); }
  finally { Array.Clear(plain, 0, plain.Length); }
 }
 public List<Account> LoadAccounts() {
  string path = Path.Combine(Folder, "accounts.dat"); if (!File.Exists(path)) return new List<Account>();
  byte[] bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
  try { return Json().Deserialize<List<Account>>(System.Text.Encoding.UTF8.GetString(bytes)); }
  finally { Array.Clear(bytes, 0, bytes.Length); }
 }
 public void SaveAccounts(List<Account> accounts) {
  byte[] plain = System.Text.Encoding.UTF8.GetBytes(Json().Serialize(accounts));
  try { WriteAtomic(Path.Combine(Folder, "accounts.dat"), ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser)); }
  finally { Array.Clear(plain, 0, plain.Length); }
 }
 /// <summary>
 /// The temp name gets a GUID suffix in the same folder, so concurrent writers do not collide and
 /// the final rename stays on one volume. The finally block removes a leftover temp when writing or
 /// replacing fails.
 /// </summary>
 public static void WriteAtomic(string path, byte[] bytes) {
  path = Updater.FileSystemPath(path);
  Directory.CreateDirectory(Path.GetDirectoryName(path));
  string temp = Updater.FileSystemPath(path + "." + Guid.NewGuid().ToString("N") + ".tmp");
  try { File.WriteAllBytes(temp, bytes); Replace(temp, path); } finally { if (File.Exists(temp)) File.Delete(temp); }
 }
 /// <summary>
 /// File.Replace swaps in the new file when the destination exists, and File.Move is used
 /// otherwise. Failures are reported to UpdateService.CaptureFailure with both paths, then
 /// rethrown.
 /// </summary>
 public static void Replace(string temp, string destination) { try { if (File.Exists(destination)) File.Replace(temp, destination, null); else File.Move(temp, destination); } catch (Exception e) { AlveBex.UpdateService.CaptureFailure("replace-file", destination, e, temp); throw; } }
}
/// <summary>
/// Property names are lowercase so they match the manifest's JSON keys directly.
/// </summary>
public sealed class Manifest { public string version { get; set; } public List<ManifestFile> files { get; set; } }
public sealed class ManifestFile { public string path { get; set; } public long size { get; set; } public string sha256 { get; set; } public string url { get; set; } }
public sealed class UpdateProgress { public string Title; public string Detail; public string Remaining; public double Percent; public UpdateProgress(string title, string detail, double percent, string remaining = null) { Title = title; Detail = detail; Percent = percent; Remaining = remaining; } }
/// <summary>
/// Pending starts empty rather than null, so callers can add entries without a check.
/// </summary>
public sealed class UpdatePlan { public Manifest Manifest; public List<ManifestFile> Pending = new List<ManifestFile>(); }
}
