namespace CardReader.Reading
{
    /// <summary>
    /// Specifies how the activity changed hereafter.
    /// A binary coded decimal (BCD) number from 00 to 99 specifying minutes since
    /// previous change of activity mode
    /// Each 24 hours time period is divided into successive periods, and, for each
    /// of these, an indication of the driving state at the card holder 1 position, the driving
    /// state at the card holder 2 positioning, the activity and a BCD-number giving the number
    /// of minutes since last change of activity. The code for the activity is:
    /// REST (save for humans : this is the rest mode and does not mean REST activity)
    /// AVAILABLE,
    /// WORK,
    /// DRIVING
    /// </summary>
    public enum ActivityType : byte
    {
        /// <summary>
        /// REST
        /// </summary>
        REST = 0x00,
        /// <summary>
        /// AVAILABLE
        /// </summary>
        AVAILABLE = 0x01,
        /// <summary>
        /// WORK
        /// </summary>
        WORK = 0x02,
        /// <summary>
        /// DRIVING
        /// </summary>
        DRIVING = 0x03,
    };
}
