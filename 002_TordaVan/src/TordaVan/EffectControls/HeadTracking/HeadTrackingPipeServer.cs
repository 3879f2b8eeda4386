using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using TordaVan.Helpers;

namespace TordaVan.EffectControls.HeadTracking
{
    /// <summary>
    /// 頭部追蹤具名管道伺服器：追蹤程式每寫入一行 (例如 "HeadTracking,Angles,yaw,pitch,roll")，就發出一次 MessageReceived。
    /// 管道名稱為 "HeadTracking_VVVV_PPPP" (VID、PID 四位十六進位)。
    /// </summary>
    public class HeadTrackingPipeServer
    {
        /// <summary>
        /// 收到一行訊息。在伺服器的背景執行緒上發出。
        /// </summary>
        public event EventHandler<string> MessageReceived;

        /// <summary>
        /// One source per Start; cancelling it closes that run's pipe, so a later Start never
        /// meets the old one. It is not disposed: the old run may still wait on its token.
        /// </summary>
        private CancellationTokenSource cancelSource;

        public void Start(string hidPath, int vid, int pid)
        {
            Stop();
            string pipeName = $"HeadTracking_{vid:X4}_{pid:X4}";
            LogHelper.Info($"HeadTracking pipe server start: {pipeName}, HID: {hidPath}");
            cancelSource = new CancellationTokenSource();
            CancellationToken token = cancelSource.Token;
            new Thread(() => Listen(pipeName, token)) { IsBackground = true, Name = pipeName }.Start();
        }

        public void Stop()
        {
            if (cancelSource != null)
            {
                cancelSource.Cancel();
                cancelSource = null;
            }
        }

        /// <summary>
        /// Serves one tracker at a time; when it disconnects, waits for the next one until the
        /// token is cancelled.
        /// </summary>
        private void Listen(string pipeName, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    using (var server = new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                    using (token.Register(server.Dispose))
                    {
                        server.WaitForConnection();
                        var reader = new StreamReader(server);
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            MessageReceived?.Invoke(this, line);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (token.IsCancellationRequested)
                        break;
                    // The name may still be held by a run that is closing; retry after a pause.
                    LogHelper.Error($"HeadTracking pipe {pipeName}: {ex.Message}");
                    token.WaitHandle.WaitOne(500);
                }
            }
        }
    }
}
