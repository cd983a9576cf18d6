using System;

namespace RVTFabExchange.Import
{
    /// <summary>
    /// A named dimension of an imported item. Sorted by name, and equal to a string holding its
    /// name, ignoring case.
    /// </summary>
    internal class ImpDimension : IComparable<ImpDimension>
    {
        public ImpDimension(string name, double value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public double Value { get; private set; }

        public int CompareTo(ImpDimension other)
        {
            return string.Compare(Name, other.Name, StringComparison.OrdinalIgnoreCase);
        }

        public bool Equals(string name)
        {
            return string.Equals(Name, name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
