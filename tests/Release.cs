/*
 * Tests Release against a local HTTP server that answers one request: a package of known bytes is
 * served, downloaded into the per-user updates cache, and checked by its SHA-256 digest and
 * length. Ready and ClearCache are judged by which file names remain in that cache folder. A
 * separate test loads the brand icons from the assembly's resources at the small system icon size.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using MelraVia;
using Xunit;

namespace Tests
{
    public class ReleaseTests
    {
        /// <summary>
        /// The tests read this folder directly; the file names they expect follow
        /// MelraVia-&lt;version&gt;-&lt;digest&gt;.exe, and a .part file is planted to show that
        /// ClearCache removes it.
        /// </summary>
        static readonly string Cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelraVia", "Updates");

        /// <summary>
        /// Uppercase hex SHA-256 with BitConverter's dashes stripped, 64 characters, the same form
        /// the tests hand to Release as its expected digest.
        /// </summary>
        static string Digest(byte[] data)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
        }

        /// <summary>
        /// Serves one package from this machine, as the product site would.
        /// </summary>
        static HttpListener Serve(byte[] package, out Uri address)
        {
            // Next excludes its upper bound, so the port falls in 20000–39999.
            var port = new Random().Next(20000, 40000);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            address = new Uri("http://127.0.0.1:" + port + "/MelraVia.exe");
            // The callback does not call BeginGetContext again, so each Serve answers a single
            // request, whatever path under the prefix is asked for.
            listener.BeginGetContext(result =>
            {
                var context = listener.EndGetContext(result);
                context.Response.ContentLength64 = package.Length;
                context.Response.OutputStream.Write(package, 0, package.Length);
                context.Response.Close();
            }, null);
            // The caller's using block disposes the listener, which closes it and frees the port.
            return listener;
        }

        [Fact]
        public void DownloadGivesAReadyPackageAndClearCacheKeepsIt()
        {
            // Seed 3 makes the 200000 bytes, and so their digest, the same on every run.
            var package = new byte[200000];
            new Random(3).NextBytes(package);
            Uri address;
            using (var site = Serve(package, out address))
            {
                var release = new Release(new Version(9, 0, 1), Digest(package), package.Length, "Исправления", address);
                var percents = new System.Collections.Concurrent.ConcurrentQueue<int>();
                // SynchronousProgress records each percent on the reporting thread before Download
                // completes; Progress<int> would post reports elsewhere, so the check for 100
                // could run before that report arrived.
                release.Download(new SynchronousProgress(percents.Enqueue), CancellationToken.None).Wait();
                Assert.True(release.Ready());
                Assert.Contains(100, percents);
                // An older version carrying a matching digest and a part file are planted, so
                // ClearCache must tell them from the current ready package.
                var stale = Path.Combine(Cache, "MelraVia-0.0.1-" + Digest(package) + ".exe");
                File.WriteAllBytes(stale, package);
                File.WriteAllBytes(Path.Combine(Cache, "MelraVia-9.0.2-00.exe.part"), package);
                Release.ClearCache();
                // Only the downloaded 9.0.1 package is expected to survive the clearing.
                Assert.Equal(new[] { "MelraVia-9.0.1-" + Digest(package) + ".exe" }, Array.ConvertAll(Directory.GetFiles(Cache), Path.GetFileName));
                // A package changed after its download no longer counts as ready, and is cleared.
                File.WriteAllBytes(Directory.GetFiles(Cache)[0], new byte[package.Length]);
                Assert.False(release.Ready());
                Release.ClearCache();
                Assert.Empty(Directory.GetFiles(Cache));
            }
        }

        [Fact]
        public void ReadyAndDownloadRefuseAMismatch()
        {
            var package = new byte[1000];
            Uri address;
            using (var site = Serve(package, out address))
            {
                var wrongSize = new Release(new Version(9, 0, 3), Digest(package), 999, "", address);
                // The server sends 1000 bytes against a declared 999, so the download task faults;
                // Wait wraps that in an AggregateException whose inner exception must be
                // InvalidDataException.
                var error = Assert.Throws<AggregateException>(() => wrongSize.Download(new Progress<int>(), CancellationToken.None).Wait());
                Assert.IsType<InvalidDataException>(error.InnerException);
                Assert.False(wrongSize.Ready());
                // The refused download leaves no file for version 9.0.3 in the cache.
                Assert.Empty(Directory.GetFiles(Cache, "MelraVia-9.0.3-*"));
            }
            // No address is given because this release is never downloaded; its file is written by
            // hand under a claimed digest the bytes do not hash to, so Ready has to check the
            // content and not only the name.
            var wrongDigest = new Release(new Version(9, 0, 4), new string('A', 64), package.Length, "", null);
            File.WriteAllBytes(Path.Combine(Cache, "MelraVia-9.0.4-" + wrongDigest.Digest + ".exe"), package);
            Assert.False(wrongDigest.Ready());
            Release.ClearCache();
        }

        [Fact]
        public void BrandIconsLoadAtTheSmallSize()
        {
            var resources = new System.Resources.ResourceManager("MelraVia.g", typeof(Release).Assembly);
            // The Icon constructor picks the closest image in the file, so an icon without an
            // image at the small size would come back at another Size and fail the check.
            foreach (var suffix in new[] { "", "-busy", "-ok", "-error" })
                using (var stream = resources.GetStream("brand/melravia" + suffix + ".ico"))
                using (var icon = new System.Drawing.Icon(stream, SystemInformation.SmallIconSize))
                    Assert.Equal(SystemInformation.SmallIconSize, icon.Size);
        }

        /// <summary>
        /// Runs the given action inline on whichever thread reports.
        /// </summary>
        sealed class SynchronousProgress : IProgress<int>
        {
            readonly Action<int> report;
            internal SynchronousProgress(Action<int> report) { this.report = report; }
            public void Report(int value) => report(value);
        }
    }
}
