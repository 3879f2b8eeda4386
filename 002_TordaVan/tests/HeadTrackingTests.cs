/*
 * Checks that the head-tracking pipe server passes each line a tracker writes to MessageReceived,
 * in order, and that Stop and a later Start on the same instance close and reopen the pipe. Send
 * acts as the tracker: it connects as a writing client, writes whole lines and disconnects. Next
 * blocks on a BlockingCollection that the event handler fills, so the test thread waits until the
 * server's thread delivers.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using TordaVan.EffectControls.HeadTracking;
using Xunit;

namespace TordaVan.Tests
{
    public class HeadTrackingTests
    {
        /// <summary>Connects as the tracker does, writes the lines and disconnects.</summary>
        private static void Send(string pipeName, int connectTimeout, params string[] lines)
        {
            using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
            {
                // Connect throws if no server listens within connectTimeout milliseconds, so any
                // caller that expects a closed pipe must catch it.
                client.Connect(connectTimeout);
                // Disposing the writer flushes the lines and closes the pipe, which ends the
                // stream on the server side.
                using (var writer = new StreamWriter(client))
                {
                    foreach (var line in lines)
                        writer.WriteLine(line);
                }
            }
        }

        private static string Next(BlockingCollection<string> messages)
        {
            Assert.True(messages.TryTake(out string message, 5000), "no message within 5 s");
            return message;
        }

        [Fact]
        public void PipeServer_TrackerLinesArrive_StopEndsIt_ASecondStartServesAgain()
        {
            var server = new HeadTrackingPipeServer();
            var messages = new BlockingCollection<string>();
            server.MessageReceived += (s, m) => messages.Add(m);
            server.Start("hid", 0x0A0B, 0x00C1);
            // Start with 0x0A0B and 0x00C1 serves the pipe HeadTracking_0A0B_00C1, with each
            // number written as four upper-case hex digits.
            Send("HeadTracking_0A0B_00C1", 5000, "HeadTracking,Angles,10.5,-3,0", "first");
            Assert.Equal("HeadTracking,Angles,10.5,-3,0", Next(messages));
            Assert.Equal("first", Next(messages));

            server.Stop();
            // A tracker writing after Stop finds no pipe (or one closing at that moment): nothing arrives.
            Record.Exception(() => Send("HeadTracking_0A0B_00C1", 500, "lost"));
            Assert.False(messages.TryTake(out _, 500));

            server.Start("hid", 0x0A0B, 0x00C1);
            try
            {
                Send("HeadTracking_0A0B_00C1", 5000, "second");
                Assert.Equal("second", Next(messages));
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
