using System.Text;
using System.Text.RegularExpressions;

namespace SelroRel
{
    public class UtilString
    {
        #region Levenshtein distance;  https://en.wikipedia.org/wiki/Levenshtein_distance
        private static int minimum(int a, int b, int c)
        {
            int min = a;
            if (b < min)
            {
                min = b;
            }
            if (c < min)
            {
                min = c;
            }
            return min;
        }
        /// <summary>
        /// compute the distance between two strings
        /// </summary>
        /// <param name="sNew">new text</param>
        /// <param name="sOld">old text</param>
        /// <returns>percentage difference</returns>
        public static int LevenshteinDistance(string sNew, string sOld)
        {
            int[,] d; // matrix
            int n; // length of s
            int m; // length of t
            n = sNew.Length;
            m = sOld.Length;
            // A string length is an int, so it can never exceed 2^31 and this check can never
            // throw.
            if (System.Math.Max(sNew.Length, sOld.Length) > Math.Pow(2,31))
            {
                throw new System.Exception("\nMaximum string length in Levenshtein.LD is " + Math.Pow(2, 31) + ".\nYours is " + Math.Max(sNew.Length, sOld.Length) + ".");
            }
            // for all i and j, d[i,j] will hold the Levenshtein distance between
            // the first i characters of s and the first j characters of t.
            // distance that is, the number of operations
            // (delete char from s, add char to s, change char in s)
            if (n == 0)
            {
                // With one string empty, the strings differ completely (100 percent) unless both
                // are empty.
                return m == 0 ? 0 : 100;
            }
            if (m == 0)
            {
                return 100;
            }
            // Needs (n+1)*(m+1) ints, so memory grows with the product of both lengths.
            d = new int[n + 1, m + 1];

            // initialize the first row to 0..m;     sets edge of destination Array as though other word is empty string
            for (int i = 0; i <= n; i++)
            {
                d[i, 0] = i;
            }

            // initialize the first column to 0..n      sets edge of destination Array as though this word it empty string
            for (int j = 0; j <= m; j++)
            {
                d[0, j] = j;
            }
            int cost;
            char s_i, t_j;

            // Come up with Array of distances;
            for (int i = 1; i <= n; i++)
            {   // iterates rows of existing words
                s_i = sNew[i-1];
                for (int j = 1; j <= m; j++)
                {   // iterates rows of new words
                    t_j = sOld[j-1];
                    if (s_i == t_j)
                    {   // same character
                        cost = 0;
                    }
                    else
                    {   // change character
                        cost = 1;
                    }
                    // find minimum
                    d[i, j] = minimum(
                        d[i - 1, j] + 1,    // deletion difference
                        d[i, j - 1] + 1,    // add
                        d[i - 1, j - 1] +   // change
                            cost);
                }
            }
            // maxPos is at least 1 here, since both empty cases returned earlier.
            int maxPos = System.Math.Max(n, m);

            // return value is a percentage                                // this value, the distance between strings, is symmetric
            return (100 * d[n, m]) / maxPos;
        }
        // As second function, bypass several steps
        public static List<Tuple<int, int>> GetSimilarLevenshteinLimited(string toFind, List<string> bucket, int maxDistance)
        {
            List<Tuple<int, int>> dists = new List<Tuple<int, int>>(bucket.Count);
            for (int i = 0; i < bucket.Count; i++)
            {
                int dist = LevenshteinDistance(bucket[i], toFind);
                if (dist <= maxDistance)
                {
                    dists.Add(new Tuple<int, int>(i, dist));
                }
            }
            return dists;
        }

        // Additional functions to help out
        public static List<Tuple<int,int>> GetSimilarLevenshtein(string toFind, List<string> bucket, int outputCnt)
        {
            List<Tuple<int, int>> dists = new List<Tuple<int, int>>(bucket.Count);
            for (int i = 0; i < bucket.Count; i++)
            {
                int dist = LevenshteinDistance(bucket[i], toFind);
                dists.Add(new Tuple<int, int>( i, dist));
            }
            // Sorts ascending by distance, so the first entries are the most similar.
            dists.Sort((x, y) => x.Item2.CompareTo(y.Item2));
            // Returns all entries when outputCnt exceeds the bucket size.
            return dists.GetRange(0, Math.Min(outputCnt, dists.Count));
        }
        public static List<Tuple<int, int>> GetSimilarLevenshtein(string toFind, string[] bucket, int outputCnt)
        {
            List<Tuple<int, int>> dists = new List<Tuple<int, int>>(bucket.Length);
            for (int i = 0; i < bucket.Length; i++)
            {
                int dist = LevenshteinDistance(bucket[i], toFind);
                dists.Add(new Tuple<int, int>(i, dist));
            }
            dists.Sort((x, y) => x.Item2.CompareTo(y.Item2));
            return dists.GetRange(0, Math.Min(outputCnt, dists.Count));
        }
        /// <summary>
        /// Sorts ascending, so this overload returns the closest matches first, capped at
        /// outputCnt; Item3 of each bucket entry is carried through unchanged.
        /// </summary>
        public static List<Tuple<int, int, int>> GetSimilarLevenshtein(string toFind, Tuple<string, string, int>[] bucket, int outputCnt)
        {
            List<Tuple<int, int, int>> dists = new List<Tuple<int, int, int>>(bucket.Length);
            for (int i = 0; i < bucket.Length; i++)
            {
                int dist = LevenshteinDistance(bucket[i].Item1, toFind);
                dists.Add(new Tuple<int, int, int>(i, dist, bucket[i].Item3));
            }
            // List.Sort is unstable, so entries with equal distances may come back in any order.
            dists.Sort((x, y) => x.Item2.CompareTo(y.Item2));
            if (dists.Count > outputCnt)
                return dists.GetRange(0, outputCnt);
            else
                return dists;
        }
        #endregion

        #region Miscellaneous utilities
        /// <summary>
        /// Whitespace normalization utility
        /// </summary>
        /// <param name="input">the string to be normalized</param>
        /// <returns>whitespace replaced by a single space</returns>
        public static string NormalizeWhiteSpace(string input)
        {
            if (String.IsNullOrEmpty(input))
                return String.Empty;

            // Output length can only shrink, so a buffer the size of the input is enough.
            int current = 0;
            char[] output = new char[input.Length];
            bool skipped = false;

            foreach (char c in input.ToCharArray())
            {
                if (char.IsWhiteSpace(c))
                {
                    if (!skipped)
                    {
                        // Leading whitespace is dropped because no space is written while current
                        // is 0; a trailing run still leaves one space at the end.
                        if (current > 0)
                            output[current++] = ' ';

                        skipped = true;
                    }
                }
                else
                {
                    skipped = false;
                    output[current++] = c;
                }
            }
            return new string(output, 0, current);
        }

        public static string RemoveWhitespace(string input)
        {
            int j = 0, inputlen = input.Length;
            char[] newarr = new char[inputlen];

            for (int i = 0; i < inputlen; ++i)
            {
                char tmp = input[i];

                if (!char.IsWhiteSpace(tmp))
                {
                    newarr[j] = tmp;
                    ++j;
                }
            }
            return new String(newarr, 0, j);
        }
        /// <summary>
        /// Trivial version of indications of differences between texts
        /// </summary>
        /// <param name="input">new text</param>
        /// <param name="excludes">text elements which are not still existent</param>
        /// <returns></returns>
        public static string ToSignificant(string input,  List<string> excludes)
        {
            // The result is always lower-cased, even when nothing is excluded.
            string output = input.ToLower();
            foreach (string exc in excludes)
            {
                // Each exclude is removed once, at its first case-insensitive match; later
                // occurrences stay. Excludes are applied in list order, so one removal can create
                // or break a match for a later exclude.
                int it = output.IndexOf(exc, StringComparison.OrdinalIgnoreCase);
                if (it >= 0)
                    output = output.Remove(it, exc.Length);
            }
            return output;
        }

        /// <summary>
        /// replaces invalid FileName characters with underscores
        /// </summary>
        /// <param name="strIn">proposed Filename</param>
        /// <returns>Filename</returns>
        public static string AsFileName(string strIn)
        {
            string strOut = strIn;

            char[] arrInvalidFromFileName = Path.GetInvalidFileNameChars();
            // Beyond the platform's invalid characters, ampersand, equals sign and space are
            // replaced as well.
            char[] arrInvalidExtra= new char[] { '&', '=', ' '};

            int[] allInvChars = new int[arrInvalidFromFileName.Length + arrInvalidExtra.Length];
            Array.Copy(arrInvalidFromFileName, allInvChars, arrInvalidFromFileName.Length);
            Array.Copy(arrInvalidExtra, 0, allInvChars, arrInvalidFromFileName.Length, arrInvalidExtra.Length);

            foreach (int i in allInvChars)
            {
                char invalidFileNameChar = (char)i;
                strOut = strOut.Replace(invalidFileNameChar, '_');
            }
            return strOut;
        }
        /// <summary>
        /// Converts the string so as to be text which can be editted
        /// </summary>
        /// <param name="strIn">source</param>
        /// <returns>Blanks and newlines have escapes removed</returns>
        public static string AsStandardText(string strIn)
        {
            // The literal two-character escape "\r\n" is replaced before "\n"; reversed, the "\n"
            // inside it would be replaced first and leave a stray backslash-r.
            string processed = strIn.Replace("\\r\\n", "\r\n").Replace("\\n", "\r\n");
            string pattern = "<br/>";
            string output = Regex.Replace(processed, "<br/>", "\r\n", RegexOptions.IgnoreCase);
            return output;
        }

        /// <summary>
        /// Returns the first index where the strings differ; if one is a prefix of the other,
        /// returns the shorter length, or -1 when matchRetNegative is set. Null input gives -1.
        /// </summary>
        public static int GetFirstDiffIndex(string str1, string str2, bool matchRetNegative = false)
        {
            if (str1 == null || str2 == null) return -1;
            int len = Math.Min(str1.Length, str2.Length);
            for (int i = 0; i < len;  i++)
            {
                if (str1[i] != str2[i]) return i;
            }
            return matchRetNegative ? -1 : len; 
        }
        #endregion
        public static string Base64Encode(string input)
        {
            // Whitespace-only input is treated as empty and logged rather than encoded.
            if (!string.IsNullOrWhiteSpace(input))
            {
                var inputBytes = Encoding.UTF8.GetBytes(input);
                return Convert.ToBase64String(inputBytes);
            }
            OutputLog.LOG("Base64Encode input is empty", OutputLog.LOG_TYPE.ERROR);
            return "";
        }

        private static string c_sepString = new string(new char[] { '\u00A0'});    //non-breaking space

        public static string ToSafeString(object? obj)
        {
            return obj == null ? "NULL" : obj.ToString();
        }
        public static string ToSafeString2(object? obj) // Text type return
        {
            return obj == null ? "Not set" : obj.ToString();
        }

        public static string Base64Decode(string base64EncodedData)
        {
            try
            {
                var base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
                return Encoding.UTF8.GetString(base64EncodedBytes);
            } catch (Exception ex)
            {
                // Long input is cut to 199 characters before logging so the log line stays
                // bounded.
                string abridged = base64EncodedData.Length <= 200 ? base64EncodedData : base64EncodedData[..199] + " ...";

                OutputLog.PROCESS_EXCEPTION("Error converting Base64 string:'" + abridged + "'", ex);
                return "";
            }
        }

        public static string UpTo(string input, int limit)
        {
            if (string.IsNullOrEmpty(input))
            {
                return string.Empty;
            }
            // Only strings at least 5 characters longer than limit are shortened. Example: with
            // limit 10, a 14-character string is returned whole; a 15-character one becomes 10
            // characters plus "...".
            if (input.Length < limit + 5) // there is no point in shortening a filename with 5
            {
                return input;
            }
            return input[..limit] + "...";
        }

        /// <summary>
        /// Fairly effective method to validate an e-mail addess.
        /// The email address will be valid if the conversion to a MailAddress is possible and if the string that was returned at the end of 
        /// the trimming process is equal to the original string.If a period character was being trimmed from the original string, it will be 
        /// unbalanced now, and the comparison will fail.The try catch part here is only important for messages that cannot(or shouldn't) be trimmed.
        /// </summary>
        /// <param name="email"></param>
        /// <returns>Boolean</returns>
        public static bool IsValidEmail(string email)
        {
            string strEmail = email.Trim();
            // The trimmed text is compared with the parsed address, so surrounding whitespace or a
            // trailing period makes the address invalid.
            if (strEmail.EndsWith("."))
            {
                return false;
            }
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                return addr.Address == strEmail;
            }
            catch
            {
                return false;
            }
        }
        public static string SeparateCamelCase(string str)
        {
            // Index 0 is never split; i is advanced past the inserted separator so the same
            // capital isn't matched again. Example: "MyNewName" becomes "My New Name", separated
            // by non-breaking spaces.
            for (int i = 1; i < str.Length; i++)
                if (Char.IsUpper(str[i]))
                {
                    str = str.Insert(i, c_sepString);
                    i++;
                }
            return str;
        }
    }
}
