/*
 * Sends terminal requests over a UDP socket connected to the configured Brisaro address and port.
 * Every message starts with a random 4-byte iterator. CommitOperation builds a request body once,
 * then resends it under iterators until a final reply echoing the current iterator arrives or a
 * retry limit is hit. SendByUdp pairs each send with one blocking receive and returns null on
 * timeout or error. Close releases the socket.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Resto.Front.Api.V5;
using ValtaRo.Extensions;
using ValtaRo.Models;
using ValtaRo.Properties;

namespace ValtaRo.Helpers
{
    /// <summary>
    /// Values 0 to 3 line up with CodePosResponseEn; Unknown marks an outcome that could not be
    /// determined.
    /// </summary>
    public enum TransctionStatusEn
    {
        Unknown = -1,
        NotSuccess = 0,
        InProgress = 1,
        Success = 2,
        Busy = 3,
    }

    public class UdpProvider
    {
        private readonly UdpClient _udpClient;
        /// <summary>
        /// Not readonly because Receive takes it by ref and overwrites it with the sender's
        /// endpoint.
        /// </summary>
        private IPEndPoint _endPoint;

        /// <summary>
        /// Failures are logged and rethrown as a plain Exception, so no partly built provider is
        /// returned.
        /// </summary>
        public UdpProvider()
        {
            try
            {
                var ip = IPAddress.Parse(Settings.Default.BrisaroIp);
                _udpClient = new UdpClient();
                // Timeout in milliseconds; when it expires, Receive throws a SocketException with
                // TimedOut, which SendByUdp handles.
                _udpClient.Client.ReceiveTimeout = Settings.Default.BrisaroTimeout;
                _endPoint = new IPEndPoint(ip, Settings.Default.BrisaroPort);
                // Connecting a UDP client fixes the default destination for Send and filters out
                // datagrams from other sources.
                _udpClient.Connect(_endPoint);
                PluginContext.Log.InfoFormat("Success connect to Brisaro Ip = {0}:{1}",
                    Settings.Default.BrisaroIp, Settings.Default.BrisaroPort);
            }
            catch (Exception exc)
            {
                PluginContext.Log.Error("Error in constructor UdpProvider", exc);
                throw new Exception("Error in constructor UdpProvider");
            }
        }

        public void Close()
        {
            _udpClient.Close();
        }
        // Просто отправить UN 
        public void SendShortUn(long un)
        {
            // Sends 12 bytes, the iterator plus the 8 bytes of un. The reply is discarded, but the
            // call still blocks until the receive completes or times out.
            var iter = NextIterator();
            var unVal = BitConverter.GetBytes(un);
            var sourceMessage = iter.Concat(unVal).ToArray();
            SendByUdp(sourceMessage);
        }
        // Отправить транзакцию на оплату
        public CommitResult CommitOperation(byte typeOperation, Guid transactionId, decimal sum, string userData)
        {
            try
            {
                // Данные транзакции
                var actionId = transactionId.ToByteArray().SubArray(0, 8);
                // With BrisaroSumRound 0, decimal.Round rounds half to even, so 12.5 becomes 12.
                // With 2, 12.34 is scaled to about 1234 and rounded to 1234. An Int32 overflow
                // throws and leads to a default CommitResult.
                var sumYs = BitConverter.GetBytes(Settings.Default.BrisaroSumRound == 0
                    ? Convert.ToInt32(decimal.Round(sum))
                    : Convert.ToInt32(Math.Round(Math.Pow(10, Settings.Default.BrisaroSumRound) * (Double) sum)));
                var currency = BitConverter.GetBytes(Settings.Default.BrisaroCurrency);
                // Non-ASCII characters become '?' and at most 100 bytes are kept; a null userData
                // throws and is caught below.
                var userDataByte = Encoding.ASCII.GetBytes(userData).Take(100);
                // Body layout: 8 Guid bytes, the operation byte, the 4-byte amount, the currency
                // bytes, then the user data.
                var body = actionId.Add(typeOperation).Concat(sumYs).Concat(currency).Concat(userDataByte).ToArray();
                // Сама транзакция для отправки может меняться если iterator не равен последнему
                var sourceMessage = body;
                PosResponseModel response = null;
                int countBadRequest = 0, countRequest = 0;
                var iterator = NextIterator();
                // Loops while bad replies are within budget and the reply is missing, busy, in
                // progress or tagged with another iterator. With a maximum of 3, up to 4 null
                // replies are tolerated.
                while (countBadRequest <= Settings.Default.BrisaroMaxCountBadRequest &&
                       (response == null ||
                        response.Code == CodePosResponseEn.Busy ||
                        response.Code == CodePosResponseEn.InProgress ||
                        !IterIsEqual(iterator, response.Iterator)))
                {
                    // A fresh iterator is used after no reply or after a matching busy or
                    // in-progress reply. A reply tagged with another iterator makes the same
                    // tagged message go out again.
                    if (response == null || IterIsEqual(iterator, response.Iterator))
                    {
                        iterator = NextIterator();
                    }

                    sourceMessage = iterator.Concat(body).ToArray();
                    response = SendByUdp(sourceMessage);
                    if (response == null) countBadRequest++;

                    countRequest++;
                    // The total request cap returns Unknown explicitly, which differs from the
                    // no-reply result below.
                    if (countRequest > Settings.Default.MaxCountRequest)
                    {
                        PluginContext.Log.Warn(
                            "Количество запросов превысило максимально допустимое. Статус операции неизвестен");
                        return new CommitResult {Status = TransctionStatusEn.Unknown};
                    }

                    // The delay also runs after the last reply, before the loop condition is
                    // checked again.
                    Thread.Sleep(Settings.Default.BrisaroRequestDelay);
                }

                // Если много не верных запросов
                if (countBadRequest > Settings.Default.BrisaroMaxCountBadRequest)
                {
                    // Only logged here; a null response then returns a default CommitResult.
                    PluginContext.Log.ErrorFormat("Too many badRequest for transcActionId = {0}", transactionId);
                }

                // Результата вообще не было или он не верный не расшифровали его
                if (response == null)
                    return new CommitResult();
                var result = new CommitResult {Status = response.GetStatus()};
                // Only operation types 0 and 4 copy the bank reference and card number.
                if (typeOperation == 0 || typeOperation == 4)
                {
                    // Банковские данные ApprovalCode или Reference
                    if (!string.IsNullOrEmpty(response.BankResponse))
                    {
                        PluginContext.Log.InfoFormat("BankId = {0}", response.BankResponse);
                        result.BankId = response.BankResponse;
                    }

                    // Номер карты
                    if (!string.IsNullOrEmpty(response.Pan))
                    {
                        PluginContext.Log.InfoFormat("PAN card = {0}", response.Pan);
                        result.PanCard = response.Pan;
                    }
                }

                return result;
            }
            catch (Exception exc)
            {
                // Any exception is logged and the method falls through to a default CommitResult.
                PluginContext.Log.Error(exc.ToString());
            }

            return new CommitResult();
        }

        private bool IterIsEqual(byte[] reqIter, byte[] respIter)
        {
            return Convert.ToBase64String(reqIter) == Convert.ToBase64String(respIter);
        }

        //генератор псевдослучаного массива 4 байта
        private static readonly Random rnd = new Random(); //Экземпляр класса Random

        /// <summary>
        /// The shared static Random is seeded once, so successive iterators differ.
        /// </summary>
        private static byte[] NextIterator()
        {
            var iteratorbyte = new byte[4];
            rnd.NextBytes(iteratorbyte);

            return iteratorbyte;
        }

        /// <summary>
        /// Parse or socket failures return null, which CommitOperation counts as a bad request.
        /// </summary>
        private PosResponseModel SendByUdp(byte[] sourceMessage)
        {
            try
            {
                var request = new PosRequestModel(sourceMessage);
                request.LogInfo();
                _udpClient.Send(sourceMessage, sourceMessage.Length);

                var response = new PosResponseModel(_udpClient.Receive(ref _endPoint));
                response.LogInfo();
                return response;
            }
            catch (SocketException exc)
            {
                if (exc.SocketErrorCode == SocketError.TimedOut)
                    PluginContext.Log.InfoFormat("RecieveTimeOut Exception in UdpClient. May be connect with Brisaro disappear.");
                else
                    PluginContext.Log.Error("SocketException in SendByUdp", exc);
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error("Error in SendByUdp", exception);
            }            
            return null;
        }
    }
}
