/*
 * Exercises PoolMiner, WSLAnnMiner, BatchBuilder and AnnUploader, both end to end and through
 * their private state. The class joins the "chain" collection, so every test uses one ChainFixture
 * whose ChainServer acts as the pool. A test that changes a server setting such as PoolDelay must
 * restore it, because later tests see the same server. Tests that can start walletannminer.exe
 * switch the current directory to the test output and restore it in finally. The batch and target
 * cases build fixed 1024-byte announcements with Ann and reach private members by reflection, so
 * renaming those members breaks the tests at run time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using ChainStandIn;
using SelnoTro.Miner;
using Xunit;

namespace SelnoTro.Tests
{
    /// <summary>
    /// PoolMiner against the pool on the chain stand-in's front (the shared ChainFixture), mining
    /// through the packetcrypt stand-ins built into the test output; and the rules it rests on.
    /// </summary>
    [Collection("chain")]
    public class MinerTests
    {
        /// <summary>
        /// The batch case only needs these three targets to differ; AdjustTarget is passed all
        /// three, in the order Easy, Hard, Medium.
        /// </summary>
        const uint Easy = 0x2003ffff, Medium = 0x2001ffff, Hard = 0x2000ffff;
        readonly ChainServer server;

        public MinerTests(ChainFixture chain)
        {
            server = chain.Server;
        }

        /// <summary>
        /// Polls up to 100 times at 100 ms, about ten seconds, and then asserts once more. A
        /// condition that turns true right at the end still passes, and one that never does fails
        /// the test instead of hanging it.
        /// </summary>
        static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        /// <summary>
        /// Mode 0 runs libpacketcrypt.so in process, mode 2 walletannminer.exe, which PoolMiner
        /// looks for in the current directory. Stop flushes the batch, which the pool accepts.
        /// </summary>
        [Theory]
        [InlineData(0)]
        [InlineData(2)]
        public void MinerWorksOnThePoolsTipAndItsUploadIsAccepted(int mode)
        {
            string directory = Environment.CurrentDirectory;
            // Mode 2 looks for walletannminer.exe in the current directory. The setting is
            // process-wide, so finally puts the saved directory back.
            Environment.CurrentDirectory = AppContext.BaseDirectory;
            var miner = new PoolMiner();
            try
            {
                Assert.Contains(PoolMiner.GetSupportedModes(), m => m.Key == mode);
                miner.Start(ChainFixture.Address(1, false), 2, mode);
                WaitFor(() => miner.AnnsMined >= 8);
                Assert.True(miner.Running);
                Assert.Equal((uint)server.Height, miner.BlockHeight);
                Assert.Equal(128, miner.Difficulty);
                Assert.Null(miner.LastError);
                // Uploads can still finish after Running is already false, so the wait below gives
                // the results up to ten more seconds.
                miner.Stop();
                Assert.False(miner.Running);
                WaitFor(() => miner.AnnsAccepted + miner.AnnsRejected >= 8);
                Assert.Equal(0u, miner.AnnsRejected);
                // No upload may be rejected, and at least the eight announcements counted before
                // Stop must be accepted. AnnsMined is the upper bound.
                Assert.InRange(miner.AnnsAccepted, 8u, miner.AnnsMined);
            }
            finally
            {
                // Also runs on the failure path, so a failed assertion leaves no miner running
                // against the shared server.
                miner.Stop();
                Environment.CurrentDirectory = directory;
            }
        }

        /// <summary>
        /// Announcements still in the pipe when the child-process miner pauses are dropped, and
        /// the next start delivers again.
        /// </summary>
        [Fact]
        public void SeparateProcessMinerDeliversAgainAfterAPause()
        {
            string directory = Environment.CurrentDirectory;
            Environment.CurrentDirectory = AppContext.BaseDirectory;
            int found = 0;
            using var gate = new ManualResetEventSlim();
            using var miner = new WSLAnnMiner(4, 1, false, "walletannminer.exe");
            // The handler counts, then blocks on the gate, holding the thread that raised it.
            // Later announcements therefore stay queued behind it while Stop runs.
            miner.AnnFound += ann =>
            {
                Interlocked.Increment(ref found);
                gate.Wait();
            };
            try
            {
                miner.Start(7, new byte[32], Easy, null, 0, 0, null);
                WaitFor(() => found == 1);
                Thread.Sleep(1000);
                miner.Stop();
                gate.Set();
                // Half a second after the gate opens lets the held delivery return. The count
                // taken then is the baseline for the restart.
                Thread.Sleep(500);
                int paused = found;
                miner.Start(8, new byte[32], Easy, null, 0, 0, null);
                WaitFor(() => found > paused + 2);
            }
            finally
            {
                // Opening the gate here too keeps a failed assertion from leaving the handler
                // blocked when the using declaration disposes the miner.
                gate.Set();
                Environment.CurrentDirectory = directory;
            }
        }

        /// <summary>
        /// A start while the poller still waits on a slow pool (past Stop's 5 seconds) ends that
        /// poller once its answer comes, and the new one keeps the miner running.
        /// </summary>
        [Fact]
        public void StartWhileThePollerWaitsOnASlowPoolEndsThatPoller()
        {
            var miner = new PoolMiner();
            // The delay keeps the first poller's request open across the second Start, so that
            // Start cannot wait it out.
            server.PoolDelay = TimeSpan.FromSeconds(7);
            try
            {
                miner.Start(ChainFixture.Address(1, false), 1, 0);
                // The private poller thread is read before the second Start replaces it, keeping a
                // handle on the thread that must end.
                var first = (Thread)typeof(PoolMiner).GetField("poller", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(miner);
                miner.Start(ChainFixture.Address(1, false), 1, 0);
                Assert.True(first.IsAlive);
                WaitFor(() => !first.IsAlive);
                Assert.True(miner.Running);
            }
            finally
            {
                // Cleared before Stop, so this miner's shutdown and later tests on the shared
                // server get prompt answers.
                server.PoolDelay = TimeSpan.Zero;
                miner.Stop();
            }
        }

        /// <summary>
        /// Builds a zeroed 1024-byte announcement in which only the fields the checks read are set.
        /// The target goes in bytes 8 to 11 and the parent height in bytes 12 to 15, both in
        /// BitConverter's byte order.
        /// </summary>
        static byte[] Ann(uint parentHeight, uint target)
        {
            var ann = new byte[1024];
            BitConverter.GetBytes(target).CopyTo(ann, 8);
            BitConverter.GetBytes(parentHeight).CopyTo(ann, 12);
            return ann;
        }

        [Fact]
        public void BatchIsSentBeforeAnAnnouncementForAnotherHeightOrTarget()
        {
            var batches = new List<byte[]>();
            using (var builder = new BatchBuilder())
            {
                builder.BatchReady += batches.Add;
                // Worked case: the two (7, Medium) announcements share a batch, height 8 starts a
                // second batch, and the change to Easy starts a third, which FlushBatch sends.
                foreach (var ann in new[] { Ann(7, Medium), Ann(7, Medium), Ann(8, Medium), Ann(8, Easy) })
                    builder.Push(ann);
                builder.FlushBatch();
            }
            Assert.Equal(new[] { 2, 1, 1 }, batches.Select(b => b.Length / 1024));
            // Each batch is read through its first announcement, since a batch is announcements
            // laid end to end; a batch's length divided by 1024 is its count.
            Assert.Equal(new uint[] { 7, 8, 8 }, batches.Select(b => BitConverter.ToUInt32(b, 12)));
            Assert.Equal(Easy, BitConverter.ToUInt32(batches[2], 8));
        }

        /// <summary>
        /// AdjustTarget with one uploader holding `queued` of its 10 batches (none uploading).
        /// </summary>
        [Theory]
        [InlineData(Medium, 8, false, Medium, Hard)]
        [InlineData(Medium, 0, false, Medium, Easy)]
        [InlineData(Medium, 4, false, Easy, Medium)]
        [InlineData(0x2007ffff, 4, false, Easy, Easy)]
        [InlineData(Medium, 0, true, Medium, Medium)]
        public void TargetFollowsTheUploadQueueLoad(uint current, int queued, bool changedRecently, uint poolTarget, uint expected)
        {
            // If a private member is renamed, GetField or GetMethod returns null and the case
            // fails with a NullReferenceException rather than an assertion.
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
            var uploader = new AnnUploader("https://www.pkt.world/wallet/ann/0", ChainFixture.Address(1, false));
            typeof(AnnUploader).GetField("uploadBusy", Private).SetValue(uploader, true);
            for (int i = 0; i < queued; i++)
                uploader.QueueBatch(Ann(7, current));
            var miner = new PoolMiner();
            typeof(PoolMiner).GetField("uploaders", Private).SetValue(miner, new[] { uploader });
            typeof(PoolMiner).GetField("anntarget", Private).SetValue(miner, current);
            // TickCount minus 60000 puts the last change one minute back; changedRecently uses the
            // current tick instead.
            typeof(PoolMiner).GetField("last_target_change", Private).SetValue(miner, Environment.TickCount - (changedRecently ? 0 : 60000));
            // Worked rows: starting from Medium, 8 of 10 queued gives Hard and 0 queued gives
            // Easy. With 4 queued the target stays Medium even though the pool offers Easy.
            // Starting from 0x2007ffff with 4 queued gives Easy. A change made just now keeps
            // Medium even with an empty queue.
            var target = typeof(PoolMiner).GetMethod("AdjustTarget", Private).Invoke(miner, new object[] { poolTarget, new[] { Easy, Hard, Medium } });
            Assert.Equal(expected, (uint)target);
        }
    }
}
