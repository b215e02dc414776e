using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Data.SqlClient;
using LandaLin.Core.Utility;

namespace LandaLin.Core.DBContext
{
    /// <summary>
    /// LINQ to SQL over the LandaLin database.
    /// </summary>
    public class LandaLinDataContext : DataContext
    {
        public LandaLinDataContext() : base(new SqlConnection(Pilot.Lookup("", "LandaLin"))) { }

        public static LandaLinDataContext GetInstance()
        {
            return new LandaLinDataContext();
        }

        public Table<AccountRow> Accounts
        {
            get { return GetTable<AccountRow>(); }
        }

        public Table<ImageRow> Images
        {
            get { return GetTable<ImageRow>(); }
        }

        public Table<AccountImage> AccountImages
        {
            get { return GetTable<AccountImage>(); }
        }
    }

    /// <summary>
    /// An uploaded image, by its client id ("N" GUID).
    /// </summary>
    [Table(Name = "UserImages")]
    public class ImageRow
    {
        [Column(Name = "id", IsPrimaryKey = true)] public long pk;
        [Column] public string clientID;
    }

    /// <summary>
    /// Another account that uses an image.
    /// </summary>
    [Table(Name = "AccountImages")]
    public class AccountImage
    {
        [Column(IsPrimaryKey = true)] public string accountID;
        [Column(IsPrimaryKey = true)] public long imagePK;
    }

    [Table(Name = "Accounts")]
    public class AccountRow
    {
        [Column(IsPrimaryKey = true)] public string id;
        [Column] public string firstName;
        [Column] public string lastName;
        [Column] public int? genderID;
        [Column] public DateTime? birthday;
        [Column] public bool doesLikeBook;
        [Column] public bool doesLikeCard;
        [Column] public bool doesLikeCalendar;
        [Column] public bool doesLikePoster;
        [Column] public bool doesLikePrint;
        [Column] public bool doesLikeCanvas;
        [Column] public bool doesLikePanel;
    }
}
