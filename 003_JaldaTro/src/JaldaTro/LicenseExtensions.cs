/*
 * Turns a license's activation data into remaining time, expiry dates and an overall status.
 * GetFeatureTimeLeft does the core calculation. The total, core and status methods apply it to
 * each feature, and the expiry-date methods add a remaining span to the current UTC time. All
 * times are UTC, and the grace and feature spans are clamped so they are never negative.
 */
using System;
using System.Linq;

namespace JaldaTro
{
    public static class LicenseExtensions
    { 
        public static TimeSpan GetVerifyTimeLeft(this JalreRio.Net.LicenseInfo licenseInfo)
        {
            // The grace period counts from the server date. For example, a server date ten days
            // ago with a 14-day grace period leaves 4 days, and anything past the end becomes
            // zero.
            TimeSpan ts = licenseInfo.serverDateUTC.AddDays((double)Constants.VerifyGracePeriod) - DateTime.UtcNow;
            if (ts < TimeSpan.Zero)
                return TimeSpan.Zero;
            return ts;
        }

        public static TimeSpan GetTimeLeft(this JalreRio.Net.LicenseInfo license)
        {
            if (license.activationKey?.features != null)
            {
                // The overall time left is the smallest span of any feature, so a single expired
                // feature makes the result zero.
                return license.activationKey.features.Min(f => license.GetFeatureTimeLeft(f));
            }
            return TimeSpan.Zero;
        }

        public static TimeSpan GetCoreTimeLeft(this JalreRio.Net.LicenseInfo license)
        {
            if (license.activationKey?.features != null)
            {
                // Takes the first feature whose name contains "core" in any letter case, so "Core"
                // and "CoreModule" both match. If no feature matches, the result is zero.
                var CoreFeature = license.activationKey.features.Where(f => f.name != null && f.name.ToLower().Contains("core")).FirstOrDefault();
                if (CoreFeature != null)
                    return license.GetFeatureTimeLeft(CoreFeature);
            }
            return TimeSpan.Zero;
        }



        public static TimeSpan GetFeatureTimeLeft(this JalreRio.Net.LicenseInfo license, JalreRio.Net.LicenseFeature lfeature)
        {
            // Before the feature's start date or after its end date, the feature counts as having
            // no time left.
            if (lfeature == null || DateTime.UtcNow < lfeature.startDateUTC || DateTime.UtcNow > lfeature.endDateUTC)
                return TimeSpan.Zero;

            // The limit by usage is the feature's length in days, minus the days already used,
            // minus the time elapsed since activation. For example, a length of 30 with daysUsed
            // 5, activated 10 days ago, leaves 15 days.
            TimeSpan left = TimeSpan.FromDays(lfeature.length - license.activationKey.daysUsed) - (DateTime.UtcNow - license.activationKey.activatedDateUTC);
            TimeSpan dateLeft = lfeature.endDateUTC - DateTime.UtcNow;
            // The earlier of the usage limit and the end date wins. For example, 15 days by usage
            // with the end date 3 days away gives 3 days.
            if (dateLeft < left)
                left = dateLeft;

            if (left < TimeSpan.Zero)
                return TimeSpan.Zero;
            return left;
        }

        public static DateTime GetExpiryDate(this JalreRio.Net.LicenseInfo license)
        {
            // An expired license gets the current time as its expiry date rather than a past date,
            // because the span is clamped to zero.
            return DateTime.UtcNow.Add(license.GetTimeLeft());
        }

        public static DateTime GetCoreExpiryDate(this JalreRio.Net.LicenseInfo license)
        {
            return DateTime.UtcNow.Add(license.GetCoreTimeLeft());
        }

        public static DateTime GetFeatureExpiryDate(this JalreRio.Net.LicenseInfo license, JalreRio.Net.LicenseFeature lfeature)
        {
            return DateTime.UtcNow.Add(license.GetFeatureTimeLeft(lfeature));
        }




        public static string GetStatusString(this JalreRio.Net.LicenseInfo license)
        {
            bool hasVariableDurations = false;
            switch (license.GetStatus(out hasVariableDurations))
            {
                case LicenseStatus.Expired:
                    return "Expired";
                case LicenseStatus.PartExpired:
                    return "Partially Expired";
                case LicenseStatus.Valid:
                    // A valid license whose features have differing spans is reported as
                    // "Variable".
                    return hasVariableDurations ? "Variable" : "Valid";
            }
            // Any status not handled above gives an empty string.
            return string.Empty;
        }
        public static LicenseStatus GetStatus(this JalreRio.Net.LicenseInfo license)
        {
            bool hasVariableDurations = false;
            return GetStatus(license, out hasVariableDurations);
        }

        public static LicenseStatus GetStatus(this JalreRio.Net.LicenseInfo license,out bool hasVariableDurations)
        {
            TimeSpan lowest = TimeSpan.MaxValue;
            hasVariableDurations = false;
            int expired = 0;

            // A license with no activation key or no feature list counts as fully expired.
            if (license.activationKey?.features == null)
                return LicenseStatus.Expired;

            foreach (var lf in license.activationKey.features)
            {
                var ts = license.GetFeatureTimeLeft(lf);
                if (ts <= TimeSpan.Zero)
                    expired++;

                // The first feature only seeds lowest. Any later span that differs from the
                // smallest seen so far marks the durations as variable; for example, spans 5, 5, 7
                // set the flag on the third feature.
                if (lowest != TimeSpan.MaxValue && lowest != ts)
                    hasVariableDurations = true;

                if (lowest > ts)
                    lowest = ts;
            }

            // If every feature has expired the result is Expired, some expired gives PartExpired,
            // and none gives Valid. An empty feature list has Count 0 equal to expired 0, so it
            // also counts as Expired.
            if (license.activationKey.features.Count == expired)
                return LicenseStatus.Expired;
            if (expired > 0)
                return LicenseStatus.PartExpired;
            return LicenseStatus.Valid;
        }
    }
}
