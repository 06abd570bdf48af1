/*
 * Pay, return and shift report all run through Commit, with operation types 0, 4 and 240. The
 * order number becomes the user data, while the report sends a fresh Guid, a zero sum and empty
 * data. Commit creates the print server before the UDP exchange so that slips the terminal sends
 * during the operation can reach the printer. Nested finally blocks close the UDP provider and
 * stop the print server even when the exchange throws.
 */
using System;
using Resto.Front.Api.V5;
using ValtaRo.Helpers;
using ValtaRo.Models;
using ValtaRo.Properties;

namespace ValtaRo
{
    // Оплата, возврат и сменный отчет через терминал Brisaro
    public class ValtaRoPaymentProcessor : IPaymentProcessor
    {
        public void Pay(decimal sum, IOrder order, Guid transactionId, IReceiptPrinter printer)
        {
            Commit(0, transactionId, sum, order.Number.ToString(), printer);
        }

        public void ReturnPayment(decimal sum, IOrder order, Guid transactionId, IReceiptPrinter printer)
        {
            Commit(4, transactionId, sum, order.Number.ToString(), printer);
        }

        public void ShiftReport(IReceiptPrinter printer)
        {
            Commit(240, Guid.NewGuid(), 0, string.Empty, printer);
        }

        // Пока идет операция, терминал шлет чеки на сервер печати
        private static void Commit(byte typeOperation, Guid transactionId, decimal sum, string userData, IReceiptPrinter printer)
        {
            var printServer = new PrintServer(Settings.Default.PrintServerPort, typeOperation, printer);
            CommitResult result;
            try
            {
                var udpProvider = new UdpProvider();
                try
                {
                    result = udpProvider.CommitOperation(typeOperation, transactionId, sum, userData);
                }
                finally
                {
                    udpProvider.Close();
                }
            }
            finally
            {
                printServer.StopListen();
            }

            // The status is checked only after cleanup, so both ports are released before any
            // status other than Success fails the action.
            if (result.Status != TransctionStatusEn.Success)
                throw new PaymentActionFailedException($"Операция на терминале Brisaro не выполнена, статус {result.Status}");
        }
    }
}
