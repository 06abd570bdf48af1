/*
 * Runs a TCP print listener on a port. A background thread accepts clients one at a time and
 * passes each to PrintClient.ReadClient together with this server. Print routes a PrintDocument by
 * its Type. The four receipt types become an XML slip of text lines sent to the receipt printer, a
 * notification becomes an on-screen message, and other types are ignored. StopListen polls the
 * public CountCurrentClients and DateLastClient until the grace period has passed, then stops the
 * listener, which ends the accept thread.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Linq;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using Resto.Front.Api.V5;
using Resto.Front.Api.V5.Data.Cheques;
using ValtaRo.Properties;

namespace ValtaRo.Helpers
{
    class PrintServer
    {
        public int CountCurrentClients { get; set; }

        public DateTime DateLastClient { get; set; }

        private readonly TcpListener Listener;

        private readonly IReceiptPrinter _printer;

        private readonly Thread _threadServer;

        private readonly byte _typeOperation;

        /// <summary>
        /// Any failure is logged and not rethrown, so later fields such as Listener and
        /// _threadServer may stay unassigned.
        /// </summary>
        public PrintServer(int port, byte typeOperation, IReceiptPrinter printer)
        {
            try
            {
                _printer = printer;
                CountCurrentClients = 0;
                _typeOperation = typeOperation;
                // IPAddress.Any accepts connections on every local interface.
                Listener = new TcpListener(IPAddress.Any, port);
                Listener.Start();
                // As a background thread it does not keep the process alive when the host shuts
                // down.
                _threadServer = new Thread(StartListen) {IsBackground = true};
                _threadServer.Start();
                PluginContext.Log.InfoFormat("PrintSever start on port {0} ...", port);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error in PrintServer", ex);
            }
        }
        /// <summary>
        /// Stops the listener if the object is collected without StopListen having run.
        /// </summary>
        ~PrintServer()
        {
            try
            {
                if (Listener != null) Listener.Stop();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error when PrintServer dispose ", ex);
            }
        }

        public void Print(PrintDocument document)
        {
            try
            {
                if (_printer == null)
                {
                    PluginContext.Log.Error("CallPrint when _service or _print dispose");
                }
                else
                {
                    switch (document.Type)
                    {
                        // Availability checks and service documents produce no output.
                        case PrintDocument.CheckAvailability:
                        case PrintDocument.Service:
                            break;
                        case PrintDocument.CheckBankCopy:
                        case PrintDocument.CheckClientCopy:
                        case PrintDocument.PeriodReport:
                        case PrintDocument.CheckList:
                            // Each text line becomes one "left" element, so "A\nB" yields
                            // <doc><left>A</left><left>B</left></doc>.
                            var xmlDoc = new XElement("doc");
                            var reader = new StringReader(document.Buffer);
                            var str = reader.ReadLine();
                            var listLog = new List<string>();
                            while (str != null)
                            {
                                // Characters that XML forbids would make the slip fail when the
                                // XML is written.
                                str = RemoveTroublesomeCharacters(str);
                                xmlDoc.Add(new XElement("left", str));
                                listLog.Add(str);
                                str = reader.ReadLine();
                            }
                            // Logs the cleaned text between two 50-dash rulers, headed by the
                            // document type name.
                            if (Properties.Settings.Default.WriteCheckLog)
                            {
                                PluginContext.Log.Info(document.TypeToString() + "\n" + new string('-', 50) + "\n" +
                                                        String.Join("\n", listLog) + "\n" + new string('-', 50));
                            }
                            var doc = new ReceiptSlip() {Doc = xmlDoc};
                            _printer?.Print(doc);
                            break;
                        case PrintDocument.Notification:
                            // Shows the buffer text to the cashier for four seconds under the
                            // title "Brisaro".
                            PluginContext.Operations.AddNotificationMessage(document.Buffer, "Brisaro", TimeSpan.FromSeconds(4));
                            break;
                        default:
                            break;
                    }
                }    
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error with PrintDocument", ex);
            }
        }

        /// <summary>
        /// Clients are handled on this same thread, so a second client waits until the first one's
        /// ReadClient returns. The loop ends only through an exception.
        /// </summary>
        private void StartListen()
        {
            try
            {
                while (true)
                {
                    TcpClient tcpClient = Listener.AcceptTcpClient();
                    ReadWriteClient(tcpClient);
                }
            }
            catch (SocketException s)
            {
                // Interrupted is the expected result of Listener.Stop unblocking AcceptTcpClient.
                if (s.SocketErrorCode == SocketError.Interrupted)
                    PluginContext.Log.InfoFormat("PrintServer success stopped");
                else
                    PluginContext.Log.Error("SocketException when listen TCP print clients", s);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Common Exception when listen TCP print clients", ex);
            }
        }

        public void StopListen()
        {
            try
            {
                PluginContext.Log.InfoFormat("Waiting PrintServer...");
                // Resetting DateLastClient makes the grace period start now.
                DateLastClient = DateTime.Now;
                // Operation type 240 uses the report timeout and every other type uses the pay
                // timeout, both counted in seconds.
                var timeOut = _typeOperation == 240 
                    ? Settings.Default.ReportTimeOutBeforeStopPrintServer 
                    : Settings.Default.PayTimeOutBeforeStopPrintServer;

                // With a timeout of 10 and no clients, this polls once a second for about 10 s.
                // Any later DateLastClient or a nonzero client count extends the wait.
                while (CountCurrentClients > 0 || DateLastClient.AddSeconds(timeOut) > DateTime.Now)
                {
                    Thread.Sleep(1000);
                }

                if (Listener != null)
                    Listener.Stop();
                // The thread gets up to 5 s to finish after the listener stops and is aborted if
                // it is still running.
                _threadServer.Join(TimeSpan.FromSeconds(5.0));
                if (_threadServer.IsAlive)
                {
                    PluginContext.Log.Info("Need server abort");
                    _threadServer.Abort();
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error in PrintServer stop", ex);
            }
        }

        /// <summary>
        /// Errors from one client are logged here so that the accept loop keeps running.
        /// </summary>
        private void ReadWriteClient(TcpClient tcpClient)
        {
            try
            {
                PrintClient.ReadClient(tcpClient, this);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error with run tcp print client", ex);
            }
        }

        /// <summary>
        /// Null input gives null; otherwise only characters that XmlConvert.IsXmlChar accepts are
        /// kept, in order.
        /// </summary>
        private static string RemoveTroublesomeCharacters(string inString)
        {
            if (inString == null) return null;
            var newString = new StringBuilder();
            
            foreach (var ch in inString.Where(XmlConvert.IsXmlChar))
            {
                newString.Append(ch);
            }
            
            return newString.ToString();
        }
    }
}
