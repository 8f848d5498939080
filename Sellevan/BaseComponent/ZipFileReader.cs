using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace BaseComponent
{
    public class ZipFileReader
    {
        /// <summary>
        /// The files of a zip by their path inside it (folders use "/"); folder entries are left out.
        /// </summary>
        public IDictionary<string, byte[]> ReadEntries(Stream zipStream)
        {
            var entries = new Dictionary<string, byte[]>();
            using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Read))
            {
                foreach (var entry in archive.Entries)
                {
                    if (entry.FullName.EndsWith("/"))
                    {
                        continue;
                    }

                    using (var data = entry.Open())
                    using (var bytes = new MemoryStream())
                    {
                        data.CopyTo(bytes);
                        entries[entry.FullName] = bytes.ToArray();
                    }
                }
            }

            return entries;
        }
    }
}
