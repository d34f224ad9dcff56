using Newtonsoft.Json.Linq;
using Xunit;

namespace PlatformPlugin.Tests
{
    public class PluginTests
    {
        [Fact]
        public void Job1_InitAddsTheComponent()
        {
            var plugin = new PluginEVDATRA();
            Assert.Empty(plugin.Components);
            Assert.Equal(0, plugin.Init());
            Assert.IsType(typeof(PluginEVDATRA).Assembly.GetType("PlatformPlugin.EVDATRAComponent"), Assert.Single(plugin.Components));
        }

        [Fact]
        public void Job2_StartSendsTheHeartbeatFromTheSettingsAndListensForThePlc()
        {
            using (var line = new Line("LineCode", "L-7", "DeviceCode", "42", "DeviceType", "SSP"))
            {
                Assert.Equal(0, line.Start());
                var heart = Line.ReadFrame(line.SortingLink);
                Assert.Equal(1930, heart.Item1);
                var body = JObject.Parse(heart.Item3);
                Assert.Equal("L-7", (string)body["lineCode"]);
                Assert.Equal("42", (string)body["deviceCode"]);
                Assert.Equal("SSP", (string)body["deviceType"]);
                using (line.ConnectPlc())
                {
                }
            }
        }
    }
}
