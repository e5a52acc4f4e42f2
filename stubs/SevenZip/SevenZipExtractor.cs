// Stand-in for SevenZipSharp's SevenZipExtractor, which no registry here serves: only the members that
// DownLoadHelper calls, extracting a zip archive with System.IO.Compression.ZipFile.
using System;
using System.IO.Compression;

namespace SevenZip
{
    public class SevenZipExtractor : IDisposable
    {
        private readonly string archiveFileName;

        public SevenZipExtractor(string archiveFullName)
        {
            archiveFileName = archiveFullName;
        }

        public void ExtractArchive(string directory)
        {
            ZipFile.ExtractToDirectory(archiveFileName, directory);
        }

        public void Dispose()
        {
        }
    }
}
