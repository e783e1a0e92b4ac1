/*
 * Reads, writes, sizes and deletes segment blobs in cloud blob storage over HTTP. Each blob is
 * addressed by revision and segment, and every request is authorized by a shared access signature
 * appended to its URL. Each public operation wraps a private single-request helper in the same
 * retry loop: up to eleven attempts with pauses that grow quadratically, retrying only network
 * failures and 500, 503 and 504 responses, with the caller's CloudTransferStats updated around the
 * whole call. Segment flags travel as blob metadata headers. An expiration time derived from the
 * signature when the handler is built lets callers check IsAccessExpired.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Codice.LogWrapper;

namespace Codice.CM.Common.Blobs
{
    /// <summary>
    /// Running total of uploaded bytes that several threads may update. Interlocked keeps each add
    /// and read atomic, and negative amounts undo the bytes of failed uploads.
    /// </summary>
    public class TransferSize
    {
        internal void AddTransferSize(long uploaded)
        {
            Interlocked.Add(ref mTransferSize, uploaded);
        }

        internal long GetTransferSize()
        {
            return Interlocked.Read(ref mTransferSize);
        }

        long mTransferSize = 0;
    }

    public class BlobHandler
    {
        /// <summary>
        /// The expiration is computed once, from the signature and the current UTC time, so the
        /// handler keeps that deadline for its whole lifetime.
        /// </summary>
        public static BlobHandler Build(RepId repId, CloudStorageSasConfiguration configuration)
        {
            return new BlobHandler(repId, configuration.DataFolderUrl, configuration.SharedAccessSignature,
                GetExpirationDate(configuration.SharedAccessSignature, DateTime.UtcNow));
        }

        /// <summary>
        /// The blob name is the revision and segment joined by a colon, e.g. revId 42 and segment 3
        /// give "42:3".
        /// </summary>
        public static string GetBlobName(long revId, ulong segment)
        {
            return revId + ":" + segment;
        }

        /// <summary>
        /// Compares against the adjusted deadline from GetExpirationDate, which normally lies
        /// before the signature's real expiry, so true is reported while some margin is left.
        /// </summary>
        public bool IsAccessExpired()
        {
            return DateTime.UtcNow >= mExpirationDate;
        }

        /// <summary>
        /// Downloads a blob into a new BlobData, taking IsLast and Compression from the metadata
        /// headers. A 404 is not an error here: the blob counts as missing and an empty final
        /// segment is returned. A 403 fails at once with CLOUD_FORBIDDEN_ERROR. Other failures are
        /// retried while IsRetryNeeded allows, and the final failure is counted as a failed blob
        /// before it propagates.
        /// </summary>
        public BlobData Read(long revId, ulong segment, CloudTransferStats stats)
        {
            string blobName = GetBlobName(revId, segment);

            // Stays 0 unless a read succeeds, so the finally block reports no bytes for failed or
            // missing blobs.
            int transferSize = 0;
            stats.StartBlobTransfer();
            try
            {
                var result = new BlobData();
                result.RevId = revId;
                result.Segment = segment;

                // Attempt 0 is the first try and attempts 1 to 10 are retries, so at most eleven
                // requests are sent.
                for (int i = 0; i <= MAX_NUMBER_OF_RETRIES; i++)
                {
                    if (i > 0)
                    {
                        stats.AddRetry();
                        // The pause before retry i is 100·i² ms: 100 ms before the first retry and
                        // 10 s before the tenth, about 38.5 s in total if all ten occur.
                        WaitBeforeRetry(i);
                    }

                    try
                    {
                        HttpStatusCode status = GetBlob(blobName, result, stats);
                        if (status == HttpStatusCode.OK)
                        {
                            transferSize = result.Data.Length;
                            return result;
                        }

                        // A status that isn't retryable, or any failing status on the last
                        // attempt, leaves the loop and ends in the generic READ_BLOB_ERROR below.
                        if (!IsRetryNeeded(i, status, "read", blobName))
                            break;
                    }
                    catch (WebException ex)
                    {
                        if (IsNotFoundError(ex))
                        {
                            stats.AddMissingBlob();
                            return GetMissingBlobData(result);
                        }

                        if (IsForbiddenError(ex))
                            throw new CmException(ex, "CLOUD_FORBIDDEN_ERROR");

                        // A retryable WebException falls through to the next iteration; otherwise
                        // the original exception is rethrown unchanged.
                        if (!IsRetryNeeded(i, ex, "read", blobName))
                            throw;
                    }
                    catch (Exception ex)
                    {
                        // Other exceptions are retried only when IsNetworkError recognizes them;
                        // anything else is wrapped together with the revision, segment and
                        // repository.
                        if (IsRetryNeeded(i, ex, "read", blobName))
                            continue;

                        throw new CmException(ex, "READ_BLOB_ERROR", result.RevId, result.Segment, mRepId);
                    }
                }

                // Reached only after a non-success status stopped the retries.
                throw new CmException("READ_BLOB_ERROR", result.RevId, result.Segment, mRepId);
            }
            catch
            {
                // Counts every exception that leaves the method, including forbidden and wrapped
                // errors, before rethrowing it.
                stats.AddFailedBlob();
                throw;
            }
            finally
            {
                stats.EndBlobTransfer(transferSize);
            }
        }

        /// <summary>
        /// Uploads under the revision:segment name without a shared TransferSize counter.
        /// </summary>
        public void Write(BlobData data, CloudTransferStats stats)
        {
            string blobName = GetBlobName(data.RevId, data.Segment);

            WriteWithName(data, blobName, null, stats);
        }

        /// <summary>
        /// Uploads the data as a block blob under an explicit name, and only 201 Created counts as
        /// success. When transferSize is given, PutBlob and WriteData subtract on any failure the
        /// bytes they added, so it keeps only bytes of uploads that did not fail. Retry and error
        /// handling mirror Read, except that a missing blob gets no special case.
        /// </summary>
        public void WriteWithName(
            BlobData data,
            string blobName,
            TransferSize transferSize,
            CloudTransferStats stats)
        {
            int transferedSize = 0;
            stats.StartBlobTransfer();
            try
            {
                for (int i = 0; i <= MAX_NUMBER_OF_RETRIES; i++)
                {
                    if (i > 0)
                    {
                        stats.AddRetry();
                        WaitBeforeRetry(i);
                    }

                    try
                    {
                        HttpStatusCode status = PutBlob(blobName, data, transferSize, stats);

                        // Any other status goes through the retry check, even one in the 2xx
                        // range.
                        if (status == HttpStatusCode.Created)
                        {
                            transferedSize = data.Data.Length;
                            return;
                        }

                        if (!IsRetryNeeded(i, status, "write", blobName))
                            break;
                    }
                    catch (WebException ex)
                    {
                        if (IsForbiddenError(ex))
                            throw new CmException(ex, "CLOUD_FORBIDDEN_ERROR");

                        if (!IsRetryNeeded(i, ex, "write", blobName))
                            throw;
                    }
                    catch (Exception ex)
                    {
                        if (IsRetryNeeded(i, ex, "write", blobName))
                            continue;

                        throw new CmException(ex, "WRITE_BLOB_ERROR", data.RevId, data.Segment, mRepId);
                    }
                }

                throw new CmException("WRITE_BLOB_ERROR", data.RevId, data.Segment, mRepId);
            }
            catch
            {
                stats.AddFailedBlob();
                throw;
            }
            finally
            {
                stats.EndBlobTransfer(transferedSize);
            }
        }

        /// <summary>
        /// Gets the blob's Content-Length with a HEAD request. A missing blob yields size 0 whether
        /// it is reported as a 404 status or as a 404 WebException, but only the exception path
        /// counts it as missing in the stats. The finally block reports 0 transferred bytes because
        /// no content is downloaded.
        /// </summary>
        public int GetBlobDataSize(string blobName, long revId, ulong segment, CloudTransferStats stats)
        {
            stats.StartBlobTransfer();
            try
            {
                for (int i = 0; i <= MAX_NUMBER_OF_RETRIES; i++)
                {
                    if (i > 0)
                    {
                        stats.AddRetry();
                        WaitBeforeRetry(i);
                    }

                    try
                    {
                        int size;
                        HttpStatusCode status = GetContentSize(blobName, out size);

                        if (status == HttpStatusCode.OK)
                        {
                            return size;
                        }

                        if (status == HttpStatusCode.NotFound)
                        {
                            // NOTE: this is a corner case, they should never request the size of a blob that doesn't exist
                            return 0;
                        }

                        if (!IsRetryNeeded(i, status, "get size", blobName))
                            break;
                    }
                    catch (WebException ex)
                    {
                        if (IsNotFoundError(ex))
                        {
                            stats.AddMissingBlob();
                            return 0; // This is a corner case too
                        }

                        if (IsForbiddenError(ex))
                            throw new CmException(ex, "CLOUD_FORBIDDEN_ERROR");

                        // Unlike Read, a WebException that isn't retryable is wrapped with the
                        // revision, segment and repository instead of being rethrown as it is.
                        if (!IsRetryNeeded(i, ex, "get size", blobName))
                            throw new CmException(ex, "GET_SIZE_BLOB_ERROR", revId, segment, mRepId);
                    }
                    catch (Exception ex)
                    {
                        if (IsRetryNeeded(i, ex, "get_size", blobName))
                            continue;

                        throw new CmException(ex, "GET_SIZE_BLOB_ERROR", revId, segment, mRepId);
                    }
                }

                throw new CmException("GET_SIZE_BLOB_ERROR", revId, segment, mRepId);
            }
            catch
            {
                stats.AddFailedBlob();
                throw;
            }
            finally
            {
                stats.EndBlobTransfer(0);
            }
        }

        /// <summary>
        /// Returns true on 202 Accepted and false when the blob doesn't exist, so a repeated delete
        /// returns false instead of failing.
        /// </summary>
        public bool Delete(string blobName, long revId, ulong segment, CloudTransferStats stats)
        {
            stats.StartBlobTransfer();
            try
            {
                for (int i = 0; i <= MAX_NUMBER_OF_RETRIES; i++)
                {
                    if (i > 0)
                    {
                        stats.AddRetry();
                        WaitBeforeRetry(i);
                    }

                    try
                    {
                        HttpStatusCode status = DeleteBlob(blobName);

                        if (status == HttpStatusCode.Accepted)
                        {
                            return true;
                        }

                        if (status == HttpStatusCode.NotFound)
                        {
                            return false;
                        }

                        if (!IsRetryNeeded(i, status, "delete", blobName))
                            break;
                    }
                    catch (WebException ex)
                    {
                        if (IsNotFoundError(ex))
                        {
                            stats.AddMissingBlob();
                            return false;
                        }

                        if (IsForbiddenError(ex))
                            throw new CmException(ex, "CLOUD_FORBIDDEN_ERROR");

                        if (IsRetryNeeded(i, ex, "delete", blobName))
                            continue;

                        throw new CmException(ex, "DELETE_BLOB_ERROR", revId, segment, mRepId);
                    }
                    catch (Exception ex)
                    {
                        if (IsRetryNeeded(i, ex, "delete", blobName))
                            continue;

                        throw new CmException(ex, "DELETE_BLOB_ERROR", revId, segment, mRepId);
                    }
                }

                throw new CmException("DELETE_BLOB_ERROR", revId, segment, mRepId);
            }
            catch
            {
                stats.AddFailedBlob();
                throw;
            }
            finally
            {
                stats.EndBlobTransfer(0);
            }
        }

        /// <summary>
        /// Chooses the time after which the signature should be treated as expired. The value after
        /// the se= or signedexpiry= key is cut at the next '&amp;', its colons are decoded and it
        /// is parsed. When expiry is more than four hours away, one hour of margin is kept, e.g.
        /// expiry in 10 h gives 9 h from now. Otherwise a fifth of the remaining time is kept, e.g.
        /// 2 h left gives the expiry minus 24 min. An unparsable value, or any exception, falls
        /// back to one hour from utcNow.
        /// </summary>
        public static DateTime GetExpirationDate(
            string sharedAccessSignature,
            DateTime utcNow)
        {
            try
            {
                int expiryIndex = GetExpirationDateStartIndex(sharedAccessSignature);

                // When no key is found the start index is -1, which makes IndexOf throw; the catch
                // below then returns the one-hour fallback.
                int nextQueryStringIndex = sharedAccessSignature.IndexOf("&", expiryIndex);

                string expiryDate = nextQueryStringIndex < 0 ?
                    sharedAccessSignature.Substring(expiryIndex) :
                    sharedAccessSignature.Substring(expiryIndex, nextQueryStringIndex - expiryIndex);

                // Only percent-encoded colons are turned back into ':' before parsing.
                expiryDate = expiryDate.Replace("%3A", ":");

                DateTime expTime;
                if (!DateTime.TryParse(expiryDate, out expTime))
                    return utcNow.AddHours(1);

                // TryParse can return local time for a value with a zone designator, so converting
                // keeps the subtraction below in UTC.
                expTime = expTime.ToUniversalTime();

                TimeSpan timeToExp = expTime - utcNow;
                if (timeToExp.TotalHours > 4)
                    return expTime.AddHours(-1);

                // For an already expired signature timeToExp is negative, so the result moves past
                // expTime, e.g. expiry 50 min ago gives expTime plus 10 min, which is still in the
                // past.
                return expTime.AddMinutes(-timeToExp.TotalMinutes / 5);
            }
            catch (Exception ex)
            {
                mLog.DebugFormat(
                    "Expiration time cannot be obtained. Error:{0}", ex.Message);

                return utcNow.AddHours(1);
            }
        }

        /// <summary>
        /// Returns the index where the value starts, just after the key, or -1. The leading '&amp;'
        /// or '?' stops a key from matching inside a longer parameter name.
        /// </summary>
        static int GetExpirationDateStartIndex(string sharedAccessSignature)
        {
            // In reality, the url can be a complex one e.g.
            // 'some_url&signedstart=2017-09-15T18%3A21%3A33Z&signedexpiry=2017-09-29T18%3A51%3A33Z'
            // where the '&signedexpiry=' is the part we're looking for. But it is completely 
            // valid consider '&se=', '&signedexpiry=' the only value to look for.

            // The second diagonal is just to be sure, we even consider the url to be 
            // 'blahblah?se=2017-09-15T18%3A21%3A33Z'

            string expKey = "&se=";

            int expiryIndex = sharedAccessSignature.IndexOf(expKey);
            if (expiryIndex >= 0)
                return expiryIndex + expKey.Length;

            expKey = "&signedexpiry=";

            expiryIndex = sharedAccessSignature.IndexOf(expKey);
            if (expiryIndex >= 0)
                return expiryIndex + expKey.Length;

            expKey = "?se=";

            expiryIndex = sharedAccessSignature.IndexOf(expKey);
            if (expiryIndex >= 0)
                return expiryIndex + expKey.Length;

            expKey = "?signedexpiry=";

            expiryIndex = sharedAccessSignature.IndexOf(expKey);
            if (expiryIndex >= 0)
                return expiryIndex + expKey.Length;

            return -1;
        }

        /// <summary>
        /// Turns the partly filled result into an empty, uncompressed, final segment, so a missing
        /// blob reads as empty content; the case is also logged as an error.
        /// </summary>
        BlobData GetMissingBlobData(BlobData result)
        {
            mLog.ErrorFormat("The data for revision {0} (segment {1}) doesn't exist on rep {2}. An empty data will be used.",
                result.RevId, result.Segment, mRepId);

            result.Compression = 0;
            result.IsLast = true;
            result.Data = new byte[] { };
            return result;
        }

        HttpStatusCode GetBlob(string blobName, BlobData data, CloudTransferStats stats)
        {
            // 480 is passed as the service operation timeout in seconds, which also makes
            // BuildRequest set ReadWriteTimeout to 960 s.
            HttpWebRequest request = BuildRequest(blobName, 480);

            request.Method = "GET";

            request.ContentLength = 0;
            request.ContentType = CONTENT_TYPE;

            AddCommonHeaders(request);

            // Metadata headers are read before the body. A compression header that isn't a number
            // makes short.Parse throw, which Read treats as a non-retryable READ_BLOB_ERROR.
            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                data.IsLast = GetIsLastValue(response);
                data.Compression = GetCompressionValue(response);

                ReadData(data, response, stats);

                return response.StatusCode;
            }
        }

        /// <summary>
        /// Sends one PUT with the bytes and metadata and returns the service status. WriteData
        /// credits transferSize chunk by chunk, and this method debits the full length when the
        /// response isn't 201 or GetResponse throws.
        /// </summary>
        HttpStatusCode PutBlob(
            string blobName,
            BlobData data,
            TransferSize transferSize,
            CloudTransferStats stats)
        {
            // If DataLength > -1 then DataLength is used instead, when reading a stream into a buffer
            // This is to avoid having another array of equal size
            var dataLength = data.DataLength > -1 ? data.DataLength : data.Data.Length;

            // The write timeout grows with size: 600 s per whole megabyte, with a minimum of one,
            // e.g. 3.5 MB gives 1800 s.
            HttpWebRequest request = BuildRequest(
                blobName,
                DEFAULT_WRITE_OPERATION_TIMEOUT_IN_SECONDS * GetMegaBytes(dataLength));

            request.Method = "PUT";
            // With write buffering off, the body streams straight to the connection, which relies
            // on the ContentLength set below.
            request.AllowWriteStreamBuffering = false;

            request.ContentLength = dataLength;
            request.ContentType = CONTENT_TYPE;

            AddCommonHeaders(request);
            SetIsLast(data.IsLast, request);
            SetCompression(data.Compression, request);

            // WriteData runs outside the try below, so a failure while writing is rolled back
            // once, by WriteData itself, and not again here.
            WriteData(data, request, transferSize, stats);

            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // Get size only calculates content length and does not include headers, so we substract by
                    // the number of data uploaded for consistency
                    if (transferSize != null && response.StatusCode != HttpStatusCode.Created)
                        transferSize.AddTransferSize(-dataLength);

                    return response.StatusCode;
                }
            }
            catch
            {
                // We don't know if the Put request finished by the time an exception is thrown
                if (transferSize != null)
                    transferSize.AddTransferSize(-dataLength);

                throw;
            }
        }

        /// <summary>
        /// Integer division rounds down, so 3.5 MB gives 3 and anything up to exactly 1 MB gives 1.
        /// </summary>
        static int GetMegaBytes(int dataSize)
        {
            var bytesInMegaByte = 1024 * 1024;

            // Avoid zero by returning in 1MB being the minimum size of a blob
            if (dataSize <= bytesInMegaByte)
                return 1;

            return dataSize / bytesInMegaByte;
        }

        HttpStatusCode DeleteBlob(string blobName)
        {
            // Requests without a body get a fixed 30 s operation timeout.
            HttpWebRequest request = BuildRequest(blobName, 30);
            request.Method = "DELETE";
            request.ContentLength = 0;
            request.ContentType = CONTENT_TYPE;

            AddCommonHeaders(request);

            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                return response.StatusCode;
            }
        }

        HttpStatusCode GetContentSize(string blobName, out int size)
        {
            // Requests without a body get a fixed 30 s operation timeout.
            HttpWebRequest request = BuildRequest(blobName, 30);
            request.Method = "HEAD";
            request.ContentLength = 0;
            request.ContentType = CONTENT_TYPE;

            AddCommonHeaders(request);

            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                size = GetSizeValue(response);

                return response.StatusCode;
            }
        }

        HttpWebRequest BuildRequest(
            string blobName,
            int operationTimeoutInSeconds)
        {
            // The timeout parameter is joined with '&', so the signature string must already open
            // the query string after the blob name.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(
                mBaseUrl + blobName +
                mSharedAccessSignature +
                "&timeout=" + operationTimeoutInSeconds.ToString());

            // A null proxy sends requests directly, without any system proxy.
            req.Proxy = null;
            req.Timeout = 5 * 60 * 1000; // Default timeout 5 mins

            // timeout is the time to wait between two consecutives write operations. 
            // The operation timeout is how much time the service will wait until computing 
            // the operation as failed. 
            // operation timeout is equivalent to ReadWriteTimeout.
            req.ReadWriteTimeout = operationTimeoutInSeconds * 2 * 1000;

            return req;
        }

        /// <summary>
        /// Every request carries the current UTC time in RFC1123 form, a fixed API version and the
        /// block blob type.
        /// </summary>
        static void AddCommonHeaders(HttpWebRequest request)
        {
            request.Headers.Add("x-ms-date", DateTime.UtcNow.ToString("R", CultureInfo.InvariantCulture));
            request.Headers.Add("x-ms-version", "2014-02-14");
            request.Headers.Add("x-ms-blob-type", "BlockBlob");
        }

        static bool IsNotFoundError(WebException ex)
        {
            // A WebException with no HTTP response, such as a connection failure, is never classed
            // as not found.
            HttpWebResponse response = ex.Response as HttpWebResponse;
            if (response == null)
                return false;

            return response.StatusCode == HttpStatusCode.NotFound;
        }

        static bool IsForbiddenError(WebException ex)
        {
            // A WebException with no HTTP response is never classed as forbidden.
            HttpWebResponse response = ex.Response as HttpWebResponse;
            if (response == null)
                return false;

            return response.StatusCode == HttpStatusCode.Forbidden;
        }

        static void SetIsLast(bool bIsLast, HttpWebRequest request)
        {
            // IsLast is stored as "T" or "F", and GetIsLastValue reads any value other than "T" as
            // false.
            SetMetadataHeader(IS_LAST_META_NAME, bIsLast ? "T" : "F", request);
        }

        static void SetCompression(short compresion, HttpWebRequest request)
        {
            // Invariant culture keeps the number readable by short.Parse in GetCompressionValue
            // whatever the locale.
            SetMetadataHeader(COMPRESSION_META_NAME, compresion.ToString(CultureInfo.InvariantCulture), request);
        }

        static void SetMetadataHeader(
            string metadataName, string metadataValue, HttpWebRequest request)
        {
            request.Headers.Add(
                GetMetadataHeaderName(metadataName), metadataValue);
        }

        static bool GetIsLastValue(HttpWebResponse response)
        {
            string isLast = GetMetadataValue(IS_LAST_META_NAME, response);
            return isLast == "T";
        }

        static short GetCompressionValue(HttpWebResponse response)
        {
            string compression = GetMetadataValue(COMPRESSION_META_NAME, response);
            return short.Parse(compression, CultureInfo.InvariantCulture);
        }

        static string GetMetadataValue(string metadaName, HttpWebResponse response)
        {
            return response.GetResponseHeader(GetMetadataHeaderName(metadaName));
        }

        static string GetMetadataHeaderName(string metadaName)
        {
            // The prefix turns a name such as "islast" into the user metadata header
            // "x-ms-meta-islast".
            return METADA_PREFIX + metadaName;
        }

        /// <summary>
        /// Allocates a buffer of exactly Content-Length bytes and fills it from the response; with
        /// length 0 the stream is never opened. The bytes received are added to the stats even when
        /// reading fails.
        /// </summary>
        static void ReadData(BlobData data, HttpWebResponse response, CloudTransferStats stats)
        {
            int responseSize = GetSizeValue(response);

            data.Data = new byte[responseSize];

            if (responseSize == 0)
                return;

            int transmitedBytes = 0;
            try
            {
                using (Stream reader = response.GetResponseStream())
                {
                    // Read may return fewer bytes than asked, so it loops until Content-Length
                    // bytes arrive; a stream that ends early returns 0 and fails the read.
                    while (transmitedBytes < data.Data.Length)
                    {
                        int read = reader.Read(
                            data.Data, transmitedBytes, data.Data.Length - transmitedBytes);

                        if (read == 0)
                            throw new IOException(
                                "The response stream ended before the expected content length.");

                        transmitedBytes += read;
                    }
                }
            }
            finally
            {
                stats.AddTransmittedSize(transmitedBytes);
            }
        }

        static int GetSizeValue(HttpWebResponse response)
        {
            // A Content-Length beyond int range makes int.Parse throw, so blobs larger than
            // int.MaxValue bytes can't be read.
            return int.Parse(response.GetResponseHeader("Content-Length"));
        }

        /// <summary>
        /// Writes the first dataLength bytes of Data in chunks sized by GetChunkSize, flushing each
        /// chunk and crediting transferSize for it. On failure the credited bytes are subtracted
        /// before rethrowing, and the stats get the bytes written either way.
        /// </summary>
        static void WriteData(BlobData data, HttpWebRequest request, TransferSize transferSize, CloudTransferStats stats)
        {
            int transmitedBytes = 0;

            try
            {
                using (Stream writer = request.GetRequestStream())
                {
                    // If DataLength > -1, then use it instead, when reading a stream into a buffer
                    // This is to avoid having another array of equal size
                    int dataLength = data.DataLength > -1 ? data.DataLength : data.Data.Length;
                    int chunkSize = GetChunkSize(dataLength);

                    do
                    {
                        // The last chunk is trimmed, e.g. 2500 bytes in 1024-byte chunks go out as
                        // 1024, 1024 and 452. With dataLength 0 the loop runs once and writes 0
                        // bytes.
                        if (transmitedBytes + chunkSize > dataLength)
                        {
                            chunkSize = dataLength - transmitedBytes;
                        }

                        writer.Write(data.Data, transmitedBytes, chunkSize);

                        writer.Flush();

                        if (transferSize != null)
                            transferSize.AddTransferSize(chunkSize);

                        transmitedBytes += chunkSize;
                    } while (transmitedBytes < dataLength);
                }
            }
            catch
            {
                if (transferSize != null && transmitedBytes > 0)
                    transferSize.AddTransferSize(-transmitedBytes);

                throw; // Re-throw it to be managed by the caller
            }
            finally
            {
                stats.AddTransmittedSize(transmitedBytes);
            }
        }

        /// <summary>
        /// Larger blobs use larger chunks: 1 KB below 100 KB, 10 KB below 1 MB and 50 KB otherwise,
        /// e.g. 300 KB goes out as 30 chunks of 10 KB.
        /// </summary>
        static int GetChunkSize(int dataLength)
        {
            const int MAX_2KB_CHUNK_WRITE = 1024 * 100;
            if (dataLength < MAX_2KB_CHUNK_WRITE)
            {
                return WRITE_CHUNK_SIZE;
            }

            const int MAX_10KB_CHUNK_WRITE = 1024 * 1024;
            if (dataLength < MAX_10KB_CHUNK_WRITE)
            {
                return 1024 * 10;
            }

            // If 1MB or more then 50KB
            return 1024 * 50;
        }

        static void WaitBeforeRetry(int retry)
        {
            Thread.Sleep(BASE_RETRY_WAIT * retry * retry);
        }

        /// <summary>
        /// Logs every failed attempt and returns false on the last one; before that, only 500, 503
        /// and 504 are retried.
        /// </summary>
        static bool IsRetryNeeded(
            int retry, HttpStatusCode status, string operation, string blobName)
        {
            mLog.InfoFormat("Retry:{0}. The {1} operation on {2} fails with code {3}",
                retry, operation, blobName, status);

            if (retry == MAX_NUMBER_OF_RETRIES)
                return false;

            return IsRetryNeeded(status);
        }

        /// <summary>
        /// Returns false on the last attempt; before that it retries socket failures and transient
        /// WebExceptions.
        /// </summary>
        static bool IsRetryNeeded(
            int retry, Exception ex, string operation, string blobName)
        {
            mLog.InfoFormat("Retry:{0}. The {1} operation on {2} fails with error {3}",
                retry, operation, blobName, ex.Message);

            if (retry == MAX_NUMBER_OF_RETRIES)
                return false;

            if (IsNetworkError(ex))
                return true;

            return IsWebRequestTransientError(ex);
        }

        /// <summary>
        /// Counts a disposed NetworkStream, or an IOException that wraps a SocketException, as a
        /// network error. An IOException with no inner exception yields false.
        /// </summary>
        static bool IsNetworkError(Exception ex)
        {
            if (ex is ObjectDisposedException)
                return ((ObjectDisposedException)ex).ObjectName == "System.Net.Sockets.NetworkStream";

            if (ex is IOException)
                ex = ex.InnerException;

            return ex as SocketException != null;
        }

        /// <summary>
        /// Any WebException status other than ProtocolError, such as a timeout or connection
        /// failure, is retried. A protocol error is retried only for the retryable status codes, or
        /// when it has no HTTP response.
        /// </summary>
        static bool IsWebRequestTransientError(Exception ex)
        {
            WebException wbEx = ex as WebException;
            if (wbEx == null)
                return false;

            if (wbEx.Status != WebExceptionStatus.ProtocolError)
                return true;

            HttpWebResponse response = wbEx.Response as HttpWebResponse;
            if (response == null)
                return true;

            return IsRetryNeeded(response.StatusCode);
        }

        static bool IsRetryNeeded(HttpStatusCode status)
        {
            if (status == HttpStatusCode.InternalServerError)
                return true;

            if (status == HttpStatusCode.ServiceUnavailable)
                return true;

            if (status == HttpStatusCode.GatewayTimeout)
                return true;

            return false;
        }

        BlobHandler(
            RepId repId,
            string baseUrl,
            string sharedAccessSignature,
            DateTime expirationDate)
        {
            mRepId = repId;
            mBaseUrl = baseUrl;
            mSharedAccessSignature = sharedAccessSignature;
            mExpirationDate = expirationDate;
        }

        readonly RepId mRepId;

        readonly string mSharedAccessSignature;
        readonly string mBaseUrl;

        /// <summary>
        /// Deadline computed by GetExpirationDate and read by IsAccessExpired.
        /// </summary>
        readonly DateTime mExpirationDate;

        static ILog mLog = LogManager.GetLogger("BlobStorage");

        const string CONTENT_TYPE = "application/octet-stream";
        const string METADA_PREFIX = "x-ms-meta-";
        const string IS_LAST_META_NAME = "islast";
        const string COMPRESSION_META_NAME = "compression";

        /// <summary>
        /// Counts retries after the first attempt, so eleven requests at most.
        /// </summary>
        const int MAX_NUMBER_OF_RETRIES = 10;
        /// <summary>
        /// Seconds of service timeout per megabyte of upload; see GetMegaBytes.
        /// </summary>
        const int DEFAULT_WRITE_OPERATION_TIMEOUT_IN_SECONDS = 600;
        const int BASE_RETRY_WAIT = 100; // in miliseconds
        /// <summary>
        /// Chunk size used for uploads under 100 KB.
        /// </summary>
        const int WRITE_CHUNK_SIZE = 1024;
    }
}
