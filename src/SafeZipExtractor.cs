/*
 * Extracts a ZIP archive into a destination folder, refusing any entry whose resolved path lands
 * outside that folder and any folder or existing target file marked as a reparse point. Both
 * public methods open the archive themselves and pass every entry name through NormalizeEntryName,
 * so later checks see only forward slashes. Extract calls EnsureSafeDirectory to walk each folder
 * level below the root, creating missing ones and checking existing ones, before a file is
 * written. GetSingleRootDirectory reports the top-level folder that every entry shares, or null.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace FenveZo
{
    internal static class SafeZipExtractor
    {
        /// <summary>
        /// Entries are handled in archive order, and an exception stops the loop with earlier
        /// entries already on disk.
        /// </summary>
        public static void Extract(string archivePath, string destinationPath, bool overwrite)
        {
            // Trimming the trailing separator lets the root be compared and sliced consistently
            // whether or not the caller passed a trailing slash; a drive or filesystem root such
            // as "C:\" or "/" keeps it, since without it the root is drive-relative or empty.
            string destinationRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destinationPath));
            string destinationRootWithSeparator = Path.EndsInDirectorySeparator(destinationRoot) ? destinationRoot : destinationRoot + Path.DirectorySeparatorChar;

            Directory.CreateDirectory(destinationRoot);
            // The root is checked before any entry, because CreateDirectory also succeeds on a
            // folder that already exists.
            RejectReparsePoint(destinationRoot);

            using (ZipArchive archive = ZipFile.OpenRead(archivePath))
            {
                for (int index = 0; index < archive.Entries.Count; index++)
                {
                    ZipArchiveEntry entry = archive.Entries[index];
                    string safeEntryName = NormalizeEntryName(entry.FullName);
                    if (safeEntryName.Length == 0)
                        continue;

                    string nativeEntryName = safeEntryName.Replace('/', Path.DirectorySeparatorChar);
                    // A rooted entry name makes Path.Combine drop destinationRoot, and GetFullPath
                    // folds ".." segments; with root C:\game, "a/../../x" becomes C:\x, which the
                    // prefix check below rejects.
                    string outputPath = Path.GetFullPath(Path.Combine(destinationRoot, nativeEntryName));
                    // Comparing against the root plus a trailing separator keeps a sibling such as
                    // "C:\game2" from passing as inside "C:\game"; paths that normalize to the
                    // root itself also fail, since they lack the separator, except at a drive or
                    // filesystem root, where a folder entry writes nothing and a file entry has no
                    // folder and is refused below.
                    if (!outputPath.StartsWith(destinationRootWithSeparator, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Entrada ZIP fora da pasta permitida: " + entry.FullName);

                    // A trailing slash marks a folder entry, which is created even when no file
                    // later goes into it.
                    if (safeEntryName.EndsWith("/", StringComparison.Ordinal))
                    {
                        EnsureSafeDirectory(destinationRoot, outputPath);
                        continue;
                    }

                    // GetDirectoryName returns null for a root path, and EnsureSafeDirectory
                    // throws on that.
                    string outputDirectory = Path.GetDirectoryName(outputPath);
                    EnsureSafeDirectory(destinationRoot, outputDirectory);

                    if (File.Exists(outputPath) && !overwrite)
                        throw new IOException("Arquivo ja existe: " + outputPath);
                    // An existing reparse point at the target is refused even when overwrite is
                    // true.
                    if (File.Exists(outputPath) && (File.GetAttributes(outputPath) & FileAttributes.ReparsePoint) != 0)
                        throw new InvalidDataException("Arquivo de destino usa reparse point: " + outputPath);

                    entry.ExtractToFile(outputPath, overwrite);
                }
            }
        }

        /// <summary>
        /// Returns the shared first segment of all entry names, compared case-insensitively but
        /// spelled as in the first entry; "Game/" and "game/bin/a.dll" give "Game". Returns null if
        /// a file sits at the top level, if two entries differ, or if no entry has a non-empty
        /// name.
        /// </summary>
        public static string GetSingleRootDirectory(string archivePath)
        {
            string rootDirectory = null;

            using (ZipArchive archive = ZipFile.OpenRead(archivePath))
            {
                for (int index = 0; index < archive.Entries.Count; index++)
                {
                    ZipArchiveEntry entry = archive.Entries[index];
                    string safeEntryName = NormalizeEntryName(entry.FullName);
                    bool isDirectory = safeEntryName.EndsWith("/", StringComparison.Ordinal);
                    string trimmedEntryName = safeEntryName.TrimEnd('/');

                    if (trimmedEntryName.Length == 0)
                        continue;

                    int separator = trimmedEntryName.IndexOf('/');
                    string candidate;
                    if (separator < 0)
                    {
                        // A file at the top level means no single folder wraps the contents.
                        if (!isDirectory)
                            return null;

                        candidate = trimmedEntryName;
                    }
                    else
                    {
                        // A leading slash would leave an empty root name, so the archive is
                        // rejected instead of returning null.
                        if (separator == 0)
                            throw new InvalidDataException("Raiz ZIP invalida: " + entry.FullName);

                        candidate = trimmedEntryName.Substring(0, separator);
                    }

                    // Names such as "./x" or "../x" reach here and throw.
                    if (candidate == "." || candidate == "..")
                        throw new InvalidDataException("Raiz ZIP invalida: " + entry.FullName);

                    if (rootDirectory == null)
                        rootDirectory = candidate;
                    else if (!string.Equals(rootDirectory, candidate, StringComparison.OrdinalIgnoreCase))
                        return null;
                }
            }

            return rootDirectory;
        }

        /// <summary>
        /// Throws on a null name or one holding a NUL character; backslashes become forward
        /// slashes, so "a\b" and "a/b" are treated alike.
        /// </summary>
        private static string NormalizeEntryName(string entryName)
        {
            if (entryName == null || entryName.IndexOf('\0') >= 0)
                throw new InvalidDataException("Nome de entrada ZIP invalido.");

            return entryName.Replace('\\', '/');
        }

        /// <summary>
        /// Expects directoryPath to start with destinationRoot, which the prefix check in Extract
        /// guarantees. With root C:\game and path C:\game\a\b, the slice gives "a\b", and the loop
        /// visits C:\game\a and then C:\game\a\b.
        /// </summary>
        private static void EnsureSafeDirectory(string destinationRoot, string directoryPath)
        {
            if (string.IsNullOrEmpty(directoryPath))
                throw new InvalidDataException("Diretorio de destino ZIP invalido.");

            string relativePath = directoryPath.Substring(destinationRoot.Length)
                .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string currentPath = destinationRoot;
            // A file directly under the root yields an empty relative path, so only the root is
            // checked again.
            if (relativePath.Length == 0)
            {
                RejectReparsePoint(currentPath);
                return;
            }

            // Splitting only on the native separator is enough, since Extract already converted
            // entry names to it.
            string[] parts = relativePath.Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            for (int index = 0; index < parts.Length; index++)
            {
                currentPath = Path.Combine(currentPath, parts[index]);
                if (Directory.Exists(currentPath))
                    RejectReparsePoint(currentPath);
                else
                    Directory.CreateDirectory(currentPath);
            }
        }

        /// <summary>
        /// GetAttributes needs the path to exist; callers pass only the created root or folders
        /// just found by Directory.Exists.
        /// </summary>
        private static void RejectReparsePoint(string directoryPath)
        {
            if ((File.GetAttributes(directoryPath) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Diretorio de destino usa reparse point: " + directoryPath);
        }
    }
}
