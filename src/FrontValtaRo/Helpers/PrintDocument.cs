using System;
using System.Net.Sockets;
using Resto.Front.Api.V5;
using Resto.Front.Api.V5.Data.Cheques;
using ValtaRo.Properties;

namespace ValtaRo.Helpers
{
    /// <summary>
    /// A document received by PrintServer. Type decides how Print handles Buffer: it is printed,
    /// shown to the cashier or ignored.
    /// </summary>
    public class PrintDocument
    {
        public const byte EndOfTransmission = 0x04;     // End of transmission char
        public const byte CheckAvailability = 0x30;     // for Check availability and set operator of this check
        public const byte Service = 0x31;               // For customs data or other common data
        public const byte CheckBankCopy = 0x32;         // For BankCopy
        public const byte CheckClientCopy = 0x33;       // For ClientCopy
        public const byte PeriodReport = 0x34;          // For send data of current period report
        public const byte CheckList = 0x35;             // For send check by check
        public const byte Notification = 0x36;          // For message to operator.

        public byte Type { get; set; }                  // Type of print document

        public string Buffer { get; set; }              // Document Text

        /// <summary>
        /// Russian label for Type, used as the heading of the check log.
        /// </summary>
        public string TypeToString()
        {
            switch (Type)
            {
                case CheckAvailability:
                    return "проверка готовности";
                case Service:
                    return "служебный";
                case CheckBankCopy:
                    return "карт-чек (копия) для банка";
                case CheckClientCopy:
                    return "карт-чек (копия) для клиента";
                case PeriodReport:
                    return "сменный отчет (отчет по архиву)";
                case CheckList:
                    return "реестр карт-чеков текущей смены/архива";
                case Notification:
                    return "оповещение кассира";
                // Unknown codes show their decimal value, e.g. Type 0x37 gives "неизвестно 55".
                default:
                    return $"неизвестно {Convert.ToInt32(Type)}";
            }
        }
    }
}
