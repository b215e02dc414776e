using System;

namespace LandaLin.Core.Objects
{
    /// <summary>
    /// A shared copy of a user's project.
    /// </summary>
    public class UserProjectShared
    {
        public long ID { get; internal set; }
        public Guid ClientID { get; internal set; }
        public Guid UserID { get; internal set; }
    }
}
