/*
 * Reports day unless the day-night manager's time string is exactly "night" or "evening". With no
 * manager, it assumes day.
 */
namespace PeakClassMod.Utils;

public static class DaySegmentUtils
{
    public static bool IsDay()
    {
        if (DayNightManager.instance == null)
        {
            return true;
        }
        string timeOfDay = DayNightManager.instance.TimeOfDayString();
        if (timeOfDay != "night" && timeOfDay != "evening")
        {
            return true;
        }
        return false;
    }
}
