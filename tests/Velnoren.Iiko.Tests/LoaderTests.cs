/*
 * The loader's rules: the recent-log ring, the loader log's lines and their merge for plugin.logs,
 * and the refusals of a core update.
 */
using System;
using System.IO;
using Resto.Front.Api.Host;
using Velnoren.Iiko.Hosting;
using Xunit;

namespace Velnoren.Iiko.Tests
{
    /// <summary>
    /// Checks the bounded recent-log ring and the loader log's line format, time merge and reading,
    /// each through the static or instance calls alone.
    /// </summary>
    public sealed class LogTests
    {
        [Fact]
        public void TheRingKeepsTheNewestLines()
        {
            // Capacity 3 and four adds: "a" is dropped. Tail(10) asks for more than is held and
            // gets all three, oldest first. Tail(2) gets only the newest two.
            var ring = new LogRing(3);
            foreach (var line in new[] { "a", "b", "c", "d" }) ring.Add(line);
            Assert.Equal(new[] { "b", "c", "d" }, ring.Tail(10));
            Assert.Equal(new[] { "c", "d" }, ring.Tail(2));
        }

        [Fact]
        public void ALogLineStaysOnOneLine()
        {
            // Both the message and the exception text carry line breaks. The expected end shows
            // each break character turned into one space, so "\r\n" gives two spaces, and the
            // exception's type and message follow " | ". EndsWith leaves whatever precedes the
            // level unchecked.
            var line = LoaderLog.Line(LogLevel.Warning, "order refused:\r\nstop list", new InvalidOperationException("two\nlines"));
            Assert.DoesNotContain('\n', line);
            Assert.DoesNotContain('\r', line);
            Assert.EndsWith("Warning order refused:  stop list | InvalidOperationException: two lines", line);
        }

        [Fact]
        public void MergeOrdersBothLogsByTimeAndKeepsTheLast()
        {
            // Each line starts with a sortable UTC timestamp, and the two sources interleave as
            // loader a, core b, loader c, core d. A limit of 2 keeps the two latest in time order
            // (loader c, core d). A limit of 10 returns all four, interleaved by time.
            var ring = new[] { "2025-03-01T10:00:02.000Z Information core b", "2025-03-01T10:00:04.000Z Information core d" };
            var loader = new[] { "2025-03-01T10:00:01.000Z Information loader a", "2025-03-01T10:00:03.000Z Information loader c" };
            Assert.Equal(new[] { loader[1], ring[1] }, LoaderLog.Merge(ring, loader, 2));
            Assert.Equal(new[] { loader[0], ring[0], loader[1], ring[1] }, LoaderLog.Merge(ring, loader, 10));
        }

        /// <summary>
        /// A random name under the temp directory that is never created, so reading it must give an
        /// empty sequence.
        /// </summary>
        [Fact]
        public void ALoaderLogNotYetWrittenReadsEmpty() =>
            Assert.Empty(LoaderLog.Read(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))));
    }

    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own temporary data directory,
    /// removed with its contents in Dispose.
    /// </summary>
    public sealed class CoreLoaderTests : IDisposable
    {
        private readonly string _data = Directory.CreateTempSubdirectory("velnoren-loader-").FullName;

        public void Dispose() => Directory.Delete(_data, true);

        [Fact]
        public void AnUpdateToACoreNotThereOrThatFailedIsRefused()
        {
            // The FrontState is built and thrown away. The test relies only on its construction
            // happening before the loader is made.
            _ = new FrontState(Front.Load());
            using var loader = new CoreLoader(_data);

            // The fresh data directory has no cores folder, so the request fails and the reason
            // starts with not found.
            Assert.False(loader.RequestCoreUpdate("9.9.9", out var missing));
            Assert.StartsWith("core 9.9.9 not found", missing);

            // A core version lives in cores/<version>/Velnoren.Iiko.Core.dll. Plain text in that
            // file makes the load fail, and the version is then listed in FailedCoreVersions.
            var broken = Directory.CreateDirectory(Path.Combine(_data, "cores", "2.0.0")).FullName;
            File.WriteAllText(Path.Combine(broken, "Velnoren.Iiko.Core.dll"), "not an assembly");
            Assert.False(loader.RequestCoreUpdate("2.0.0", out var unloadable));
            Assert.StartsWith("core 2.0.0 cannot be loaded", unloadable);
            Assert.Equal(new[] { "2.0.0" }, loader.FailedCoreVersions);

            // Once a version is listed as failed, a new request is refused with exactly this
            // reason, and the refusal is written to the loader log in the data directory.
            Assert.False(loader.RequestCoreUpdate("2.0.0", out var again));
            Assert.Equal("core 2.0.0 failed before", again);
            Assert.Contains(LoaderLog.Read(_data), l => l.Contains("update refused: core 2.0.0 failed before"));
        }
    }
}
