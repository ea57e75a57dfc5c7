/*
 * Checks the rules of the schedule frequency helper and the checksum helper on their own, with no
 * harness or server. The frequency helper is built with two null arguments, and the methods tested
 * here work without them.
 */
using Torritix.SupportAssist.Client.DomainModel;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Torritix.SupportAssist.Client.Plugin.SiteConfiguration.Tests
{
    public class RuleTests
    {
        private readonly ScheduleScanFrequencyHelper _frequencyHelper = new ScheduleScanFrequencyHelper(null, null);

        /// <summary>
        /// Matching ignores case; any other word, an empty string or null gives None.
        /// </summary>
        [Theory]
        [InlineData("Weekly", EScanScheduled.Weekly)]
        [InlineData("monthly", EScanScheduled.Monthly)]
        [InlineData("QUARTERLY", EScanScheduled.Quarterly)]
        [InlineData("daily", EScanScheduled.None)]
        [InlineData("", EScanScheduled.None)]
        [InlineData(null, EScanScheduled.None)]
        public void ParseScheduleScanFrequency_IgnoresCaseAndFallsBackToNone(string frequency, EScanScheduled expected)
        {
            Assert.Equal(expected, _frequencyHelper.ParseScheduleScanFrequency(frequency));
        }

        [Fact]
        public void ScheduleScanTimes_DefaultToTheWholeDay()
        {
            // An unparsable start falls back to one second past midnight, and a missing end or
            // midnight itself to 23:59:59, so the default window spans the whole day.
            Assert.Equal(new TimeSpan(0, 0, 1), _frequencyHelper.GetScheduleScanStartTime("not a time"));
            Assert.Equal(new TimeSpan(8, 30, 0), _frequencyHelper.GetScheduleScanStartTime("08:30"));
            Assert.Equal(new TimeSpan(23, 59, 59), _frequencyHelper.GetScheduleScanEndTime(null));
            Assert.Equal(new TimeSpan(23, 59, 59), _frequencyHelper.GetScheduleScanEndTime("00:00"));
            Assert.Equal(new TimeSpan(17, 0, 0), _frequencyHelper.GetScheduleScanEndTime("17:00"));
        }

        [Theory]
        [InlineData(EScanScheduled.Weekly, 0, 6)]
        [InlineData(EScanScheduled.Monthly, 1, 28, 99)]
        [InlineData(EScanScheduled.Quarterly, 1, 89)]
        [InlineData(EScanScheduled.None, 0, 0)]
        public void RandomScheduleFrequencyPeriod_DrawsEveryValueOfItsRange(EScanScheduled scanType, int low, int high, int lastDay = -1)
        {
            // Expected values form the inclusive range low..high: Weekly 0–6 (seven values),
            // Monthly 1–28 plus 99, Quarterly 1–89, None only 0.
            var expected = new SortedSet<int>(Enumerable.Range(low, high - low + 1));
            if (lastDay > 0)
            {
                expected.Add(lastDay);
            }
            var drawn = new SortedSet<int>();
            // With 5000 draws a missing value is very unlikely; comparing whole sets also fails on
            // any value outside the range, such as 29 for Monthly.
            for (int i = 0; i < 5000; i++)
            {
                drawn.Add(_frequencyHelper.GetRandomScheduleFrequencyPeriod(scanType));
            }
            Assert.Equal(expected, drawn);
        }

        [Fact]
        public void ValidateChecksum_IsFalseForAReplyWithoutItsMarkers()
        {
            var response = new SiteConfigurationResponse { Configuration = new SiteConfigurationInfo(), Checksum = "AAAA" };

            // The reply text has a configuration and a signature but lacks the markers the
            // validator needs, so the result is false even though the signature and checksum
            // strings agree.
            Assert.False(new ChecksumValidationHelper().ValidateChecksum("{\"configuration\":{},\"signature\":\"AAAA\"}", response));
        }
    }
}
