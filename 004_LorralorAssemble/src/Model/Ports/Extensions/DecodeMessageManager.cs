using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
    /// <summary>
    /// Übersetzt die Telegramm-Vorlage eines Custom Protocol Ports in Bytes: Text als ASCII, {A} = Moduladresse,
    /// {n} = Wert des n-ten Connectors, {xHH} = Byte HH.
    /// </summary>
    public class DecodeMessageManager
    {
        private string _message = string.Empty;
        private PortConnector[] _inputs = new PortConnector[0];
        private ulong _address;

        public void Init(string message, PortConnector[] multiInputs, ulong address)
        {
            _message = message ?? string.Empty;
            _inputs = multiInputs ?? new PortConnector[0];
            _address = address;
        }

        public byte[] GetArrayForSending(SchemaMfc schema)
        {
            return GetArrayForSending();
        }

        public byte[] GetArrayForSending()
        {
            List<byte> result = new List<byte>();
            int i = 0;
            while (i < _message.Length)
            {
                int end = _message[i] == '{' ? _message.IndexOf('}', i) : -1;
                if (end < 0)
                {
                    result.AddRange(Encoding.ASCII.GetBytes(_message.Substring(i, 1)));
                    i++;
                    continue;
                }
                string token = _message.Substring(i + 1, end - i - 1);
                int n;
                if (token == "A")
                    result.AddRange(Encoding.ASCII.GetBytes(_address.ToString(CultureInfo.InvariantCulture)));
                else if (token.StartsWith("x") && token.Length == 3)
                    result.Add(Convert.ToByte(token.Substring(1), 16));
                else if (int.TryParse(token, out n) && n >= 0 && n < _inputs.Length && _inputs[n] != null && _inputs[n].Value.HasValue)
                    result.AddRange(Encoding.ASCII.GetBytes(Math.Round(_inputs[n].Value.Value, (int)_inputs[n].DecimalPlaces).ToString(CultureInfo.InvariantCulture)));
                i = end + 1;
            }
            return result.ToArray();
        }
    }
}
