/*
 * Drives sharing and collaboration pages as one account or several, each request carrying the
 * acting account's installation ID and token through the Post and Call helpers. The sharing test
 * uploads a project, shares it and follows the share to its preview URLs, its history and a proof
 * request. The collaboration test walks an invitation from owner to member, then the section lock
 * and the team edits, checking at each step that the other account is refused.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Xml.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Sharing a project and proofs; invitations, the team and the sections a member checks out.
    /// </summary>
    public class CollaborationTests
    {
        private const string Web = "Vellevan.com/Vellevan_Server/Vellevan.Web/";
        private const string AldaLor = "AldaLor/aldalor/";

        /// <summary>
        /// Sends the document as a file part named by fileField, then the installation and token,
        /// then the extra fields, and parses the XML reply.
        /// </summary>
        private static XElement Post(string page, TestAccount account, string fileField, string file, params (string name, string value)[] fields)
        {
            var form = new MultipartFormDataContent();
            form.Add(new StringContent(file), fileField, "request.xml");
            foreach (var field in new[] { ("installationID", account.InstallationID.ToString()), ("token", account.Token) }.Concat(fields))
            {
                form.Add(new StringContent(field.Item2), field.Item1);
            }
            return XElement.Parse(Site.Post(page, form));
        }

        /// <summary>
        /// The GET counterpart of Post, with the installation and token put ahead of the extra
        /// fields.
        /// </summary>
        private static XElement Call(string page, TestAccount account, params (string name, string value)[] fields)
        {
            return Site.GetXml(page, new[] { ("installationID", account.InstallationID.ToString()), ("token", account.Token) }.Concat(fields).ToArray());
        }

        [Fact]
        public void Share_NeedsSiteverifyAndGivesTheSharedPagesAndHistory()
        {
            var account = TestAccount.Register();
            var project = Guid.NewGuid();
            long projectID = TestProject.Upload(account, project);
            // Adds a cover element after the name so the share has one to report.
            string document = TestProject.Xml(project).Replace("</name>", "</name><cover>Linen</cover>");

            // An empty captcha response gives -1403, and "ok" lets the share through.
            Assert.Equal(-1403, Site.Result(Post(Web + "UserProjectShare.aspx", account, "shareProjectXML", document, ("clientID", project.ToString()), ("response", ""))));
            XElement shared = Post(Web + "UserProjectShare.aspx", account, "shareProjectXML", document, ("clientID", project.ToString()), ("response", "ok"));
            Assert.Equal(0, Site.Result(shared));
            // The key of the stored share serves as its version in the URLs and lists below.
            string version = (string)shared.Element("UserProjectSharedPK");

            XElement share = Site.GetXml("Server/Mobile/GetShareXML.aspx", ("clientID", project.ToString()), ("version", version)).Element("SharedProject");
            // The two pages and the 1.5 ratio come from TestProject.Xml, and the cover comes from
            // the edit above.
            Assert.Equal(("2", "1.5", "Linen"), ((string)share.Attribute("numPages"), (string)share.Attribute("ratio"), (string)share.Attribute("cover")));
            // Every page URL holds the project in "N" form, the version and the page's file name,
            // followed by a signed query with an AWSAccessKeyId.
            Assert.All(share.Element("pages").Elements("page"), page => Assert.Contains("/s3/vellevan-webview/previews/" + project.ToString("N") + "/" + version + "/"
                + (string)page.Attribute("filename") + "?AWSAccessKeyId=", (string)page.Attribute("url")));

            Assert.Equal(version, (string)Call(Web + "UserProjectShareHistory.aspx", account, ("from", "2000-01-01")).Descendants("UserProjectSharedPK").Single());
            // From a date after the share the history is empty, so the from argument filters by
            // date.
            Assert.Empty(Call(Web + "UserProjectShareHistory.aspx", account, ("from", "2100-01-01")).Descendants("share"));
            Assert.Equal(version, (string)Call("Vellevan_Server_CALLEFEN/Vellevan_Server/UserProjectShareList.aspx", account).Descendants("UserProjectSharedPK").Single());

            // With proofType 1, a server project ID and the pages to render, the share succeeds
            // without any captcha field and records the pages in ProofRequests.
            Assert.Equal(0, Site.Result(Post(Web + "UserProjectShare.aspx", account, "shareProjectXML", document, ("clientID", project.ToString()),
                ("proofType", "1"), ("serverProjectID", projectID.ToString()), ("pagesToRender", "1,2"))));
            Assert.Equal("1,2", Site.Scalar("SELECT pagesToRender FROM ProofRequests WHERE projectID = @p", ("@p", projectID)));

            // the captcha response reaches siteverify as the client sent it
            Assert.Equal(0, Site.Result(Post(Web + "UserProjectShare.aspx", account, "shareProjectXML", document, ("clientID", project.ToString()), ("response", "&ok"))));
        }

        [Fact]
        public void Collaboration_AnInviteeJoinsTheTeamAndSectionsAreLockedToOneMember()
        {
            var owner = TestAccount.Register();
            var member = TestAccount.Register("Bob");
            string projectID = TestProject.Upload(owner, Guid.NewGuid()).ToString();

            XElement invited = Post(AldaLor + "UserProjectCollaborationRequest.aspx", owner, "request", "<collaborationRequest><email>" + member.Email
                + "</email><role>editor</role></collaborationRequest>", ("projectID", projectID));
            // The invitation's ID comes back in an element named projectID.
            string invitation = (string)invited.Element("projectID");
            // An account that was not invited gets -2026.
            Assert.Equal(-2026, Site.Result(Call(AldaLor + "UserProjectAcceptCollaborationRequest.aspx", TestAccount.Register(), ("invitationID", invitation))));
            Assert.Equal(projectID, (string)Call(AldaLor + "UserProjectAcceptCollaborationRequest.aspx", member, ("invitationID", invitation)).Element("projectID"));
            // The team shows the member with the role from the invitation.
            Assert.Equal("editor", (string)Call(AldaLor + "UserProjectCollaborationTeam.aspx", owner, ("projectID", projectID))
                .Descendants("member").Single(m => (string)m.Element("accountID") == member.AccountID).Element("role"));

            var section = ("sectionID", Guid.NewGuid().ToString());
            const string Checkout = "interactivedesigncore/Projects/Server/UserProjectSectionCheckout.aspx";
            // A section is locked to whoever checks it out first, here the member.
            Assert.Equal(0, Site.Result(Call(Checkout, member, ("projectID", projectID), section)));
            XElement refused = Call(Checkout, owner, ("projectID", projectID), section);
            // The owner is refused with -2028 and told who holds the section.
            Assert.Equal((-2028, member.Email), (Site.Result(refused), (string)refused.Element("CheckedOutBy")));
            // Only the holder can check the section in.
            Assert.Equal(-2028, Site.Result(Call(AldaLor + "UserProjectSectionCheckin.aspx", owner, ("projectID", projectID), section)));
            Assert.Equal(member.Email, (string)Call(AldaLor + "UserProjectSectionCheckoutList.aspx", owner, ("projectID", projectID)).Descendants("checkedOutBy").Single());
            Assert.Equal(0, Site.Result(Call(AldaLor + "UserProjectSectionCheckin.aspx", member, ("projectID", projectID), section)));
            // Once the section is checked in, the owner can check it out.
            Assert.Equal(0, Site.Result(Call(Checkout, owner, ("projectID", projectID), section)));

            string team = "<team><member><accountID>" + member.AccountID + "</accountID><role>viewer</role></member></team>";
            // A member may not edit the team and gets -1401; the owner may.
            Assert.Equal(-1401, Site.Result(Post(AldaLor + "UserProjectCollaborationTeamEdit.aspx", member, "collaborationRequestXML", team, ("projectID", projectID))));
            Assert.Equal(0, Site.Result(Post(AldaLor + "UserProjectCollaborationTeamEdit.aspx", owner, "collaborationRequestXML", team, ("projectID", projectID))));
            Assert.Contains("<role>viewer</role>", Call(AldaLor + "UserProjectCollaborationTeam.aspx", member, ("projectID", projectID)).ToString());
            // Deleting with the same team document removes the member, who is then refused the
            // team page with -2026, as an uninvited account is.
            Assert.Equal(0, Site.Result(Post(AldaLor + "UserProjectCollaborationTeamDelete.aspx", owner, "collaborationRequestXML", team, ("projectID", projectID))));
            Assert.Equal(-2026, Site.Result(Call(AldaLor + "UserProjectCollaborationTeam.aspx", member, ("projectID", projectID))));
        }
    }
}
