using ValtaRo.Helpers;

namespace ValtaRo.Models
{
    // Итог операции на терминале; без ответа терминала статус NotSuccess
    public class CommitResult
    {
        /// <summary>
        /// Any status other than Success makes ValtaRoPaymentProcessor throw
        /// PaymentActionFailedException.
        /// </summary>
        public TransctionStatusEn Status { get; set; }

        public string BankId { get; set; }

        public string PanCard { get; set; }
    }
}
