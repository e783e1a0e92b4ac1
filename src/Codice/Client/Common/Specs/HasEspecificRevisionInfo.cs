namespace Codice.Client.Common.Specs
{
    internal static class HasEspecificRevisionInfo
    {
        internal static bool Check(
            string brName,
            string lbName,
            string csNumber)
        {
            // The most common is that a replication specifies a branch or a label
            if (!string.IsNullOrEmpty(lbName))
                return true;

            if (!string.IsNullOrEmpty(brName))
                return true;

            // When there is no label or branch, a changeset counts only if it is non-empty and
            // numeric.
            if (string.IsNullOrEmpty(csNumber))
                return false;

            return IdParser.TryParse(csNumber, out _);
        }
    }
}
