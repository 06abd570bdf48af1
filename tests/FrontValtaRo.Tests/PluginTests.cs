/*
 * Runs the plugin through the stub host against a stub terminal that is started once for the
 * class. The tests check registration and removal, pay and return slips, the shift report, a
 * declined zero-sum payment, and a terminal that never answers. The terminal keeps its state
 * across tests, so the report checks only its header.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BrisaroTerminal;
using FrontHost;
using ValtaRo;
using ValtaRo.Properties;
using Xunit;

namespace FrontValtaRo.Tests
{
    // Задачи плагина, как их запускает стенд iikoFront, против стенда терминала
    public class PluginTests
    {
        static PluginTests()
        {
            // The terminal binds its UDP port in the constructor on this thread, so requests queue
            // even before Run starts. The background flag keeps its endless loop from holding the
            // test process open.
            new Thread(new Terminal(Settings.Default.BrisaroPort, Settings.Default.PrintServerPort).Run) {IsBackground = true}.Start();
        }

        private static (int Code, string Output) Run(params string[] args)
        {
            var output = new StringWriter();
            return (Host.Run(args, output), output.ToString());
        }

        [Fact]
        public void Plugin_RegistersPaymentSystemAndReportButton_AndDisposeRemovesBoth()
        {
            // Host must be created first: its constructor points PluginContext at itself, so the
            // plugin registers with this host.
            var host = new Host(TextWriter.Null);
            var plugin = new ValtaRoPlugin();
            Assert.NotNull(host.PaymentSystem);
            Assert.NotNull(host.ReportButton);

            plugin.Dispose();
            Assert.Null(host.PaymentSystem);
            Assert.Null(host.ReportButton);
        }

        [Fact]
        public void Pay_PrintsClientAndBankSlips()
        {
            var (code, output) = Run("pay", "25.50", "31");
            Assert.Equal(0, code);
            Assert.Contains("| КОПИЯ КЛИЕНТА", output);
            Assert.Contains("| КОПИЯ БАНКА", output);
            Assert.Contains("| ОПЛАТА\n| СУММА 25.50", output.Replace("\r", ""));
        }

        [Fact]
        public void ReturnPayment_PrintsRefundSlip()
        {
            var (code, output) = Run("return", "10", "32");
            Assert.Equal(0, code);
            Assert.Contains("| ВОЗВРАТ", output);
        }

        [Fact]
        public void ReportButton_PrintsPeriodReport()
        {
            var (code, output) = Run("report");
            Assert.Equal(0, code);
            Assert.Contains("| СМЕННЫЙ ОТЧЕТ", output);
        }

        [Fact]
        public void DeclinedPayment_FailsWithStatus()
        {
            // The stub terminal completes a zero sum with code 0, which comes back as NotSuccess,
            // and it sends no slip.
            var (code, output) = Run("pay", "0", "33");
            Assert.Equal(1, code);
            Assert.Contains("статус NotSuccess", output);
            Assert.DoesNotContain("| КОПИЯ", output);
        }

        [Fact]
        public void Pay_FailsCleanly_WhenTerminalDoesNotAnswer()
        {
            // Port 0 makes the OS pick a free port, which is released on dispose, so nothing
            // should answer there; Reload restores the saved settings afterwards.
            using (var unused = new UdpClient(0))
                Settings.Default["BrisaroPort"] = ((IPEndPoint) unused.Client.LocalEndPoint).Port;
            try
            {
                var (code, output) = Run("pay", "5", "34");
                Assert.Equal(1, code);
                Assert.Contains("статус NotSuccess", output);
                Assert.Contains("PrintServer success stopped", output);
            }
            finally
            {
                Settings.Default.Reload();
            }
        }
    }
}
