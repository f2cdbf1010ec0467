using System;

namespace CardReader.Reading
{
    /// <summary>
    /// Специально созданный Enum для указания типа карт тахографа
    /// </summary>
    public enum CardTypes
    {
        /// <summary>
        /// Неизветсный тип карт
        /// </summary>
        Unknown = -1,
        /// <summary>
        /// Старый тип карт (ECTR)
        /// </summary>
        ECTR = 0,
        /// <summary>
        /// Новый тип карт (СКЗИ ГОСТ 2014)
        /// </summary>
        SKZI = 1
    }
}
