/*
 * Works inside an update folder. Enter creates parent/name, refusing a folder that is a link, and
 * returns its full path; Cleanup empties a folder but keeps it. File names a path inside it, by
 * default a fresh GUID with the .part extension.
 */
using System;
using System.IO;

namespace Actor.Presentation
{
    internal static class FordTempStorage
    {
        internal static string Enter(string parent, string name)
        {
            string folder = Path.Combine(parent, name);
            // LinkTarget is null for a folder that does not exist yet, so a first run passes; a
            // symbolic link there is refused before CreateDirectory could follow it.
            if (new DirectoryInfo(folder).LinkTarget != null)
                throw new IOException("Папка обновления не должна быть ссылкой: " + folder);
            return Directory.CreateDirectory(folder).FullName;
        }

        internal static void Cleanup(string folder)
        {
            foreach (var file in Directory.GetFiles(folder)) System.IO.File.Delete(file);
            foreach (var child in Directory.GetDirectories(folder)) Directory.Delete(child, true);
        }

        internal static string File(string folder)
        {
            return File(folder, Guid.NewGuid().ToString("N") + ".part");
        }

        internal static string File(string folder, string name)
        {
            return Path.Combine(folder, name);
        }
    }
}
