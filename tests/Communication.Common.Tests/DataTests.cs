/*
 * Checks how controller data is read and written. Version.Parse is tested with formatting per
 * controller type and with a release date in parentheses. A TimeFrame spanning several days is
 * split into single-day frames, time frames make a polymorphic JSON round trip, and module port
 * and address configurations are mapped to and from their legacy integer form.
 */
using System.Globalization;
using System.Text.Json;
using Common;
using Communication.Common.Api.Requests;
using Communication.Common.Data.Configuration;
using Communication.Common.Values.Descriptor;
using Xunit;
using Version = Communication.Common.Data.Version;

namespace Communication.Common.Tests
{
    /// <summary>
    /// Versions, schedule time frames and module configurations as the controllers encode them.
    /// </summary>
    public class DataTests
    {
        /// <summary>
        /// The Ltc5000 case drops leading zeros from each part, the Sps4000 case drops the space
        /// after V, and the other two come back unchanged.
        /// </summary>
        [Theory]
        [InlineData("V03.01 B02.04", BoilerControllerType.Ltc3200, "V03.01 B02.04")]
        [InlineData("V 1.2.3", BoilerControllerType.Sps4000, "V1.2.3")]
        [InlineData("v23.07.01.02", BoilerControllerType.Ltc5000, "v23.7.1.2")]
        [InlineData("1.2", null, "1.2")]
        public void VersionIsReadAndWrittenInTheControllersFormat(string text, BoilerControllerType? type, string expected)
        {
            Version version = Version.Parse(text);

            Assert.Equal(expected, version.ToString(CultureInfo.InvariantCulture, type));
        }

        [Fact]
        public void VersionKeepsItsReleaseDateAndRejectsText()
        {
            Version version = Version.Parse("v23.7.1.2 (30.11.2021)");

            Assert.Equal(new DateTime(2021, 11, 30), version.ReleaseDate);
            // The date is read day first and written by the invariant culture month first.
            Assert.Equal("v23.7.1.2 (11/30/2021)", version.ToString(CultureInfo.InvariantCulture, BoilerControllerType.Ltc5000));
            Assert.Null(Version.Parse("no version"));
        }

        [Fact]
        public void MultiDayTimeFrameSplitsIntoDays()
        {
            // Friday 22:00 to Monday 06:00, in minutes of the day; the days in between become
            // whole days from 0 to MINUTES_PER_DAY.
            var frame = new TimeFrame(DayOfWeek.Friday, 22 * 60, DayOfWeek.Monday, 6 * 60);

            Assert.Equal(new[]
            {
                new TimeFrame(DayOfWeek.Friday, 22 * 60, DayOfWeek.Friday, AbstractTimeFrame.MINUTES_PER_DAY),
                new TimeFrame(DayOfWeek.Saturday, 0, DayOfWeek.Saturday, AbstractTimeFrame.MINUTES_PER_DAY),
                new TimeFrame(DayOfWeek.Sunday, 0, DayOfWeek.Sunday, AbstractTimeFrame.MINUTES_PER_DAY),
                new TimeFrame(DayOfWeek.Monday, 0, DayOfWeek.Monday, 6 * 60),
            }, frame.AsSingleDayFrames());
            Assert.False(frame.DoesAffectDay(DayOfWeek.Wednesday));
        }

        [Fact]
        public void TimeFramesReadBackAsTheirKind()
        {
            AbstractTimeFrame[] frames = { new TimeFrame(DayOfWeek.Monday, 60, DayOfWeek.Monday, 120), new TimeFrameLegacy(60, 120, false) };

            // Deserializing as the abstract base must restore each concrete type for the equality
            // check to hold.
            var read = JsonSerializer.Deserialize<AbstractTimeFrame[]>(JsonSerializer.Serialize(frames));

            Assert.Equal(frames, read);
        }

        [Theory]
        [InlineData(0x25, ModuleConfigurationType.SensorModule, 2, 5, 0x25)]
        [InlineData(-1, ModuleConfigurationType.PumpModule, -1, 0, -1)]
        [InlineData(-1, ModuleConfigurationType.SensorModule, 15, 15, 0xFF)]
        public void ModuleConfigurationUsesTheLegacyNibbles(int raw, ModuleConfigurationType type, int module, int portOrAddress, int rawWritten)
        {
            var port = ModulePortConfiguration.FromIntegerLegacy(raw, type);
            var address = ModuleAddressConfiguration.FromIntegerLegacy(raw, type);

            Assert.Equal(new ModulePortConfiguration(module, portOrAddress, type), port);
            Assert.Equal(new ModuleAddressConfiguration(module, portOrAddress, type), address);
            Assert.Equal(rawWritten, port.GetRawLegacyValue());
            Assert.Equal(rawWritten, address.GetRawLegacyValue());
        }
    }
}
