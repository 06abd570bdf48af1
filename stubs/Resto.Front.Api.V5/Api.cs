// Стенд вместо API плагинов iikoFront: только члены, которые вызывает или реализует плагин, без логики
using System;
using System.Xml.Linq;
using Resto.Front.Api.V5.Data.Cheques;

namespace Resto.Front.Api.V5
{
    /// <summary>
    /// Both properties have public setters here so a host can assign them; in iikoFront the host
    /// fills them and plugins only read them.
    /// </summary>
    public static class PluginContext
    {
        public static ILog Log { get; set; }
        public static IOperationService Operations { get; set; }
    }

    public interface ILog
    {
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
        void ErrorFormat(string format, params object[] args);
    }

    public interface IOperationService
    {
        void AddNotificationMessage(string message, string source, TimeSpan duration);
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor);
        IDisposable AddButtonToPluginsMenu(string caption, Action<IReceiptPrinter> callback);
    }

    public interface IFrontPlugin : IDisposable
    {
    }

    public interface IPaymentProcessor
    {
        void Pay(decimal sum, IOrder order, Guid transactionId, IReceiptPrinter printer);
        void ReturnPayment(decimal sum, IOrder order, Guid transactionId, IReceiptPrinter printer);
    }

    public interface IOrder
    {
        int Number { get; }
    }

    public interface IReceiptPrinter
    {
        void Print(ReceiptSlip slip);
    }

    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message)
        {
        }
    }
}

namespace Resto.Front.Api.V5.Data.Cheques
{
    public class ReceiptSlip
    {
        public XElement Doc { get; set; }
    }
}
