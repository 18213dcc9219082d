/*
 * Tests TimeQueue and ConcurrentTimeQueue, which keep items until they exceed a maximum age or
 * count and trim on Update or on an Add with update set. Theories run the same case against both
 * types through ITimeQueue, building them with Make or copying them with Copy. The timing tests
 * sleep past the item lifetime so that items expire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TimeQueue;
using Xunit;

namespace Tests.TimeQueues
{
    public class TimeQueueTests
    {
        private static readonly TimeSpan Life = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// With a lifetime of TimeSpan.MaxValue, only the count limit can drop items.
        /// </summary>
        private static readonly TimeSpan Never = TimeSpan.MaxValue;

        private static ITimeQueue<int> Make(bool concurrent, TimeSpan life, int max) =>
            concurrent ? new ConcurrentTimeQueue<int>(life, max) : new TimeQueue<int>(life, max);

        private static ITimeQueue<int> Copy(bool concurrent, ITimeQueue<int> q) =>
            concurrent ? new ConcurrentTimeQueue<int>(q) : new TimeQueue<int>(q);

        [Fact]
        public void Recent_items_are_kept_by_age_and_count()
        {
            var queue = new TimeQueue<int>(TimeSpan.FromSeconds(2), 3);
            queue.Add(1);
            Thread.Sleep(TimeSpan.FromSeconds(2.5));
            // Item 1 is 2.5 s old against a 2 s life, so this pruning Add leaves only 2; adding 3
            // to 5 with a limit of 3 then pushes 2 out.
            queue.Add(2, update: true);

            Assert.Equal(new[] { 2 }, queue);

            for (var i = 3; i <= 5; i++)
                queue.Add(i, update: true);

            Assert.Equal(new[] { 3, 4, 5 }, queue);
        }

        [Fact]
        public void Concurrent_adds_from_several_threads_then_update_keeps_the_limit()
        {
            var queue = new ConcurrentTimeQueue<int>(Never, 100);
            Parallel.For(0, 8, t => { for (var i = 0; i < 500; i++) queue.Add(t * 1000 + i); });
            // Plain adds do not trim, so all 8 × 500 items stay until Update cuts them to the
            // 100-item limit.
            Assert.Equal(4000, queue.Count);

            queue.Update();

            Assert.Equal(100, queue.Count);
        }

        [Fact]
        public void Age_pass_of_the_concurrent_queue_drops_expired_items_from_the_front()
        {
            var queue = new ConcurrentTimeQueue<int>(Life, int.MaxValue);
            queue.Add(1);
            queue.Add(2);
            // 500 ms is twice the 250 ms life, so 1 and 2 expire while 3 is fresh.
            Thread.Sleep(2 * Life);
            queue.Add(3);

            queue.Update();

            Assert.DoesNotContain(1, queue);
            Assert.DoesNotContain(2, queue);
        }

        [Fact]
        public void Concurrent_updates_drop_an_expired_front_item_only_once()
        {
            var template = new TimeQueue<int>(TimeSpan.FromSeconds(1), int.MaxValue);
            for (var i = 0; i < 20000; i++)
                template.Add(-1);
            Thread.Sleep(TimeSpan.FromSeconds(1.2));
            for (var i = 0; i < 100; i++)
                template.Add(i);
            // Each round two threads update one copy at once; each must keep the 100 fresh items.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            ConcurrentTimeQueue<int> queue = null;
            var counts = new List<int>();
            // The barrier action runs once per round after both threads signal: it records the
            // previous copy's count and hands out a new copy until 500 ms pass, then null ends
            // both loops.
            var round = new Barrier(2, _ =>
            {
                if (queue != null)
                    counts.Add(queue.Count);
                queue = clock.ElapsedMilliseconds < 500 ? new ConcurrentTimeQueue<int>(template) : null;
            });
            var threads = Enumerable.Range(0, 2).Select(_ => new Thread(() =>
            {
                for (round.SignalAndWait(); queue != null; round.SignalAndWait())
                    queue.Update();
            })).ToList();
            threads.ForEach(t => t.Start());
            threads.ForEach(t => t.Join());

            // Any count other than 100 means the two concurrent updates dropped too few expired
            // items or also removed fresh ones.
            Assert.All(counts, count => Assert.Equal(100, count));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Contains_finds_a_null_item(bool concurrent)
        {
            ITimeQueue<string> queue = concurrent ? new ConcurrentTimeQueue<string>() : new TimeQueue<string>();
            queue.Add(null);
            queue.Add("a");

            Assert.True(queue.Contains("a"));
            Assert.True(queue.Contains(null));
            Assert.False(queue.Contains("b"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Copy_keeps_the_items_ages(bool concurrent)
        {
            var source = Make(concurrent, Life, int.MaxValue);
            source.Add(1);
            Thread.Sleep(2 * Life);
            source.Add(2);

            // The copy keeps item 1's original timestamp, so its Update drops 1, while the
            // untouched source still holds both.
            var copy = Copy(concurrent, source);
            Assert.Equal(new[] { 1, 2 }, copy);
            copy.Update();

            Assert.DoesNotContain(1, copy);
            Assert.Equal(new[] { 1, 2 }, source);
        }
    }
}
