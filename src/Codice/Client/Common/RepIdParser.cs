/*
 * Parses a repository ID string. Plain digits give a repository ID, and "id_module" gives an ID
 * plus a module ID. Any part that is not an unsigned integer yields RepId.Invalid instead of
 * throwing, and text after a second underscore is ignored.
 */
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public class RepIdParser
    {
        public static RepId FromString(string strRepId)
        {
            if (strRepId.IndexOf('_') == -1)
                return ParseRepository(strRepId);

            return ParseRepositoryModule(strRepId);
        }

        static RepId ParseRepository(string strRepId)
        {
            uint repId = 0;
            if (uint.TryParse(strRepId, out repId))
                return new RepId(repId);

            return RepId.Invalid;
        }

        static RepId ParseRepositoryModule(string strRepId)
        {
            string[] repIds = strRepId.Split('_');
            if (repIds == null || repIds.Length == 0)
                return RepId.Invalid;

            uint id;
            if (!uint.TryParse(repIds[0], out id))
                return RepId.Invalid;

            uint moduleId;
            // A string containing '_' always splits into at least two parts, so index 1 exists.
            // "5_" has an empty second part and gives Invalid.
            if (!uint.TryParse(repIds[1], out moduleId))
                return RepId.Invalid;

            return new RepId() { Id = id, ModuleId = moduleId };
        }
    }
}
