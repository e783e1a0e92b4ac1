/*
 * Converts item-handler message payloads to and from a binary stream through PlasticBinaryWriter
 * and PlasticBinaryReader. The payloads are revision specs, child-item lists, checkin sources and
 * results, lock requests, object data blocks, history entries, merge results and annotate graphs.
 * Each Serialize method has a Deserialize partner that must read the same fields, in the same
 * order and with the same types, because the stream carries no field names. Optional values are
 * guarded by a boolean or a count written ahead of them, and polymorphic values by a type byte.
 * Where owners are involved, the writer uses a SerializedObjectManager built around a Hashtable
 * and writes that table after the objects, so the reader must read every object before it can
 * resolve their Owner fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Codice.CM.Interfaces;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
  /// <summary>
  /// Static entry points grouped by message area in nested classes. No state is kept between calls,
  /// so each call builds whatever SerializedObjectManager or SerializationHelper it needs.
  /// </summary>
  public static class ItemHandlerMessagesSerialization
  {
    /// <summary>
    /// Writes cmPath, itemId, lbName, brName, changesetNumber and an optional repSpec, in that
    /// order. Null strings are sent as empty, so a null name comes back from DeserializeRevSpec as
    /// an empty string rather than null.
    /// </summary>
    public static void SerializeRevSpec(RevSpec revSpec, PlasticBinaryWriter writer)
    {
      if (string.IsNullOrEmpty(revSpec.cmPath))
        writer.WriteString(string.Empty);
      else
        writer.WriteString(revSpec.cmPath);

      writer.WriteInt64(revSpec.itemId);

      if (string.IsNullOrEmpty(revSpec.lbName))
        writer.WriteString(string.Empty);
      else
        writer.WriteString(revSpec.lbName);

      if (string.IsNullOrEmpty(revSpec.brName))
        writer.WriteString(string.Empty);
      else
        writer.WriteString(revSpec.brName);

      writer.WriteInt64(revSpec.changesetNumber);

      // Presence flag: true is followed by the RepSpec encoding and false by nothing, in which
      // case DeserializeRevSpec leaves repSpec unset.
      writer.WriteBool(revSpec.repSpec != null);
      if (revSpec.repSpec != null)
        SerializedObjectManager.SerializeRepSpec(revSpec.repSpec, writer);
    }

    public static RevSpec DeserializeRevSpec(PlasticBinaryReader reader)
    {
      // The reads mirror SerializeRevSpec field for field; reordering either side shifts every
      // later field in the message.
      RevSpec revSpec = new RevSpec();

      revSpec.cmPath = reader.ReadString();
      revSpec.itemId = reader.ReadInt64();
      revSpec.lbName = reader.ReadString();
      revSpec.brName = reader.ReadString();
      revSpec.changesetNumber = reader.ReadInt64();

      if (reader.ReadBoolean())
        revSpec.repSpec = SerializedObjectManager.DeserializeRepSpec(reader);

      return revSpec;
    }

    /// <summary>
    /// Writes an Int32 count and then each item, so an empty array writes only the count 0. The
    /// array itself must be non-null because Length is read first.
    /// </summary>
    public static void SerializeChildItemArray(
      ChildItem[] childInfos, PlasticBinaryWriter writer)
    {
      writer.WriteInt32(childInfos.Length);
      for (int i = 0; i < childInfos.Length; i++)
        SerializeChildItem(childInfos[i], writer);
    }

    public static ChildItem[] DeserializeChildItemArray(PlasticBinaryReader reader)
    {
      // Reads the count written by SerializeChildItemArray; a count of 0 yields an empty array,
      // never null.
      int arrayLen = reader.ReadInt32();
      List<ChildItem> childInfos = new List<ChildItem>();
      for (int i = 0; i < arrayLen; i++)
        childInfos.Add(DeserializeChildItem(reader));

      return childInfos.ToArray();
    }

    /// <summary>
    /// Appends FileItemId after the shared child-item encoding, so whoever reads this must consume
    /// that extra Int64 after the shared part, as DeserializeChildItem does.
    /// </summary>
    static void SerializeChildItem(ChildItem item, PlasticBinaryWriter writer)
    {
      SerializedObjectManager.SerializeChildItem(item, writer);
      writer.WriteInt64(item.FileItemId);
    }

    static ChildItem DeserializeChildItem(PlasticBinaryReader reader)
    {
      ChildItem item = SerializedObjectManager.DeserializeChildItem(reader) as ChildItem;
      item.FileItemId = reader.ReadInt64();

      return item;
    }

    public static class Checkin
    {
      /// <summary>
      /// pendingMergeLinks must be non-null here because it writes itself first. The remaining
      /// fields follow in the exact order DeserializeCheckinSource reads them.
      /// </summary>
      public static void SerializeCheckinSource(CheckinSource ciSource, PlasticBinaryWriter writer)
      {
        ciSource.pendingMergeLinks.Serialize(writer);
        writer.WriteString(ciSource.comment);
        writer.WriteUInt64(ciSource.utcTimeTicks);
        writer.WriteInt64(ciSource.parentCset);
        writer.WriteInt64(ciSource.newCsetId);
      }

      public static CheckinSource DeserializeCheckinSource(PlasticBinaryReader reader)
      {
        CheckinSource ciSource = new CheckinSource();
        // An empty SerializedPendingMergeLinks is created only so that its own Deserialize can
        // fill it from the stream.
        SerializedPendingMergeLinks sPendingMergeLinks = new SerializedPendingMergeLinks((PendingMergeLink[])null);
        sPendingMergeLinks.Deserialize(reader);
        ciSource.pendingMergeLinks = sPendingMergeLinks;

        ciSource.comment = reader.ReadString();
        ciSource.utcTimeTicks = reader.ReadUInt64();
        ciSource.parentCset = reader.ReadInt64();
        ciSource.newCsetId = reader.ReadInt64();

        return ciSource;
      }

      public static void SerializeCheckInResult(CheckInResult ciResult, PlasticBinaryWriter writer)
      {
        // A null Tree is replaced by an empty node with RepId.Invalid, so the reader, which always
        // expects a tree, stays aligned. The receiver then gets that empty node instead of null.
        SerializedTreeNode serializedTree = (ciResult.Tree == null) ? new SerializedTreeNode(RepId.Invalid, null) : ciResult.Tree;
        serializedTree.Serialize(writer);

        writer.WriteBool(ciResult.HasAfterTrigger);
        writer.WriteInt64(ciResult.CreatedChangesetId);
        writer.WriteString(ciResult.CreatedChangesets);
      }

      public static CheckInResult DeserializeCheckInResult(PlasticBinaryReader reader)
      {
        CheckInResult ciResult = new CheckInResult();
        // The tree is created first and filled in place, so Tree is never null after
        // deserialization.
        ciResult.Tree = new SerializedTreeNode(RepId.Invalid, null);
        ciResult.Tree.Deserialize(reader);

        ciResult.HasAfterTrigger = reader.ReadBoolean();
        ciResult.CreatedChangesetId = reader.ReadInt64();
        ciResult.CreatedChangesets = reader.ReadString();

        return ciResult;
      }

      /// <summary>
      /// The field order differs from CheckinSource: loadedChangesetId precedes comment, and
      /// DeserializeTryCheckinSource keeps that same order.
      /// </summary>
      public static void SerializeTryCheckinSource(TryCheckinSource ciSource, PlasticBinaryWriter writer)
      {
        ciSource.pendingMergeLinks.Serialize(writer);
        writer.WriteInt64(ciSource.loadedChangesetId);
        writer.WriteString(ciSource.comment);
        writer.WriteBool(ciSource.bCheckChanged);
      }

      public static TryCheckinSource DeserializeTryCheckinSource(PlasticBinaryReader reader)
      {
        TryCheckinSource ciSource = new TryCheckinSource();

        SerializedPendingMergeLinks sPendingMergeLinks = new SerializedPendingMergeLinks((PendingMergeLink[])null);
        sPendingMergeLinks.Deserialize(reader);
        ciSource.pendingMergeLinks = sPendingMergeLinks;

        ciSource.loadedChangesetId = reader.ReadInt64();
        ciSource.comment = reader.ReadString();
        ciSource.bCheckChanged = reader.ReadBoolean();
        return ciSource;
      }

      public static void SerializeCheckInException(CheckinException ciExcept, PlasticBinaryWriter writer)
      {
        // ItemId is an object. A Guid goes through the GUID encoding, and any other value is
        // converted with Convert.ToInt64. For example, an int 42 sends flag true and 42L, and the
        // reader returns a boxed long 42, not an int.
        bool bIsLong = !(ciExcept.ItemId is Guid);
        writer.WriteBool(bIsLong);

        if (bIsLong)
          writer.WriteInt64(Convert.ToInt64(ciExcept.ItemId));
        else
          SerializedObjectManager.SerializeGUID((Guid)ciExcept.ItemId, writer);

        // In this flag, true means the exception is null and nothing follows; false is followed by
        // the plastic exception encoding.
        writer.WriteBool(ciExcept.Exception == null);
        if (ciExcept.Exception == null)
          return;

        PlasticExceptionSerialization.SerializePlasticException(ciExcept.Exception, writer);
      }

      public static CheckinException DeserializeCheckInException(PlasticBinaryReader reader)
      {
        bool bIsLong = reader.ReadBoolean();
        object itemId;
        if (bIsLong)
          itemId = reader.ReadInt64();
        else
          itemId = SerializedObjectManager.DeserializeGUID(reader);

        bool bNullException = reader.ReadBoolean();
        if (bNullException)
          return new CheckinException(itemId, null);

        // The as cast turns a deserialized exception that is not a CmException into null, so the
        // result can carry a null exception even though one was sent.
        CmException exception = PlasticExceptionSerialization.DeserializePlasticException(reader) as CmException;

        return new CheckinException(itemId, exception);
      }
    }

    public static class Lock
    {
      /// <summary>
      /// Count-prefixed list with the same layout as the child-item arrays: an Int32 length, then
      /// each item.
      /// </summary>
      public static void SerializeLockRepItemArray(
        LockRepItem[] lockItems, PlasticBinaryWriter writer)
      {
        writer.WriteInt32(lockItems.Length);
        for (int i = 0; i < lockItems.Length; i++)
          SerializeLockRepItem(lockItems[i], writer);
      }

      public static LockRepItem[] DeserializeLockRepItemArray(PlasticBinaryReader reader)
      {
        int arrayLen = reader.ReadInt32();
        List<LockRepItem> lockItems = new List<LockRepItem>();
        for (int i = 0; i < arrayLen; i++)
          lockItems.Add(DeserializeLockRepItem(reader));

        return lockItems.ToArray();
      }

      public static void SerializeLockRepItem(LockRepItem lockItem, PlasticBinaryWriter writer)
      {
        writer.WriteInt64(lockItem.ItemId);
        writer.WriteInt64(lockItem.RevId);
        writer.WriteString(lockItem.CmPath);
      }

      public static LockRepItem DeserializeLockRepItem(PlasticBinaryReader reader)
      {
        // Only the two ids and the path travel, so the rebuilt RevisionInfo has ItemId and Id set
        // and every other field left at its default.
        long itemId = reader.ReadInt64();
        long revId = reader.ReadInt64();
        string cmPath = reader.ReadString();

        RevisionInfo rev = new RevisionInfo();
        rev.ItemId = itemId;
        rev.Id = revId;
        return new LockRepItem(rev, cmPath);
      }

      public static void SerializeLockRepSource(
        LockRepSource lockSrc, PlasticBinaryWriter writer)
      {
        writer.WriteInt64(lockSrc.BranchId);

        // LockServer is optional and guarded by a presence flag, while WorkspaceName is always
        // written.
        writer.WriteBool(lockSrc.LockServer != null);
        if (lockSrc.LockServer != null)
        {
          writer.WriteString(lockSrc.LockServer);
        }

        writer.WriteString(lockSrc.WorkspaceName);

        SerializeLockRepItemArray(lockSrc.LockItems, writer);
      }

      public static LockRepSource DeserializeLockRepSource(PlasticBinaryReader reader)
      {
        LockRepSource lockSrc = new LockRepSource();
        lockSrc.BranchId = reader.ReadInt64();
        if (reader.ReadBoolean())
          lockSrc.LockServer = reader.ReadString();
        lockSrc.WorkspaceName = reader.ReadString();
        lockSrc.LockItems = DeserializeLockRepItemArray(reader);

        return lockSrc;
      }

      /// <summary>
      /// Same layout as SerializeLockRepSource except for the items, whose encoding depends on
      /// version. Writer and reader must be given the same version, or every field after the first
      /// item's LoadedRevId is misread.
      /// </summary>
      public static void SerializeExtendedLockRepSource(
        ExtendedLockRepSource lockSource,
        byte version,
        PlasticBinaryWriter writer)
      {
        writer.WriteInt64(lockSource.BranchId);

        writer.WriteBool(lockSource.LockServer != null);
        if (lockSource.LockServer != null)
          writer.WriteString(lockSource.LockServer);

        writer.WriteString(lockSource.WorkspaceName);

        SerializeExtendedLockRepItemArray(lockSource.LockItems, version, writer);
      }

      public static ExtendedLockRepSource DeserializeExtendedLockRepSource(
        PlasticBinaryReader reader,
        byte version)
      {
        ExtendedLockRepSource lockSrc = new ExtendedLockRepSource();

        lockSrc.BranchId = reader.ReadInt64();

        if (reader.ReadBoolean())
          lockSrc.LockServer = reader.ReadString();

        lockSrc.WorkspaceName = reader.ReadString();

        lockSrc.LockItems = DeserializeExtendedLockRepItemArray(reader, version);

        return lockSrc;
      }

      static void SerializeExtendedLockRepItemArray(
        ExtendedLockRepItem[] lockItems, byte version,
        PlasticBinaryWriter writer)
      {
        writer.WriteInt32(lockItems.Length);
        for (int i = 0; i < lockItems.Length; i++)
        {
          ExtendedLockRepItem item = lockItems[i];
          SerializedExtendedLockRepItem(item, version, writer);
        }
      }

      static void SerializedExtendedLockRepItem(
        ExtendedLockRepItem lockItem, byte version,
        PlasticBinaryWriter writer)
      {
        writer.WriteInt64(lockItem.ItemId);
        writer.WriteInt64(lockItem.LoadedRevId);
        // Version 2 inserts CopiedRevId between LoadedRevId and CmPath, and any other version
        // omits it. For example, one item takes 8 + 8 bytes plus the path string in version 1, and
        // 8 bytes more in version 2.
        if (version == 2)
          writer.WriteInt64(lockItem.CopiedRevId);

        writer.WriteString(lockItem.CmPath);
      }

      static ExtendedLockRepItem[] DeserializeExtendedLockRepItemArray(
        PlasticBinaryReader reader, byte version)
      {
        int arrayLen = reader.ReadInt32();
        List<ExtendedLockRepItem> lockItems =
          new List<ExtendedLockRepItem>();

        for (int i = 0; i < arrayLen; i++)
          lockItems.Add(DeserializeExtendedLockRepItem(reader, version));

        return lockItems.ToArray();
      }

      static ExtendedLockRepItem DeserializeExtendedLockRepItem(
        PlasticBinaryReader reader, byte version)
      {
        long itemId = reader.ReadInt64();
        long loadedRevId = reader.ReadInt64();
        // When the version 2 field is absent, the item gets -1 as its copied revision id.
        long copiedRevId = (version == 2) ? reader.ReadInt64() : -1;
        string cmPath = reader.ReadString();

        return new ExtendedLockRepItem(
          itemId,
          loadedRevId,
          copiedRevId,
          cmPath);
      }
    }

    public static class Data
    {
      public static void SerializeSingleBaseObjectDataInfo(
        BaseObjectDataInfo dataInfo,
        PlasticBinaryWriter writer)
      {
        // A fresh manager is built for this single value, whereas the array form below shares one
        // manager across all its elements.
        SerializedObjectManager manager = new SerializedObjectManager(null, false, false);
        SerializeBaseObjectDataInfo(manager, dataInfo, writer);
      }

      /// <summary>
      /// buffer may be null, in which case the data block gets its own array;
      /// DeserializeObjectDataInfo explains both paths.
      /// </summary>
      public static BaseObjectDataInfo DeserializeSingleBaseObjectDataInfo(
        PlasticBinaryReader reader, byte[] buffer)
      {
        SerializedObjectManager manager = new SerializedObjectManager(null, false, false);
        BaseObjectDataInfo info = DeserializeBaseObjectDataInfo(manager, reader, buffer);
        return info;
      }

      public static void SerializeBaseObjectDataInfoArray(
        BaseObjectDataInfo[] dataInfos, PlasticBinaryWriter writer)
      {
        SerializedObjectManager manager = new SerializedObjectManager(null, false, false);

        writer.WriteInt32(dataInfos.Length);

        for (int i = 0; i < dataInfos.Length; i++)
          SerializeBaseObjectDataInfo(manager, dataInfos[i], writer);
      }

      public static BaseObjectDataInfo[] DeserializeBaseObjectDataInfoArray(
        PlasticBinaryReader reader,
        byte[] buffer)
      {
        SerializedObjectManager manager = new SerializedObjectManager(null, false, false);

        int arrayLen = reader.ReadInt32();
        List<BaseObjectDataInfo> dataInfos = new List<BaseObjectDataInfo>();

        for (int i = 0; i < arrayLen; i++)
          dataInfos.Add(DeserializeBaseObjectDataInfo(manager, reader, buffer));

        return dataInfos.ToArray();
      }

      /// <summary>
      /// Type tag written after the null flag to choose between the two BaseObjectDataInfo
      /// subclasses on reading.
      /// </summary>
      static readonly byte IS_OBJECT_DATA_INFO = 0;
      static readonly byte IS_DIR_REV_DATA_INFO = 1;

      static void SerializeDirectoryRevisionDataInfo(
        SerializedObjectManager manager,
        DirectoryRevisionDataInfo dirInfo, PlasticBinaryWriter writer)
      {
        // Layout: child count, each child via the shared encoder, Id, optional owner index,
        // last-segment flag, compression as Int16 and data type as one byte.
        writer.WriteInt32(dirInfo.Length);

        for (int i = 0; i < dirInfo.Length; i++)
          SerializedObjectManager.SerializeChildItem(dirInfo[i], writer);

        writer.WriteInt64(dirInfo.Id);

        // The owner index is written only when GetSeidIndex does not return -1, and the reader
        // reads one only when HasToSerializeSeid() is true. Both managers must agree, or the
        // stream shifts by two bytes.
        short seidIndex = manager.GetSeidIndex(dirInfo.Owner);
        if (seidIndex != -1)
          writer.WriteInt16(seidIndex);

        writer.WriteBool(dirInfo.bLastSegment);
        writer.WriteInt16((short)dirInfo.CompressionType);
        // DataType passes through short to byte, so only its low eight bits are sent, and the
        // reader reads a single byte back.
        writer.WriteByte((byte)(short)dirInfo.DataType);
      }

      static DirectoryRevisionDataInfo DeserializeDirectoryRevisionDataInfo(
        SerializedObjectManager manager,
        PlasticBinaryReader reader)
      {
        int length = reader.ReadInt32();

        List<ChildItem> childItems = new List<ChildItem>();
        for (int i = 0; i < length; i++)
          childItems.Add(SerializedObjectManager.DeserializeChildItem(reader) as ChildItem);

        DirectoryRevisionDataInfo dirInfo = new DirectoryRevisionDataInfo(childItems.ToArray());
        dirInfo.Id = reader.ReadInt64();

        // The owner comes back as a SEID built from the decimal text of the Int16 index that was
        // read, not from the original owner value.
        if (manager.HasToSerializeSeid())
          dirInfo.Owner = new SEID(reader.ReadInt16().ToString(), false);

        dirInfo.bLastSegment = reader.ReadBoolean();
        dirInfo.CompressionType = (EnumCompressionType)reader.ReadInt16();
        dirInfo.DataType = (EnumDataType)reader.ReadByte();

        return dirInfo;
      }

      static void SerializeObjectDataInfo(
        SerializedObjectManager manager,
        ObjectDataInfo objInfo, PlasticBinaryWriter writer)
      {
        writer.WriteInt64(objInfo.Id);

        short seidIndex = manager.GetSeidIndex(objInfo.Owner);
        if (seidIndex != -1)
          writer.WriteInt16(seidIndex);

        writer.WriteBool(objInfo.bBinary);
        writer.WriteBool(objInfo.bLastSegment);
        writer.WriteInt16((short)objInfo.CompressionType);
        writer.WriteByte((byte)(short)objInfo.DataType);

        // The byte count is mData.Length unless the object is an ObjectDataInfoWithSize, whose
        // Length marks a valid prefix. For example, a 65536-byte mData with Length 1200 sends 1200
        // and then only the first 1200 bytes.
        int dataLen = objInfo.mData.Length;
        if (objInfo is ObjectDataInfoWithSize)
          dataLen = ((ObjectDataInfoWithSize)objInfo).Length;

        writer.WriteInt32(dataLen);

        writer.WriteBytes(objInfo.mData, 0, dataLen);
      }

      static ObjectDataInfo DeserializeObjectDataInfo(
        SerializedObjectManager manager,
        PlasticBinaryReader reader, byte[] buffer)
      {
        // The reader always produces ObjectDataInfoWithSize, so Length records the valid byte
        // count even when mData is a larger caller buffer.
        ObjectDataInfoWithSize objectDataInfo = new ObjectDataInfoWithSize();

        objectDataInfo.Id = reader.ReadInt64();

        if (manager.HasToSerializeSeid())
          objectDataInfo.Owner = new SEID(reader.ReadInt16().ToString(), false);

        objectDataInfo.bBinary = reader.ReadBoolean();
        objectDataInfo.bLastSegment = reader.ReadBoolean();
        objectDataInfo.CompressionType = (EnumCompressionType)reader.ReadInt16();
        objectDataInfo.DataType = (EnumDataType)reader.ReadByte();

        int dataLen = reader.ReadInt32();

        // Rejects a negative length and any length larger than the supplied buffer. With a
        // 4096-byte buffer, 5000 throws InvalidDataException while 100 reads 100 bytes into
        // buffer[0..100).
        if (dataLen < 0 || (buffer != null && dataLen > buffer.Length))
          throw new InvalidDataException(
            "Invalid data block length: " + dataLen);

        // With a buffer, the bytes land in it and mData refers to that same caller array, so bytes
        // past Length keep whatever they held before. Without a buffer, a new array of exactly
        // dataLen bytes is read.
        if (buffer != null)
        {
          reader.ReadBytes(buffer, 0, dataLen);
          objectDataInfo.mData = buffer;
        }
        else
        {
          objectDataInfo.Data = reader.ReadBytes(dataLen);
        }

        // Length is the number of valid bytes, which is less than mData.Length whenever a larger
        // caller buffer was used.
        objectDataInfo.Length = dataLen;
        return objectDataInfo;
      }

      static void SerializeBaseObjectDataInfo(
        SerializedObjectManager manager,
        BaseObjectDataInfo dataInfo, PlasticBinaryWriter writer)
      {
        // In this flag, true means null and nothing follows; otherwise a type tag and then the
        // body come next.
        writer.WriteBool(dataInfo == null);
        if (dataInfo == null)
          return;

        if (dataInfo is ObjectDataInfo)
        {
          writer.WriteByte(IS_OBJECT_DATA_INFO);
          SerializeObjectDataInfo(manager, (ObjectDataInfo)dataInfo, writer);
          return;
        }

        // Every non-null value that is not an ObjectDataInfo is cast to DirectoryRevisionDataInfo,
        // so any other subclass would make the cast throw InvalidCastException.
        writer.WriteByte(IS_DIR_REV_DATA_INFO);
        SerializeDirectoryRevisionDataInfo(
            manager,
            (DirectoryRevisionDataInfo)dataInfo, writer);
      }

      static BaseObjectDataInfo DeserializeBaseObjectDataInfo(
        SerializedObjectManager manager,
        PlasticBinaryReader reader, byte[] buffer)
      {
        bool bIsNull = reader.ReadBoolean();
        if (bIsNull)
          return null;

        byte isObjectDataInfo = reader.ReadByte();

        // Any tag other than IS_OBJECT_DATA_INFO is read as a directory revision.
        if (isObjectDataInfo == IS_OBJECT_DATA_INFO)
          return DeserializeObjectDataInfo(manager, reader, buffer);

        return DeserializeDirectoryRevisionDataInfo(manager, reader);
      }
    }

    public static class History
    {
      public static void SerializeHistoryBaseArray(
        HistoryBase[] hsArray, PlasticBinaryWriter writer)
      {
        // A null array is written as count 0, with nothing after it.
        if (hsArray == null)
        {
          writer.WriteInt32(0);
          return;
        }

        // All entries share one manager built around sHashTable, and the table is written once,
        // after every entry.
        Hashtable sHashTable = new Hashtable();
        SerializedObjectManager manager = new SerializedObjectManager(sHashTable, true, true);
        writer.WriteInt32(hsArray.Length);

        for (int i = 0; i < hsArray.Length; i++)
          SerializeHistoryBase(manager, hsArray[i], writer);

        SerializationHelper helper = new SerializationHelper();
        helper.SerializeSEIDHashtable(sHashTable, writer);
      }

      public static HistoryBase[] DeserializeHistoryBaseArray(
        PlasticBinaryReader reader)
      {
        int length = reader.ReadInt32();

        // A count of 0 returns null, so a null array sent by SerializeHistoryBaseArray arrives as
        // null.
        if (length == 0)
          return null;

        SerializedObjectManager manager = new SerializedObjectManager(null, true, true);

        List<HistoryBase> hsList = new List<HistoryBase>();

        for (int i = 0; i < length; i++)
          hsList.Add(DeserializeHistoryBase(manager, reader));

        HistoryBase[] hsArray = hsList.ToArray();

        SerializationHelper helper = new SerializationHelper();
        // The SEID table follows all entries, so owners can only be fixed after the loop. Null
        // entries have no owner and are skipped.
        SEID[] seids = helper.DeserializeSEIDArray(reader);

        for (int i = 0; i < length; i++)
        {
          if (hsArray[i] == null)
            continue;

          hsArray[i].Owner = helper.ResolveSEIDField(hsArray[i].Owner, seids);
        }

        return hsArray;
      }

      static void SerializeHistoryBase(
        SerializedObjectManager manager,
        HistoryBase hsBase,
        PlasticBinaryWriter writer)
      {
        // The manager is called even for a null entry, and nothing else is written for it.
        // DeserializeHistoryBase detects such entries from the Id the manager reads back.
        manager.SerializeRepObjectInfo(hsBase, writer);

        if (hsBase == null)
          return;

        // Null and empty names both travel as an empty string.
        if (string.IsNullOrEmpty(hsBase.Name))
          writer.WriteString(string.Empty);
        else
          writer.WriteString(hsBase.Name);

        // A type byte after the name tells the reader which subclass to build and which extra
        // fields follow. Anything that is neither a branch nor a revision gets the base tag and no
        // extra fields.
        if (hsBase is HistoryBranch)
        {
          writer.WriteByte((byte)EnumHistoryTypes.HistoryBranch);
          SerializeHistoryBranch((HistoryBranch)hsBase, writer);
          return;
        }

        if (hsBase is HistoryRevision)
        {
          writer.WriteByte((byte)EnumHistoryTypes.HistoryRevision);
          SerializeHistoryRevision((HistoryRevision)hsBase, writer);
          return;
        }

        writer.WriteByte((byte)EnumHistoryTypes.HistoryBase);
      }

      static HistoryBase DeserializeHistoryBase(
        SerializedObjectManager manager,
        PlasticBinaryReader reader)
      {
        // The common fields are read into a temporary HistoryBase first because the concrete type
        // is known only from the tag byte that comes after the name. CopyCompleteRepObject then
        // moves those fields onto the final object.
        HistoryBase hsBaseRaw = new HistoryBase();
        manager.DeserializeRepObjectInfo(hsBaseRaw, reader);

        // -5 means null
        if (hsBaseRaw.Id == -5)
          return null;

        string hsName = reader.ReadString();

        EnumHistoryTypes hsType = (EnumHistoryTypes)reader.ReadByte();

        HistoryBase hsBase;
        switch (hsType)
        {
          case EnumHistoryTypes.HistoryBranch:
            hsBase = new HistoryBranch();
            DeserializeHistoryBranch((HistoryBranch)hsBase, reader);
            break;
          case EnumHistoryTypes.HistoryRevision:
            hsBase = new HistoryRevision();
            DeserializeHistoryRevision((HistoryRevision)hsBase, reader);
            break;
          // Unknown tags fall back to a plain HistoryBase, and no extra fields are read.
          default:
            hsBase = new HistoryBase();
            break;
        }

        CopyCompleteRepObject(hsBaseRaw, hsBase);
        hsBase.Name = hsName;
        return hsBase;
      }

      static void SerializeHistoryBranch(
        HistoryBranch hsBranch,
        PlasticBinaryWriter writer)
      {
        writer.WriteInt64(hsBranch.ParentBranchId);
      }

      static void DeserializeHistoryBranch(
        HistoryBranch hsBranch,
        PlasticBinaryReader reader)
      {
        hsBranch.ParentBranchId = reader.ReadInt64();
      }

      static void SerializeHistoryRevision(
        HistoryRevision hsRevision,
        PlasticBinaryWriter writer)
      {
        writer.WriteInt64(hsRevision.ParentRevisionId);
        writer.WriteInt64(hsRevision.BranchId);
        writer.WriteInt64(hsRevision.ChangeSet);
        writer.WriteInt64(hsRevision.Size);
        // Type is sent as Int16, and DeserializeHistoryRevision reads an Int16 back in the same
        // position.
        writer.WriteInt16((short)hsRevision.Type);

        // A null hash is sent as empty and comes back as an empty string.
        if (hsRevision.Hash == null)
          writer.WriteString(string.Empty);
        else
          writer.WriteString(hsRevision.Hash);
      }

      static void DeserializeHistoryRevision(
        HistoryRevision hsRevision,
        PlasticBinaryReader reader)
      {
        hsRevision.ParentRevisionId = reader.ReadInt64();
        hsRevision.BranchId = reader.ReadInt64();
        hsRevision.ChangeSet = reader.ReadInt64();
        hsRevision.Size = reader.ReadInt64();
        hsRevision.Type = (EnumRevisionType)reader.ReadInt16();
        hsRevision.Hash = reader.ReadString();
      }

      /// <summary>
      /// Copies the six common RepObjectInfo fields that the manager read. Name is not among them
      /// and is set separately by DeserializeHistoryBase.
      /// </summary>
      static void CopyCompleteRepObject(
        RepObjectInfo src, RepObjectInfo dst)
      {
        if (src == null)
          return;

        dst.Comment = src.Comment;
        dst.GUID = src.GUID;
        dst.UtcTimeStamp = src.UtcTimeStamp;
        dst.RepId = src.RepId;
        dst.Id = src.Id;
        dst.Owner = src.Owner;
      }

      /// <summary>
      /// These numeric values are written as the type byte, so changing one makes previously
      /// written data decode as a different subclass.
      /// </summary>
      enum EnumHistoryTypes
      {
        HistoryBase = 0,
        HistoryBranch = 1,
        HistoryRevision = 2,
      };
    }

    public static class Merge
    {
      /// <summary>
      /// The merge result comes first and the created changeset id last, matching
      /// DeserializeMergeToResult.
      /// </summary>
      public static void SerializeMergeToResult(
        MergeToResult mergeToResult, PlasticBinaryWriter writer, bool bSerializeVirtualAncestors)
      {
        SerializeMergeResult(mergeToResult.MergeResult, writer, bSerializeVirtualAncestors);
        writer.WriteInt64(mergeToResult.CreatedChangesetId);
      }

      public static MergeToResult DeserializeMergeToResult(PlasticBinaryReader reader)
      {
        MergeToResult mergeToResult = new MergeToResult();

        mergeToResult.MergeResult = DeserializeMergeResult(reader);

        mergeToResult.CreatedChangesetId = reader.ReadInt64();

        return mergeToResult;
      }

      public static void SerializeMergeResult(
        MergeResult mergeResult, PlasticBinaryWriter writer,
        bool bSerializeVirtualAncestors)
      {
        // A null AncestorCsetIds is sent as count 0 and comes back as an empty array.
        int csetLen = 0;
        if (mergeResult.AncestorCsetIds != null)
          csetLen = mergeResult.AncestorCsetIds.Length;

        writer.WriteInt32(csetLen);

        for (int i = 0; i < csetLen; i++)
          writer.WriteInt64(mergeResult.AncestorCsetIds[i]);

        writer.WriteByte((byte)mergeResult.ResultStatus);

        SerializeMergeTreeResult(mergeResult.ResultConflicts, writer);

        // When the flag is false, the message ends after the merge tree, with no virtual-ancestor
        // section.
        if (!bSerializeVirtualAncestors)
          return;

        int virtualsLen = 0;
        if (mergeResult.VirtualAncestors != null)
          virtualsLen = mergeResult.VirtualAncestors.Count;

        writer.WriteInt32(virtualsLen);

        for (int i = 0; i < virtualsLen; i++)
          SerializeVirtualAncestor(mergeResult.VirtualAncestors[i], writer);
      }

      public static MergeResult DeserializeMergeResult(PlasticBinaryReader reader)
      {
        MergeResult mergeResult = new MergeResult();

        int csetsLen = reader.ReadInt32();
        List<long> ancestorCsetIds = new List<long>();

        for (int i = 0; i < csetsLen; i++)
          ancestorCsetIds.Add(reader.ReadInt64());

        mergeResult.AncestorCsetIds = ancestorCsetIds.ToArray();

        mergeResult.ResultStatus = (MergeResultStatus)reader.ReadByte();

        mergeResult.ResultConflicts = DeserializeMergeTreeResult(reader);

        int virtualsLen = reader.ReadInt32();
        // VirtualAncestors is always a new list after reading, and it is empty when the count is
        // 0.
        mergeResult.VirtualAncestors =
            new List<VirtualAncestor>();

        for (int i = 0; i < virtualsLen; i++)
          mergeResult.VirtualAncestors.Add(DeserializeVirtualAncestor(reader));

        return mergeResult;
      }

      static void SerializeMergeTreeResult(
        MergeTreeResult mergeTree, PlasticBinaryWriter writer)
      {
        // Unlike the null flags elsewhere in this file, true here means the tree is present.
        if (mergeTree == null)
        {
          writer.WriteBool(false);
          return;
        }

        writer.WriteBool(true);

        // Each collection writes itself in this fixed order, and DeserializeMergeTreeResult reads
        // the same thirty collections in the same order. Adding or moving one means changing both
        // lists identically.
        mergeTree.FileConflicts.Serialize(writer);
        mergeTree.ReadonlyXlinkConflicts.Serialize(writer);
        mergeTree.WritableXlinkConflicts.Serialize(writer);
        mergeTree.FilesModifiedOnSource.Serialize(writer);
        mergeTree.DivergentMoveConflicts.Serialize(writer);
        mergeTree.CyleMoveConflicts.Serialize(writer);
        mergeTree.LoadedTwiceConflicts.Serialize(writer);
        mergeTree.EvilTwins.Serialize(writer);
        mergeTree.AddMoveConflicts.Serialize(writer);
        mergeTree.MoveAddConflicts.Serialize(writer);
        mergeTree.ChangeDeleteConflicts.Serialize(writer);
        mergeTree.MoveDeleteConflicts.Serialize(writer);
        mergeTree.DeleteChangeConflicts.Serialize(writer);
        mergeTree.DeleteMoveConflicts.Serialize(writer);
        mergeTree.MovedEvilTwins.Serialize(writer);
        mergeTree.MoveSourceDeleteConflicts.Serialize(writer);
        mergeTree.DeleteMoveSourceConflicts.Serialize(writer);
        mergeTree.DiscardedMovesWarnings.Serialize(writer);
        mergeTree.DiscardedDeletesWarnings.Serialize(writer);
        mergeTree.DiscardedAddsWarnings.Serialize(writer);
        mergeTree.DiscardedChangedsWarnings.Serialize(writer);
        mergeTree.AddsToApply.Serialize(writer);
        mergeTree.MovesToApply.Serialize(writer);
        mergeTree.DeletesToApply.Serialize(writer);
        mergeTree.DiscardedFSProtectionsWarnings.Serialize(writer);
        mergeTree.DestinationMoves.Serialize(writer);
        mergeTree.SourceMoves.Serialize(writer);
        mergeTree.FSProtectionsToApply.Serialize(writer);
        mergeTree.AddDependencies.Serialize(writer);
        mergeTree.MoveDependencies.Serialize(writer);

        // The two warning lists are written by hand as a count followed by each item, cast to its
        // concrete warning type.
        writer.WriteInt32(mergeTree.DeleteDeleteWarnings.Count);
        for (int i = 0; i < mergeTree.DeleteDeleteWarnings.Count; i++)
          SerializeDeleteDeleteWarning((DeleteDeleteWarning)mergeTree.DeleteDeleteWarnings[i], writer);

        writer.WriteInt32(mergeTree.PathInConflicWarnings.Count);
        for (int i = 0; i < mergeTree.PathInConflicWarnings.Count; i++)
          SerializePathInConflictWarning((PathInConflictWarning)mergeTree.PathInConflicWarnings[i], writer);
      }

      static MergeTreeResult DeserializeMergeTreeResult(PlasticBinaryReader reader)
      {
        bool bIsNull = !reader.ReadBoolean();
        if (bIsNull)
          return null;

        // Each collection is filled in place on the freshly built MergeTreeResult, in the order
        // the writer used.
        MergeTreeResult mergeTree = new MergeTreeResult();
        mergeTree.FileConflicts.Deserialize(reader);
        mergeTree.ReadonlyXlinkConflicts.Deserialize(reader);
        mergeTree.WritableXlinkConflicts.Deserialize(reader);
        mergeTree.FilesModifiedOnSource.Deserialize(reader);
        mergeTree.DivergentMoveConflicts.Deserialize(reader);
        mergeTree.CyleMoveConflicts.Deserialize(reader);
        mergeTree.LoadedTwiceConflicts.Deserialize(reader);
        mergeTree.EvilTwins.Deserialize(reader);
        mergeTree.AddMoveConflicts.Deserialize(reader);
        mergeTree.MoveAddConflicts.Deserialize(reader);
        mergeTree.ChangeDeleteConflicts.Deserialize(reader);
        mergeTree.MoveDeleteConflicts.Deserialize(reader);
        mergeTree.DeleteChangeConflicts.Deserialize(reader);
        mergeTree.DeleteMoveConflicts.Deserialize(reader);
        mergeTree.MovedEvilTwins.Deserialize(reader);
        mergeTree.MoveSourceDeleteConflicts.Deserialize(reader);
        mergeTree.DeleteMoveSourceConflicts.Deserialize(reader);
        mergeTree.DiscardedMovesWarnings.Deserialize(reader);
        mergeTree.DiscardedDeletesWarnings.Deserialize(reader);
        mergeTree.DiscardedAddsWarnings.Deserialize(reader);
        mergeTree.DiscardedChangedsWarnings.Deserialize(reader);
        mergeTree.AddsToApply.Deserialize(reader);
        mergeTree.MovesToApply.Deserialize(reader);
        mergeTree.DeletesToApply.Deserialize(reader);
        mergeTree.DiscardedFSProtectionsWarnings.Deserialize(reader);
        mergeTree.DestinationMoves.Deserialize(reader);
        mergeTree.SourceMoves.Deserialize(reader);
        mergeTree.FSProtectionsToApply.Deserialize(reader);
        mergeTree.AddDependencies.Deserialize(reader);
        mergeTree.MoveDependencies.Deserialize(reader);

        {
          // These counts were written from DeleteDeleteWarnings.Count and
          // PathInConflicWarnings.Count by SerializeMergeTreeResult.
          int deleteWarningsLen = reader.ReadInt32();

          for (int i = 0; i < deleteWarningsLen; i++)
            mergeTree.DeleteDeleteWarnings.Add(DeserializeDeleteDeleteWarning(reader));
        }

        {
          int pathInConflicWarning = reader.ReadInt32();
          for (int i = 0; i < pathInConflicWarning; i++)
            mergeTree.PathInConflicWarnings.Add(DeserializePathInConflictWarning(reader));
        }

        return mergeTree;
      }

      static void SerializeDeleteDeleteWarning(
        DeleteDeleteWarning warning, PlasticBinaryWriter writer)
      {
        // Each warning gets its own manager and SEID table, written right after its two
        // differences, so the reader resolves owners warning by warning.
        Hashtable sHashTable = new Hashtable();
        SerializedObjectManager manager = new SerializedObjectManager(sHashTable, true, true);

        manager.SerializeDifference(warning.SrcDelete, writer);
        manager.SerializeDifference(warning.DstDelete, writer);

        SerializationHelper helper = new SerializationHelper();
        helper.SerializeSEIDHashtable(sHashTable, writer);
      }

      static DeleteDeleteWarning DeserializeDeleteDeleteWarning(PlasticBinaryReader reader)
      {
        SerializedObjectManager manager = new SerializedObjectManager(null, true, true);
        // Both differences are cast to DiffChanged. The SEID table that follows them must be read
        // before their owners can be resolved.
        DiffChanged deleteSrc = (DiffChanged)manager.DeserializeDifference(reader);
        DiffChanged deleteDst = (DiffChanged)manager.DeserializeDifference(reader);

        SerializationHelper helper = new SerializationHelper();
        SEID[] seids = helper.DeserializeSEIDArray(reader);

        helper.ResolveSEIDFielsDifference(deleteSrc, seids);
        helper.ResolveSEIDFielsDifference(deleteDst, seids);

        return new DeleteDeleteWarning(deleteSrc, deleteDst);
      }

      static void SerializePathInConflictWarning(
        PathInConflictWarning warning, PlasticBinaryWriter writer)
      {
        // The SEID table sits between the difference and NewName, so the reader must read the
        // table before the name and the apply flag.
        Hashtable sHashTable = new Hashtable();
        SerializedObjectManager manager = new SerializedObjectManager(sHashTable, true, true);

        manager.SerializeDifference(warning.Diff, writer);

        SerializationHelper helper = new SerializationHelper();
        helper.SerializeSEIDHashtable(sHashTable, writer);

        writer.WriteString(warning.NewName);
        writer.WriteBool(warning.IsApplyOperation);
      }

      static PathInConflictWarning DeserializePathInConflictWarning(PlasticBinaryReader reader)
      {
        SerializedObjectManager manager = new SerializedObjectManager(null, true, true);
        Difference diff = (Difference)manager.DeserializeDifference(reader);

        SerializationHelper helper = new SerializationHelper();
        SEID[] seids = helper.DeserializeSEIDArray(reader);

        helper.ResolveSEIDFielsDifference(diff, seids);

        string newName = reader.ReadString();
        bool bIsApplyOperation = reader.ReadBoolean();

        return new PathInConflictWarning(diff, newName, bIsApplyOperation);
      }

      /// <summary>
      /// Four Int64 ids, then a count-prefixed list of base changeset ids; Bases must be non-null.
      /// </summary>
      static void SerializeVirtualAncestor(
        VirtualAncestor virtualAncestor, PlasticBinaryWriter writer)
      {
        writer.WriteInt64(virtualAncestor.Id);
        writer.WriteInt64(virtualAncestor.SrcChangeset);
        writer.WriteInt64(virtualAncestor.DstChangeset);
        writer.WriteInt64(virtualAncestor.UsedAncestor);
        writer.WriteInt32(virtualAncestor.Bases.Length);
        for (int i = 0; i < virtualAncestor.Bases.Length; i++)
          writer.WriteInt64(virtualAncestor.Bases[i]);
      }

      static VirtualAncestor DeserializeVirtualAncestor(PlasticBinaryReader reader)
      {
        VirtualAncestor virtualAncestor = new VirtualAncestor();
        virtualAncestor.Id = reader.ReadInt64();
        virtualAncestor.SrcChangeset = reader.ReadInt64();
        virtualAncestor.DstChangeset = reader.ReadInt64();
        virtualAncestor.UsedAncestor = reader.ReadInt64();

        int basesLen = reader.ReadInt32();
        List<long> bases = new List<long>();

        for (int i = 0; i < basesLen; i++)
          bases.Add(reader.ReadInt64());

        virtualAncestor.Bases = bases.ToArray();

        return virtualAncestor;
      }
    }

    public static class Annotate
    {
      /// <summary>
      /// The revision infos and the node graph are written first, and the SEID table collected
      /// during that write comes last.
      /// </summary>
      public static void SerializeAnnotateNode(
        AnnotateNode annNode,
        PlasticBinaryWriter writer)
      {
        Hashtable sHashTable = new Hashtable();
        SerializedObjectManager manager = new SerializedObjectManager(sHashTable, true, true);

        DoSerializeAnnotateNode(manager, annNode, writer);

        SerializationHelper helper = new SerializationHelper();
        helper.SerializeSEIDHashtable(sHashTable, writer);
      }

      public static AnnotateNode DeserializeAnnotateNode(
        PlasticBinaryReader reader)
      {
        // Owners can only be resolved after the SEID table has been read, and that table follows
        // the whole graph.
        SerializedObjectManager manager = new SerializedObjectManager(null, true, true);
        AnnotateNode annNode = DoDeserializeAnnotateNode(manager, reader);

        SerializationHelper helper = new SerializationHelper();
        SEID[] seids = helper.DeserializeSEIDArray(reader);
        ItemHandlerMessagesSerialization.Annotate.ResolveAnnotateNodeSeid(
            annNode, seids, helper);

        return annNode;
      }

      /// <summary>
      /// One pending link: Parent is the node that will receive the child, and ChildRevId is the
      /// revision id the stream lists for that child.
      /// </summary>
      class DeserializeRecursion
      {
        internal AnnotateNode Parent;
        internal long ChildRevId;

        internal DeserializeRecursion(
            AnnotateNode parent, long id)
        {
          Parent = parent;
          ChildRevId = id;
        }

        /// <summary>
        /// -1 marks the starting entry, whose Parent is the root node to be filled rather than a
        /// node to attach to.
        /// </summary>
        internal bool IsRoot()
        {
          return ChildRevId == -1;
        }
      }

      static void DoSerializeAnnotateNode(
        SerializedObjectManager manager,
        AnnotateNode annNode,
        PlasticBinaryWriter writer)
      {
        // Stream layout: a count and each distinct RevisionInfo once, then a depth-first walk. For
        // each newly reached node, the walk writes its revision id, its ancestor count as Int16
        // and its ancestors' ids.
        List<RevisionInfo> allRevisions =
            GetAllRevisions(annNode);

        writer.WriteInt32(allRevisions.Count);

        foreach (RevisionInfo rev in allRevisions)
          manager.SerializeRevisionInfo(rev, writer);

        Dictionary<long, RevisionInfo> alreadyVisited =
            new Dictionary<long, RevisionInfo>();

        Stack<AnnotateNode> toSerialize = new Stack<AnnotateNode>();
        // The walk starts at the node passed in, so the first graph record is always the root's.
        toSerialize.Push(annNode);

        while (toSerialize.Count > 0)
        {
          AnnotateNode item = toSerialize.Pop();
          // A revision already written produces no output at all. The reader relies on this, since
          // it also reads nothing when it meets an id it has already built.
          if (alreadyVisited.ContainsKey(item.RevInfo.Id))
            continue;

          alreadyVisited.Add(item.RevInfo.Id, null);

          writer.WriteInt64(item.RevInfo.Id);
          // The count is cast to short, so the format holds at most 32767 ancestors per node. Null
          // and empty ancestor lists both write 0.
          writer.WriteInt16(item.Ancestors == null ?
              (short)0 : (short)item.Ancestors.Count);

          if (item.Ancestors == null)
            continue;

          // Pushing through a second stack reverses the ancestors, so the first ancestor is popped
          // next and records follow the order of the listed ids. For example, A with ancestors B
          // and C writes A,2,B,C, then B's record, then C's.
          Stack<AnnotateNode> invertOrder =
              new Stack<AnnotateNode>();

          foreach (AnnotateNode ancestor in item.Ancestors)
          {
            writer.WriteInt64(ancestor.RevInfo.Id);
            invertOrder.Push(ancestor);
          }

          while (invertOrder.Count > 0)
            toSerialize.Push(invertOrder.Pop());
        }
      }

      /// <summary>
      /// Breadth-first collection of every reachable revision, keyed by Id so that a revision
      /// reached through several paths is listed once. The order of the result does not matter
      /// because the reader keys the revisions by Id again.
      /// </summary>
      static List<RevisionInfo> GetAllRevisions(AnnotateNode node)
      {
        Dictionary<long, RevisionInfo> alreadyVisited =
          new Dictionary<long, RevisionInfo>();

        Queue<AnnotateNode> toResolve = new Queue<AnnotateNode>();

        toResolve.Enqueue(node);

        while (toResolve.Count > 0)
        {
          AnnotateNode item = toResolve.Dequeue();
          if (alreadyVisited.ContainsKey(item.RevInfo.Id))
            continue;

          alreadyVisited.Add(item.RevInfo.Id, item.RevInfo);

          if (item.Ancestors == null)
            continue;

          foreach (AnnotateNode ancestor in item.Ancestors)
            toResolve.Enqueue(ancestor);
        }

        return new List<RevisionInfo>(alreadyVisited.Values);
      }

      static AnnotateNode DoDeserializeAnnotateNode(
        SerializedObjectManager manager,
        PlasticBinaryReader reader)
      {
        // Revision infos come first so that each node can be given its RevisionInfo by id while
        // the graph is rebuilt.
        Dictionary<long, RevisionInfo> revisions =
          ReadRevisionInfos(manager, reader);

        // A revision count of 0 returns null, and no graph records are read.
        if (revisions.Count == 0)
          return null;

        Stack<DeserializeRecursion> toResolve = new Stack<DeserializeRecursion>();

        AnnotateNode root = new AnnotateNode();

        // The root entry uses -1 as ChildRevId and is processed first, reading the root's record
        // into the node created here.
        toResolve.Push(new DeserializeRecursion(root, -1));

        Dictionary<long, AnnotateNode> visited =
          new Dictionary<long, AnnotateNode>();

        while (toResolve.Count > 0)
        {
          DeserializeRecursion toBuild = toResolve.Pop();
          AnnotateNode node;

          // Worked case for the stream A 2 B C, B 1 C, C 0. The root entry reads A and queues B
          // and C. B is new, is attached to A and reads its record, and C is new, is attached to B
          // and reads its record. The pending C under A is then already visited, so it is attached
          // to A without reading anything.
          if (toBuild.IsRoot())
          {
            node = toBuild.Parent;
          }
          else if (visited.TryGetValue(toBuild.ChildRevId, out node))
          {
            // A node already built is shared rather than rebuilt, so merge points in the graph are
            // kept instead of duplicated as separate subtrees.
            toBuild.Parent.Ancestors.Add(node);
            continue;
          }
          else
          {
            node = new AnnotateNode();
            toBuild.Parent.Ancestors.Add(node);
          }

          // The id read here is the one this entry was created for. The revisions lookup throws
          // KeyNotFoundException if the stream names a revision missing from the list read
          // earlier.
          long currentRevId = reader.ReadInt64();
          node.RevInfo = revisions[currentRevId];

          // Read as Int16 to match the short count written by DoSerializeAnnotateNode.
          int conductoresCount = reader.ReadInt16();
          visited.Add(currentRevId, node);

          // Every built node gets a non-null Ancestors list, which ResolveAnnotateNodeSeid relies
          // on when it walks the graph.
          node.Ancestors = new List<AnnotateNode>(conductoresCount);

          Stack<DeserializeRecursion> invertOrder =
            new Stack<DeserializeRecursion>();

          // Links are pushed through invertOrder so that the first ancestor is resolved first,
          // matching the writer's order.
          for (int i = 0; i < conductoresCount; i++)
          {
            long ancestorRevId = reader.ReadInt64();
            invertOrder.Push(new DeserializeRecursion(node, ancestorRevId));
          }

          while (invertOrder.Count > 0)
            toResolve.Push(invertOrder.Pop());
        }

        return root;
      }

      static void ResolveAnnotateNodeSeid(
          AnnotateNode annNode, SEID[] seids,
          SerializationHelper helper)
      {
        // Breadth-first walk that resolves each revision's Owner once. A revision reached through
        // several parents is skipped after its first visit because the dictionary records its Id.
        Queue<AnnotateNode> queue = new Queue<AnnotateNode>();
        queue.Enqueue(annNode);

        Dictionary<long, long> fatherAnnNodes =
          new Dictionary<long, long>();

        while (queue.Count > 0)
        {
          AnnotateNode annNodeToResolve = queue.Dequeue();
          if (fatherAnnNodes.ContainsKey(annNodeToResolve.RevInfo.Id))
            continue;

          annNodeToResolve.RevInfo.Owner =
              helper.ResolveSEIDField(annNodeToResolve.RevInfo.Owner, seids);

          fatherAnnNodes.Add(annNodeToResolve.RevInfo.Id, -1);

          foreach (AnnotateNode son in annNodeToResolve.Ancestors)
            queue.Enqueue(son);
        }
      }

      static Dictionary<long, RevisionInfo> ReadRevisionInfos(
        SerializedObjectManager manager,
        PlasticBinaryReader reader)
      {
        int count = reader.ReadInt32();

        Dictionary<long, RevisionInfo> revs =
          new Dictionary<long, RevisionInfo>();

        for (int i = 0; i < count; i++)
        {
          RevisionInfo revInfo = manager.DeserializeRevisionInfo(reader);
          // Dictionary.Add throws ArgumentException on a repeated Id, and GetAllRevisions on the
          // writer side lists each Id only once.
          revs.Add(revInfo.Id, revInfo);
        }

        return revs;
      }
    }
  }
}
