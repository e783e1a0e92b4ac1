namespace Codice.Client.Commands.Tree
{
    /// <summary>
    /// Revision types as the client reads them: the values of EnumRevisionType in the same order,
    /// plus enUnknownType for nodes whose type was never loaded.
    /// </summary>
    public enum EnumCommonRevisionType
    {
        enDirectory,
        enTextFile,
        enBinaryFile,
        enSymLink,
        enUnknownType
    }
}
