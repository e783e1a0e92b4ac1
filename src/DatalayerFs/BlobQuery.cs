/*
 * Answers questions about a repository's revision data blobs by using a per-repository index cache
 * that maps a data request (object id, data type and segment) to a blob record offset. Only
 * ReadDataForObjects and GetDataForObjects read the blob data files. ReadDataForObjects groups
 * requests by the data file their offset falls in, then reads each file with one acquired reader
 * and one pooled buffer, writing every blob into the response packet. Requests the index does not
 * know are added to the packet builder's Unsolved list. The existence checks consult only the
 * cache, and most try enData before enExternal.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Server;
using Codice.CM.Data;
using Codice.Utils.Buffers;

using DatalayerFs.Caches;
using DatalayerFs.Serializers;

namespace DatalayerFs
{
  internal class BlobQuery : IBlobQuery
  {
    internal BlobQuery(
      StorageFiles storageFiles, BlobIndexCache blobIndexCache, ChildItemIndexCache childItemIndexCache,
      IGetOrganizationId getOrganizationId)
    {
      mStorageFiles = storageFiles;
      mBlobIndexCache = blobIndexCache;
      mChildItemIndexCache = childItemIndexCache;
      mGetOrganizationId = getOrganizationId;
    }

    /// <summary>
    /// Requests with objId -1 are dropped silently: they are neither read nor reported as unsolved.
    /// When every remaining request is unsolved, no file is opened.
    /// </summary>
    void IBlobQuery.ReadDataForObjects(RepId repId, IList<DataRequest> requests, DataPacketBuilder packetBuilder)
    {
      uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);

      ThreadSafeCache<DataRequest, long> repBlobIndexCache = mBlobIndexCache.GetRepositoryCache(orgId, repId);

      Dictionary<uint, List<DataRequest>> requestsByDataFile = GroupRequestsByDataFile(
        requests, packetBuilder, repBlobIndexCache, mStorageFiles.BlobDataFileSize);

      if (requestsByDataFile.Count == 0)
        return;

      ReadData(orgId, repId, requestsByDataFile, packetBuilder, repBlobIndexCache, mStorageFiles);
    }

    IList<ObjectDataInfo> IBlobQuery.GetDataForObjects(RepId repId, IList<DataRequest> requests)
    {
      // The offsets list is parallel to requests and holds -1 for requests missing from the index,
      // so the results stay aligned by position.
      List<long> offsets = GetRequestsOffsets(
        requests,
        mBlobIndexCache.GetRepositoryCache(Organizations.GetOrganizationId(mGetOrganizationId), repId));

      Dictionary<long, BlobRow> indexedBlobsByOffset = BlobReader.ReadBlobsIndexedByOffset(
        Organizations.GetOrganizationId(mGetOrganizationId), repId, offsets, mStorageFiles);

      return BuildObjectDataInfos(requests, offsets, indexedBlobsByOffset);
    }

    /// <summary>
    /// Only segment 0 is checked. A single DataRequest is reused and mutated for each revision,
    /// first as enData and then as enExternal, so a revision counts when either kind is indexed. An
    /// empty input returns an empty list without touching the cache.
    /// </summary>
    List<long> IBlobQuery.GetRevisionIdsWithData(RepId repId, ICollection<long> revIdsToCheck)
    {
      List<long> revWithData = new List<long>();

      if (revIdsToCheck.Count == 0)
        return revWithData;

      ThreadSafeCache<DataRequest, long> repBlobIndexCache = mBlobIndexCache.GetRepositoryCache(
        Organizations.GetOrganizationId(mGetOrganizationId), repId);

      DataRequest request = new DataRequest();
      request.segment = 0;
      foreach (long revId in revIdsToCheck)
      {
        request.type = EnumDataType.enData;
        request.objId = revId;

        if (repBlobIndexCache.Contains(request))
        {
          revWithData.Add(revId);
          continue;
        }

        request.type = EnumDataType.enExternal;

        if (repBlobIndexCache.Contains(request))
          revWithData.Add(revId);
      }

      return revWithData;
    }

    bool IBlobQuery.ExistsDirectoryChildren(RepId repId, long objId)
    {
      ThreadSafeCache<int, long> repChildItemIndexCache = mChildItemIndexCache.
        GetRepositoryCache(Organizations.GetOrganizationId(mGetOrganizationId), repId);

      // A directory is considered to have children when its id is present in the child item index
      // cache; objId is truncated to int for the lookup.
      return repChildItemIndexCache.Contains((int)objId);
    }

    /// <summary>
    /// Zero-size revisions and directories are skipped. The method returns true at the first other
    /// revision whose segment 0 enData entry is not indexed. External data is not consulted here.
    /// </summary>
    bool IBlobQuery.IsAnyChangesetRevisionDataMissing(RepId repId, long csetId, List<RevisionInfo> revs)
    {
      if (revs.Count == 0)
        return false;

      ThreadSafeCache<DataRequest, long> repBlobIndexCache = mBlobIndexCache.GetRepositoryCache(Organizations.GetOrganizationId(mGetOrganizationId), repId);

      DataRequest request = new DataRequest();
      request.segment = 0;
      request.type = EnumDataType.enData;

      foreach (RevisionInfo revInfo in revs)
      {
        if (revInfo.Size == 0 || revInfo.Type == EnumRevisionType.enDirectory)
          continue;

        request.objId = revInfo.Id;

        if (repBlobIndexCache.Contains(request))
          continue;

        return true;
      }

      return false;
    }

    /// <summary>
    /// revIds and segments are read in parallel by index, so segments needs at least revIds.Count
    /// items. Each pair counts as existing when its enData or its enExternal entry is indexed. A
    /// null or empty revIds returns an empty set.
    /// </summary>
    HashSet<DataObjIdPlusSegment> IBlobQuery.GetExistingFileData(
      RepId repId, IList<long> revIds, IList<ulong> segments)
    {
      HashSet<DataObjIdPlusSegment> existingData = new HashSet<DataObjIdPlusSegment>();

      if (revIds == null || revIds.Count == 0)
        return existingData;

      ThreadSafeCache<DataRequest, long> repBlobIndexCache = mBlobIndexCache.GetRepositoryCache(Organizations.GetOrganizationId(mGetOrganizationId), repId);

      DataRequest request = new DataRequest();

      for (int i = 0; i < revIds.Count; i++)
      {
        request.type = EnumDataType.enData;
        request.objId = revIds[i];
        request.segment = segments[i];

        if (repBlobIndexCache.Contains(request))
        {
          existingData.Add(new DataObjIdPlusSegment(revIds[i], segments[i]));
          continue;
        }

        request.type = EnumDataType.enExternal;

        if (repBlobIndexCache.Contains(request))
          existingData.Add(new DataObjIdPlusSegment(revIds[i], segments[i]));
      }

      return existingData;
    }

    static Dictionary<uint, List<DataRequest>> GroupRequestsByDataFile(
      IList<DataRequest> requests,
      DataPacketBuilder packetBuilder,
      ThreadSafeCache<DataRequest, long> repBlobIndexCache,
      long blobDataFileSize)
    {
      Dictionary<uint, List<DataRequest>> requestsByDataFile = new Dictionary<uint, List<DataRequest>>();

      foreach (DataRequest request in requests)
      {
        if (request.objId == -1)
          continue;

        long blobRecordOffset;

        if (!repBlobIndexCache.TryGet(request, out blobRecordOffset))
        {
          packetBuilder.Unsolved.Add(request);
          continue;
        }

        // The data file number is derived from the record offset and the configured data file
        // size. Requests that share a file number are grouped together so that each file is opened
        // once.
        uint fileNumber = BlobReader.GetFileNumber(blobRecordOffset, blobDataFileSize);

        // note: store the request instead of the whole blob record because we
        // only need the blob record to return the blob data. If we add the whole
        // blob record, we would use twice the amount of memory, because the
        // blob record includes the blob data, and then we would create a copy
        // when packing the response packet.

        List<DataRequest> requestsForDataFile;

        if (!requestsByDataFile.TryGetValue(fileNumber, out requestsForDataFile))
        {
          requestsForDataFile = new List<DataRequest>();
          requestsByDataFile[fileNumber] = requestsForDataFile;
        }

        requestsForDataFile.Add(request);
      }

      return requestsByDataFile;
    }

    /// <summary>
    /// The one pooled buffer of 5 * 1024 * 1024 bytes is shared across all data files through the
    /// same BlobRow. The finally block returns the buffer to the pool even when a read fails.
    /// </summary>
    static void ReadData(
      uint orgId,
      RepId repId,
      Dictionary<uint, List<DataRequest>> requestsByDataFile,
      DataPacketBuilder packetBuilder,
      ThreadSafeCache<DataRequest, long> repBlobIndexCache,
      StorageFiles storageFiles)
    {
      DataPacketWriter writer = packetBuilder.GetWriter();

      byte[] buffer = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(5 * 1024 * 1024);

      try
      {
        BlobRow blob = new BlobRow();
        blob.Data = buffer;

        foreach (KeyValuePair<uint, List<DataRequest>> kvp in requestsByDataFile)
          ReadData(orgId, repId, kvp.Key, kvp.Value, writer, packetBuilder, repBlobIndexCache, storageFiles, ref blob);
      }
      finally
      {
        FlexibleBufferPool.Shared.ReturnBuffer(buffer);
      }
    }

    /// <summary>
    /// The offset is looked up again rather than carried over from grouping, and a request that is
    /// missing from the cache at this point is reported as unsolved. The reader is acquired once
    /// per file and released in finally.
    /// </summary>
    static void ReadData(
      uint orgId,
      RepId repId,
      uint fileNumber,
      List<DataRequest> fileRequests,
      DataPacketWriter writer,
      DataPacketBuilder packetBuilder,
      ThreadSafeCache<DataRequest, long> repBlobIndexCache,
      StorageFiles storageFiles,
      ref BlobRow blob)
    {
      LockedStorageFile storageFile = storageFiles.GetRepositoryBlobDataFile(orgId, repId, fileNumber);

      long continuousReaderPosition;
      global::Codice.CM.Common.Serialization.PlasticBinaryReader continuousReader = storageFile.AcquireBinaryReader(out continuousReaderPosition);

      try
      {
        foreach (DataRequest request in fileRequests)
        {
          long blobRecordOffset;

          if (!repBlobIndexCache.TryGet(request, out blobRecordOffset))
          {
            packetBuilder.Unsolved.Add(request);
            continue;
          }

          // Converts the offset, which spans all data files, into a position inside this file.
          blobRecordOffset = BlobReader.GetFileOffset(blobRecordOffset, storageFiles.BlobDataFileSize);

          BlobReader.ReadBufferedBlob(continuousReader, blobRecordOffset, ref blob);
          // blob.Length is passed with the buffer because the pooled array can be longer than the
          // blob just read.
          writer.WriteData(request.objId, blob.Compression, request.segment, blob.IsLast, blob.Data, blob.Length);
        }
      }
      finally
      {
        storageFile.ReleaseReader(continuousReader);
      }
    }

    static List<long> GetRequestsOffsets(IList<DataRequest> requests,
      ThreadSafeCache<DataRequest, long> repBlobIndexCache)
    {
      List<long> offsets = new List<long>(requests.Count);

      foreach (DataRequest request in requests)
      {
        long blobRecordOffset;

        if (!repBlobIndexCache.TryGet(request, out blobRecordOffset))
        {
          offsets.Add(-1);
          continue;
        }

        offsets.Add(blobRecordOffset);
      }

      return offsets;
    }

    /// <summary>
    /// Produces exactly one result per request, in request order. A request gets null whenever its
    /// offset has no entry in the dictionary.
    /// </summary>
    static IList<ObjectDataInfo> BuildObjectDataInfos(
      IList<DataRequest> requests, List<long> offsets, Dictionary<long, BlobRow> indexedBlobsByOffset)
    {
      BlobRow tmpBlob = new BlobRow();
      List<ObjectDataInfo> objectDataInfos = new List<ObjectDataInfo>();

      for (int i = 0; i < requests.Count; i++)
      {
        if (!indexedBlobsByOffset.TryGetValue(offsets[i], out tmpBlob))
        {
          objectDataInfos.Add(null);
          continue;
        }

        objectDataInfos.Add(BuildObjectDataInfo(requests[i].objId, ref tmpBlob));
      }

      return objectDataInfos;
    }

    static ObjectDataInfo BuildObjectDataInfo(long objId, ref BlobRow blob)
    {
      var objectDataInfo = new ObjectDataInfo();

      objectDataInfo.Id = objId;
      objectDataInfo.CompressionType = (EnumCompressionType)blob.Compression;
      objectDataInfo.bLastSegment = blob.IsLast;
      // The array is assigned, not copied, so the returned info shares the byte array held by the
      // BlobRow.
      objectDataInfo.mData = blob.Data;

      return objectDataInfo;
    }

    StorageFiles mStorageFiles;
    IGetOrganizationId mGetOrganizationId;
    BlobIndexCache mBlobIndexCache;
    ChildItemIndexCache mChildItemIndexCache;
  }
}
