/*
 * Unit checks of service helpers that need no fixture: password encryption, the packet header's
 * length and timestamp checks, its little-endian integer and address helpers, the bounded queue,
 * the task mailbox, and a restart while a worker from before Stop is still running.
 */
using System;
using System.Threading;
using Xunit;

namespace OmniaWCMService.Tests
{
    public class RulesTests
    {
        [Fact]
        public void CryptRoundTripsAndHidesThePassword()
        {
            string stored = Security.Crypt("s3cret!");

            Assert.NotEqual("s3cret!", stored);
            Assert.Equal("s3cret!", Security.Decrypt(stored));
        }

        [Fact]
        public void FromByteArrayRefusesShortPacketsAndBadTimestamps()
        {
            var header = new OmniaMsgHeader();
            byte[] packet = new byte[OmniaMsgHeader.iHeadSize];

            // Only a length equal to iHeadSize is taken. One byte short or long gives -1 even on
            // the all-zero packet that would give -2, so the length is checked first.
            Assert.Equal(-1, header.FromByteArray(packet, OmniaMsgHeader.iHeadSize - 1));
            Assert.Equal(-1, header.FromByteArray(packet, OmniaMsgHeader.iHeadSize + 1));
            Assert.Equal(-2, header.FromByteArray(packet, OmniaMsgHeader.iHeadSize));   // month 0

            // PutTimestamp writes the date at offset 12. With a valid month the same packet passes
            // and the timestamp reads back to the second.
            OmniaMsgHeader.PutTimestamp(packet, 12, new System.DateTime(2026, 12, 13, 10, 20, 30));
            Assert.Equal(0, header.FromByteArray(packet, OmniaMsgHeader.iHeadSize));
            Assert.Equal(new System.DateTime(2026, 12, 13, 10, 20, 30), header.timestamp);
        }

        [Fact]
        public void IntegersAreLittleEndianAndPortsUnsigned()
        {
            byte[] bytes = new byte[4];
            OmniaMsgHeader.IntToByteArray(bytes, 0, 0x12345678);

            Assert.Equal(new byte[] { 0x78, 0x56, 0x34, 0x12 }, bytes);
            Assert.Equal(0x12345678, OmniaMsgHeader.ByteArrayToInt(bytes, 0));
            // The bytes FE FF read as -2 signed but 65534 unsigned.
            OmniaMsgHeader.ShortToByteArray(bytes, 0, unchecked((short)0xFFFE));
            Assert.Equal(-2, OmniaMsgHeader.ByteArrayToShort(bytes, 0));
            Assert.Equal(65534, OmniaMsgHeader.ByteArrayToUShort(bytes, 0));
        }

        [Fact]
        public void MessageKeyNamesTheClientAndShowsZeroAddressAsLoopback()
        {
            Assert.Equal("10.1.2.3-8080", OmniaMsgHeader.GetMessageKey(new byte[] { 1, 10, 1, 2, 3, 0x90, 0x1F }));
            Assert.Equal("127.0.0.1-65535", OmniaMsgHeader.GetMessageKey(new byte[] { 1, 0, 0, 0, 0, 0xFF, 0xFF }));
        }

        [Fact]
        public void IPAddressFromStringFallsBackToLoopback()
        {
            Assert.Equal(new byte[] { 192, 168, 1, 20 }, OmniaMsgHeader.GetIPAddressFromString("192.168.1.20"));
            Assert.Equal(new byte[] { 127, 0, 0, 1 }, OmniaMsgHeader.GetIPAddressFromString("localhost"));
            Assert.Equal(new byte[] { 10, 0, 0, 0 }, OmniaMsgHeader.GetIPAddressFromString("10.x.1.1"));
        }

        [Fact]
        public void FixedSizedQueueKeepsTheNewestUpToItsLimit()
        {
            // Past Limit 3, each Enqueue drops the oldest: after 4 the queue holds 2,3,4, and
            // after 5 it holds 3,4,5.
            var queue = new FixedSizedQueue<int> { Limit = 3 };
            for (int i = 1; i <= 5; i++)
                queue.Enqueue(i);

            Assert.Equal(new[] { 3, 4, 5 }, queue.ToList());
        }

        [Fact]
        public void FullMailboxDropsTheNewMessage()
        {
            var task = new OmniaWCMServiceCoreTask(null, queueLength: 2);
            task.Start();
            try
            {
                var first = new OmniaMsgHeader();
                task.AppendToInbox(first);
                task.AppendToInbox(new OmniaMsgHeader());
                // The third message meets a full mailbox of length 2, so it is dropped and, as
                // MailReceived shows, not counted.
                task.AppendToInbox(new OmniaMsgHeader());

                Assert.Equal(2, task.MailUnread);
                Assert.Equal(2u, task.MailReceived);
            }
            finally
            {
                task.Stop();
            }
        }

        [Fact]
        public void RestartWaitsForTheWorkerLeftFromBeforeStop()
        {
            var task = new GatedTask();
            task.Start();
            Assert.True(task.Entered.Wait(5000));
            task.Stop();

            var restart = new Thread(task.Start);
            restart.Start();
            // Start runs on its own thread because it may block. The half second gives a Start
            // that did not wait time to begin a second Work beside the blocked one, which would
            // make MostAtOnce 2.
            Thread.Sleep(500);
            task.Gate.Set();
            Assert.True(restart.Join(5000));
            task.Stop();

            Assert.Equal(1, task.MostAtOnce);
        }

        /// <summary>
        /// A task whose Work waits at a gate, counting how many of its cycles run at once.
        /// </summary>
        private sealed class GatedTask : OmniaWCMServiceCoreTask
        {
            public readonly ManualResetEventSlim Entered = new ManualResetEventSlim();
            public readonly ManualResetEventSlim Gate = new ManualResetEventSlim();
            public int MostAtOnce;
            private int _running;

            public GatedTask()
                : base(null)
            {
            }

            public override void Work()
            {
                // Increment gives the number of cycles inside Work, this one included. Once the
                // test opens the Gate it stays set, so later cycles pass straight through.
                MostAtOnce = Math.Max(MostAtOnce, Interlocked.Increment(ref _running));
                Entered.Set();
                Gate.Wait();
                Interlocked.Decrement(ref _running);
            }
        }
    }
}
