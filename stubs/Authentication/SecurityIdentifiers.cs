// Stands in for the portable security principal library (LfPortable.Security.Principal): security
// identifiers of repository and Windows accounts in their string form (S-1-...), without Windows.
using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace LfPortable.Security.Principal
{
    /// <summary>A security identifier in its string form.</summary>
    [Serializable]
    public class LFSecurityIdentifier : IEquatable<LFSecurityIdentifier>
    {
        public LFSecurityIdentifier(string value)
        {
            Value = value;
        }

        public string Value { get; }

        /// <summary>Whether this identifier is the given well-known one (for example Everyone).</summary>
        public bool IsWellKnown(WellKnownSidType type)
        {
            return new SecurityIdentifier(Value).IsWellKnown(type);
        }

        public bool Equals(LFSecurityIdentifier other)
        {
            return !ReferenceEquals(other, null) && string.Equals(Value, other.Value, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj) => Equals(obj as LFSecurityIdentifier);

        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Value ?? "");

        public static bool operator ==(LFSecurityIdentifier left, LFSecurityIdentifier right)
        {
            return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
        }

        public static bool operator !=(LFSecurityIdentifier left, LFSecurityIdentifier right) => !(left == right);

        public override string ToString() => Value;
    }

    /// <summary>The identifier of an account kept by a repository (a user or a group).</summary>
    [Serializable]
    public class LFIdentityReference : LFSecurityIdentifier
    {
        public LFIdentityReference(string value) : base(value) { }
    }

    /// <summary>The identifiers a user acts with: the user's own and those of the user's groups.</summary>
    [Serializable]
    public sealed class EffectiveAccessTokenInfo
    {
        public EffectiveAccessTokenInfo(LFSecurityIdentifier user, IEnumerable<LFSecurityIdentifier> groups)
        {
            User = user;
            Groups = new List<LFSecurityIdentifier>(groups).AsReadOnly();
        }

        public LFSecurityIdentifier User { get; }
        public IReadOnlyList<LFSecurityIdentifier> Groups { get; }
    }
}
