/*
 * Five usage period modes for agents, with explicit values 0 through 4.
 */
namespace GalriVo.Services;

public enum AgentUsagePeriodMode
{
    CurrentFiveHour = 0,
    CurrentWeek = 1,
    PreviousWeeks = 2,
    CalendarMonths = 3,
    EstimatedFiveHourPerWeek = 4,
}
