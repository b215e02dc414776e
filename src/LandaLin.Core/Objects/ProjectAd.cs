using System.Data;
using System.IO;
using System.Net.Mail;
using LandaLin.Core.DataAccessServices;
using LandaLin.Core.Utility;

namespace LandaLin.Core.Objects
{
    /// <summary>
    /// The ads that accounts (the students' parents) make for another project, such as a yearbook: each ad is a
    /// project of its own that names the project it is for.
    /// </summary>
    public class ProjectAd
    {
        /// <summary>
        /// Tells the owner of the ad project that the ad was denied, and why; result PROJECT_INVALID_ID when there is
        /// no such project.
        /// </summary>
        public void SendParentAdDeniedEmail(long projectID, string reason, ref ReturnCodes result)
        {
            DataRow ad = new DALUserProject().GetUserProjectWithOwner(projectID);
            if (ad == null)
            {
                result = ReturnCodes.PROJECT_INVALID_ID;
                return;
            }
            var mail = new MailMessage { Subject = "Your ad was not accepted" };
            mail.To.Add((string)ad["email"]);
            mail.Body = "Hello " + ad["firstName"] + ",\n\nyour ad \"" + ad["name"] + "\" was not accepted.\n\nReason: " + reason + "\n";
            Send(mail);
            result = ReturnCodes.Success;
        }

        /// <summary>
        /// Sends an e-mail with the mail settings of web.config, into the pickup directory that the Pilot key
        /// mailPickupDirectory names (web.config cannot hold the clone's path).
        /// </summary>
        internal static void Send(MailMessage mail)
        {
            using (var smtp = new SmtpClient())
            {
                smtp.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                smtp.PickupDirectoryLocation = Pilot.Access["mailPickupDirectory"];
                Directory.CreateDirectory(smtp.PickupDirectoryLocation);
                smtp.Send(mail);
            }
        }
    }
}
