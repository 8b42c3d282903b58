/*
 * Stateless helpers for a release update. They turn the address in the FORD_UPDATE_SERVER
 * environment variable into file URLs, read the JSON manifest into a Package, and compare its
 * version with Application.version. They also word the offer, find the folder holding the .app
 * bundle and check a downloaded zip against the Package. A Package from ReadPackage is the input
 * of IsOffered, Notice and CheckArchive, and nothing else is kept between calls. Manifest and
 * archive faults come out as InvalidDataException with a Russian message.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;

namespace Actor.Presentation
{
    internal static class FordRelease
    {
        /// <summary>
        /// ReadPackage builds this only after its checks pass: Version is non-null, Size is
        /// positive and Sha256 is 64 lowercase hex digits.
        /// </summary>
        internal sealed class Package
        {
            internal Version Version;
            internal long Size;
            internal string Sha256;
        }

        /// <summary>
        /// JsonUtility fills this by field name, so the fields must match the manifest's keys:
        /// version, and files holding name, size and sha256.
        /// </summary>
        [Serializable]
        private sealed class Manifest
        {
            public string version;
            public Entry[] files;
        }

        [Serializable]
        private sealed class Entry
        {
            public string name;
            public long size;
            public string sha256;
        }

        /// <summary>
        /// Null when the variable is unset; UrlFile then returns false, because Uri.TryCreate fails
        /// on null.
        /// </summary>
        internal static string Server()
        {
            return Environment.GetEnvironmentVariable("FORD_UPDATE_SERVER");
        }

        internal static bool UrlFile(ref string url, string file)
        {
            Uri server;
            // The raw string is searched for ? and #, because anything appended after them would
            // land in the query or fragment instead of the path.
            if (!Uri.TryCreate(url, UriKind.Absolute, out server) || url.IndexOfAny(new[] { '?', '#' }) >= 0 ||
                (server.Scheme != Uri.UriSchemeHttps && (server.Scheme != Uri.UriSchemeHttp || !server.IsLoopback)))
                return false;
            // TrimEnd gives exactly one slash whether or not the server address ends in one.
            url = server.AbsoluteUri.TrimEnd('/') + "/" + string.Join("/", file.Split('/').Select(Uri.EscapeDataString));
            return true;
        }

        internal static Package ReadPackage(string json, string file)
        {
            Manifest manifest;
            // JsonUtility reports malformed JSON as ArgumentException; mapping it to null sends
            // bad text down the same path as a JSON null.
            try { manifest = JsonUtility.FromJson<Manifest>(json); }
            catch (ArgumentException) { manifest = null; }
            if (manifest == null || manifest.files == null)
                throw new InvalidDataException("Сервер прислал повреждённый манифест обновления.");
            // Null items in the array are skipped, and the first entry whose name matches exactly
            // is taken.
            var entry = manifest.files.FirstOrDefault(item => item != null && item.name == file);
            if (entry == null)
                throw new InvalidDataException("В манифесте обновления нет файла " + file + ".");
            Version version;
            // Version.TryParse needs two to four numeric parts, so "new" fails. The hash must be
            // exactly 64 hex digits in either case; it is lowercased below to compare with the
            // lowercase digest that CheckArchive computes.
            if (!Version.TryParse(manifest.version, out version) || entry.size <= 0 || entry.sha256 == null ||
                entry.sha256.Length != 64 || !entry.sha256.All(Uri.IsHexDigit))
                throw new InvalidDataException("В манифесте обновления неверная версия, размер или контрольная сумма.");
            return new Package { Version = version, Size = entry.size, Sha256 = entry.sha256.ToLowerInvariant() };
        }

        internal static bool IsOffered(Package package)
        {
            // Only a strictly newer version is offered: 1.1.0 against 1.0.0 gives true, and 1.0.0
            // against 1.0.0 gives false. Version.Parse throws if Application.version is not a
            // valid version.
            return package.Version > Version.Parse(Application.version);
        }

        internal static string Notice(Package package)
        {
            // Sizes under 1 MiB are shown in whole KB rounded up: 1500 bytes gives (1500 + 1023) /
            // 1024 = 2 KB. Larger sizes are shown in MB with at most one decimal, in the current
            // culture: 1572864 bytes gives 1.5 MB.
            return string.Format("Доступна версия {0}, загрузка {1}.", package.Version, package.Size < 1048576
                ? (package.Size + 1023) / 1024 + " КБ" : string.Format("{0:0.#} МБ", package.Size / 1048576.0));
        }

        /// <summary>
        /// Returns true only when dataPath is &lt;name&gt;.app/Contents: /Applications/Ford/Bell at
        /// the Ford 2D.app/Contents gives /Applications/Ford. folder is set even when the result is
        /// false.
        /// </summary>
        internal static bool BaseFolder(out string folder)
        {
            string bundle = Path.GetDirectoryName(Application.dataPath);
            folder = Path.GetDirectoryName(bundle);
            return Path.GetFileName(Application.dataPath) == "Contents" && folder != null &&
                bundle.EndsWith(".app", StringComparison.Ordinal);
        }

        /// <summary>
        /// Hashes the whole file before opening it as a zip. It then requires every entry name to
        /// start with root/ and to hold no .. segment.
        /// </summary>
        internal static void CheckArchive(string zip, Package package, string root)
        {
            string sha256;
            using (var stream = File.OpenRead(zip))
                sha256 = Convert.ToHexStringLower(SHA256.HashData(stream));
            if (sha256 != package.Sha256)
                throw new InvalidDataException("Контрольная сумма обновления не совпала с манифестом.");
            string outside;
            try
            {
                // Splitting on both separators catches a .. written with backslashes. ZipFile
                // throws InvalidDataException for a file that is not a zip, and that is rethrown
                // with the Russian message.
                using (var archive = ZipFile.OpenRead(zip))
                    outside = archive.Entries.Select(entry => entry.FullName).FirstOrDefault(name =>
                        !name.StartsWith(root + "/", StringComparison.Ordinal) || name.Split('/', '\\').Contains(".."));
            }
            catch (InvalidDataException) { throw new InvalidDataException("Архив обновления повреждён."); }
            if (outside != null)
                throw new InvalidDataException("В архиве обновления есть файл вне " + root + "/: " + outside);
        }
    }
}
