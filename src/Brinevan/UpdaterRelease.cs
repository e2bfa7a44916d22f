/*
 * Describes a published updater executable and checks a local file against that description.
 * Validate checks the fields on their own. Verify runs Validate, compares the file's length and
 * SHA-256 with the record, then requires the file's assembly name to match the running program and
 * its version to equal Version. FromFile builds a record from an executable and verifies it before
 * returning. PreparedUpdater pairs such a record with the directory that holds its candidate file.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Xaml;

#pragma warning disable CS0618

namespace Brinevan;

internal sealed class UpdaterRelease
{
    public int Schema { get; set; }
    public string Version { get; set; }
    public string Asset { get; set; }
    public long Size { get; set; }
    public string Sha256 { get; set; }

    internal string ManifestName { get { return "updater-" + Version + ".json"; } }

    internal static Version ParseVersion(string value)
    {
        Version parsed;
        return System.Version.TryParse(value, out parsed) && parsed.Build >= 0 && parsed.Revision >= 0 && parsed.ToString() == value ? parsed : null;
    }

    internal void Validate()
    {
        // Size is capped at 64 MiB (67,108,864 bytes), and Asset must be exactly the file name
        // derived from Version.
        if (Schema != 1 || ParseVersion(Version) == null || Asset != "AlveBex-" + Version + ".exe"
            || Size <= 0 || Size > 64 * 1024 * 1024 || !AlveBex.HashUtil.IsSha256(Sha256))
            throw new InvalidDataException(Locale.T("Некорректное описание версии апдейтера."));
    }
    internal void Verify(string file)
    {
        Validate();
        if (new FileInfo(file).Length != Size || !string.Equals(AlveBex.HashUtil.ComputeSha256(file), Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(Locale.T("Проверка файла апдейтера не пройдена."));
        // Even with a matching hash, the file must carry the running program's assembly name and
        // exactly this version string.
        var assembly = AssemblyName.GetAssemblyName(file);
        if (assembly.Name != typeof(Program).Assembly.GetName().Name || assembly.Version.ToString() != Version)
            throw new InvalidDataException(Locale.T("Версия EXE не совпадает с опубликованной."));
    }

    internal static UpdaterRelease FromFile(string file)
    {
        var value = AssemblyName.GetAssemblyName(file).Version.ToString();
        var release = new UpdaterRelease
        {
            Schema = 1,
            Version = value,
            Asset = "AlveBex-" + value + ".exe",
            Size = new FileInfo(file).Length,
            Sha256 = AlveBex.HashUtil.ComputeSha256(file)
        };
        // Verify re-checks the built record, so a file over the size cap or from another assembly
        // throws instead of yielding a record.
        release.Verify(file);
        return release;
    }
}

internal sealed class PreparedUpdater
{
    internal UpdaterRelease Release;
    internal string Directory;
    /// <summary>
    /// The path is derived from Directory on each access, so Directory must be set first.
    /// </summary>
    internal string Candidate { get { return Path.Combine(Directory, "new.exe"); } }
}
