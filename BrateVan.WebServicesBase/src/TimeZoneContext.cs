/*
 * Shifts DateTime values by whole hours between a client's time zone and server time. Incoming
 * parameters move by minus (timeDifference + utcOffset), and outgoing results move by plus the
 * same sum. Nothing changes when compensation is off or the sum is zero. Values are reached
 * directly, inside arrays recursively, or through ITimeZoneCompensation.
 */
using System;
using BrateVan.Utils;

namespace BrateVan.WebServicesBase
{
    public class TimeZoneContext
    {
        private int timeDifference;
        private int utcOffset;
        private bool isNeededCompensation;

        public TimeZoneContext(int timeDifference, int utcOffset, bool isNeededCompensation)
        {
            this.timeDifference = timeDifference;
            this.utcOffset = utcOffset;
            this.isNeededCompensation = isNeededCompensation;
        }

        internal void TimeCompensation(WebMethodParameters parameters)
        {
            // Example: timeDifference 3 and utcOffset 2 move parameters back 5 hours, while the
            // result overload moves values forward 5.
            int totalCompesation = -timeDifference - utcOffset;

            if (isNeededCompensation && (totalCompesation != 0))
            {
                TimeCompensation(parameters, totalCompesation);
            }
        }

        internal void TimeCompensation(ref object item)
        {
            int totalCompesation = timeDifference + utcOffset;

            if ((isNeededCompensation) && (totalCompesation != 0))
            {
                TimeCompensation(ref item, totalCompesation);
            }
        }

        private static void TimeCompensation(WebMethodParameters parameters, int totalCompensation)
        {
            for (int cnt = 0; cnt < parameters.Parameters.Length; cnt++)
            {
                // Passed by ref so that a replaced boxed DateTime is written back into the
                // parameter's Value.
                TimeCompensation(ref parameters.Parameters[cnt].Value, totalCompensation);
            }
        }
        private static void TimeCompensation(ref object item, int totalCompensation)
        {
            if (item == null)
                return;
            if (item.GetType() == typeof(DateTime))
            {
                // DateTime is a value type, so the boxed value is replaced through ref rather than
                // changed in place. A boxed DateTime? also has this runtime type.
                item = ((DateTime)item).AddHours(totalCompensation);
            }
            else if (item is ITimeZoneCompensation)
            {
                ((ITimeZoneCompensation)item).AddHours(totalCompensation);
            }
            else if (item.GetType().IsArray)
            {
                Array ar = item as Array;
                if (ar != null)
                    for (int cnt = 0; cnt < ar.Length; cnt++)
                    {
                        // GetValue and SetValue copy each element out and back, so DateTime
                        // elements and nested arrays are updated inside the array itself.
                        var objItem = ar.GetValue(cnt);
                        TimeCompensation(ref objItem, totalCompensation);
                        ar.SetValue(objItem, cnt);
                    }
            }
        }
    }
}
