/*
 * Compares two sequences of the same entity kind and reports which items appear only in the first,
 * which only in the second, how many match, and messages for matched items whose contents differ.
 * Each Diff method runs the same steps: set operations with a type-specific comparer, then a
 * dictionary built from the first sequence, keyed on an identifying property, to find each matched
 * item's first-sequence counterpart for a field-level check. HousekeepingCopy holds values read
 * from Housekeeping at construction time.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using SelroRel;

namespace BackupComparator
{
    /// <summary>
    /// Keeps the three Housekeeping values as they were when the object was built; private setters
    /// keep them fixed after that.
    /// </summary>
    internal class HousekeepingCopy
    {
        public string LastSaveTimeDate { get; private set; } = "";
        public string User { get; private set; } = "";
        public string Machine { get; private set; } = "";

        public HousekeepingCopy()
        {
            LastSaveTimeDate = Housekeeping.LastSaveTimeDate;
            User= Housekeeping.User;
            Machine= Housekeeping.Machine;
        }
    }

    internal class ListComparer
    {
        /// <summary>
        /// Example: if the comparer matches list1 {A,B,C} with list2 {B,C,D}, then firstOnly is
        /// {A}, secondOnly is {D} and commonCnt is 2. different gets one message for B or C only
        /// when its two versions are not equal.
        /// </summary>
        public static void DoDiffEntities(IEnumerable<SoaEntity> list1, IEnumerable<SoaEntity> list2, out IEnumerable<Entity> firstOnly, out IEnumerable<Entity> secondOnly, 
            out List<string> different, out int commonCnt)
        {
            // Except is deferred, so firstOnly and secondOnly are evaluated each time the caller
            // enumerates them, and each yields distinct items only.
            firstOnly = list1.Except(list2, new UuidComparer());
            secondOnly = list2.Except(list1, new UuidComparer());
            // Intersect is called on list2, so common yields list2's items; the loop below pairs
            // each one with its list1 item.
            IEnumerable<SoaEntity> common = list2.Intersect(list1, new UuidComparer()); //different values for the same uuids
            commonCnt = common.Count();
            different = new List<string>();
            Dictionary<string, SoaEntity> workingDictionary = new Dictionary<string, SoaEntity>();
            foreach (SoaEntity dev in list1)
            {
                // Dictionary.Add throws ArgumentException if list1 holds two items with the same
                // Uuid.
                workingDictionary.Add(dev.Uuid, dev);
            }
            foreach (SoaEntity dev in common)
            {
                string msg;
                SoaEntity existing = workingDictionary[dev.Uuid];

                // isEqual is called on the list1 item with the list2 item as its argument; msg is
                // collected only when isEqual returns false.
                if (!existing.isEqual(dev, out msg))
                {
                    different.Add(msg);
                }
            }


        }

        /// <summary>
        /// Follows the DoDiffEntities steps with PolicyKeyComparer, keying the lookup on
        /// Identification instead of Uuid.
        /// </summary>
        public static void DoDiffKeys(IEnumerable<PolicyKey> list1, IEnumerable<PolicyKey> list2, out IEnumerable<Entity> firstOnly, out IEnumerable<Entity> secondOnly,
    out List<string> different, out int commonCnt)
        {
            firstOnly = list1.Except(list2, new PolicyKeyComparer());
            secondOnly = list2.Except(list1, new PolicyKeyComparer());
            IEnumerable<PolicyKey> common = list2.Intersect(list1, new PolicyKeyComparer());
            commonCnt = common.Count();
            different = new List<string>();
            Dictionary<string, PolicyKey> workingDictionary = new Dictionary<string, PolicyKey>();
            foreach (PolicyKey dev in list1)
            {
                workingDictionary.Add(dev.Identification, dev);
            }
            foreach (PolicyKey dev in common)
            {
                string msg;
                PolicyKey existing = workingDictionary[dev.Identification];

                if (!existing.isEqual(dev, out msg))
                {
                    different.Add(msg);
                }
            }


        }

        public static void DoDiffAdmins(IEnumerable<AdministratorEntity> list1, IEnumerable<AdministratorEntity> list2, out IEnumerable<Entity> firstOnly, out IEnumerable<Entity> secondOnly,
out List<string> different, out int commonCnt)
        {
            firstOnly = list1.Except(list2, new AdminComparer());
            secondOnly = list2.Except(list1, new AdminComparer());
            // Collects every repeat of an email in list1 so it can be reported after the
            // comparison without stopping it.
            List<string> duplicates = new List<string>();
            IEnumerable<AdministratorEntity> common = list2.Intersect(list1, new AdminComparer());
            commonCnt = common.Count();
            different = new List<string>();
            Dictionary<string, AdministratorEntity> workingDictionary = new Dictionary<string, AdministratorEntity>();
            foreach (AdministratorEntity dev in list1)
            {
                // This keeps the first administrator seen for an email and records later ones as
                // duplicates instead of throwing.
                if (workingDictionary.ContainsKey(dev.Email))
                {
                    duplicates.Add(dev.Email);
                }
                else
                {
                    workingDictionary.Add(dev.Email, dev);
                }
            }
            foreach (AdministratorEntity dev in common)
            {
                string msg;
                AdministratorEntity existing = workingDictionary[dev.Email];

                if (!existing.isEqual(dev, out msg))
                {
                    different.Add(msg);
                }
            }
            // Shows the dialog only when list1 had repeated emails, listing each repeat occurrence
            // separated by commas.
            if (duplicates.Count>0)
            {
                MessageBox.Show("Duplicate emails: \r\n" + string.Join(", ", duplicates));
            }

        }

        public static void DoDiffLinks(IEnumerable<LinkEntity> list1, IEnumerable<LinkEntity> list2, out IEnumerable<Entity> firstOnly, out IEnumerable<Entity> secondOnly,
out List<string> different, out int commonCnt)
        {
            // Matching here uses RuntimeUseComparer, while the lookup below is keyed on Uuid.
            firstOnly = list1.Except(list2, new RuntimeUseComparer());
            secondOnly = list2.Except(list1, new RuntimeUseComparer());
            IEnumerable<LinkEntity> common = list2.Intersect(list1, new RuntimeUseComparer());
            commonCnt = common.Count();
            different = new List<string>();
            Dictionary<string, LinkEntity> workingDictionary = new Dictionary<string, LinkEntity>();
            foreach (LinkEntity dev in list1)
            {
               workingDictionary.Add(dev.Uuid, dev);
            }
            foreach (LinkEntity dev in common)
            {
                LinkEntity existing = workingDictionary[dev.Uuid];

                // RelationSourcePolicy is the only field checked for links, and the message shows
                // the list1 value before the list2 value.
                if (existing.RelationSourcePolicy != dev.RelationSourcePolicy)
                {
                    different.Add(">>" + existing.DisplayName+ " >> Relationship source: " + existing.SourcesString + " != " + dev.SourcesString);
                }
            }
        }
    }
}
