using System;
using System.Data.Linq;
using System.Xml.Linq;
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

        public Table<MDSLayout> MDSLayouts
        {
            get { return GetTable<MDSLayout>(); }
        }

        public Table<ProductSubType> ProductSubTypes
        {
            get { return GetTable<ProductSubType>(); }
        }

        public Table<MDSThemeCategory> MDSThemeCategories
        {
            get { return GetTable<MDSThemeCategory>(); }
        }
    }

    /// <summary>
    /// A theme category of the design system; the roots have no parent.
    /// </summary>
    [Table(Name = "MDSThemeCategories")]
    public class MDSThemeCategory
    {
        [Column(IsPrimaryKey = true)] public long pk;
        [Column] public long? parentCategory;
    }

    /// <summary>
    /// A design system layout of a product sub type (type), with its status and XML.
    /// </summary>
    [Table(Name = "MDSLayouts")]
    public class MDSLayout
    {
        [Column(IsPrimaryKey = true)] public string id;
        [Column] public int type;
        [Column] public int clientTypeId;
        [Column] public char status;
        [Column(UpdateCheck = UpdateCheck.Never)] public XElement layoutXml;
    }

    /// <summary>
    /// A product sub type of a client type, with its pages' aspect ratio.
    /// </summary>
    [Table(Name = "ProductSubTypes")]
    public class ProductSubType
    {
        [Column(IsPrimaryKey = true)] public int productTypePK;
        [Column(IsPrimaryKey = true)] public int clientTypeID;
        [Column] public decimal ratio;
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
