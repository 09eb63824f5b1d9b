// Replacement for SevenZipSharp's SevenZipExtractor (namespace SevenZip), which no registry here
// serves. It does the work through SharpCompress, which reads 7z, zip and rar archives, and has
// only the members that the select-mod pages call. Each call opens the archive and closes it
// before it returns, so no file handle is left open.
namespace SevenZip
{
    using System;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using SharpCompress.Archives;
    using SharpCompress.Readers;

    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(byte percentDone)
        {
            this.PercentDone = percentDone;
        }

        public byte PercentDone { get; private set; }
    }

    public class SevenZipExtractor
    {
        private readonly string archivePath;
        private readonly ReadOnlyCollection<string> archiveFileNames;

        /// <summary>
        /// Reads the archive's entry list; a file that is not an archive throws here.
        /// </summary>
        public SevenZipExtractor(string archivePath)
        {
            this.archivePath = archivePath;
            using (IArchive archive = ArchiveFactory.Open(archivePath))
            {
                this.archiveFileNames = archive.Entries.Where(entry => !entry.IsDirectory).Select(entry => entry.Key).ToList().AsReadOnly();
            }
        }

        /// <summary>
        /// Raised after each file is written, with the percent of the files written so far.
        /// </summary>
        public event EventHandler<ProgressEventArgs> Extracting;

        /// <summary>
        /// The names of the file entries as stored, subfolders included.
        /// </summary>
        public ReadOnlyCollection<string> ArchiveFileNames
        {
            get { return this.archiveFileNames; }
        }

        /// <summary>
        /// Writes every file entry to Path.Combine(directory, name), creating its subfolders.
        /// </summary>
        public void ExtractArchive(string directory)
        {
            int written = 0;
            using (IArchive archive = ArchiveFactory.Open(this.archivePath))
            using (IReader reader = archive.ExtractAllEntries())
            {
                while (reader.MoveToNextEntry())
                {
                    if (reader.Entry.IsDirectory)
                    {
                        continue;
                    }

                    string target = Path.Combine(directory, reader.Entry.Key);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using (Stream output = File.Create(target))
                    {
                        reader.WriteEntryTo(output);
                    }

                    written++;
                    EventHandler<ProgressEventArgs> extracting = this.Extracting;
                    if (extracting != null)
                    {
                        extracting(this, new ProgressEventArgs((byte)(written * 100 / this.archiveFileNames.Count)));
                    }
                }
            }
        }
    }
}
