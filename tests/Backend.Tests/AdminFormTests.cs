/*
 * Submits the Server admin forms through Site.SubmitForm and reads each result out of a textarea
 * in the returned HTML. It covers key generation, an encrypt and decrypt round trip with a named
 * key, and the decryption of an account token.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace Backend.Tests
{
    public class AdminFormTests
    {
        private static string TextArea(string page, string id)
        {
            // Takes the text between the textarea's tags, skipping one leading line break, and
            // decodes its HTML entities; with no match it gives an empty string.
            return WebUtility.HtmlDecode(Regex.Match(page, "<textarea[^>]*id=\"" + id + "\">\\r?\\n?([^<]*)</textarea>").Groups[1].Value);
        }

        [Fact]
        public void KeyGeneration_GivesAPilotKeyLine()
        {
            string page = Site.SubmitForm("Server/KeyGeneration.aspx",
                ("ModuleNameValue", "LandaLin.Test"), ("ModuleSetValue", "Set"), ("Submit", "Generate"));

            var line = Regex.Match(TextArea(page, "scrambledKeys"), "<add key=\"LandaLin.Test_Set\" value=\"([^\"]+)\" />");
            Assert.True(line.Success);
            // The output is an add line keyed by module and set joined with '_', whose value
            // decodes to 64 bytes.
            Assert.Equal(64, Convert.FromBase64String(line.Groups[1].Value).Length);
        }

        [Fact]
        public void TestEncryption_EncryptsAndDecryptsWithAPilotKey()
        {
            string encrypted = TextArea(Site.SubmitForm("Server/TestEncryption.aspx", ("ModuleNameValue", "LandaLin.Account"),
                ("ModuleSetValue", "Login"), ("Text2Process", "hello there"), ("Encrypt", "on"), ("Submit", "Process")), "scrambledText");
            Assert.NotEqual("hello there", encrypted);

            // Leaving the Encrypt checkbox out makes the same form decrypt.
            string decrypted = TextArea(Site.SubmitForm("Server/TestEncryption.aspx", ("ModuleNameValue", "LandaLin.Account"),
                ("ModuleSetValue", "Login"), ("Text2Process", encrypted), ("Submit", "Process")), "scrambledText");
            Assert.Equal("hello there", decrypted);
        }

        [Fact]
        public void ViewToken_ShowsTheDecryptedToken()
        {
            var account = TestAccount.Register();

            string page = Site.SubmitForm("Server/ViewToken.aspx", ("scrambledKeys", account.Token), ("Submit", "Decrypt"));

            Assert.Contains("<accountID>" + account.AccountID + "</accountID>", TextArea(page, "clearKeys"));
        }
    }
}
