using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using FrontHost;
using ValtaRo.Helpers;
using ValtaRo.Properties;
using Xunit;

// Тесты делят порты из настроек и PluginContext
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FrontValtaRo.Tests
{
    // UdpProvider против UDP-собеседника теста, PrintServer с PrintClient против TCP-клиента теста
    public class PartsTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which the constructor writes into BrisaroPort
        /// for UdpProvider.
        /// </summary>
        private readonly UdpClient _peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        private readonly StringWriter _log = new StringWriter();
        private readonly Host _host;

        public PartsTests()
        {
            _host = new Host(_log);
            // Receive times out after 5 s, so a test fails instead of hanging when no request
            // arrives.
            _peer.Client.ReceiveTimeout = 5000;
            Settings.Default["BrisaroPort"] = ((IPEndPoint) _peer.Client.LocalEndPoint).Port;
        }

        public void Dispose()
        {
            _peer.Close();
            // Reload discards the BrisaroPort and MaxCountRequest values set in memory, so the
            // next test starts from the saved settings.
            Settings.Default.Reload();
        }

        // Принять запрос и ответить итератором (по умолчанию из запроса) и остальными байтами ответа
        private byte[] Answer(string rest, byte[] iterator = null)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            var request = _peer.Receive(ref from);
            // By default the answer repeats the request's 4-byte iterator, so it counts as a reply
            // to that request.
            var answer = (iterator ?? request.Take(4)).Concat(Encoding.ASCII.GetBytes(rest)).ToArray();
            _peer.Send(answer, answer.Length, from);
            return request;
        }

        [Fact]
        public async Task CommitOperation_ResendsUntilItsOwnFinalAnswer_AndReturnsBankData()
        {
            var id = Guid.NewGuid();
            var commit = Task.Run(() => new UdpProvider().CommitOperation(0, id, 12.34m, "77"));
            // Codes 3 and 1 keep UdpProvider resending. The code-2 answer with a different
            // iterator is foreign, and only the last answer ends the operation.
            var busy = Answer("\u0003");
            var inProgress = Answer("\u0001");
            var foreign = Answer("\u0002", new byte[] {1, 2, 3, 4});
            var final = Answer("\u0002A1B2C3      ****1234");

            var result = await commit;
            Assert.Equal(TransctionStatusEn.Success, result.Status);
            Assert.Equal("A1B2C3", result.BankId);
            Assert.Equal("****1234", result.PanCard);
            // After the iterator come the first 8 Guid bytes as ActionId, operation 0, sum 1234
            // (12.34), currency bytes 83 02 00 00, then "77".
            Assert.Equal(id.ToByteArray().Take(8).Concat(new byte[] {0, 0xD2, 4, 0, 0, 0x83, 2, 0, 0, 0x37, 0x37}), busy.Skip(4));
            // Новый итератор после ответа на свой запрос, тот же после чужого ответа
            Assert.NotEqual(busy.Take(4), inProgress.Take(4));
            Assert.Equal(foreign.Take(4), final.Take(4));
        }

        [Fact]
        public async Task CommitOperation_EndsInNotSuccess_AfterTooManyShortAnswers()
        {
            var commit = Task.Run(() => new UdpProvider().CommitOperation(4, Guid.NewGuid(), 1, "1"));
            // BrisaroMaxCountBadRequest + 1 three-byte answers are too short to parse, and
            // together they end the operation as NotSuccess.
            for (var i = 0; i <= Settings.Default.BrisaroMaxCountBadRequest; i++)
                Answer("", new byte[] {1, 2, 3});

            Assert.Equal(TransctionStatusEn.NotSuccess, (await commit).Status);
        }

        [Fact]
        public async Task CommitOperation_EndsInUnknown_AfterMaxCountRequest()
        {
            // With MaxCountRequest set to 2, the test answers three requests with "in progress",
            // and the operation ends as Unknown.
            Settings.Default["MaxCountRequest"] = 2;
            var commit = Task.Run(() => new UdpProvider().CommitOperation(0, Guid.NewGuid(), 1, "1"));
            for (var i = 0; i < 3; i++)
                Answer("\u0001");

            Assert.Equal(TransctionStatusEn.Unknown, (await commit).Status);
        }

        [Fact]
        public async Task SendShortUn_SendsBareUn_AndLogsAnswer()
        {
            // The short UN is just the 4-byte iterator plus the 8-byte ActionId.
            var send = Task.Run(() => new UdpProvider().SendShortUn(0x0102030405060708));
            var request = Answer("\u0002");
            await send;

            Assert.Equal(BitConverter.GetBytes(0x0102030405060708), request.Skip(4));
            // SendShortUn returns nothing, so the logged response is the only thing to check.
            Assert.Contains("code = Success", _log.ToString());
        }

        [Fact]
        public void PrintServer_PrintsSlips_NotifiesCashier_AndIgnoresServiceDocuments()
        {
            // Built before the client connects.
            var server = new PrintServer(Settings.Default.PrintServerPort, 0, _host);
            using (var client = new TcpClient("127.0.0.1", Settings.Default.PrintServerPort))
            {
                var documents = Encoding.UTF8.GetBytes("0ready\u00041service\u00043line 1\nli\u0001ne 2\u00046insert card\u0004");
                client.GetStream().Write(documents, 0, documents.Length);
            }
            server.StopListen();

            var text = _log.ToString();
            Assert.Contains("| line 1\n| line 2", text.Replace("\r", ""));
            Assert.Contains("ОПОВЕЩЕНИЕ [Brisaro] insert card", text);
            Assert.DoesNotContain("ready", text);
            Assert.DoesNotContain("service", text);
        }
    }
}
