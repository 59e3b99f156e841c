/*
 * Checks the Privitix.Geo value types: TrackPoint (a position, velocity and time with a validity
 * flag), Velocity, BoundingBox, and Location with its LocationBuilder. The tests cover the XML
 * each type writes with WriteXml and that LocationBuilder.ReadXml reads back. They also cover
 * value equality and hashing, speed unit conversion, box growth and containment, and Location
 * acting both as a variable resolver for TemplateParser and as a source of formatted text. Every
 * case uses the fixed time T0, so equality checks and XML output are repeatable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Privitix.Geo;
using Privitix.Text;
using Xunit;

namespace Privitix.Tests
{
    public class GeoTests
    {
        static readonly DateTime T0 = new DateTime(2026, 12, 14, 9, 30, 0);

        /// <summary>
        /// The using block disposes the writer, flushing it, before the StringWriter text is taken.
        /// The declaration is omitted so the fragment can be parsed on its own or embedded inside a
        /// larger document.
        /// </summary>
        static string Xml(Action<XmlWriter> write)
        {
            var text = new StringWriter();
            using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
                write(writer);
            return text.ToString();
        }

        static Location Utrecht(string street = "Domplein")
        {
            // Only the street name varies; the hash-set test shows that locations differing only
            // in it still match.
            return new Location(new Position(5.12, 52.09, 3.5), "NL", "Utrecht", "3512", street, "29", null, "Domplein 29", "Utrecht", null, "Dom", "tower", 7);
        }

        [Fact]
        public void TrackPointWritesItsFixAsXml()
        {
            // 36 km/h is stored as a ground speed of 10 m/s, which is the value the XML holds.
            var tp = new TrackPoint(new Position(5.5, 52.25, 10), new Velocity(36, 90, SpeedUnits.Kph), T0);
            var doc = XElement.Parse(Xml(tp.WriteXml));

            Assert.True(tp.Valid);
            Assert.Equal("5.5", (string)doc.Element("Position").Element("Longitude"));
            Assert.Equal("52.25", (string)doc.Element("Position").Element("Latitude"));
            Assert.Equal("10", (string)doc.Element("Position").Element("Altitude"));
            Assert.Equal(90.0, (double)doc.Element("Velocity").Element("Heading"));
            Assert.Equal(10.0, (double)doc.Element("Velocity").Element("GroundSpeed"));
            // The time stamp is written in universal sortable form ending in Z.
            Assert.Equal("2026-12-14 09:30:00Z", (string)doc.Element("TimeStamp"));
        }

        /// <summary>
        /// Validity and emptiness are separate. A longitude of 0.00001 already counts as valid
        /// while 0.0000005 does not, and only the exact origin counts as empty.
        /// </summary>
        [Theory]
        [InlineData(0.0, 0.0, true, false, true)]
        [InlineData(0.0000005, 0.0, true, false, false)]   // invalid, yet not empty
        [InlineData(0.00001, 0.0, true, true, false)]
        [InlineData(5.0, 52.0, false, false, false)]        // bValid can only be lowered
        public void TrackPointValidity(double lon, double lat, bool given, bool valid, bool empty)
        {
            var tp = new TrackPoint(new Position(lon, lat, 0), new Velocity(), T0, given);
            Assert.Equal(valid, tp.Valid);
            Assert.Equal(empty, TrackPoint.IsNullOrEmpty(tp));
        }

        [Fact]
        public void TrackPointWithoutPositionIsInvalidAndEmpty()
        {
            var tp = new TrackPoint(null, null, T0);
            Assert.False(tp.Valid);
            Assert.True(TrackPoint.IsNullOrEmpty(tp));
            Assert.True(TrackPoint.IsNullOrEmpty(null));
            // A missing position and a missing velocity each print as (null).
            Assert.Equal(" Invalid (null) (null) (" + T0 + ")", tp.ToString());
        }

        [Fact]
        public void TrackPointEqualityIgnoresIdButNotVelocityOrValidity()
        {
            var pos = new Position(5, 52, 1);
            var a = new TrackPoint(pos, new Velocity(36, 90, SpeedUnits.Kph), T0, true, 1);
            // The id, the last argument, is ignored, and 10 m/s equals 36 km/h. Speed, the given
            // validity flag and altitude all affect equality.
            Assert.Equal(a, new TrackPoint(new Position(5, 52, 1), new Velocity(10, 90), T0, true, 2));
            Assert.NotEqual(a, new TrackPoint(pos, new Velocity(11, 90), T0));
            Assert.NotEqual(a, new TrackPoint(pos, new Velocity(10, 90), T0, false));
            Assert.NotEqual(a, new TrackPoint(new Position(5, 52, 2), new Velocity(10, 90), T0));
        }

        [Fact]
        public void VelocityConvertsUnits()
        {
            var v = new Velocity(36, 90, SpeedUnits.Kph);
            Assert.Equal(10, v.GroundSpeed, 9);
            // Without a unit, a speed is in meters per second; 10 m/s is about 22.37 mph.
            Assert.Equal(22.37, v.GroundSpeedWithUnit(SpeedUnits.Mph), 2);
            Assert.Equal(new Velocity(10, 90, SpeedUnits.MetersPerSecond), v);
            Assert.NotEqual(new Velocity(10, 91), v);
            Assert.False(v.Equals(null));
        }

        [Fact]
        public void TrackPointWithDefaultVelocityHasSpeedZero()
        {
            var tp = new TrackPoint(new Position(5, 52, 0), new Velocity(), T0);
            // A default Velocity writes a GroundSpeed of 0, and two points with default velocities
            // compare equal.
            Assert.Equal(0.0, (double)XElement.Parse(Xml(tp.WriteXml)).Element("Velocity").Element("GroundSpeed"));
            Assert.Equal(new TrackPoint(new Position(5, 52, 0), new Velocity(), T0), tp);
        }

        [Theory]
        [InlineData(350, 10, 20)]
        [InlineData(10, 350, 20)]
        [InlineData(-175, 175, 10)]
        [InlineData(370, 0, 10)]
        [InlineData(360, 0, 0)]
        [InlineData(0, 180, 180)]
        [InlineData(0, 190, 170)]
        public void HeadingDiffGivesSmallestAngle(double one, double two, double expected)
        {
            // HeadingDiff wraps both headings onto the circle and returns the shorter way round,
            // never more than 180. For example, -175 and 175 are 10 apart, 0 and 190 are 170
            // apart, and 370 and 0 are 10 apart.
            Assert.Equal(expected, Velocity.HeadingDiff(one, two), 9);
        }

        [Fact]
        public void BoundingBoxGrowsAroundTrackPoints()
        {
            var box = new BoundingBox(new TrackPoint(new Position(4, 50, 0), new Velocity(), T0));
            // Expand returns the grown box, so the result has to be assigned.
            box = box.Expand(new TrackPoint(new Position(6, 52, 20), new Velocity(), T0.AddMinutes(5)));

            Assert.True(box.IsInside(new TrackPoint(new Position(5, 51, 10), new Velocity(), T0.AddMinutes(1))));
            Assert.False(box.IsInside(new TrackPoint(new Position(7, 51, 10), new Velocity(), T0.AddMinutes(1))));
            // Containment also checks time: T0 plus 6 minutes is past the end time of T0 plus 5.
            Assert.False(box.IsInside(new TrackPoint(new Position(5, 51, 10), new Velocity(), T0.AddMinutes(6))));
            // Center is the midpoint of each range: x 4..6, y 50..52 and z 0..20 give 5, 51, 10.
            Assert.Equal(new Position(5, 51, 10), box.Center);
            Assert.Equal(T0.AddMinutes(5), box.MaxTime);
        }

        [Fact]
        public void BoundingBoxOrdersBoundsAndIncludesEdges()
        {
            // The constructor orders each pair of bounds, so 6, 4 gives MinX 4 and MaxX 6.
            var box = new BoundingBox(6, 4, 52, 50);
            Assert.Equal(4, box.MinX);
            Assert.Equal(50, box.MinY);
            // Points on the edges count as inside.
            Assert.True(box.IsInside(4, 52));
            Assert.False(box.IsInside(3.99, 51));
            var expanded = box.Expand(2, 51);
            Assert.Equal(2, expanded.MinX);
            Assert.Equal(6, expanded.MaxX);
            // Expanding by a point that is already inside returns the same instance rather than a
            // copy.
            Assert.Same(expanded, expanded.Expand(3, 51));

            // The ten arguments are the X, Y, Z and M ranges, each given as a pair, followed by
            // the start and end times.
            var full = new BoundingBox(2, 5, 0, 1, 0, 10, 0, 0, T0, T0.AddHours(1));
            var wider = full.Expand(new Position(7, 0.5, 5), T0);
            Assert.Equal(2, wider.MinX);
            Assert.Equal(7, wider.MaxX);
            // A z of 10 lies on the top edge and is inside; 11 is outside.
            Assert.True(wider.IsInside(new Position(7, 0.5, 10), T0.AddHours(1)));
            Assert.False(wider.IsInside(new Position(7, 0.5, 11), T0.AddHours(1)));
        }

        [Fact]
        public void BoundingBoxExpandedInXYKeepsZMAndTime()
        {
            var box = new BoundingBox(4, 6, 50, 52, 13, 35, 1, 2, T0, T0.AddHours(4));
            // Growing in X and Y alone leaves the Z, M and time ranges as they were.
            Assert.Equal(new BoundingBox(4, 7, 50, 52, 13, 35, 1, 2, T0, T0.AddHours(4)), box.Expand(7, 51));
        }

        [Fact]
        public void InvalidBoxJudgesByTimeOnly()
        {
            // A box of all zeros is invalid and empty, and contains nothing, not even the origin.
            var origin = new BoundingBox(0, 0, 0, 0);
            Assert.False(origin.ValidBox);
            Assert.True(origin.IsEmpty());
            Assert.False(origin.IsInside(0, 0));

            // A TrackPoint with a null position and velocity starts a box whose spatial part is
            // invalid.
            var box = new BoundingBox(new TrackPoint(null, null, T0));
            Assert.False(box.ValidBox);
            Assert.False(box.IsEmpty());   // it holds a real time
            box = box.Expand(new TrackPoint(null, null, T0.AddMinutes(2)));
            Assert.False(box.ValidBox);
            // While the box has no valid position, a positionless point within the time range is
            // inside, but a point with a real position is not.
            Assert.True(box.IsInside(new TrackPoint(null, null, T0.AddMinutes(1))));
            Assert.False(box.IsInside(new TrackPoint(new Position(5, 52, 0), new Velocity(), T0.AddMinutes(1))));

            box = box.Expand(new TrackPoint(new Position(5, 52, 3), new Velocity(), T0.AddMinutes(3)));
            Assert.True(box.ValidBox);
            // The first real position replaces the placeholder ranges outright, so X, Y and Z span
            // just that point instead of reaching back to zero; the time range still starts at T0.
            Assert.Equal(new BoundingBox(5, 5, 52, 52, 3, 3, 0, 0, T0, T0.AddMinutes(3)), box);

            // X and Y alone start the range at the point too, not at the placeholder origin.
            box = new BoundingBox(new TrackPoint(null, null, T0)).Expand(5, 52);
            Assert.True(box.ValidBox);
            Assert.Equal(new BoundingBox(5, 5, 52, 52, 0, 0, 0, 0, T0, T0), box);
        }

        [Fact]
        public void EqualGeoValuesAreFoundInAHashSet()
        {
            Assert.Contains(new Velocity(36, 90, SpeedUnits.Kph), new HashSet<Velocity> { new Velocity(10, 90) });
            Assert.Contains(new TrackPoint(new Position(5, 52, 1), new Velocity(10, 90), T0, true, 2),
                new HashSet<TrackPoint> { new TrackPoint(new Position(5, 52, 1), new Velocity(10, 90), T0, true, 1) });
            Assert.Contains(Utrecht("Oudegracht"), new HashSet<Location> { Utrecht() });
            // Boxes built with each pair of bounds swapped are equal and have the same hash.
            Assert.Contains(new BoundingBox(6, 4, 52, 50, 35, 13, 2, 1, T0.AddHours(4), T0),
                new HashSet<BoundingBox> { new BoundingBox(4, 6, 50, 52, 13, 35, 1, 2, T0, T0.AddHours(4)) });
        }

        [Fact]
        public void LocationResolvesTemplateVariables()
        {
            var parser = new TemplateParser();
            // Resolve handles ResolveVariable, so the parser asks the location for the value of
            // each variable name.
            parser.ResolveVariable += Utrecht().Resolve;

            // Variable names match in any case, and Position prints as longitude, latitude,
            // altitude. STREET_BOX, which is null here, and the unknown [nothing] both come out
            // empty, and no name is left unresolved.
            Assert.Equal("Utrecht, NL (5.12, 52.09, 3.5) Dom/", parser.Parse("[city_name], [COUNTRY_NAME] ([Position]) [POINT_OF_INTEREST]/[STREET_BOX][nothing]"));
            Assert.Empty(parser.UnresolvedVariables);
        }

        [Theory]
        [InlineData("Domplein", "Domplein 29, 3512 Utrecht")]
        [InlineData(null, "3512 Utrecht")]
        public void LocationFormatsItsResult(string street, string expected)
        {
            // The $if block is dropped when the street name is null, and the template's trailing
            // comma does not appear in the result in either row.
            var formatted = Utrecht(street).ToFormattedResultLocation("[$if([Street_Name])][street_name] [STREET_NUMBER], [$end][POSTAL_CODE_NUMBER] [CITY_NAME],");
            Assert.Equal(expected, formatted.FormattedResult);
            Assert.Equal(expected, formatted.ToString());
            // Without a template, FormattedResult is the address text passed to the constructor.
            Assert.Equal("Domplein 29", Utrecht().FormattedResult);
            Assert.Equal("", Utrecht().FormatResult("", null));
            // A null template throws ArgumentException, while FormatResult turns an empty template
            // into an empty string.
            Assert.Throws<ArgumentException>(() => Utrecht().ToFormattedResultLocation(null));
        }

        /// <summary>
        /// %d, %s, %i, %u and %o all print the category 7, and the literal text between variables
        /// is kept exactly as written.
        /// </summary>
        [Theory]
        [InlineData("Near [Point_Of_Interest] in [City_Name]", "Near Dom in Utrecht")]
        [InlineData("[$printf(\"%d %s %i %u %o\", [CategoryID], [city_name], [CategoryID], [CategoryID], [CategoryID])]", "7 Utrecht 7 7 7")]
        public void LocationFormatKeepsTextAsWritten(string template, string expected)
        {
            Assert.Equal(expected, Utrecht().FormatResult(template, null));
        }

        [Fact]
        public void LocationBuilderReadsLocationXml()
        {
            string xml = Xml(Utrecht().WriteXml);

            var read = new LocationBuilder();
            using (var reader = XmlReader.Create(new StringReader(xml)))
                read.ReadXml(reader);
            Location location = read.ToLocation();

            // The XML round trip produces an equal Location.
            Assert.Equal(Utrecht(), location);
            Assert.Equal(3.5, location.Position.Altitude);
            Assert.Equal("Utrecht", location.CityName);
            Assert.Equal("Utrecht", location.AdministrativeAreaName);
            // A null street box reads back as an empty string.
            Assert.Equal("", location.StreetBox);
            Assert.Equal("29", location.StreetNumber);
            // Copying through a LocationBuilder keeps the street number.
            Assert.Equal("29", new LocationBuilder(location).ToLocation().StreetNumber);
        }

        [Fact]
        public void LocationBuilderReadsBackWhatItWritesUnderAnyCulture()
        {
            var builder = new LocationBuilder();
            builder.Position = new Position(5.5, 52.25, 10);
            builder.CityName = "Utrecht";
            builder.StreetNumber = "3a";
            CultureInfo saved = Thread.CurrentThread.CurrentCulture;
            // nl-NL uses a comma as its decimal separator, so this checks that numbers are written
            // and read independently of the culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("nl-NL");
            try
            {
                // The extra CityName after the written element shows that ReadXml stops at the end
                // of its own element.
                string xml = "<Root>" + Xml(builder.WriteXml) + "<CityName>Other</CityName></Root>";
                var read = new LocationBuilder();
                using (var reader = XmlReader.Create(new StringReader(xml)))
                    read.ReadXml(reader);

                Assert.Equal(new Position(5.5, 52.25, 10), read.Position);
                Assert.Equal("Utrecht", read.CityName);   // stops at </Location>
                Assert.Equal("3a", read.StreetNumber);
                // A field that was never written reads back as an empty string.
                Assert.Equal("", read.Address);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = saved;
            }
        }

        [Fact]
        public void LocationBuilderWithoutCoordinatesGivesOrigin()
        {
            var read = new LocationBuilder();
            read.Position = new Position(1, 2, 3);
            using (var reader = XmlReader.Create(new StringReader("<Location><CityName>A</CityName></Location>")))
                read.ReadXml(reader);
            // ReadXml sets Position from the XML, so without coordinates the earlier 1, 2, 3 is
            // replaced by the origin.
            Assert.Equal(new Position(0, 0, 0), read.Position);
            // Coordinate text that is not a number throws FormatException.
            Assert.Throws<FormatException>(() =>
            {
                using (var reader = XmlReader.Create(new StringReader("<Location><Latitude>x</Latitude></Location>")))
                    new LocationBuilder().ReadXml(reader);
            });
        }
    }
}
