/*
 * The newest published Windows x64 release of the app. Latest asks the product site for it, and
 * Download keeps the package in one cache folder under the name MelraVia-{Version}-{Digest}.exe, so
 * a file counts as ready only when its size and SHA-256 match the release. ClearCache removes every
 * other file, and Install starts a ready package elevated.
 */
namespace MelraVia;

using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

internal sealed class Release
{
    static readonly string Cache = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelraVia", "Updates");
    static readonly HttpClient Http = new();
    readonly Uri address;

    internal Release(Version version, string digest, long size, string changes, Uri address)
    {
        Version = version;
        Digest = digest;
        Size = size;
        Changes = changes;
        this.address = address;
    }

    internal Version Version { get; }
    /// <summary>
    /// Uppercase hex SHA-256 of the package.
    /// </summary>
    internal string Digest { get; }
    internal long Size { get; }
    internal string Changes { get; }
    string Package => Path.Combine(Cache, "MelraVia-" + Version + "-" + Digest + ".exe");

    /// <summary>
    /// Reads the site's release note for Windows x64. A missing note (404) means nothing is
    /// published yet and gives null; other failures throw.
    /// </summary>
    internal static async Task<Release?> Latest(CancellationToken token)
    {
        var site = new Uri(Payment.Site);
        using var response = await Http.GetAsync(new Uri(site, "releases/windows-x64.json"), token).ConfigureAwait(false);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        var note = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(
            await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        return new Release(new Version((string)note["version"]), ((string)note["digest"]).ToUpperInvariant(),
            Convert.ToInt64(note["size"]), (string)note["changes"], new Uri(site, (string)note["package"]));
    }

    /// <summary>
    /// Keeps only complete packages of versions newer than this one; partial downloads, packages
    /// whose content no longer matches their name and older versions are deleted.
    /// </summary>
    internal static void ClearCache()
    {
        if (!Directory.Exists(Cache)) return;
        var installed = new Version(typeof(Release).Assembly.GetName().Version.ToString(3));
        foreach (var file in Directory.GetFiles(Cache))
        {
            var parts = Path.GetFileName(file).Split('-');
            Version version;
            if (parts.Length == 3 && parts[0] == "MelraVia" && parts[2].EndsWith(".exe") &&
                Version.TryParse(parts[1], out version) && version > installed &&
                Hash(file) == parts[2].Substring(0, parts[2].Length - 4)) continue;
            File.Delete(file);
        }
    }

    static string Hash(string file)
    {
        using var stream = File.OpenRead(file);
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }

    bool Matches(string file) => File.Exists(file) && new FileInfo(file).Length == Size && Hash(file) == Digest;

    internal bool Ready() => Matches(Package);

    /// <summary>
    /// Downloads into a partial file, reporting whole percents, and renames it only when its size
    /// and digest match. A mismatch deletes the file and throws InvalidDataException.
    /// </summary>
    internal async Task Download(IProgress<int> progress, CancellationToken token)
    {
        Directory.CreateDirectory(Cache);
        var partial = Package + ".part";
        try
        {
            using (var response = await Http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
            using (var source = await response.EnsureSuccessStatusCode().Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var target = File.Create(partial))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read, reported = -1;
                while ((read = await source.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                {
                    if (done + read > Size) throw new InvalidDataException();
                    await target.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                    done += read;
                    var percent = (int)(done * 100 / Size);
                    if (percent != reported) progress.Report(reported = percent);
                }
            }
            if (!Matches(partial)) throw new InvalidDataException();
            File.Delete(Package);
            File.Move(partial, Package);
        }
        finally
        {
            File.Delete(partial);
        }
    }

    /// <summary>
    /// Starts the ready package elevated. A declined elevation throws Win32Exception 1223.
    /// </summary>
    internal Task Install(CancellationToken token) => Task.Run(() =>
    {
        if (!Ready()) throw new InvalidDataException();
        Process.Start(new ProcessStartInfo(Package) { UseShellExecute = true, Verb = "runas" })?.Dispose();
    }, token);
}
