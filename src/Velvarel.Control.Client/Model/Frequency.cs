namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Represents the frequency of an event.
    /// </summary>
    public enum Frequency : byte
    {
        /// <summary>
        /// Byte values follow declaration order from 0 to Never at 6, so reordering members
        /// renumbers them.
        /// </summary>
        Daily = 0,
        Weekly,
        Monthly,
        DayOfTheMonth,
        DayOfTheWeek,
        ActionNeeded,
        Never
    }
}
