/*
 * Keeps a static, process-wide pool of pre-generated GUID strings for new elements, plus a counter
 * for new property ids. Calls must run in order: Initialize, then CheckNewGuidId for each id
 * already in use, then RemoveEltIdDuplicates, then GetNextEltId. The binary search needs the
 * sorted pool, and removing duplicates restarts handing out from the first id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArchiMateExchange
{
    class UniqueIdProvider
    {
        static string[] c_newEltIds;
        public static string[] NewEltIds { get { return c_newEltIds; } }

        static int c_newIdsCount = 0;
        public static int NewIdsCount { get { return c_newIdsCount; } }

        static int c_nextNewEltIdIdx = 0;

        static List<int> c_eltIdDuplicates = new List<int>();

        static bool c_fullGuid = true;

        public static void RemoveEltIdDuplicates()
        {
            if (c_eltIdDuplicates.Count == 0)
            {
                return;
            }
            foreach (var d in c_eltIdDuplicates)
            {
                c_newEltIds[d] = "";
            }

            var tmp = c_newEltIds.ToList();
            tmp.RemoveAll((e) => { return string.IsNullOrWhiteSpace(e); });
            tmp.Sort();
            c_newEltIds = tmp.ToArray();
            c_newIdsCount = tmp.Count();
            c_eltIdDuplicates = new List<int>();
            c_nextNewEltIdIdx = 0;
        }

        public static string GetNextEltId()
        {
            if (c_nextNewEltIdIdx >= c_newIdsCount)
            {
                throw new Exception("To many new id's! The current limit is: " + c_newIdsCount);
            }
            return c_newEltIds[c_nextNewEltIdIdx++];
        }

        /// <summary>
        /// Starts at -1000 until Initialize resets it to 0. GetNextPropId increments before
        /// returning, so the first id after Initialize is 1.
        /// </summary>
        static int c_lastPropertyId = -1000;
        public static int GetNextPropId()
        {
            c_lastPropertyId++;
            return c_lastPropertyId;
        }

        /// <summary>
        /// Shortened ids keep only the first 8 characters, which makes collisions possible. After
        /// sorting, equal neighbours are blanked and removed, so the pool can hold fewer than size
        /// ids.
        /// </summary>
        public static void Initialize(int size, bool completeGuid)
        {
            c_lastPropertyId = 0;
            c_fullGuid = completeGuid;
            var tmp = new List<string>(size);

            for (int i = 0; i < size; i++)
            {
                var guid = Guid.NewGuid();
                var guidStr = guid.ToString();
                tmp.Add(c_fullGuid ? guidStr : guidStr.Substring(0, 8));
            }
            tmp.Sort();

            int dupCount = 0;
            for (int i = 1; i < size; i++)
            {
                if (tmp[i - 1].Equals(tmp[i]))
                {
                    tmp[i - 1] = "";
                    dupCount++;
                }
            }

            if (dupCount > 0)
            {
                tmp.RemoveAll((e) => { return string.IsNullOrWhiteSpace(e); });
            }
            tmp.Sort();
            c_newIdsCount = tmp.Count();
            c_newEltIds = tmp.ToArray();
            c_eltIdDuplicates = new List<int>();
            c_nextNewEltIdIdx = 0;
        }

        /// <summary>
        /// An exact match marks that pool slot as taken. A repeated id adds the same index again,
        /// which only blanks that slot twice.
        /// </summary>
        public static void CheckNewGuidId(string existingId)
        {
            var idx = Array.BinarySearch(c_newEltIds, existingId);
            if (idx >= 0)
            {
                c_eltIdDuplicates.Add(idx);
            }
        }

        /// <summary>
        /// Raises the counter to the highest existing id so new ids land above it. Example: counter
        /// 0 and existing id 57 give 57, and the next id is 58.
        /// </summary>
        public static void CheckNewPropId(int existingId)
        {
            if (existingId < c_lastPropertyId)
            {
                return;
            }
            if (existingId > c_lastPropertyId)
            {
                c_lastPropertyId = existingId;
            }
        }
    }
}
