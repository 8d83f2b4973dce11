/*
 * Dictionary and list subclasses whose Equals compares contents through the ContentEquals
 * extension instead of references. GetHashCode is left to the base class. Equals returns false for
 * null, or for an object of another type even when its entries match.
 */
using System.Collections.Generic;
using Shared.Extensions;

namespace Shared.Base.Types
{
    public class ComparableDictionary : Dictionary<string, object>
    {
        /// <summary>
        /// Copies the entries of the given dictionary into this one.
        /// </summary>
        public ComparableDictionary(Dictionary<string, object> dictionary) : base(dictionary)
        {
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            // The pattern match rejects a plain Dictionary<string, object>, so both sides must be
            // ComparableDictionary to compare equal.
            return obj is ComparableDictionary comparableDictionary && Equals(comparableDictionary);
        }

        protected bool Equals(ComparableDictionary other)
        {
            return other.ContentEquals(this);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public class ComparableList : List<string>
    {
        public ComparableList()
        {

        }

        public ComparableList(IEnumerable<string> list) : base(list)
        {

        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            // As with the dictionary, a plain List<string> with the same items is not considered
            // equal.
            return obj is ComparableList comparableList && Equals(comparableList);
        }

        protected bool Equals(ComparableList other)
        {
            return other.ContentEquals(this);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
