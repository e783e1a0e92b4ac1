/*
 * Wraps a libclang type struct: TypeKind reads its kind field directly, Spelling asks libclang
 * once and caches the text, and Equals defers to clang_equalTypes. Cursor creates a fresh wrapper
 * on every Type or ResultType read, so equality goes through Equals rather than reference
 * identity.
 */
using ClangSharp.Interop;

namespace ClangSharp
{
    /// <summary>
    /// The type of a cursor. Two types are equal when libclang says they are the same type.
    /// </summary>
    public class Type
    {
        /// <summary>
        /// libclang's type kinds, with the values of its C enum.
        /// </summary>
        public enum Kind
        {
            Invalid = 0,
            Unexposed = 1,
            Void = 2,
            Bool = 3,
            CharU = 4,
            UChar = 5,
            Char16 = 6,
            Char32 = 7,
            UShort = 8,
            UInt = 9,
            ULong = 10,
            ULongLong = 11,
            UInt128 = 12,
            CharS = 13,
            SChar = 14,
            WChar = 15,
            Short = 16,
            Int = 17,
            Long = 18,
            LongLong = 19,
            Int128 = 20,
            Float = 21,
            Double = 22,
            LongDouble = 23,
            NullPtr = 24,
            Overload = 25,
            Dependent = 26,
            /// <summary>
            /// Values jump from 26 to 101 because they copy libclang's C enum numbers, which
            /// TypeKind reads straight from the struct; renumbering any of them would mislabel
            /// kinds.
            /// </summary>
            Pointer = 101,
            BlockPointer = 102,
            LValueReference = 103,
            RValueReference = 104,
            Record = 105,
            Enum = 106,
            Typedef = 107,
            FunctionNoProto = 110,
            FunctionProto = 111,
            ConstantArray = 112,
            Vector = 113,
            IncompleteArray = 114,
            VariableArray = 115,
            DependentSizedArray = 116,
            MemberPointer = 117,
            Auto = 118,
            Elaborated = 119
        }

        internal Interop.Type Native { get; private set; }

        public Kind TypeKind
        {
            // No native call here: the kind field of the struct is returned as is.
            get { return Native.kind; }
        }

        public string Spelling
        {
            get
            {
                return mSpelling ?? (mSpelling =
                    InteropResolver.GetInterop().clang_getTypeSpelling(Native).ManagedString);
            }
        }

        internal Type(Interop.Type native)
        {
            Native = native;
        }

        public override bool Equals(object obj)
        {
            Type type = obj as Type;

            // null or a non-Type object is unequal without a native call.
            if (type == null)
                return false;

            // libclang answers nonzero when both describe the same type.
            return InteropResolver.GetInterop().clang_equalTypes(Native, type.Native) != 0;
        }

        public override int GetHashCode()
        {
            // Hashes the cached spelling text, fetching it on first use; a null spelling gives 0.
            return Spelling == null ? 0 : Spelling.GetHashCode();
        }

        public override string ToString()
        {
            return Spelling;
        }

        string mSpelling;
    }
}
