using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop.Responses;
using NORRARO.Vridge.Transmission.Diagnostic;

namespace NORRARO.Vridge.Transmission.Injection.LibDrop
{
    /// <summary>
    /// Starts a game that has no VR support of its own with VRidge's libraries dropped beside it:
    /// the files of LibDrop/&lt;bitness&gt; and LibDrop/Both (next to this program) are copied into the
    /// game's folder, a game file of the same name is first moved aside, and removal deletes the
    /// dropped files and moves the game's own files back.
    /// </summary>
    internal class LibDropInjector : IVridgeInjector
    {
        private const string BackupExtension = ".vridgebak";
        /// <summary>Exit code reported while the game's own is not known.</summary>
        private const int UnknownExitCode = -15614564;

        private readonly string gamePath;
        private readonly string arguments;
        private readonly string gameFolder;
        private readonly List<string> droppedFiles = new List<string>();
        private Process process;

        public LibDropInjector(string gamePath, string arguments)
        {
            this.gamePath = gamePath;
            this.arguments = arguments;
            gameFolder = Path.GetDirectoryName(Path.GetFullPath(gamePath));
        }

        public bool IsDisposed { get; private set; }

        public int ProcessExitCode => process != null && process.HasExited ? process.ExitCode : UnknownExitCode;

        public StartStatus StartWithVridge()
        {
            if (!File.Exists(gamePath))
                return StartStatus.IncorrectPath;
            if (!ProbeAccess())
                return StartStatus.AccessDenied;

            try
            {
                foreach (var source in DropList())
                {
                    var target = Path.Combine(gameFolder, Path.GetFileName(source));
                    if (File.Exists(target) && !Native.MoveFileEx(target, target + BackupExtension, MoveFileFlags.ReplaceExisting))
                        throw new Win32Exception();
                    droppedFiles.Add(target);
                    File.Copy(source, target);
                    Logger.InjectionLog("Dropped " + target);
                }

                process = Process.Start(new ProcessStartInfo(gamePath, arguments ?? "") { WorkingDirectory = gameFolder });
                process.EnableRaisingEvents = true;
                process.Exited += (sender, args) => RemoveVridge();
                return StartStatus.Started;
            }
            catch (UnauthorizedAccessException e)
            {
                Logger.InjectionLog("Access denied while starting " + gamePath + ": " + e.Message);
                RemoveVridge();
                return StartStatus.AccessDenied;
            }
            catch (Exception e)
            {
                Logger.InjectionLog("Could not start " + gamePath + ": " + e);
                RemoveVridge();
                return StartStatus.UndefinedError;
            }
        }

        /// <summary>
        /// Deletes the dropped files and puts the game's own back. rebuildDropList also looks for
        /// files of the drop list left in the game folder by an earlier run; a file still in use
        /// is deleted at the next reboot, and with generateTutorialOnFail a file that can't be
        /// removed at all is listed in a note in the game folder.
        /// </summary>
        public void RemoveVridge(bool rebuildDropList = false, bool generateTutorialOnFail = false)
        {
            lock (droppedFiles)
            {
                if (rebuildDropList)
                    droppedFiles.AddRange(DropList().Select(f => Path.Combine(gameFolder, Path.GetFileName(f)))
                        .Where(f => File.Exists(f) && !droppedFiles.Contains(f)));

                var leftOver = new List<string>();
                foreach (var file in droppedFiles)
                {
                    try
                    {
                        File.Delete(file);
                        if (File.Exists(file + BackupExtension))
                            Native.MoveFileEx(file + BackupExtension, file, MoveFileFlags.ReplaceExisting);
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                    {
                        if (!Native.MoveFileEx(file, null, MoveFileFlags.DelayUntilReboot))
                            leftOver.Add(file);
                    }
                }
                droppedFiles.Clear();

                if (leftOver.Count > 0)
                {
                    Logger.InjectionLog("Could not remove: " + string.Join(", ", leftOver));
                    if (generateTutorialOnFail)
                        File.WriteAllLines(Path.Combine(gameFolder, "VRidge - remove these files.txt"),
                            new[] { "VRidge could not remove these files. Delete them, then rename any *" + BackupExtension + " file back:" }.Concat(leftOver));
                }

                IsDisposed = true;
            }
        }

        /// <summary>True when files can be written into the game's folder.</summary>
        public bool ProbeAccess()
        {
            var probe = Path.Combine(gameFolder, Path.GetRandomFileName());
            try
            {
                File.WriteAllBytes(probe, new byte[0]);
                File.Delete(probe);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>The libraries to drop for this game: those of its bitness and those for both.</summary>
        private IEnumerable<string> DropList()
        {
            var root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LibDrop");
            return new[] { GetBitness(gamePath), BitnessType.Both }
                .Select(b => Path.Combine(root, b.ToString()))
                .Where(Directory.Exists)
                .SelectMany(Directory.GetFiles);
        }

        /// <summary>Reads the machine field of the executable's PE header.</summary>
        private static BitnessType GetBitness(string exePath)
        {
            using (var reader = new BinaryReader(File.OpenRead(exePath)))
            {
                reader.BaseStream.Seek(0x3C, SeekOrigin.Begin);
                reader.BaseStream.Seek(reader.ReadInt32() + 4, SeekOrigin.Begin);
                return reader.ReadUInt16() == 0x8664 ? BitnessType.x64 : BitnessType.x32;
            }
        }
    }
}
