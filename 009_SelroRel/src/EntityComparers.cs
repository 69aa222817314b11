/*
 * Equality comparers for hash-based collections such as HashSet, Dictionary or Distinct, each
 * matching objects by one string key with an ordinal, case-insensitive rule. UseMatchProps only
 * groups lists of values.
 */
using System;
using System.Collections.Generic;

namespace SelroRel
{
    /// <summary>
    /// The four lists start empty, so a new instance can be filled with Add at once.
    /// </summary>
    public class UseMatchProps
    {
        public List<string> IpAddresses = new List<string>();
        public List<string> IpRanges = new List<string>();
        public List<string> Certificates = new List<string>();
        public List<PolicyKey> OtherKeys = new List<PolicyKey>();
    }
    /// <summary>
    /// Matches entities by Uuid alone, so "A1b" and "a1B" count as the same entity. Equals and
    /// GetHashCode must use the same case rule, or equal items could land in different hash buckets
    /// and duplicates would slip through.
    /// </summary>
    public class UuidComparer : IEqualityComparer<SoaEntity>
    {
        public bool Equals(SoaEntity x, SoaEntity y)
        {
            return String.Equals(x.Uuid, y.Uuid, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(SoaEntity obj)
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Uuid);
        }
    }

    /// <summary>
    /// Two addresses are equal when their Address text matches ignoring case; no other fields are
    /// compared.
    /// </summary>
    public class AddressComparer : IEqualityComparer<AddressEntity>
    {
        public bool Equals(AddressEntity x, AddressEntity y)
        {
            return String.Equals(x.Address, y.Address, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(AddressEntity obj)
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Address);
        }
    }

    /// <summary>
    /// Keys are equal by Identification only, compared ignoring case.
    /// </summary>
    public class PolicyKeyComparer : IEqualityComparer<PolicyKey>
    {
        public bool Equals(PolicyKey x, PolicyKey y)
        {
            return String.Equals(x.Identification, y.Identification, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(PolicyKey obj)
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Identification);
        }
    }

    /// <summary>
    /// Administrators are equal by Email ignoring case, so "X@Y" and "x@y" are one administrator.
    /// </summary>
    public class AdminComparer : IEqualityComparer<AdministratorEntity>
    {
        public bool Equals(AdministratorEntity x, AdministratorEntity y)
        {
            return String.Equals(x.Email, y.Email, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(AdministratorEntity obj)
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Email);
        }
    }

    public class RuntimeUseComparer : IEqualityComparer<LinkEntity>
    {
        public bool Equals(LinkEntity x, LinkEntity y)
        {
            // Direction matters: the link's Uuid joins the consumed Uuid (its parent's for a direct
            // endpoint without one) and then the consumer Uuid.
            return String.Equals(x.Uuid, y.Uuid, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(LinkEntity obj)
        {
            // Equals compares the link's Uuid ignoring case, so its hash ignores case too.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Uuid);
        }
    }

}
