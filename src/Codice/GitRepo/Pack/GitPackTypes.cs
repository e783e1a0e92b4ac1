namespace Codice.GitRepo.Pack
{
    /// <summary>
    /// Values are internal and are not the type numbers used in the pack format.
    /// </summary>
    enum GitObjectType : int
    {
        Commit = 0,
        Blob = 1,
        Tree = 2,
        Tag = 3
    }

    class GitPackObject
    {
        internal string Sha;

        //object decompressed length
        internal long Length;

        //start of the object in the pack file
        internal long PackOffset;

        //start of the deflated data in the pack file
        internal long PackDataOffset;

        //the length of the deflated data in the pack file
        internal long PackDataLength;

        internal GitObjectType Type;
    }
}
