/*
 * Decodes Brisaro's reply, and replies under 5 bytes throw. Bytes 0–3 are the iterator, byte 4 the
 * code, bytes 5–16 the bank response and everything after that the PAN; absent text fields read as
 * empty. GetStatus maps the code to a transaction status by its number.
 */
using System;
using System.Text;
using Resto.Front.Api.V5;
using ValtaRo.Extensions;
using ValtaRo.Helpers;

namespace ValtaRo.Models
{
    // Ответ Brisaro: итератор, код, ответ банка (12 байт), маскированный номер карты
    public class PosResponseModel
    {
        public byte[] Iterator { get; }

        public CodePosResponseEn Code { get; }

        public string BankResponse { get; }

        public string Pan { get; }

        public PosResponseModel(byte[] data)
        {
            if (data.Length < 5)
                throw new ArgumentException("Brisaro response is shorter than 5 bytes");
            Iterator = data.SubArray(0, 4);
            Code = (CodePosResponseEn) data[4];
            BankResponse = ReadText(data, 5, 12);
            Pan = ReadText(data, 17, data.Length - 17);
        }

        // Текст ASCII, дополненный пробелами или нулями; если поля нет, пустая строка
        private static string ReadText(byte[] data, int index, int length)
        {
            // For a 10-byte reply the bank field gets min(12, 5) = 5 bytes, and the PAN gets
            // min(-7, -7) = -7, so it is empty.
            length = Math.Min(length, data.Length - index);
            return length > 0 ? Encoding.ASCII.GetString(data, index, length).Trim(' ', '\0') : string.Empty;
        }

        public TransctionStatusEn GetStatus()
        {
            return (TransctionStatusEn) Code;
        }

        public void LogInfo()
        {
            PluginContext.Log.InfoFormat("Response from Brisaro: iterator = {0}, code = {1}, bankResponse = {2}, pan = {3}",
                BitConverter.ToString(Iterator), Code, BankResponse, Pan);
        }
    }
}
