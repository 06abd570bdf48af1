/*
 * Parses a request datagram for logging: bytes 0–3 are the iterator and 4–11 the ActionId. Only a
 * packet of 21 bytes or more also yields byte 12 as the operation, 13–16 as the sum, 17–20 as the
 * currency and the rest as ASCII user data; shorter packets leave those fields null.
 */
using System;
using System.Text;
using Resto.Front.Api.V5;
using ValtaRo.Extensions;

namespace ValtaRo.Models
{
    // Запрос к Brisaro: итератор, ActionId (или UN), дальше, если есть: операция, сумма, валюта, данные пользователя
    public class PosRequestModel
    {
        private readonly byte[] _iterator;
        private readonly long _actionId;
        private readonly byte? _operation;
        private readonly int? _sum;
        private readonly int? _currency;
        private readonly string _userData;

        public PosRequestModel(byte[] data)
        {
            _iterator = data.SubArray(0, 4);
            // BitConverter reads in the machine's byte order and throws when fewer than 12 bytes
            // are given.
            _actionId = BitConverter.ToInt64(data, 4);
            // Короткий UN заканчивается на 12 байте
            if (data.Length < 21) return;
            _operation = data[12];
            _sum = BitConverter.ToInt32(data, 13);
            _currency = BitConverter.ToInt32(data, 17);
            _userData = Encoding.ASCII.GetString(data, 21, data.Length - 21);
        }

        public void LogInfo()
        {
            PluginContext.Log.InfoFormat(
                "Request to Brisaro: iterator = {0}, actionId = {1}, operation = {2}, sum = {3}, currency = {4}, userData = {5}",
                BitConverter.ToString(_iterator), _actionId, _operation, _sum, _currency, _userData);
        }
    }
}
