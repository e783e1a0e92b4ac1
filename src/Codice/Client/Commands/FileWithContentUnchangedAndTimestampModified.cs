/*
 * Immutable pair of a path and a UTC last-modified time, both set once in the constructor and
 * exposed as readonly fields.
 */
using System;

namespace Codice.Client.Commands
{
    public class FileWithContentUnchangedAndTimestampModified
    {
        public readonly string Path;
        public readonly DateTime LastModifiedUtc;

        public FileWithContentUnchangedAndTimestampModified(
            string path,
            DateTime lastModifiedUtc)
        {
            Path = path;
            LastModifiedUtc = lastModifiedUtc;
        }
    }
}
