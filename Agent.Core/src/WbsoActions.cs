using System;

namespace Agent.Core;

public static class WbsoActions
{
    // Welke WBSO-minuten een goedgekeurde regel meekrijgt.
    public static (string Wbso, int WbsoMinutes, int WbsoDoubt) Approve(string wbso, string draftNumber, int draftMinutes,
        int wbsoMinutes, int doubtMinutes, string number, int minutes, bool? decision)
    {
        // Wat aan geen programma gebonden is wordt ook niet aangevraagd, en wat niet met het getekende project
        // overeenkomt ligt niet meer in het werkvak.
        if (wbso.Length == 0 || minutes <= 0 || !string.Equals(number, draftNumber, StringComparison.OrdinalIgnoreCase))
            return ("", 0, 0);

        // Is de tijd gewijzigd, dan schalen de WBSO- en twijfelminuten mee.
        if (draftMinutes > 0 && draftMinutes != minutes)
        {
            // Scale by the changed time and round once: 30 of 60 draft minutes, approved as 90,
            // gives 45.
            wbsoMinutes = (int)Math.Round((double)wbsoMinutes * minutes / draftMinutes);
            doubtMinutes = (int)Math.Round((double)doubtMinutes * minutes / draftMinutes);
        }

        // Bij ja telt de twijfel als aanvraag, bij nee vervalt hij.
        if (decision == true)
        {
            // Yes moves the doubt into the WBSO minutes before clamping.
            wbsoMinutes += doubtMinutes;
            doubtMinutes = 0;
        }
        else if (decision == false) doubtMinutes = 0;

        // WBSO minutes never pass the approved minutes, and doubt takes only what is left: with
        // 100 approved and 80 + 40, the result is 80 and 20.
        wbsoMinutes = Math.Clamp(wbsoMinutes, 0, minutes);
        doubtMinutes = Math.Clamp(doubtMinutes, 0, minutes - wbsoMinutes);
        return (wbso, wbsoMinutes, doubtMinutes);
    }

    // Wat de regel erbij zegt — leeg als er geen programma of geen WBSO-tijd is.
    public static string Chip(string wbso, int wbsoMinutes, int doubtMinutes, bool? decision)
    {
        // An empty programme hides the chip, even when minutes are stored.
        if (wbso.Length == 0 || wbsoMinutes + doubtMinutes == 0) return "";

        // Na een keuze telt de twijfel mee of valt weg; zonder keuze staat hij apart.
        var shownWbso = decision == true ? wbsoMinutes + doubtMinutes : wbsoMinutes;
        var shownDoubt = decision is null ? doubtMinutes : 0;
        return shownDoubt > 0
            ? Strings.DayWbsoDoubt(Hours(shownWbso), Hours(shownDoubt))
            : Strings.DayWbso(Hours(shownWbso));
    }

    /// <summary>
    /// Gives hours:minutes, so 125 minutes shows as 2:05.
    /// </summary>
    private static string Hours(int minutes) => $"{minutes / 60}:{minutes % 60:00}";
}
