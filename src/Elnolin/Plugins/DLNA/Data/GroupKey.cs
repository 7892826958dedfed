using System;

namespace Elnolin.Plugins.DLNA.Data
{
    /// <summary>
    /// The key of a group of files, which is the name of the subfolder the group belongs to.
    /// SuperKey holds the name of the enclosing folder when groups are nested, for example the year
    /// above a month. Two keys are equal when both parts are equal, so GroupBy merges them.
    /// </summary>
    internal sealed class GroupKey : IEquatable<GroupKey>
    {
        public GroupKey()
        {
        }

        public object SuperKey { get; set; }

        public string Key { get; set; }

        public bool Equals(GroupKey other)
        {
            return other != null && object.Equals(SuperKey, other.SuperKey) && string.Equals(Key, other.Key, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as GroupKey);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return ((SuperKey == null ? 0 : SuperKey.GetHashCode()) * 397) ^ (Key == null ? 0 : Key.GetHashCode());
            }
        }
    }
}
