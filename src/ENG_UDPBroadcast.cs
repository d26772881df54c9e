/*
 * Sends text as UDP broadcasts from a background loop. SendString queues messages under a lock;
 * Start runs a worker that sends at most one message per 10 ms pass, UTF-8 encoded, to the
 * settings address on Port. Stop cancels, and since the token source is never replaced, a stopped
 * instance cannot restart.
 */
using System.Net.Sockets;
using System.Text;
using System.Net;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Threading;
using static System.Net.Mime.MediaTypeNames;



namespace NORRELIX
{
    public class ENG_UDPBroadcast
    {


        public int Port { get; set; } = 5000;

        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly Queue<string> _pending = new Queue<string>();
        private readonly object _lock = new object();

        public void Start()
        {
            Task.Run(async () => await Worker(_cts.Token));
        }

        public void Stop()
        {
            _cts.Cancel();
        }

        public void SendString(string msg)
        {
            lock (_lock)
            {
                _pending.Enqueue(msg);
            }
        }

        private async Task Worker(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                string data = null;

                lock (_lock)
                {
                    if (_pending.Count > 0)
                        data = _pending.Dequeue();
                }

                if (data != null)
                    await Broadcast(data);

                // Cancelling during this delay throws and ends the worker, leaving queued messages
                // unsent.
                await Task.Delay(10, token);
            }
        }

        /// <summary>
        /// Any send failure, including an unparsable address, silently drops that message.
        /// </summary>
        private async Task Broadcast(string msg)
        {
            try
            {
                using UdpClient udpClient = new UdpClient();
                udpClient.EnableBroadcast = true;
                byte[] b = Encoding.UTF8.GetBytes(msg);
                IPEndPoint ip = new IPEndPoint(IPAddress.Parse(DAT_Global.CurrentSetting.UDPAddress), Port);
                await udpClient.SendAsync(b, b.Length, ip);
            }
            catch
            {
                // evitare spam: ignora errori temporanei
            }
        }
    }

}
