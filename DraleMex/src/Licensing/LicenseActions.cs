using System;
using System.Text.RegularExpressions;

namespace DraleMex.Licensing
{

    public static class LicenseActions
    {
        public static Match GetMatch(string version)
        {
            // Only digits separated by exactly three dots match; any leading or trailing text
            // makes the match fail.
            var rx = new Regex(@"^(\d+)\.(\d+)\.(\d+)\.(\d+)$");
            var m = rx.Match(version);

            return m;
        }

        public static int GetMajorVersion(string version)
        {
            var m = GetMatch(version);
            return Int32.Parse(m.Groups[1].Value);
        }

        public static bool VersionValidation(string version)
        {
            var m = GetMatch(version);
            if (!m.Success) return false;
            // Rejects any part of 1000 or more, which keeps the parts from running into each other
            // in VersionAsNumber's base-1000 packing.
            for (int i = 1; i < m.Groups.Count; ++i)
            {
                if (!Int32.TryParse(m.Groups[i].Value, out int num) || num >= 1000) return false;
            }
            return true;
        }

        public static long VersionAsNumber(string version)
        {
            var m = GetMatch(version);
            long num = 0;
            for (int i = 0; i < 4; i++)
                num += (long)Math.Pow(1000, 4 - i - 1) * Int32.Parse(m.Groups[i + 1].Value);
            return num;
        }

        public static int VersionComparer(string v1, string v2)
        {
            var m1 = GetMatch(v1);
            var m2 = GetMatch(v2);

            int GetNum(Match m, int group)
            {
                return Int32.Parse(m.Groups[group].Value);
            }

            for (int i = 0; i < 4; i++)
            {
                var n1 = GetNum(m1, i + 1);
                var n2 = GetNum(m2, i + 1);
                if (n1 < n2) return -1; else if (n1 > n2) return 1;
            }
            return 0;
        }
    }
}
