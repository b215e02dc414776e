/*
 * Checks the Server pages for holidays, the Blarg connection check, GUID creation and bug
 * submission against the running site, each test making one or two requests through Site and
 * asserting on the parsed reply. Holiday replies are XML with one group element per group id, each
 * holding holiday elements. Error replies carry a numeric Result, read with Site.Result. SubmitBug
 * is checked both through its reply and through the log file it leaves under the repository's
 * var/cache folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Xml.Linq;
using Xunit;

namespace Backend.Tests
{
    public class ServerToolsTests
    {
        [Fact]
        public void Holiday_GroupsTheHolidaysOfTheAskedGroupsInTheAskedLanguage()
        {
            // Every group id ends with a comma, the last one included, and language=fr asks for
            // French holiday names.
            var reply = Site.GetXml("Server/Holiday.aspx?groups=CA,GB,&language=fr");

            // The trailing comma adds no empty group: exactly CA and GB come back.
            Assert.Equal(new[] { "CA", "GB" }, reply.Elements("group").Select(g => (string)g.Element("id")));
            // The first group is CA, as the assertion above shows.
            var canada = reply.Elements("group").First().Elements("holiday").ToList();
            var canadaDay = canada.Single(h => (string)h.Element("englishName") == "Canada Day");
            Assert.Equal("Fête du Canada", (string)canadaDay.Element("name"));
            // A fixed-date holiday has isCalculated False and gives its month and day, so Canada
            // Day is month 7, day 1.
            Assert.Equal("False", (string)canadaDay.Element("isCalculated"));
            Assert.Equal("7", (string)canadaDay.Element("month"));
            Assert.Equal("1", (string)canadaDay.Element("day"));
            var goodFriday = canada.Single(h => (string)h.Element("englishName") == "Good Friday");
            // Good Friday is calculated, so its reply has no month element at all.
            Assert.Equal("True", (string)goodFriday.Element("isCalculated"));
            Assert.Null(goodFriday.Element("month"));
            // no translation: the English name
            var boxingDay = reply.Elements("group").Last().Elements("holiday").Single(h => (string)h.Element("englishName") == "Boxing Day");
            Assert.Equal("Boxing Day", (string)boxingDay.Element("name"));
        }

        [Fact]
        public void Holiday_WithoutGroupsGivesEveryGroup()
        {
            // With no groups parameter the page answers for all groups, here CA, GB and US in that
            // order.
            var reply = Site.GetXml("Server/Holiday.aspx");

            Assert.Equal(new[] { "CA", "GB", "US" }, reply.Elements("group").Select(g => (string)g.Element("id")));
        }

        [Fact]
        public void Holiday_MalformedGroupsAreRefused()
        {
            var reply = Site.GetXml("Server/Holiday.aspx?groups=US");  // each group needs its comma

            Assert.Equal(-2021, Site.Result(reply));  // kHolidayIDsInvalidFormat
        }

        [Fact]
        public void Holiday_AGroupWithNoHolidaysIsAnError()
        {
            // ZZ is well formed but matches no holidays, which the page reports as a failure
            // Result rather than an empty group.
            var reply = Site.GetXml("Server/Holiday.aspx?groups=ZZ,");

            Assert.Equal(-1, Site.Result(reply));
        }

        [Fact]
        public void Blarg_ReachesTheDatabase()
        {
            string reply = Site.Get("Server/Blarg.aspx");

            // The Blarg page answers plain text, not XML, so Get is used. The expected text ends
            // with a space.
            Assert.Contains("Cookie Domain: 127.0.0.1", reply);
            Assert.EndsWith("Database Connection Successful ", reply);
        }

        [Fact]
        public void CreateGuid_GivesTheAskedNumberOfNewGuids()
        {
            var reply = Site.GetXml("Server/Tools/CreateGuid.aspx?count=3");

            Assert.Equal(0, Site.Result(reply));
            // Every guid element must parse as a Guid, and the three must differ.
            var guids = reply.Element("Guids").Elements("guid").Select(g => Guid.Parse((string)g)).ToList();
            Assert.Equal(3, guids.Distinct().Count());
            // With no count parameter, one GUID is made.
            Assert.Single(Site.GetXml("Server/Tools/CreateGuid.aspx").Element("Guids").Elements("guid"));
        }

        [Fact]
        public void SubmitBug_KeepsTheLogFile()
        {
            // The marker makes this run's log content unique, so the file search below cannot
            // match a log left by an earlier run.
            string marker = Guid.NewGuid().ToString();
            var form = new MultipartFormDataContent
            {
                { new StringContent("[ORDER FAILED]someone@example.com"), "from" },
                { new StringContent("Someone"), "irl" },
                { new StringContent("it crashed"), "message" },
                { new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes("client log " + marker)), "logs", "log.txt" },
            };

            var reply = XElement.Parse(Site.Post("Server/Tools/SubmitBug.aspx", form));

            Assert.Equal(0, Site.Result(reply));
            // The uploaded logs part is saved as a Bug_Log_*.txt file whose content equals the
            // uploaded bytes.
            Assert.Contains(Directory.GetFiles(Path.Combine(Site.Root, "var", "cache"), "Bug_Log_*.txt"),
                f => File.ReadAllText(f) == "client log " + marker);
        }

        [Fact]
        public void SubmitBug_WithoutTheLogFileIsRefused()
        {
            // The logs part is left out, which the page refuses even though from and message are
            // present.
            var form = new MultipartFormDataContent
            {
                { new StringContent("someone@example.com"), "from" },
                { new StringContent("it crashed"), "message" },
            };

            var reply = XElement.Parse(Site.Post("Server/Tools/SubmitBug.aspx", form));

            Assert.Equal(-1, Site.Result(reply));
            Assert.Equal("Missing required inputs", (string)reply.Element("Message"));
        }
    }
}
