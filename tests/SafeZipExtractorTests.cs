/*
 * Tests SafeZipExtractor against real archives on disk. Each test builds its archives with
 * CreateArchive inside its own temporary folder, calls Extract or GetSingleRootDirectory, and then
 * checks the files on disk or the type of exception thrown. xUnit makes a new instance for each
 * test, so every test gets a fresh GUID folder, which Dispose deletes afterwards.
 */
using System;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace FenveZo
{
    public class SafeZipExtractorTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so the folder name is unique and
        /// contains no separators.
        /// </summary>
        private readonly string workPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string destinationPath;

        public SafeZipExtractorTests()
        {
            // Only the path is set here; tests that need the destination to exist before
            // extracting create it themselves.
            destinationPath = Path.Combine(workPath, "dest");
            Directory.CreateDirectory(workPath);
        }

        public void Dispose()
        {
            // The recursive delete also removes whatever extraction wrote under the destination.
            Directory.Delete(workPath, true);
        }

        // Each file entry holds its own name as its contents; names ending in "/" are folders.
        private string CreateArchive(params string[] entryNames)
        {
            string archivePath = Path.Combine(workPath, Guid.NewGuid().ToString("N") + ".zip");
            using (ZipArchive archive = ZipFile.Open(archivePath, ZipArchiveMode.Create))
            {
                for (int index = 0; index < entryNames.Length; index++)
                {
                    ZipArchiveEntry entry = archive.CreateEntry(entryNames[index]);
                    // Folder entries get no data written, so they stay empty and act only as
                    // directory markers.
                    if (entryNames[index].EndsWith("/", StringComparison.Ordinal))
                        continue;

                    using (StreamWriter writer = new StreamWriter(entry.Open()))
                        writer.Write(entryNames[index]);
                }
            }

            return archivePath;
        }

        [Fact]
        public void Extract_WritesNestedFoldersAndFiles()
        {
            // Mixing "/" and "\\" separators checks that both produce nested folders on disk, as
            // the two file assertions below expect.
            string archivePath = CreateArchive("pack/", "pack/empty/", "pack/sub/a.txt", "pack\\win\\b.txt");

            SafeZipExtractor.Extract(archivePath, destinationPath, false);

            Assert.True(Directory.Exists(Path.Combine(destinationPath, "pack", "empty")));
            Assert.Equal("pack/sub/a.txt", File.ReadAllText(Path.Combine(destinationPath, "pack", "sub", "a.txt")));
            Assert.Equal("pack\\win\\b.txt", File.ReadAllText(Path.Combine(destinationPath, "pack", "win", "b.txt")));

            // A drive or filesystem root as the destination keeps its own separator.
            string rootPath = Path.GetPathRoot(workPath);
            // For example, a root of "C:\" and a workPath of "C:\Temp\abc" give the entry name
            // "Temp\abc\root.txt". Extracting that into the bare root must land back inside
            // workPath.
            string rootEntryName = Path.GetRelativePath(rootPath, Path.Combine(workPath, "root.txt"));
            SafeZipExtractor.Extract(CreateArchive(rootEntryName), rootPath, false);
            Assert.Equal(rootEntryName, File.ReadAllText(Path.Combine(workPath, "root.txt")));
        }

        [Fact]
        public void Extract_ExistingFile_RefusedUnlessOverwrite()
        {
            string archivePath = CreateArchive("a.txt");
            string existingPath = Path.Combine(destinationPath, "a.txt");
            Directory.CreateDirectory(destinationPath);
            File.WriteAllText(existingPath, "old");

            // A refused overwrite must leave the old contents untouched, which the next assertion
            // checks.
            Assert.Throws<IOException>(() => SafeZipExtractor.Extract(archivePath, destinationPath, false));
            Assert.Equal("old", File.ReadAllText(existingPath));

            SafeZipExtractor.Extract(archivePath, destinationPath, true);
            Assert.Equal("a.txt", File.ReadAllText(existingPath));
        }

        [Fact]
        public void Extract_EntryOutsideDestination_Refused()
        {
            // A sibling whose name starts with the destination's must not pass as inside it.
            string archivePath = CreateArchive("../dest2/x.txt");

            Assert.Throws<InvalidDataException>(() => SafeZipExtractor.Extract(archivePath, destinationPath, false));
            // The missing folder shows the entry was refused before anything was written outside
            // the destination.
            Assert.False(Directory.Exists(Path.Combine(workPath, "dest2")));
        }

        [Fact]
        public void Extract_LinkedFolderOrFile_Refused()
        {
            string targetPath = Path.Combine(workPath, "target");
            string targetFilePath = Path.Combine(targetPath, "file.txt");
            Directory.CreateDirectory(targetPath);
            Directory.CreateDirectory(destinationPath);
            // Both links sit inside the destination but point outside it, so an entry reached
            // through either one would escape the destination.
            Directory.CreateSymbolicLink(Path.Combine(destinationPath, "linked"), targetPath);
            File.CreateSymbolicLink(Path.Combine(destinationPath, "linked.txt"), targetFilePath);
            File.WriteAllText(targetFilePath, "old");

            Assert.Throws<InvalidDataException>(() => SafeZipExtractor.Extract(CreateArchive("linked/x.txt"), destinationPath, false));
            // Passing true for overwrite still does not let an entry replace a linked file.
            Assert.Throws<InvalidDataException>(() => SafeZipExtractor.Extract(CreateArchive("linked.txt"), destinationPath, true));
            // The target folder still holds only its own file, so no entry was written through
            // either link.
            Assert.Equal(new[] { targetFilePath }, Directory.GetFileSystemEntries(targetPath));
            Assert.Equal("old", File.ReadAllText(targetFilePath));
        }

        [Fact]
        public void GetSingleRootDirectory_FindsWrappingFolderOnly()
        {
            Assert.Equal("pack", SafeZipExtractor.GetSingleRootDirectory(CreateArchive("pack/", "pack/a.txt", "pack/sub/b.txt")));
            // A top-level file means there is no wrapping folder, and two separate top-level
            // folders mean the same.
            Assert.Null(SafeZipExtractor.GetSingleRootDirectory(CreateArchive("top.txt")));
            Assert.Null(SafeZipExtractor.GetSingleRootDirectory(CreateArchive("one/a.txt", "two/b.txt")));
            // Names starting with "./" or "../" throw here rather than being reported as a root.
            Assert.Throws<InvalidDataException>(() => SafeZipExtractor.GetSingleRootDirectory(CreateArchive("./a.txt")));
            Assert.Throws<InvalidDataException>(() => SafeZipExtractor.GetSingleRootDirectory(CreateArchive("../a.txt")));
        }
    }
}
