/*
 * Formats dates as the invariant sortable pattern yyyy-MM-ddTHH:mm:ss, or as a day-first pattern
 * formatted with the current culture.
 */
using System;
using System.Globalization;

namespace Brarovo.Front.Api.EfstaAt.Helpers
{
    internal static class DateTimeExtensions
    {
        internal static string ToSortableString(this DateTime dateTime)
            => dateTime.ToString("s", CultureInfo.InvariantCulture);

        internal static string ToCustomString(this DateTime dateTime)
            => dateTime.ToString("dd-MM-yyyy HH:mm:ss");
    }
}
