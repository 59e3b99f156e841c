using System.IO;
using System.Xml;
using Privitix.Geo;
using Xunit;

namespace Privitix.Tests
{
    public class GeoTests
    {
        [Fact]
        public void LocationBuilderReadsBackWhatItWrites()
        {
            var builder = new LocationBuilder();
            builder.Position = new Position(5.5, 52.25, 10);
            builder.CityName = "Utrecht";
            var text = new StringWriter();
            using (var writer = XmlWriter.Create(text))
                builder.WriteXml(writer);

            var read = new LocationBuilder();
            using (var reader = XmlReader.Create(new StringReader(text.ToString())))
                read.ReadXml(reader);

            Assert.Equal(new Position(5.5, 52.25, 10), read.Position);
            Assert.Equal("Utrecht", read.CityName);
        }
    }
}
