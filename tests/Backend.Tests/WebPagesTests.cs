/*
 * Requests two Web Forms pages through Site.Get and checks their HTML. The error page must hide
 * the message it was given yet write it to the site's log, and BookOptions must render its form
 * and controls.
 */
using System;
using System.IO;
using Xunit;

namespace Backend.Tests
{
    public class WebPagesTests
    {
        [Fact]
        public void ErrorPage_ShowsTheProblemAndLogsTheMessage()
        {
            // The GUID makes the message unique, so finding it in backend.log proves this request
            // logged it.
            string message = "Invalid parameters " + Guid.NewGuid();

            string page = Site.Get("Vellevan/Vellevan/Server/Server.Web/ErrorPage.aspx?msg=" + Uri.EscapeDataString(message));

            Assert.Contains("there was a problem with your request", page);
            Assert.DoesNotContain(message, page);  // the details are not shown
            Assert.Contains(message, File.ReadAllText(Path.Combine(Site.Root, "var", "log", "backend.log")));
        }

        [Fact]
        public void BookOptions_ShowsItsControls()
        {
            string page = Site.Get("VellevanServer/Server.Web/BookOptions.aspx");

            Assert.Contains("id=\"form1\"", page);
            Assert.Contains("id=\"imageThumbnail\"", page);
            Assert.Contains("id=\"ddlStyle\"", page);
        }
    }
}
