/*
 * Identifies a repository by a numeric id plus a module id, where module 0 means a plain
 * repository. Equality compares both parts. ToString renders plain ids as the bare number, the
 * Invalid value (both parts UInt32.MaxValue) as "Invalid", and any other module id as the id, an
 * underscore and the module id.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public struct RepId : IEquatable<RepId>
    {
        public uint Id;
        public uint ModuleId;

        public const char REPID_MODULE_SEPARATOR = '_';

        public RepId(uint id) : 
            this(id, DefaultModule)
        {
        }

        public RepId(uint id, uint moduleId)
        {
            Id = id;
            ModuleId = moduleId;
        }

        public bool IsModule()
        {
            return ModuleId != DefaultModule;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (!(obj is RepId))
            {
                return false;
            }

            RepId other = (RepId)obj;

            return other.Id == Id && other.ModuleId == ModuleId;
        }

        public override int GetHashCode()
        {
            // Example: Id 2 and ModuleId 1 give (2*397)^1 = 795.
            return ((int)Id * 397) ^ (int)ModuleId;
        }

        public override string ToString()
        {
            if (ModuleId == DefaultModule)
            {
                return Id.ToString();
            }

            if (Equals(Invalid))
            {
                return "Invalid";
            }

            // For example, Id 12 with ModuleId 3 yields "12_3".
            return string.Concat(Id, REPID_MODULE_SEPARATOR, ModuleId);
        }

        static RepId CreateInvalid()
        {
            return new RepId { Id = UInt32.MaxValue, ModuleId = UInt32.MaxValue };
        }

        public bool Equals(RepId other)
        {
            return other.Id == Id && other.ModuleId == ModuleId;
        }

        const uint DefaultModule = 0;
        public static RepId Invalid = CreateInvalid();
    }
}
