// Stand-in for the sequencer host's property objects: a tree of named values that stores what is
// set. Dotted lookups walk named sub-properties, the empty lookup is the object itself, and array
// elements are reached by offset. Sub-objects are made on first use.
using System;
using System.Collections.Generic;

namespace NationalInstruments.TestStand.Interop.API
{
    public class PropertyObject
    {
        #region Fields
        readonly Dictionary<string, PropertyObject> _mSubProperties = new Dictionary<string, PropertyObject>();
        readonly List<PropertyObject> _mElements = new List<PropertyObject>();
        PropertyObject _mAttributes;
        object _mValue;
        #endregion

        public PropertyObject(string typeName)
        {
            TypeName = typeName;
        }

        /// <summary>
        /// The named type this object was created as; empty for a plain container or value.
        /// </summary>
        public string TypeName { get; }

        public PropertyObject Attributes => _mAttributes ?? (_mAttributes = new PropertyObject(string.Empty));

        #region Values
        public void SetValString(string lookup, int options, string value) => Find(lookup, true)._mValue = value;

        public void SetValNumber(string lookup, int options, double value) => Find(lookup, true)._mValue = value;

        public void SetValBoolean(string lookup, int options, bool value) => Find(lookup, true)._mValue = value;

        public string GetValString(string lookup, int options) => (string)GetValue(lookup);

        public double GetValNumber(string lookup, int options) => (double)GetValue(lookup);

        public bool GetValBoolean(string lookup, int options) => (bool)GetValue(lookup);

        public bool Exists(string lookup, int options = 0) => Find(lookup, false) != null;

        public PropertyObject GetPropertyObject(string lookup, int options = 0) => Find(lookup, true);
        #endregion

        #region Arrays
        public int GetNumElements() => _mElements.Count;

        public void InsertElements(int offset, int count, int options)
        {
            for (int i = 0; i < count; i++)
            {
                _mElements.Insert(offset, new PropertyObject(string.Empty));
            }
        }

        public PropertyObject GetPropertyObjectByOffset(int offset, int options = 0) => _mElements[offset];

        /// <summary>
        /// Replaces the element at offset; with options 1 an offset one past the end appends it.
        /// </summary>
        public void SetPropertyObjectByOffset(int offset, int options, PropertyObject value)
        {
            if (offset == _mElements.Count && (options & 1) != 0)
            {
                _mElements.Add(value);
                return;
            }

            _mElements[offset] = value;
        }
        #endregion

        object GetValue(string lookup)
        {
            var property = Find(lookup, false) ?? throw new ArgumentException("Unknown property: " + lookup);
            return property._mValue;
        }

        PropertyObject Find(string lookup, bool create)
        {
            var current = this;
            if (string.IsNullOrEmpty(lookup))
            {
                return current;
            }

            foreach (var name in lookup.Split('.'))
            {
                if (!current._mSubProperties.TryGetValue(name, out var next))
                {
                    if (!create)
                    {
                        return null;
                    }

                    next = current._mSubProperties[name] = new PropertyObject(string.Empty);
                }

                current = next;
            }

            return current;
        }
    }
}
