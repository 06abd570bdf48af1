/*
 * Reads one terminal connection until the peer closes it, splits the UTF-8 text on the
 * end-of-transmission character and prints each nonempty piece as a document whose first character
 * is its type. The finally block restores the client count and records the time even when reading
 * or printing throws.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace ValtaRo.Helpers
{
    // Терминал шлет документы [тип][текст UTF-8][EndOfTransmission] и закрывает соединение
    static class PrintClient
    {
        public static void ReadClient(TcpClient tcpClient, PrintServer server)
        {
            server.CountCurrentClients++;
            try
            {
                var data = new MemoryStream();
                using (tcpClient)
                    tcpClient.GetStream().CopyTo(data);
                foreach (var text in Encoding.UTF8.GetString(data.ToArray()).Split((char) PrintDocument.EndOfTransmission))
                {
                    if (text.Length > 0)
                        server.Print(new PrintDocument {Type = (byte) text[0], Buffer = text.Substring(1)});
                }
            }
            finally
            {
                server.CountCurrentClients--;
                server.DateLastClient = DateTime.Now;
            }
        }
    }
}
