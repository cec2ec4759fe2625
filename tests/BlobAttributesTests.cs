/*
 * Checks that the text ToString writes for a BlobAttributes can be read back by Parse, and that
 * text lacking any one of MOD, CREATE or ATTRIB parses to null.
 */
using System;
using System.Globalization;
using Xunit;

namespace ReplicatorModule.Tests
{
    public class BlobAttributesTests
    {
        [Fact]
        public void ParseReadsWhatToStringWrites()
        {
            // DateTime equality compares ticks and ignores Kind, so the Utc kind here does not
            // affect the assertions below.
            DateTime created = new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc);
            DateTime modified = new DateTime(2022, 8, 9, 10, 11, 12, DateTimeKind.Utc);

            CultureInfo culture = CultureInfo.CurrentCulture;
            // ToString runs under a copy of the invariant culture whose time separator is a dot,
            // and the culture is restored before Parse. The assertions therefore hold only if
            // Parse reads back what was written under a culture other than its own.
            CultureInfo.CurrentCulture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            CultureInfo.CurrentCulture.DateTimeFormat.TimeSeparator = ".";
            string text = new BlobAttributes(created, modified, modified, 33).ToString();
            CultureInfo.CurrentCulture = culture;

            BlobAttributes parsed = BlobAttributes.Parse(text);

            Assert.Equal(created, parsed.CreateTime);
            Assert.Equal(modified, parsed.ModTime);
            Assert.Equal(33, parsed.Attributes);
        }

        [Theory]
        [InlineData("CREATE=2021-03-04 05:06:07, ATTRIB=33")]
        [InlineData("MOD=2021-03-04 05:06:07, ATTRIB=33")]
        [InlineData("MOD=2021-03-04 05:06:07, CREATE=2021-03-04 05:06:07,")]
        public void ParseOfIncompleteTextGivesNull(string text)
        {
            Assert.Null(BlobAttributes.Parse(text));
        }
    }
}
