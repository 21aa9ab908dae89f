using System;
using System.Globalization;

namespace ALIVE.Server.Tills
{
    /// <summary>
    /// One pouch: the user it is filed under and its id there. Compared by
    /// value.
    /// </summary>
    public sealed class TillRef : IEquatable<TillRef>
    {
        public TillRef(long user, uint id)
        {
            User = user;
            Id = id;
        }

        /// <summary>The account the pouch is filed under.</summary>
        public long User { get; }

        /// <summary>Which of that account's pouches.</summary>
        public uint Id { get; }

        /// <summary>
        /// A null reference is never equal; both the user and the id must match.
        /// </summary>
        public bool Equals(TillRef other) =>
            other != null && other.User == User && other.Id == Id;

        public override bool Equals(object obj) => Equals(obj as TillRef);

        /// <summary>
        /// Built only from the two compared fields, so equal refs always hash alike.
        /// </summary>
        public override int GetHashCode() => User.GetHashCode() ^ (int)Id;

        public override string ToString() => User.ToString(CultureInfo.InvariantCulture)
            + ":" + Id.ToString(CultureInfo.InvariantCulture);
    }
}
