/*
 * Checks that a spec starts with a prefix. When the prefix is not forced, it prepends the prefix
 * in place through the ref argument. A null spec always fails.
 */
namespace Codice.Client.Common.Specs
{
    internal static class SpecPreffixChecker
    {
        internal static bool Check(
            bool bForcePreffix,
            string preffix,
            ref string spec)
        {
            if (spec == null)
                return false;

            bool bStartsWithPreffix = spec.StartsWith(preffix);

            if (bStartsWithPreffix)
                return true;

            if (bForcePreffix)
                return false;

            spec = preffix + spec;
            return true;
        }
    }
}
