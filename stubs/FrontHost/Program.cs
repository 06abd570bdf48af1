// Стенд вместо самого iikoFront: журнал, принтер чеков и оповещения пишет в консоль, создает плагин,
// как хост, и выполняет одно действие кассира: pay SUM ORDER | return SUM ORDER | report.
using System;
using System.Globalization;
using System.IO;
using Resto.Front.Api.V5;
using Resto.Front.Api.V5.Data.Cheques;
using ValtaRo;

namespace FrontHost
{
    public class Host : ILog, IOperationService, IReceiptPrinter, IOrder
    {
        private readonly TextWriter _out;

        public IPaymentProcessor PaymentSystem { get; private set; }

        public Action<IReceiptPrinter> ReportButton { get; private set; }

        public int Number { get; private set; }

        public Host(TextWriter output)
        {
            _out = TextWriter.Synchronized(output);
            PluginContext.Log = this;
            PluginContext.Operations = this;
        }

        private void Write(string text) => _out.WriteLine(text);

        public void Info(string message) => Write("INFO " + message);
        public void InfoFormat(string format, params object[] args) => Info(string.Format(format, args));
        public void Warn(string message) => Write("WARN " + message);
        public void Error(string message) => Write("ERROR " + message);
        public void Error(string message, Exception exception) => Error(message + ": " + exception.Message);
        public void ErrorFormat(string format, params object[] args) => Error(string.Format(format, args));

        /// <summary>
        /// The duration is ignored here and the message is written once to the output, whereas
        /// iikoFront shows the notification on screen for that time.
        /// </summary>
        public void AddNotificationMessage(string message, string source, TimeSpan duration) => Write($"ОПОВЕЩЕНИЕ [{source}] {message}");

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor)
        {
            PaymentSystem = paymentProcessor;
            return new Subscription(() => PaymentSystem = null);
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<IReceiptPrinter> callback)
        {
            ReportButton = callback;
            return new Subscription(() => ReportButton = null);
        }

        public void Print(ReceiptSlip slip)
        {
            foreach (var line in slip.Doc.Elements())
                Write("| " + line.Value);
        }

        private class Subscription : IDisposable
        {
            private readonly Action _remove;
            public Subscription(Action remove) => _remove = remove;
            public void Dispose() => _remove();
        }

        public static int Main(string[] args) => Run(args, Console.Out);

        public static int Run(string[] args, TextWriter output)
        {
            var host = new Host(output);
            using (new ValtaRoPlugin())
            {
                try
                {
                    if (args.Length == 1 && args[0] == "report")
                        host.ReportButton(host);
                    else if (args.Length == 3 && (args[0] == "pay" || args[0] == "return"))
                    {
                        var sum = decimal.Parse(args[1], CultureInfo.InvariantCulture);
                        host.Number = int.Parse(args[2]);
                        if (args[0] == "pay")
                            host.PaymentSystem.Pay(sum, host, Guid.NewGuid(), host);
                        else
                            host.PaymentSystem.ReturnPayment(sum, host, Guid.NewGuid(), host);
                    }
                    else
                        throw new PaymentActionFailedException("usage: FrontHost pay SUM ORDER | return SUM ORDER | report");
                }
                catch (PaymentActionFailedException ex)
                {
                    output.WriteLine("ОТКАЗ: " + ex.Message);
                    return 1;
                }
            }
            output.WriteLine("УСПЕШНО");
            return 0;
        }
    }
}
