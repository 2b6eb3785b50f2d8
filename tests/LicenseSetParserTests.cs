/*
 * Checks the parser against the example licence set file, and against copies of it that each have
 * one element removed.
 */
using System;
using System.IO;
using Tracealyzer.Licensing.Server;
using Xunit;

namespace Tests
{
    public class LicenseSetParserTests
    {
        [Fact]
        public void ParsesTheShippedExample()
        {
            var set = new LicenseSetParser().ParseFile("LicenseSet.example.xml");

            Assert.Equal("127.0.0.1", set.HostData.BindAddress);
            Assert.Equal(27500, set.HostData.Port);
            var product = Assert.Single(set.LicensedProducts);
            Assert.Equal("example-1", product.EntryId);
            Assert.Equal(new Guid("6f1c2e7a-3b4d-4c5e-8f90-1a2b3c4d5e6f"), product.ProductGuid);
            Assert.Equal(2, product.Slots);
            Assert.Equal(TimeSpan.FromMinutes(30), product.MinimumNodeLockTime);
            // ExpiresAfter is parsed as midnight of its day, so it equals a DateTime built from
            // the date alone.
            Assert.Equal(new DateTime(2027, 12, 31), product.ExpiresAfter);
        }

        [Fact]
        public void ExpiresAfterIsOptionalButOtherValuesAreRequired()
        {
            var path = Path.GetTempFileName();
            // The replaced text must match the example file exactly, or the copy stays unchanged
            // and the assertions below fail.
            var xml = File.ReadAllText("LicenseSet.example.xml")
                .Replace("<ExpiresAfter>2027-12-31</ExpiresAfter>", "");
            File.WriteAllText(path, xml);
            Assert.Null(new LicenseSetParser().ParseFile(path).LicensedProducts[0].ExpiresAfter);

            File.WriteAllText(path, xml.Replace("<Slots>2</Slots>", ""));
            var e = Assert.Throws<FormatException>(() => new LicenseSetParser().ParseFile(path));
            // The message names the missing path, which here is the relative path Slots.
            Assert.Contains("Slots", e.Message);
            File.Delete(path);
        }
    }
}
