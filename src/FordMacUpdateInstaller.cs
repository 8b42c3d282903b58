/*
 * Installs a downloaded update archive by launching a helper executable inside the macOS app
 * bundle, and marks a relaunched game as started. Start finds the bundle from the executable path
 * and passes the helper the archive path, its SHA-256 and a fresh GUID nonce as environment
 * variables. It then waits up to four minutes for the helper's first line of output. After the
 * first scene loads, ConfirmUpdatedVillage looks for --ford-update-launch followed by a GUID. If
 * it finds one, it writes a launched marker into the .ford-update-<guid> folder beside the bundle,
 * the same naming Start uses for its timeout cleanup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Actor.Presentation
{
    internal static class FordMacUpdateInstaller
    {
        /// <summary>
        /// _NSGetExecutablePath copies the executable's path into buffer and returns nonzero when
        /// capacity is too small, setting capacity to the size needed.
        /// </summary>
        [DllImport("/usr/lib/libSystem.B.dylib", EntryPoint = "_NSGetExecutablePath")]
        private static extern int ExecutablePath(byte[] buffer, ref uint capacity);

        /// <summary>
        /// The first call, with a null buffer and zero capacity, only asks for the size. The second
        /// fills the buffer, which is cut at the first zero byte and taken two folders up; e.g.
        /// X.app/Contents/MacOS/game resolves to X.app.
        /// </summary>
        private static string BundlePath()
        {
            uint capacity = 0;
            ExecutablePath(null, ref capacity);
            var buffer = new byte[capacity];
            if (capacity == 0 || ExecutablePath(buffer, ref capacity) != 0)
                throw new IOException("Не удалось определить путь к приложению.");
            int length = Array.IndexOf(buffer, (byte)0);
            return Path.GetFullPath(Path.Combine(
                Path.GetDirectoryName(Encoding.UTF8.GetString(buffer, 0, length)), "..", ".."));
        }

        internal static bool Start(string archive, string sha256, out string error)
        {
            try
            {
                string bundle = BundlePath();
                var info = new ProcessStartInfo(Path.Combine(bundle, "Contents", "Helpers", "FordUpdater"))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                };
                // The nonce also names the .ford-update-<nonce> folder beside the bundle that the
                // timeout branch removes.
                string nonce = Guid.NewGuid().ToString("D");
                info.EnvironmentVariables["FORD_UPDATE_NONCE"] = nonce;
                info.EnvironmentVariables["FORD_UPDATE_ZIP"] = Path.GetFullPath(archive);
                info.EnvironmentVariables["FORD_UPDATE_SHA256"] = sha256;
                using (var process = Process.Start(info))
                {
                    if (process == null)
                        throw new IOException("macOS не запустила установщик.");
                    // Only the helper's first stdout line decides the result: READY is success,
                    // ERROR <text> passes its text on, and anything else, including end of stream,
                    // gets a generic message.
                    var reader = process.StandardOutput.ReadLineAsync();
                    if (!reader.Wait(TimeSpan.FromMinutes(4)))
                    {
                        // The folder is deleted only if the killed helper exits within five
                        // seconds and the folder is not a reparse point, so the recursive delete
                        // does not descend through a link.
                        process.Kill();
                        if (process.WaitForExit(5000))
                        {
                            var drop = Path.Combine(Path.GetDirectoryName(bundle), ".ford-update-" + nonce);
                            if (Directory.Exists(drop) &&
                                (File.GetAttributes(drop) & FileAttributes.ReparsePoint) == 0)
                                Directory.Delete(drop, true);
                        }
                        error = "Истекло время подготовки обновления. Ваша игра по-прежнему открыта.";
                        return false;
                    }
                    string line = reader.Result;
                    if (line == "READY")
                    {
                        error = null;
                        return true;
                    }
                    // Example: a line of ERROR disk full yields disk full, since Substring(6)
                    // drops the prefix and its space.
                    error = line != null && line.StartsWith("ERROR ", StringComparison.Ordinal)
                        ? line.Substring(6)
                        : "Не удалось подготовить новую версию.";
                }
            }
            catch (Exception caught)
            {
                // Any exception from locating the bundle, launching the helper or reading its
                // output becomes a false result with its message appended.
                error = "Не удалось запустить обновление macOS. " + caught.Message;
            }
            return false;
        }

        /// <summary>
        /// Runs once at startup, after the first scene has loaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void ConfirmUpdatedVillage()
        {
            var args = Environment.GetCommandLineArgs();
            int option = Array.IndexOf(args, "--ford-update-launch");
            Guid operation;
            // Returns silently unless the flag is followed by a GUID in hyphenated D form and the
            // active scene is FordFlatVillage.
            if (option < 0 || option + 1 >= args.Length ||
                !Guid.TryParseExact(args[option + 1], "D", out operation) ||
                SceneManager.GetActiveScene().name != "FordFlatVillage") return;
            try
            {
                string drop = Path.Combine(Path.GetDirectoryName(BundlePath()),
                    ".ford-update-" + operation.ToString("D"));
                // A missing folder throws from GetAttributes and is only logged as a warning; the
                // mask test accepts a directory only if it is not a reparse point.
                var attributes = File.GetAttributes(drop);
                if ((attributes & (FileAttributes.ReparsePoint | FileAttributes.Directory)) !=
                    FileAttributes.Directory)
                    return;
                // CreateNew fails if the marker already exists, so a second launch with the same
                // GUID only logs a warning.
                using (var stream = new FileStream(Path.Combine(drop, "launched"),
                    FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                    stream.WriteByte(1);
            }
            catch (IOException caught) { UnityEngine.Debug.LogWarning(caught.Message); }
            catch (UnauthorizedAccessException caught) { UnityEngine.Debug.LogWarning(caught.Message); }
        }
    }
}
