using System.Collections.Generic;
using BraroRio.lanlavia.Message;

namespace BraroRio
{
    /// <summary>
    /// two messages of the server are the same message when their ids are equal
    /// </summary>
    public class UserMessageComparer : IEqualityComparer<UserMessageItem>
    {
        /// <summary>
        /// a null and a non-null item are never equal.
        /// </summary>
        public bool Equals(UserMessageItem x, UserMessageItem y)
        {
            // covers two nulls as well.
            if (ReferenceEquals(x, y))
                return true;
            if (x == null || y == null)
                return false;
            return x.id == y.id;
        }

        public int GetHashCode(UserMessageItem item)
        {
            // null items and null ids hash to 0, which keeps hashing consistent with Equals.
            return item == null || item.id == null ? 0 : item.id.GetHashCode();
        }
    }
}
