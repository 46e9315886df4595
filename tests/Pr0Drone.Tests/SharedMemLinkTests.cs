/*
 * Drives a SharedMemLink sender and receiver over one named shared memory region per test.
 * Delivery is asynchronous, so each test polls through Eventually before it reads, and WithLink
 * disconnects both ends even when an assertion fails. The tests cover struct and byte array round
 * trips, low latency mode, counters that reset when read, a receive queue of eight that drops the
 * oldest, a sender that loses the connection when a packet cannot fit, and sizes that leave the
 * target untouched.
 */
namespace Pr0Drone.Tests
{
    using System;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Threading;
    using Xunit;

    public class SharedMemLinkTests
    {
        /// <summary>
        /// Sequential layout fixes the marshalled form: the int and the float take 8 bytes, and the
        /// double follows at offset 8, for 16 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct Telemetry
        {
            public int Id;
            public float Throttle;
            public double Altitude;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct Frame
        {
            /// <summary>
            /// The array is marshalled inline as exactly 8000 bytes, so one Frame outgrows a
            /// 4096-byte region and needs the 16384 this test passes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8000)]
            public byte[] Pixels;
        }

        /// <summary>
        /// Runs test with a sender and a receiver on a region of its own (a region outlives its
        /// process, so the name holds this run's), then disconnects both, whose threads would
        /// keep the process alive.
        /// </summary>
        static void WithLink(string name, Action<SharedMemLink, SharedMemLink> test, int size = 4096)
        {
            string id = "pr0drone-test-" + name + "-" + Environment.ProcessId;
            var receiver = new SharedMemLink();
            var sender = new SharedMemLink();
            try
            {
                Assert.True(receiver.Receiver(id, size));
                Assert.True(sender.Sender(id, size));
                test(sender, receiver);
            }
            finally
            {
                sender.Disconnect();
                receiver.Disconnect();
            }
        }

        /// <summary>
        /// Polls every millisecond and gives up after five seconds, returning false so that the
        /// assertion fails instead of hanging. The condition may change state, as StageNextData
        /// does when it finds a packet.
        /// </summary>
        static bool Eventually(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while(!condition())
            {
                if(clock.ElapsedMilliseconds > 5000)
                {
                    return false;
                }
                Thread.Sleep(1);
            }
            return true;
        }

        [Fact]
        public void StructComesBackThroughGetAndFill() => WithLink("struct", (sender, receiver) =>
        {
            var sent = new Telemetry { Id = 7, Throttle = 0.25f, Altitude = 120.5 };
            Assert.True(sender.SendAsync((object)sent));
            Assert.True(Eventually(receiver.StageNextData));
            // Reading the staged packet does not consume it, so Get and then Fill both return the
            // same values.
            Assert.Equal(sent, receiver.GetPacketFromStagedData<Telemetry>());
            var filled = new Telemetry();
            receiver.FillPacketFromStagedData(ref filled);
            Assert.Equal(sent, filled);

            // A packet bigger than a kilobyte goes through the same native scratch buffer.
            var frame = new Frame { Pixels = new byte[8000] };
            frame.Pixels[7999] = 5;
            Assert.True(sender.SendAsync((object)frame));
            Assert.True(Eventually(receiver.StageNextData));
            Assert.Equal(frame.Pixels, receiver.GetPacketFromStagedData<Frame>().Pixels);
            var filledFrame = new Frame();
            receiver.FillPacketFromStagedData(ref filledFrame);
            Assert.Equal(frame.Pixels, filledFrame.Pixels);
        }, 16384);

        [Fact]
        public void BytesComeBackThroughFillByteArray() => WithLink("bytes", (sender, receiver) =>
        {
            // Nothing has been sent yet, so there is nothing to stage.
            Assert.False(receiver.StageNextData());
            byte[] sent = { 1, 2, 3, 4, 5 };
            Assert.True(sender.SendAsync(sent));
            Assert.True(Eventually(receiver.StageNextData));
            var array = new byte[5];
            receiver.FillByteArrayFromStagedData(ref array, 5);
            Assert.Equal(sent, array);
        });

        [Fact]
        public void LowLatencyModeDelivers() => WithLink("lowlatency", (sender, receiver) =>
        {
            sender.SetLowLatency(true);
            receiver.SetLowLatency(true);
            sender.SendAsync(new byte[] { 42 });
            Assert.True(Eventually(receiver.StageNextData));
            var array = new byte[1];
            receiver.FillByteArrayFromStagedData(ref array, 1);
            Assert.Equal(42, array[0]);
            // The waits time out by themselves, so both loops see the stop well within a second.
            var clock = Stopwatch.StartNew();
            sender.Disconnect();
            receiver.Disconnect();
            Assert.True(clock.ElapsedMilliseconds < 500);
        });

        [Fact]
        public void CountersResetOnReadAndTrafficMeansConnected() => WithLink("counters", (sender, receiver) =>
        {
            // No traffic has passed yet, so the receiver reports no connection.
            Assert.False(receiver.isConnected());
            for(int i = 0; i < 3; i++)
            {
                sender.SendAsync(new byte[] { (byte)i });
            }
            int received = 0;
            // Each read resets the counter, so the lambda adds up the reads; for example, 2 and
            // then 1 reach 3.
            Assert.True(Eventually(() => (received += receiver.GetPackagesReceived()) == 3));
            int sent = 0;
            Assert.True(Eventually(() => (sent += sender.GetPackagesSent()) == 3));
            // Right after the totals were read, both counters are back at 0.
            Assert.Equal(0, sender.GetPackagesSent());
            Assert.Equal(0, receiver.GetPackagesReceived());
            Assert.True(sender.isConnected());
            Assert.True(receiver.isConnected());
        });

        [Fact]
        public void ReceiverKeepsOnlyTheNewestEightPackets() => WithLink("queue", (sender, receiver) =>
        {
            for(int i = 0; i < 12; i++)
            {
                sender.SendAsync(new byte[] { (byte)i });
            }
            int received = 0;
            Assert.True(Eventually(() => (received += receiver.GetPackagesReceived()) == 12));
            var array = new byte[1];
            // Of the 12 packets, only the newest eight remain, so staging yields 4 through 11 in
            // order and then nothing.
            for(int i = 4; i < 12; i++)
            {
                Assert.True(receiver.StageNextData());
                receiver.FillByteArrayFromStagedData(ref array, 1);
                Assert.Equal(i, array[0]);
            }
            Assert.False(receiver.StageNextData());
        });

        [Fact]
        public void PacketThatDoesNotFitLosesTheConnection() => WithLink("nofit", (sender, receiver) =>
        {
            // 16 bytes hold one 8-byte packet with its length; the receiver is not reading yet.
            receiver.Disconnect();
            // The first packet fills the region and stays there with nobody reading. The second
            // cannot fit, so the sender drops the connection and counts only the first.
            sender.SendAsync(new byte[8]);
            Assert.True(Eventually(sender.isConnected));
            sender.SendAsync(new byte[8]);
            Assert.True(Eventually(() => !sender.isConnected()));
            Assert.Equal(1, sender.GetPackagesSent());
        }, 16);

        [Fact]
        public void RefusedSizeLeavesPacketAndArrayAsTheyWere() => WithLink("refused", (sender, receiver) =>
        {
            sender.SendAsync(new byte[] { 9, 9, 9, 9 });
            Assert.True(Eventually(receiver.StageNextData));

            var packet = new Telemetry { Id = 3 };
            // A size of 8192 is refused, so the struct keeps Id 3 and Get gives a default
            // Telemetry.
            receiver.FillPacketFromStagedData(ref packet, 8192);
            Assert.Equal(3, packet.Id);
            Assert.Equal(new Telemetry(), receiver.GetPacketFromStagedData<Telemetry>(8192));

            var array = new byte[] { 1, 2 };
            // Given no length, a 2-byte array keeps its contents against the 4-byte staged packet.
            receiver.FillByteArrayFromStagedData(ref array);
            Assert.Equal(new byte[] { 1, 2 }, array);
        });
    }
}
