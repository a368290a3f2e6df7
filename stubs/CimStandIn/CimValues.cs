// Stand-in for the Microsoft.Management.Infrastructure client library (see README.md): properties,
// method parameters and results.
using System;
using System.Collections.Generic;
using Microsoft.Management.Infrastructure.Generic;

namespace Microsoft.Management.Infrastructure
{
    public abstract class CimProperty
    {
        public abstract string Name { get; }
        public abstract object Value { get; set; }
        public abstract CimType CimType { get; }
        public abstract CimFlags Flags { get; }
        public override string ToString() => Name + " = " + Value;
    }

    internal sealed class TypedProperty : CimProperty
    {
        readonly string name; readonly CimType type; readonly CimFlags flags;
        public TypedProperty(string name, object value, CimType type, CimFlags flags)
        { this.name = name; Value = value; this.type = type; this.flags = flags; }
        public override string Name => name;
        public override object Value { get; set; }
        public override CimType CimType => type;
        public override CimFlags Flags => flags;
    }

    public sealed class CimMethodParameter
    {
        CimMethodParameter(string name, object value, CimType type, CimFlags flags)
        { Name = name; Value = value; CimType = type; Flags = flags; }

        public string Name { get; }
        public object Value { get; set; }
        public CimType CimType { get; }
        public CimFlags Flags { get; }

        public static CimMethodParameter Create(string name, object value, CimFlags flags)
            => new CimMethodParameter(name, value, CimTypeMap.FromValue(value), flags);

        public static CimMethodParameter Create(string name, object value, CimType type, CimFlags flags)
            => new CimMethodParameter(name, value, type, flags);

        public override string ToString() => Name + " = " + Value;
    }

    public sealed class CimMethodParametersCollection : CimKeyedCollection<CimMethodParameter>
    {
        public CimMethodParametersCollection() : base(p => p.Name) { }
    }

    public sealed class CimMethodResult
    {
        internal CimMethodResult(CimMethodParameter returnValue, IEnumerable<CimMethodParameter> outParameters)
        {
            ReturnValue = returnValue;
            var outs = new CimMethodParametersCollection();
            foreach (var p in outParameters) outs.Add(p);
            OutParameters = outs;
        }

        public CimMethodParameter ReturnValue { get; }
        public CimReadOnlyKeyedCollection<CimMethodParameter> OutParameters { get; }
    }

    public sealed class CimInstance
    {
        readonly string sessionComputerName;

        /// <summary>
        /// Only a session builds instances here, unlike the library, whose CimInstance also has
        /// public constructors that take a class name.
        /// </summary>
        internal CimInstance(string className, string sessionComputerName, IEnumerable<CimProperty> properties)
        {
            ClassName = className;
            this.sessionComputerName = sessionComputerName;
            var props = new CimKeyedCollection<CimProperty>(p => p.Name);
            foreach (var p in properties) props.Add(p);
            CimInstanceProperties = props;
        }

        internal string ClassName { get; }
        public CimKeyedCollection<CimProperty> CimInstanceProperties { get; }
        public string GetCimSessionComputerName() => sessionComputerName;
        public override string ToString() => ClassName;
    }
}

namespace Microsoft.Management.Infrastructure.Generic
{
    /// <summary>Items looked up by name, case-insensitively as CIM names are; a missing name gives null.</summary>
    public class CimReadOnlyKeyedCollection<T> : IEnumerable<T>
    {
        protected readonly List<T> Items = new List<T>();
        readonly Func<T, string> key;

        internal CimReadOnlyKeyedCollection(Func<T, string> key) { this.key = key; }

        public int Count => Items.Count;

        public T this[string name]
        {
            get
            {
                foreach (T item in Items)
                    if (string.Equals(key(item), name, StringComparison.OrdinalIgnoreCase)) return item;
                return default(T);
            }
        }

        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CimKeyedCollection<T> : CimReadOnlyKeyedCollection<T>
    {
        internal CimKeyedCollection(Func<T, string> key) : base(key) { }
        /// <summary>
        /// Add appends without checking, so a null or a second item of the same name is kept and
        /// the indexer finds only the first; the library's collections throw on both.
        /// </summary>
        public void Add(T item) => Items.Add(item);
    }
}
