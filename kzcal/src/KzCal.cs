/*
 * Reads the default classic-Outlook calendar through late-bound COM and prints either a status
 * line or one JSON line per busy interval. Main checks the arguments and the Outlook ProgID,
 * creates the application, then walks the calendar items that overlap the next N weeks in
 * ascending start order. It buffers kept appointments and writes them with a final count, so
 * stdout receives either everything or nothing. Get, Set and Call wrap reflection InvokeMember
 * with invariant culture. Release and the final garbage-collection pass free the COM objects Main
 * acquires.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

// kzcal - read-only classic-Outlook COM client. Text protocol on stdout:
//   status          {"outlook":"classic"}
//   busy <w> <a>    {"start":ms,"end":ms,"busy":true}  per line, then {"done":N}
internal static class KzCal
{
    /// <summary>
    /// Unix epoch that Ms subtracts to turn a UTC instant into milliseconds.
    /// </summary>
    private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// The Ol* values are the Outlook object-model enumeration values of the same names. MaxItems
    /// caps the emitted appointments and MaxWeeks caps the requested range.
    /// </summary>
    private const int MaxItems = 5000, MaxWeeks = 26, OlFolderCalendar = 9, OlAppointmentItem = 26,
        OlFree = 0, OlMeetingCanceled = 5, OlMeetingReceivedAndCanceled = 7, OlResponseDeclined = 4;

    private static object Get(object o, string name)
    {
        return o.GetType().InvokeMember(name, BindingFlags.GetProperty, null, o, null, CultureInfo.InvariantCulture);
    }

    private static void Set(object o, string name, object value)
    {
        o.GetType().InvokeMember(name, BindingFlags.SetProperty, null, o, new object[] { value }, CultureInfo.InvariantCulture);
    }

    private static object Call(object o, string name, params object[] args)
    {
        return o.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, o, args, CultureInfo.InvariantCulture);
    }

    private static void Release(object o)
    {
        if (o != null && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o);
    }

    // StartUTC/EndUTC values are UTC instants, whatever Kind they carry.
    private static long Ms(object utc)
    {
        // TotalMilliseconds is a double, so it is rounded: an instant 1.5 seconds after the epoch
        // yields 1500.
        return (long)Math.Round((DateTime.SpecifyKind((DateTime)utc, DateTimeKind.Utc) - Epoch).TotalMilliseconds);
    }

    [STAThread]
    private static int Main(string[] args)
    {
        string cmd = args.Length > 0 ? args[0] : "";
        // With no arguments, cmd is the empty string, which fails both checks and exits with code
        // 2.
        if (cmd != "status" && cmd != "busy") { Console.Error.WriteLine("usage: kzcal status | kzcal busy <weeks 1-26> <allDay 0|1>"); return 2; }
        // Passing false makes a missing ProgID return null instead of throwing.
        Type app = Type.GetTypeFromProgID("Outlook.Application", false);
        if (app == null) { Console.Error.WriteLine("classic Outlook is not installed"); return 3; }
        if (cmd == "status") { Console.Out.WriteLine("{\"outlook\":\"classic\"}"); Console.Out.Flush(); return 0; }
        // Range is validated before Outlook is created: argument errors touch no mailbox.
        int weeks;
        // NumberStyles.None rejects signs and whitespace, so "+3" and " 3" fail. allDay must be
        // exactly "0" or "1".
        if (args.Length != 3 || !int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out weeks)
            || weeks < 1 || weeks > MaxWeeks || (args[2] != "0" && args[2] != "1")) { Console.Error.WriteLine("usage: kzcal busy <weeks 1-26> <allDay 0|1>"); return 2; }
        bool allDay = args[2] == "1";

        object outlook = null, session = null, folder = null, items = null, restricted = null;
        try
        {
            try { outlook = Activator.CreateInstance(app); }
            catch (Exception e) { Console.Error.WriteLine(e.Message); return 4; }
            try
            {
                // Default calendar, read only.
                session = Call(outlook, "GetNamespace", "MAPI");
                folder = Call(session, "GetDefaultFolder", OlFolderCalendar);
                items = Get(folder, "Items");
            }
            catch (Exception e) { Console.Error.WriteLine(e.Message); return 5; }
            // The window runs in local time from now: weeks 2 gives an end of now plus 14 days.
            DateTime now = DateTime.Now, toDt = now.AddDays(7 * weeks);
            StringBuilder output = new StringBuilder();
            int done = 0;
            try
            {
                // Ascending order by Start lets the loop stop at the first item starting at or
                // after toDt.
                Call(items, "Sort", "[Start]", false);
                // IncludeRecurrences is set after Sort and before Restrict.
                Set(items, "IncludeRecurrences", true);
                // Keeps items overlapping the window, meaning they start before its end and end
                // after now. The dates are formatted in the current culture's "g" pattern.
                string filter = "[Start] < '" + toDt.ToString("g") + "' AND [End] > '" + now.ToString("g") + "'";
                restricted = Call(items, "Restrict", filter);
                // The finally below releases each item even on continue, break or return.
                for (object item = Call(restricted, "GetFirst"); item != null; item = Call(restricted, "GetNext"))
                {
                    try
                    {
                        if (Convert.ToInt32(Get(item, "Class"), CultureInfo.InvariantCulture) != OlAppointmentItem) continue;
                        // This depends on the Sort above. Expanded recurrences can still yield
                        // items beyond the window.
                        if ((DateTime)Get(item, "Start") >= toDt) break;
                        int meeting = Convert.ToInt32(Get(item, "MeetingStatus"), CultureInfo.InvariantCulture);
                        int responseStatus = Convert.ToInt32(Get(item, "ResponseStatus"), CultureInfo.InvariantCulture);
                        bool itemAllDay = (bool)Get(item, "AllDayEvent");
                        bool ignore = meeting == OlMeetingCanceled || meeting == OlMeetingReceivedAndCanceled
                            || responseStatus == OlResponseDeclined || (itemAllDay && !allDay);
                        if (ignore) continue;
                        long s = Ms(Get(item, "StartUTC")), e = Ms(Get(item, "EndUTC"));
                        // Zero-length or inverted intervals are dropped and not counted.
                        if (e <= s) continue;
                        // done counts only emitted lines, so the 5001st exits with code 6. Because
                        // output is buffered, nothing reaches stdout in that case.
                        if (++done > MaxItems) { Console.Error.WriteLine("more than " + MaxItems + " appointments"); return 6; }
                        // Any busy status other than free counts as busy.
                        bool busy = Convert.ToInt32(Get(item, "BusyStatus"), CultureInfo.InvariantCulture) != OlFree;
                        output.Append("{\"start\":").Append(s.ToString(CultureInfo.InvariantCulture)).Append(",\"end\":")
                              .Append(e.ToString(CultureInfo.InvariantCulture)).Append(",\"busy\":").Append(busy ? "true" : "false").Append("}\n");
                    }
                    finally { Release(item); }
                }
            }
            catch (Exception e) { Console.Error.WriteLine(e.Message); return 7; }
            // The terminating line reports how many interval lines precede it.
            output.Append("{\"done\":").Append(done.ToString(CultureInfo.InvariantCulture)).Append("}\n");
            Console.Out.Write(output.ToString()); Console.Out.Flush();
            return 0;
        }
        finally
        {
            // Releases the objects in reverse order of acquisition; any of them may still be null
            // if an earlier step failed. The collection then finalizes any remaining
            // runtime-callable wrappers.
            Release(restricted); Release(items); Release(folder); Release(session); Release(outlook);
            GC.Collect(); GC.WaitForPendingFinalizers();
        }
    }
}
