/*
 * Checks that LibDropInjector leaves a game's folder as it was when the game fails to start. A
 * missing exe must give IncorrectPath. A folder holding a minimal exe and its own dxgi.dll, next
 * to a drop folder with another dxgi.dll, must give UndefinedError. After that the injector must
 * be disposed, the game's dxgi.dll keeps its text and no extra file remains. Both folders are
 * deleted afterwards.
 */
using System;
using System.IO;
using System.Linq;
using NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop.Responses;
using NORRARO.Vridge.Transmission.Injection.LibDrop;
using Xunit;

namespace NORRARO.Tests._013
{
    public class InjectionTests
    {
        [Fact]
        public void AGameThatDoesNotStartLeavesItsFolderAsItWas()
        {
            Assert.Equal(StartStatus.IncorrectPath, new LibDropInjector("/nonexistent/game.exe", null).StartWithVridge());

            // The drop list beside the program: one library for both bitnesses.
            var dropDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LibDrop", "Both");
            Directory.CreateDirectory(dropDir);
            File.WriteAllText(Path.Combine(dropDir, "dxgi.dll"), "dropped");

            var game = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(game);
            try
            {
                // A game with its own dxgi.dll; its exe has a 64-bit PE header and nothing to run.
                var exe = Path.Combine(game, "game.exe");
                // 0x48 bytes: the MZ mark at 0, the offset 0x40 stored at 0x3C, and the PE
                // signature with its machine field at 0x40. There are no sections after it, so
                // nothing can run.
                var pe = new byte[0x48];
                pe[0] = (byte)'M'; pe[1] = (byte)'Z';
                BitConverter.GetBytes(0x40).CopyTo(pe, 0x3C);
                new byte[] { (byte)'P', (byte)'E', 0, 0, 0x64, 0x86 }.CopyTo(pe, 0x40);
                File.WriteAllBytes(exe, pe);
                File.WriteAllText(Path.Combine(game, "dxgi.dll"), "game's own");

                var injector = new LibDropInjector(exe, null);
                var status = injector.StartWithVridge();

                Assert.Equal(StartStatus.UndefinedError, status);
                Assert.True(injector.IsDisposed);
                Assert.Equal("game's own", File.ReadAllText(Path.Combine(game, "dxgi.dll")));
                // Sorting the names makes the comparison independent of the order in which
                // GetFiles returns them.
                Assert.Equal(new[] { "dxgi.dll", "game.exe" }, Directory.GetFiles(game).Select(Path.GetFileName).OrderBy(n => n));
            }
            finally
            {
                Directory.Delete(game, true);
                Directory.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LibDrop"), true);
            }
        }
    }
}
