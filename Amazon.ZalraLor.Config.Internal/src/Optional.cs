/*
 * Wraps a possibly null reference: HasValue reports presence, and Value throws
 * NullReferenceException when empty. Equals compares two wrappers by content, treats two empty
 * wrappers, or an empty wrapper against null, as equal, and compares a present value directly with
 * a non-wrapper object. Hashing and ToString delegate to the item, so ToString gives null when
 * empty.
 */
using System;
using System.Collections.Generic;

namespace Amazon.ZalraLor.Config.Internal
{
    public class Optional<T> where T : class
    {
        private readonly T item;

        public Optional(T item)
        {
            this.item = item;
        }

        public bool HasValue
        {
            get { return !(item is null); }
        }

        public T Value
        {
            get
            {
                if (item is null)
                {
                    throw new NullReferenceException();
                }

                return item;
            }
        }

        public override bool Equals(object obj)
        {
            var result = false;

            if (!(obj is null))
            {
                var anOptional = obj as Optional<T>;

                if (!(anOptional is null))
                {
                    // && binds tighter than ||, so this reads as: both empty, or both present with
                    // equal values.
                    result = !HasValue && !anOptional.HasValue ||
                             HasValue && anOptional.HasValue && Value.Equals(anOptional.Value);
                }
                else if (HasValue)
                {
                    result = Value.Equals(obj);
                }
            }
            else
            {
                result = !HasValue;
            }

            return result;
        }

        public bool Equals(T other)
        {
            return EqualityComparer<T>.Default.Equals(item, other);
        }

        public bool Equals(Optional<T> other)
        {
            return EqualityComparer<T>.Default.Equals(item, other.item);
        }

        public override int GetHashCode()
        {
            return EqualityComparer<T>.Default.GetHashCode(item);
        }

        public override string ToString()
        {
            return HasValue ? item.ToString() : null;
        }
    }
}
