namespace CardReader.Reading
{
    /// <summary>
    /// Specifies the CardState
    /// </summary>
    public enum CardStateType : byte
    {
        /// <summary>
        /// Card has just been inserted
        /// </summary>
        INSERTED = 0x00,

        /// <summary>
        /// No card in the reader
        /// </summary>
        NOT_INSERTED = 0x01,

        /// <summary>
        /// Time was changed
        /// </summary>
        RESET_TIME = 0x02,
    }
}
