using System;
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ALRALOR.Shared.Tests.Server
{
    /// <summary>
    /// Сырой клиент WebSocket-кадров. <see cref="System.Net.WebSockets.ClientWebSocket"/> сам нарезает
    /// сообщение на кадры — отправить один заголовок кадра без тела таким клиентом нельзя. Этот класс
    /// не тестирует протокол: он шлёт кадры вручную и затем читает close-code сервера.
    /// </summary>
    internal sealed class RawWebSocketProbeClient : IDisposable
    {
        /// <summary>
        /// FIN and MASK share the value 0x80 but live in different header bytes: FIN in byte 0 and
        /// MASK in byte 1.
        /// </summary>
        private const byte FinBit = 0x80;
        private const byte MaskBit = 0x80;
        private const byte OpcodeBinary = 0x2;
        private const byte OpcodeClose = 0x8;

        /// <summary>
        /// The client owns both objects, and `Dispose` releases them.
        /// </summary>
        private readonly TcpClient _tcp;
        private readonly NetworkStream _stream;

        private RawWebSocketProbeClient(TcpClient tcp)
        {
            _tcp = tcp;
            _stream = tcp.GetStream();
        }

        /// <summary>
        /// A single cancellation source limits the time for both the connect and the handshake
        /// together.
        /// </summary>
        public static async Task<RawWebSocketProbeClient> ConnectAsync(int port, TimeSpan timeout)
        {
            var tcp = new TcpClient();
            try
            {
                using var cts = new CancellationTokenSource(timeout);
                await tcp.ConnectAsync("127.0.0.1", port, cts.Token);   //  таймаут не даёт зависнуть на подключении и рукопожатии, если сервер вообще не отвечает
                var client = new RawWebSocketProbeClient(tcp);
                await client.PerformHandshakeAsync(port, cts.Token);
                return client;
            }
            catch
            {
                // On any failure the socket is disposed before rethrowing, so a half-open
                // connection never reaches the caller.
                tcp.Dispose();
                throw;
            }
        }

        private async Task PerformHandshakeAsync(int port, CancellationToken cancellationToken)
        {
            // 16 random bytes in Base64 give the 24-character `Sec-WebSocket-Key` that version 13
            // of the protocol requires.
            var key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
            var request = "GET / HTTP/1.1\r\n"
                + $"Host: 127.0.0.1:{port}\r\n"
                + "Upgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: " + key
                + "\r\nSec-WebSocket-Version: 13\r\n\r\n";
            await _stream.WriteAsync(Encoding.ASCII.GetBytes(request), cancellationToken);
            await _stream.FlushAsync(cancellationToken);

            var response = new StringBuilder();
            var single = new byte[1];
            // Reading one byte at a time stops exactly at the blank line that ends the headers.
            // This keeps any bytes of a following server frame from being swallowed into a buffer.
            while (!response.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                if (await _stream.ReadAsync(single, cancellationToken) == 0)
                    throw new InvalidOperationException("сервер закрыл соединение, не завершив WS-рукопожатие. Получено: " + response);
                // Each byte is cast straight to a char, so the response is treated as single-byte
                // text.
                response.Append((char)single[0]);
            }

            var status = response.ToString();
            // Only the status-line prefix is checked. Any other status or HTTP version throws with
            // the full response text.
            if (!status.StartsWith("HTTP/1.1 101", StringComparison.Ordinal))
                throw new InvalidOperationException("WS-рукопожатие не принято сервером: " + status);
        }

        /// <summary>
        /// Полное бинарное сообщение в одном маскированном кадре с <c>FIN=1</c>.
        /// </summary>
        public async Task SendCompleteBinaryMessageAsync(byte[] payload, CancellationToken cancellationToken = default)
        {
            // A new 4-byte mask is drawn for every frame. Payload byte i is XORed with mask[i %
            // 4], so byte 5 uses mask[1].
            var mask = RandomNumberGenerator.GetBytes(4);
            var header = BuildHeader(payload.Length, mask);
            var masked = new byte[payload.Length];
            for (int i = 0; i < payload.Length; i++)
                masked[i] = (byte)(payload[i] ^ mask[i % 4]);

            await _stream.WriteAsync(header, cancellationToken);
            await _stream.WriteAsync(masked, cancellationToken);
            await _stream.FlushAsync(cancellationToken);
        }

        /// <summary>
        /// Только заголовок кадра с объявленной длиной полезных данных — тело не отправляется,
        /// и сервер остаётся ждать его.
        /// </summary>
        public async Task SendFrameHeaderWithoutBodyAsync(int declaredPayloadLength, CancellationToken cancellationToken = default)
        {
            //  нулевая объявленная длина не оставляет серверу ожидания тела — проба выродилась бы в обычный пустой кадр.
            if (declaredPayloadLength <= 0)
                throw new ArgumentOutOfRangeException(nameof(declaredPayloadLength), "нулевая объявленная длина не создаёт ожидания тела — проба выродилась бы в пустой кадр");

            // The mask is sent but no bytes follow, so the server reads a header promising N bytes
            // and waits for them.
            var header = BuildHeader(declaredPayloadLength, RandomNumberGenerator.GetBytes(4));
            await _stream.WriteAsync(header, cancellationToken);
            await _stream.FlushAsync(cancellationToken);
        }

        /// <summary>
        /// Пропускает кадры сервера до close-фрейма и возвращает его код и причину.
        /// Если сервер разорвал TCP без close-фрейма или не прислал его за отведённое время — бросает исключение.
        /// </summary>
        public async Task<(int StatusCode, string Reason)> ReadServerCloseAsync(TimeSpan timeout)
        {
            using var cts = new CancellationTokenSource(timeout);
            byte opcode;
            byte[] payload;
            do
            {
                // The first two bytes carry the opcode in byte 0 and, in byte 1, the MASK bit plus
                // a 7-bit length.
                var header = await ReadExactlyAsync(2, cts.Token);
                opcode = (byte)(header[0] & 0x0F);
                var masked = (header[1] & MaskBit) != 0;
                if (masked)
                    throw new InvalidOperationException("кадр сервер→клиент обязан быть немаскированным (RFC 6455 §5.1)");

                // Lengths 0–125 are literal. A value of 126 means the next two bytes hold the
                // length in big-endian order, so 00 C8 means 200.
                var length = header[1] & 0x7F;
                if (length == 126)
                {
                    var extended = await ReadExactlyAsync(2, cts.Token);
                    length = BinaryPrimitives.ReadUInt16BigEndian(extended);
                }
                else if (length == 127)
                    throw new InvalidOperationException("кадр длиннее 64 КиБ проба не разбирает — сервер такие на этом пути не шлёт");

                // Payloads of non-close frames are read and discarded. This keeps the stream
                // aligned on the next frame header.
                payload = length == 0 ? Array.Empty<byte>() : await ReadExactlyAsync(length, cts.Token);
            } while (opcode != OpcodeClose);

            // A close payload starts with a 2-byte big-endian code followed by a UTF-8 reason, so
            // 03 E8 is code 1000 with the rest as the reason.
            if (payload.Length < 2)
                throw new InvalidOperationException("close-фрейм без кода причины — различить правила закрытия невозможно");

            var code = BinaryPrimitives.ReadUInt16BigEndian(payload);
            var reason = Encoding.UTF8.GetString(payload, 2, payload.Length - 2);
            return (code, reason);
        }

        /// <summary>
        /// The loop is needed because `ReadAsync` may return fewer bytes than requested. A
        /// cancelled token becomes `TimeoutException`, and a zero-byte read (peer closed) becomes
        /// `InvalidOperationException`.
        /// </summary>
        private async Task<byte[]> ReadExactlyAsync(int count, CancellationToken cancellationToken)
        {
            var buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read;
                try
                {
                    read = await _stream.ReadAsync(buffer.AsMemory(offset, count - offset), cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    throw new TimeoutException(
                        "сервер не прислал close-фрейм в отведённое окно — соединение осталось висеть");
                }

                if (read == 0)
                    throw new InvalidOperationException("сервер оборвал TCP БЕЗ close-фрейма — код причины ненаблюдаем");

                offset += read;
            }
            return buffer;
        }

        /// <summary>
        /// Up to 125 bytes, the header is 2 bytes plus the 4-byte mask. From 126 to 65535 it is 4
        /// bytes plus the mask. For example, 300 gives 0x82, 0xFE, 0x01, 0x2C followed by the mask.
        /// </summary>
        private static byte[] BuildHeader(int payloadLength, byte[] mask)
        {
            if (payloadLength > ushort.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(payloadLength), "проба не строит 64-битные длины — они этому вектору не нужны");

            if (payloadLength <= 125)
                return Join(new[] { (byte)(FinBit | OpcodeBinary), (byte)(MaskBit | payloadLength) }, mask);

            var extended = new byte[2];
            BinaryPrimitives.WriteUInt16BigEndian(extended, (ushort)payloadLength);
            return Join(new[] { (byte)(FinBit | OpcodeBinary), (byte)(MaskBit | 126), extended[0], extended[1] }, mask);
        }

        /// <summary>
        /// This returns a new array containing head followed by tail; neither input array is
        /// modified.
        /// </summary>
        private static byte[] Join(byte[] head, byte[] tail)
        {
            var result = new byte[head.Length + tail.Length];
            Array.Copy(head, result, head.Length);
            Array.Copy(tail, 0, result, head.Length, tail.Length);
            return result;
        }

        public void Dispose()
        {
            // The stream is disposed before the TCP client that owns it.
            _stream.Dispose();
            _tcp.Dispose();
        }
    }
}
