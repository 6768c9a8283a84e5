// Stand-in for the Rebex zip library (namespaces Rebex, Rebex.IO, Rebex.IO.Compression, Rebex.Zip
// that the app imports): extracting and creating zip files, handed on to System.IO.Compression.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Rebex.IO
{
    /// <summary>What extraction does with a file that is already on disk.</summary>
    public enum ActionOnExistingFiles
    {
        OverwriteAll = 0,
        SkipAll = 1,
        ThrowException = 2,
    }
}

namespace Rebex.IO.Compression
{
    /// <summary>A zip archive that cannot be read, or an entry that would land outside the target folder.</summary>
    public class ZipException : IOException
    {
        public ZipException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }
}

namespace Rebex.Zip
{
    using Rebex.IO;
    using Rebex.IO.Compression;

    public static class ZipArchive
    {
        /// <summary>
        /// Unpacks every entry of the zip file at <paramref name="archivePath"/> into
        /// <paramref name="targetFolder"/> (created when missing), keeping the entries' folders.
        /// Returns the number of files written.
        /// </summary>
        public static int ExtractAll(string archivePath, string targetFolder, ActionOnExistingFiles onExisting = ActionOnExistingFiles.OverwriteAll)
        {
            string root = Path.GetFullPath(targetFolder);
            Directory.CreateDirectory(root);
            string rootWithSeparator = root.EndsWith(Path.DirectorySeparatorChar.ToString()) ? root : root + Path.DirectorySeparatorChar;
            int written = 0;

            System.IO.Compression.ZipArchive archive;
            try
            {
                archive = ZipFile.OpenRead(archivePath);
            }
            catch (InvalidDataException ex)
            {
                throw new ZipException("Not a zip archive: " + archivePath, ex);
            }

            using (archive)
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string relative = entry.FullName.Replace('\\', '/');
                    string destination = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
                    if (!destination.StartsWith(rootWithSeparator, StringComparison.Ordinal) && destination != root)
                    {
                        throw new ZipException("Zip entry points outside the target folder: " + entry.FullName);
                    }

                    if (relative.EndsWith("/"))
                    {
                        Directory.CreateDirectory(destination);
                        continue;
                    }

                    if (File.Exists(destination))
                    {
                        if (onExisting == ActionOnExistingFiles.SkipAll)
                        {
                            continue;
                        }

                        if (onExisting == ActionOnExistingFiles.ThrowException)
                        {
                            throw new IOException("File already exists: " + destination);
                        }
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    entry.ExtractToFile(destination, overwrite: true);
                    written++;
                }
            }

            return written;
        }

        /// <summary>
        /// Puts the given files into the zip file at <paramref name="archivePath"/> under their
        /// own names (no folders), creating the archive when missing and replacing entries of the
        /// same name. The archive itself is never added to itself. Returns the number of files added.
        /// </summary>
        public static int AddFiles(string archivePath, IEnumerable<string> files)
        {
            string archiveFullPath = Path.GetFullPath(archivePath);
            string folder = Path.GetDirectoryName(archiveFullPath);
            Directory.CreateDirectory(folder);
            int added = 0;

            using (var archive = ZipFile.Open(archivePath, File.Exists(archivePath) ? ZipArchiveMode.Update : ZipArchiveMode.Create))
            {
                foreach (string file in files)
                {
                    if (string.Equals(Path.GetFullPath(file), archiveFullPath, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    string name = Path.GetFileName(file);
                    if (archive.Mode == ZipArchiveMode.Update)
                    {
                        archive.GetEntry(name)?.Delete();
                    }

                    archive.CreateEntryFromFile(file, name, CompressionLevel.Optimal);
                    added++;
                }
            }

            return added;
        }
    }
}
