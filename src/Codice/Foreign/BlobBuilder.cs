/*
 * Turns a file on disk into a Git blob object and returns its SHA-1. Build picks a route by size.
 * A missing file becomes an empty blob through the memory builder. A file under
 * MemoryObjectBuilder.MAX_OBJECT_SIZE is read whole into mBuffer and handed to the memory builder.
 * A larger file is streamed through the disk builder in buffer-sized chunks. Both builders are
 * injected, so where and how the object is stored follows their own settings.
 */
using System.IO;
using LibGit2Sharp;

using Codice.LogWrapper;

namespace Codice.Foreign
{
    public class BlobBuilder
    {
        public BlobBuilder(MemoryObjectBuilder memoryObjBuilder, 
                           DiskObjectBuilder diskObjBuilder)
        {
            mMemoryBuilder = memoryObjBuilder;
            mDiskBuilder = diskObjBuilder;
        }

        public ObjectId BuildForTesting(string inputPath)
        {
            return Build(inputPath, string.Empty);
        }

        internal ObjectId Build(string inputPath, string name)
        {
            // A missing input is not an error: it is replaced by an empty blob and a warning, so
            // the caller still gets a usable SHA.
            if (!File.Exists(inputPath))
            {
                if (string.IsNullOrEmpty(name))
                    name = "unknown_name";

                ObjectId emptySha = mMemoryBuilder.WriteObject(
                    GitObjectType.Blob, new byte[0], 0);

                mLog.WarnFormat(
                    "The blob with name '{0}' couldn't be downloaded. It will be added as an empty blob with sha {1}",
                    name, emptySha.Sha);
                
                return emptySha;
            }

            using (FileStream inputStream = new FileStream(inputPath, FileMode.Open))
            {
                // Example: a 1MB file goes to WriteSmallBlob, while a file of exactly 2MB or more
                // goes to WriteLargeBlob.
                if (inputStream.Length < MemoryObjectBuilder.MAX_OBJECT_SIZE)
                    return WriteSmallBlob(inputStream);

                return WriteLargeBlob(inputStream); 
            }
        }

        static ILog mLog = LogManager.GetLogger("Git");

        ObjectId WriteSmallBlob(FileStream stream)
        {
            int length = (int)stream.Length;
            stream.Read(mBuffer, 0, length);
            return mMemoryBuilder.WriteObject(GitObjectType.Blob, mBuffer, length);
        }

        ObjectId WriteLargeBlob(FileStream inputStream)
        {
            // The disk builder needs Initialize, then WriteHeader, then WriteData one or more
            // times, then WriteObject, in that order. Finish runs in finally so the compressed
            // stream is closed even when writing fails.
            mDiskBuilder.Initialize();

            try
            {
                // The header carries the full file length before any data is read.
                mDiskBuilder.WriteHeader(GitObjectType.Blob, inputStream.Length);

                int read;
                // Each read fills at most the 4MB buffer, so a 5MB file arrives in chunks such as
                // 4MB and then 1MB, each hashed and written as it comes.
                while ((read = inputStream.Read(mBuffer, 0, mBuffer.Length)) != 0)
                {
                    mDiskBuilder.WriteData(mBuffer, read);
                }

                return mDiskBuilder.WriteObject(); 
            }
            finally
            {
                mDiskBuilder.Finish();
            }
        }
        MemoryObjectBuilder mMemoryBuilder;
        DiskObjectBuilder mDiskBuilder;
        /// <summary>
        /// Twice the memory threshold, so any file small enough for WriteSmallBlob fits whole here.
        /// </summary>
        byte[] mBuffer = new byte[MemoryObjectBuilder.MAX_OBJECT_SIZE * 2]; // 4MB
    }
}
