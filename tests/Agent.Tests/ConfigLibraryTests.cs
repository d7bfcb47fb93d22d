/*
 * Checks the cron expressions Schedule derives from its frequency settings or accepts directly,
 * and which Func exceptions the exponential retry wrapper retries.
 */
using System;
using System.Collections.Generic;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Retry;
using Xunit;

namespace Agent.Tests
{
    public class ConfigLibraryTests
    {
        [Fact]
        public void ScheduleBuildsCronStringFromItsSettings()
        {
            // The default is six fields (seconds, minutes, hours, day of month, month, day of
            // week): every day at 03:00:00.
            Assert.Equal("0 0 3 * * ?", new Schedule().CrontabExpression);
            var schedule = new Schedule { FrequencyUnit = FrequencyUnit.Minutes, Frequency = 10 };
            Assert.StartsWith("0 */10 ", schedule.CrontabExpression);
            // Every second week from the 14th: the second day is the 28th, not 0.
            var fortnightly = new Schedule { FrequencyUnit = FrequencyUnit.Weeks, Frequency = 2, StartDateString = "2026-12-14T00:00:00" };
            // Index 3 is the day-of-month field.
            Assert.Equal("14,28", fortnightly.CrontabExpression.Split(' ')[3]);
        }

        [Theory]
        [InlineData("0 61 * * * ?")]       // number out of the field's range
        [InlineData("0 0 3 * * XYZ")]      // unknown day name
        public void CrontabWithBadFieldIsRefused(string expression)
        {
            var schedule = new Schedule();
            // A refused expression throws and leaves the earlier expression in place.
            Assert.Throws<ArgumentException>(() => schedule.CrontabExpression = expression);
            Assert.Equal("0 0 3 * * ?", schedule.CrontabExpression);
        }

        [Fact]
        public void CrontabExpressionBlocksFrequency()
        {
            var schedule = new Schedule { CrontabExpression = "0 15 10 ? * MON-FRI" };
            Assert.Equal("0 15 10 ? * MON-FRI", schedule.CrontabExpression);
            // Once an expression has been set directly, setting Frequency throws.
            Assert.Throws<InvalidOperationException>(() => schedule.Frequency = 2);
        }

        [Fact]
        public void RetryableRetriesOnlyNamedExceptions()
        {
            var named = new HashSet<string> { "TimeoutException" };
            var calls = 0;
            Func<int> flaky = () =>
            {
                if (++calls == 1) throw new TimeoutException();
                return calls;
            };
            // The first call throws TimeoutException, which is in the named set, so it is retried;
            // the second call returns 2.
            Assert.Equal(2, flaky.WithExponentialRetry(10000, 1, named).Invoke());

            calls = 0;
            Func<int> failing = () =>
            {
                calls++;
                throw new InvalidOperationException();
            };
            Assert.Throws<InvalidOperationException>(() => failing.WithExponentialRetry(10000, 1, named).Invoke());
            // InvalidOperationException is not named, so it is rethrown after a single call.
            Assert.Equal(1, calls);
        }
    }
}
