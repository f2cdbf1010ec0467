namespace CardReader.Reading
{
    /// <summary>
    /// Тип ридера, первый или второй
    /// </summary>
    public enum ReaderType : byte
    {
        /// <summary>
        /// Первый
        /// </summary>
        DRIVER = 0x00,
        /// <summary>
        /// Второй
        /// </summary>
        CO_DRIVER = 0x01
    }
}
