// Стенд вместо терминала Brisaro (устройства): операции по UDP, документы на сервер печати плагина (TCP).
// Запуск: BrisaroTerminal [UDP_PORT [PRINT_PORT]], по умолчанию 5050 5051.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BrisaroTerminal
{
    public class Terminal
    {
        private class Operation
        {
            public byte Type, Code = 1;         // 0 NotSuccess, 1 InProgress, 2 Success
            public int Sum;
            public string Order, Approval = "", Pan = "";
            public string Name => Type == 4 ? "ВОЗВРАТ" : "ОПЛАТА";
        }

        private readonly Dictionary<long, Operation> _operations = new Dictionary<long, Operation>();
        private readonly List<Operation> _completed = new List<Operation>();
        private readonly UdpClient _udp;
        private readonly int _printPort;

        public Terminal(int udpPort, int printPort)
        {
            _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, udpPort));
            _printPort = printPort;
        }

        public static void Main(string[] args)
        {
            var ports = args.Select(int.Parse).Concat(new[] {5050, 5051}.Skip(args.Length)).ToArray();
            Console.WriteLine($"Brisaro terminal stand-in: UDP {ports[0]}, print server {ports[1]}");
            new Terminal(ports[0], ports[1]).Run();
        }

        public void Run()
        {
            while (true)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                var request = _udp.Receive(ref from);
                if (request.Length < 12) continue;
                var operation = Answer(request);
                Console.WriteLine($"operation {operation.Type}, sum {operation.Sum} -> code {operation.Code}");
                var answer = request.Take(4).Concat(new[] {operation.Code})
                    .Concat(Encoding.ASCII.GetBytes(operation.Approval.PadRight(12) + operation.Pan)).ToArray();
                _udp.Send(answer, answer.Length, from);
            }
        }

        private Operation Answer(byte[] request)
        {
            var id = BitConverter.ToInt64(request, 4);
            if (_operations.TryGetValue(id, out var operation))
            {
                // Опрос завершает операцию, короткий UN только узнает код
                if (operation.Code == 1 && request.Length > 12) Complete(operation, (ulong) id);
                return operation;
            }
            if (request.Length < 21) return new Operation {Code = 0};
            _operations[id] = operation = new Operation
                {Type = request[12], Sum = BitConverter.ToInt32(request, 13), Order = Encoding.ASCII.GetString(request, 21, request.Length - 21)};
            SendToPrintServer((0x36, "Вставьте карту"));
            return operation;
        }

        private void Complete(Operation operation, ulong id)
        {
            operation.Code = 2;
            if (operation.Type == 240)
            {
                var report = "СМЕННЫЙ ОТЧЕТ\n" + string.Concat(_completed.Select(o => $"{o.Name} {o.Order}: {o.Sum / 100m:0.00} {o.Approval}\n")) +
                             string.Concat(_completed.GroupBy(o => o.Name).Select(g => $"ИТОГО {g.Key}: {g.Count()}, {g.Sum(o => o.Sum) / 100m:0.00}\n"));
                SendToPrintServer((0x34, report));
            }
            else if (operation.Sum <= 0)
                operation.Code = 0;
            else
            {
                operation.Approval = (id % 1000000).ToString("D6");
                operation.Pan = "************" + (id / 1000000 % 10000).ToString("D4");
                var slip = $"{operation.Name}\nСУММА {operation.Sum / 100m:0.00}\nЗАКАЗ {operation.Order}\nКАРТА {operation.Pan}\nКОД {operation.Approval}";
                SendToPrintServer((0x33, "КОПИЯ КЛИЕНТА\n" + slip), (0x32, "КОПИЯ БАНКА\n" + slip));
                _completed.Add(operation);
            }
        }

        // Каждый документ: тип, текст UTF-8, EndOfTransmission
        private void SendToPrintServer(params (byte Type, string Text)[] documents)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, _printPort);
                    var data = documents.SelectMany(d => new[] {d.Type}.Concat(Encoding.UTF8.GetBytes(d.Text)).Concat(new byte[] {4})).ToArray();
                    client.GetStream().Write(data, 0, data.Length);
                }
            }
            catch (SocketException ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
    }
}
