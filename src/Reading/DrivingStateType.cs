namespace CardReader.Reading
{
    /// <summary>
    /// PILOTAGE_SEULE     = 00h.
    /// PILOTAGE_INCONNU   = 01h.
    /// PILOTAGE_EQUIPAGE  = 02h.
    /// PILOTAGE_CONNU     = 03h.
    /// </summary>
    public enum DrivingStateType : byte
    {
        /// <summary>
        /// Водитель сейчас единственный.
        /// </summary>
        SINGLE = 0x00,
        /// <summary>
        /// Неизвестно кто сейчас управляет.
        /// </summary>
        UNKNOWN = 0x01,
        /// <summary>
        /// Экипаж.
        /// </summary>
        CREW = 0x02,
        /// <summary>
        /// Сейчас управляет, KNOWN.
        /// </summary>
        KNOWN = 0x03,
    };
}
