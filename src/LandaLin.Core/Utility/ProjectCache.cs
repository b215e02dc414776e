using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace LandaLin.Core.Utility
{
    /// <summary>
    /// The client of the project cache service, which keeps the clients' open projects and takes changes to them as
    /// changesets: {"type":..., ...}. The service's URL is the Pilot key projectCacheURL.
    /// </summary>
    public static class ProjectCache
    {
        private static readonly HttpClient http = new HttpClient();

        /// <summary>
        /// A new image in the project; kind "p" for a person's portrait, "n" for any other.
        /// </summary>
        public static object GetChangesetAddImage(string clientID, string filename, int width, int height, string dateTaken,
            string dateLastModified, string tags, string kind)
        {
            return new { type = "addImage", clientID, filename, width, height, dateTaken, dateLastModified, tags, kind };
        }

        /// <summary>
        /// The image placed in a section, or in a node of it.
        /// </summary>
        public static object GetChangesetAddImageRef(string clientID, string sectionID, string nodeID)
        {
            return new { type = "addImageRef", clientID, sectionID, nodeID };
        }

        public static object GetChangesetRemoveImage(string clientID)
        {
            return new { type = "removeImage", clientID };
        }

        public static object GetChangesetUpdatePersonPhoto(string portraitID, string portraitImageID)
        {
            return new { type = "updatePersonPhoto", portraitID, portraitImageID };
        }

        /// <summary>
        /// A new print page holding the image.
        /// </summary>
        public static object GetChangesetAddPrintPage(string clientID)
        {
            return new { type = "addPrintPage", clientID };
        }

        public static object GetChangesetUpdatePageThumb(string pageClientID, string imageURL)
        {
            return new { type = "updatePageThumb", pageClientID, imageURL };
        }

        /// <summary>
        /// Posts the changesets of the project, {"projectID":...,"token":...,"changesets":[...]}, and gives the service's reply.
        /// </summary>
        public static async Task<string> SendChangesets(long projectID, object[] changesets, string token)
        {
            string body = JsonConvert.SerializeObject(new { projectID, token, changesets });
            using (HttpResponseMessage response = await http.PostAsync(Pilot.Access["projectCacheURL"],
                new StringContent(body, Encoding.UTF8, "application/json")).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
        }
    }
}
