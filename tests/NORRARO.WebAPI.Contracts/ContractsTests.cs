/*
 * Checks how the manifest, MD5 hashing and translation helpers finish when their input is missing,
 * locked or partly unset. Where hashing may run on another thread, the tests wait on the
 * completion event before reading the result.
 */
using System;
using System.IO;
using System.Threading;
using NORRARO.WebAPI.Contracts.CDN;
using NORRARO.WebAPI.Contracts.Helpers;
using NORRARO.WebAPI.Contracts.i18n;
using Xunit;

namespace NORRARO.Tests._011
{
    public class ContractsTests
    {
        [Fact]
        public void ManifestOfAGameWithALockedFileCompletesAsInvalid()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "game.exe");
            File.WriteAllText(path, "game");
            var manifest = new GameManifest();
            var done = new ManualResetEventSlim();
            manifest.HashingComplete += (s, e) => done.Set();
            // FileShare.None keeps the file unreadable while the manifest is built. The completion
            // event must still fire under the lock, and the manifest then counts as invalid.
            using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                manifest.CreateManifest(1, "Game", dir, false);
                Assert.True(done.Wait(5000));
            }
            Assert.True(manifest.IsInvalid);
        }

        [Fact]
        public void ManifestOfAMissingGameFolderCompletesAsInvalid()
        {
            var manifest = new GameManifest();
            var done = false;
            // A plain bool is enough here: checking it right after the call shows that a missing
            // folder completes before CreateManifest returns.
            manifest.HashingComplete += (s, e) => done = true;
            manifest.CreateManifest(1, "Game", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), false);
            Assert.True(done);
            Assert.True(manifest.IsInvalid);
        }

        [Fact]
        public void HashingAMissingFileAsynchronouslyFinishesWithoutAHash()
        {
            var hasher = new MD5Hasher();
            MD5Hasher.HashingFinishedEventArgs result = null;
            var done = new ManualResetEventSlim();
            hasher.OnFinished += (s, e) => { result = e; done.Set(); };
            hasher.HashAsync(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            Assert.True(done.Wait(5000));
            // Completion is still signalled for a missing file, with a null Hash rather than an
            // exception.
            Assert.Null(result.Hash);
        }

        class Title : TranslatableAPIData
        {
            [Translatable("Games", "1")] public string Name { get; set; }
        }

        class Page : TranslatableAPIData
        {
            public Title Header { get; set; }
            public Title Footer { get; set; }
        }

        class Strings : ITranslationService
        {
            /// <summary>
            /// Answers only for the key made from the attribute's two arguments joined by $, and
            /// only for de. Any other lookup returns null.
            /// </summary>
            public string TranslateKey(string key, string toLocale) => key == "Games$1" && toLocale == "de" ? "Spiel" : null;
        }

        [Fact]
        public void TranslatingAPageTranslatesItsChildrenAndSkipsAnUnsetOne()
        {
            // Footer is left null, so Translate must skip it while still walking into Header.
            var page = new Page { Header = new Title { Name = "Game" } };
            page.Translate(new Strings(), "de");
            Assert.Equal("Spiel", page.Header.Name);
        }
    }
}
