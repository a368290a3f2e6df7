// Stand-in for the Microsoft.Management.Infrastructure client library (see README.md): only the
// types and members that the GarsaRel module calls, with the real package's names and signatures.
using System;

namespace Microsoft.Management.Infrastructure
{
    public enum CimType
    {
        Unknown = 0, Boolean, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32, UInt64, SInt64, Real32, Real64,
        Char16, DateTime, String, Reference, Instance,
        BooleanArray, UInt8Array, SInt8Array, UInt16Array, SInt16Array, UInt32Array, SInt32Array, UInt64Array,
        SInt64Array, Real32Array, Real64Array, Char16Array, DateTimeArray, StringArray, ReferenceArray, InstanceArray
    }

    [Flags]
    public enum CimFlags : long
    {
        None = 0, Class = 1, Method = 2, Property = 4, Parameter = 8, Association = 16, Indication = 32,
        Reference = 64, Any = 127, EnableOverride = 128, DisableOverride = 256, Restricted = 512,
        ToSubclass = 1024, Translatable = 2048, Key = 4096, In = 8192, Out = 16384, Required = 32768,
        Static = 65536, Abstract = 131072, Terminal = 262144, Expensive = 524288, Stream = 1048576,
        ReadOnly = 2097152, NotModified = 33554432, NullValue = 536870912, Borrow = 1073741824, Adopt = 2147483648
    }

    /// <summary>A failed CIM operation: unknown class or method, or a server that cannot be reached.</summary>
    public class CimException : Exception
    {
        public CimException(string message) : base(message) { }
        public CimException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>Maps CIM types to the .NET types that values of that type carry.</summary>
    internal static class CimTypeMap
    {
        static readonly (CimType, Type)[] Pairs =
        {
            (CimType.Boolean, typeof(bool)), (CimType.UInt8, typeof(byte)), (CimType.SInt8, typeof(sbyte)),
            (CimType.UInt16, typeof(ushort)), (CimType.SInt16, typeof(short)), (CimType.UInt32, typeof(uint)),
            (CimType.SInt32, typeof(int)), (CimType.UInt64, typeof(ulong)), (CimType.SInt64, typeof(long)),
            (CimType.Real32, typeof(float)), (CimType.Real64, typeof(double)), (CimType.Char16, typeof(char)),
            (CimType.DateTime, typeof(DateTime)), (CimType.String, typeof(string)),
        };

        public static Type ToClr(CimType type)
        {
            bool array = type >= CimType.BooleanArray;
            CimType element = array ? type - (CimType.BooleanArray - CimType.Boolean) : type;
            foreach (var (cim, clr) in Pairs)
                if (cim == element) return array ? clr.MakeArrayType() : clr;
            throw new CimException("CIM type " + type + " is not supported");
        }

        public static CimType FromValue(object value)
        {
            if (value == null) return CimType.Unknown;
            Type t = value.GetType();
            Type element = t.IsArray ? t.GetElementType() : t;
            foreach (var (cim, clr) in Pairs)
                if (clr == element) return t.IsArray ? cim + (CimType.BooleanArray - CimType.Boolean) : cim;
            throw new CimException("a value of type " + t + " has no CIM type");
        }
    }
}

// The module's files import these namespaces but call nothing in them; a namespace exists for the
// compiler only while it holds a type.
namespace Microsoft.Management.Infrastructure.Options
{
    internal static class NamespaceMarker { }
}

namespace Microsoft.Management.Infrastructure.Serialization
{
    internal static class NamespaceMarker { }
}
