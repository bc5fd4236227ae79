/*
 * Wraps a serialized string as a value-type identifier whose equality and hashing compare the text
 * ordinally, treating an unset string as empty.
 */
using System;
using UnityEngine;

namespace Sytedex.Core
{
    [Serializable]
    public struct LocationId : IEquatable<LocationId>
    {
        [SerializeField]
        private string value;
        public string Value {
            get {
                // A default or unset value reads as empty, so it equals an id holding an empty
                // string.
                return value ?? string.Empty;
            }
        }
        public bool Equals(LocationId other) { return StringComparer.Ordinal.Equals(Value, other.Value); }
        public override bool Equals(object obj) {
            if (obj is LocationId) {
                LocationId other = (LocationId) obj;
                return Equals(other);
            }
            return false;
        }
        /// <summary>
        /// Hashes the same normalized text that Equals compares, so equal ids share a hash code.
        /// </summary>
        public override int GetHashCode() { return StringComparer.Ordinal.GetHashCode(Value); }
        public override string ToString() { return Value; }
    }
}
