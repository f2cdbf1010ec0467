namespace CardReader.Reading.sections
{
    /// <summary>
    /// Файловые секции в файловой структуре
    /// </summary>
    internal enum CardFileSectionTypes
    {
        /// <summary>
        /// Неизвестный тип
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// CardApplicationIdentification
        /// </summary>
        CardApplicationIdentification = 1,

        /// <summary>
        /// DrivingLicenceInfo
        /// </summary>
        DrivingLicenceInfo = 2,

        /// <summary>
        /// DriverIdentification
        /// </summary>
        DriverIdentification = 3,

        /// <summary>
        /// DriverActivityData
        /// </summary>
        DriverActivityData = 4,

        /// <summary>
        /// VehiclesUsed
        /// </summary>
        VehiclesUsed = 5
    }
}
