/*
 * Holds, for one contributor, whether it could not be parsed or could not be rebuilt, plus its
 * error messages; the list is stored by reference, not copied.
 */
using System.Collections.Generic;

namespace Codice.CM.SemanticMerge
{
    public class ContributorParsingErrors
    {
        public bool IsUnparsedFile;
        public bool IsUnrebuiltFile;
        public List<string> Errors;

        public ContributorParsingErrors(
            bool isUnparsedFile,
            bool isUnrebuiltFile,
            List<string> errors)
        {
            IsUnparsedFile = isUnparsedFile;
            IsUnrebuiltFile = isUnrebuiltFile;
            Errors = errors;
        }
    }
}
