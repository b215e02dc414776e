namespace LandaLin.Core.Schemas.PublishedUserProject
{
    /// <summary>
    /// A published version of a user project, as the clients read it back.
    /// </summary>
    public class PublishedUserProject
    {
        public long projectID;
        public string clientID;

        /// <summary>
        /// The published version ("N" GUID); none for a project that was never published.
        /// </summary>
        public string versionID;

        /// <summary>
        /// The project document; none when the client already holds this version.
        /// </summary>
        public LandaLin.Core.Schemas.UserProject.Project Project;
    }
}
