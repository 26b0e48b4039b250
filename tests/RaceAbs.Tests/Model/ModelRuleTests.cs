using System;
using RaceAbsModel.DeviceService;
using RaceAbsModel.Utils;
using Xunit;

namespace RaceAbs.Tests.Model
{
    public class ModelRuleTests
    {
        [Fact]
        public void UnitDatesAreReadAsTicksOrTextInUtc()
        {
            DateTime written = new DateTime(2024, 5, 17, 8, 30, 0, DateTimeKind.Utc);

            Assert.Equal(written, DateTimeUtils.ParseAndGiveDateTime(written.Ticks.ToString()));
            Assert.Equal(DateTimeKind.Utc, DateTimeUtils.ParseAndGiveDateTime(written.Ticks.ToString()).Kind);
            Assert.Equal(written, DateTimeUtils.ParseAndGiveDateTime("2024-05-17 08:30:00"));
            Assert.Throws<FormatException>(() => DateTimeUtils.ParseAndGiveDateTime("no date"));
        }

        [Theory]
        [InlineData(RaceAbs_Protocol.RaceAbs, RaceAbs_Protocol.CAN)]
        [InlineData(RaceAbs_Protocol.RaceAbsM4, RaceAbs_Protocol.KWP)]
        [InlineData(RaceAbs_Protocol.EBS, RaceAbs_Protocol.TCP)]
        public void ProtocolOrderGivesEachProductItsPages(RaceAbs_Protocol product, RaceAbs_Protocol connected)
        {
            // The chooser opens the CAN interface dialog for the products.
            Assert.True(product >= RaceAbs_Protocol.RaceAbs);
            // The UDS units take the fault page's UDS path and the ribbon's parameter files; the
            // KWP unit takes the path of the units that are not RaceAbs units.
            bool uds = connected != RaceAbs_Protocol.KWP;
            Assert.Equal(uds, connected > RaceAbs_Protocol.NOT_RACEABS);
            Assert.Equal(uds, connected >= RaceAbs_Protocol.ASAM);
            Assert.Equal(uds, connected >= RaceAbs_Protocol.FpsUds);
        }
    }
}
