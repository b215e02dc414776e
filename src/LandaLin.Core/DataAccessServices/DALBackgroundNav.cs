using System.Data;
using System.Data.SqlClient;
using System.Linq;
using LandaLin.Core.Schemas.Backgrounds;

namespace LandaLin.Core.DataAccessServices
{
    /// <summary>
    /// The backgrounds as the design tools navigate them.
    /// </summary>
    public class DALBackgroundNav : DALBaseDataAccessService
    {
        /// <summary>
        /// The background of the id ("N"), for a product type (any with -1): one navigation element holding it (none when
        /// there is no such background).
        /// </summary>
        public BackgroundsNavigationNavElement[] GetBackgroundNavByID(string backgroundID, int productType)
        {
            b_background[] backgrounds = Execute("GetMDSResources", new SqlParameter("@id", backgroundID), new SqlParameter("@assetType", AssetTypes.Background),
                new SqlParameter("@productType", productType)).Rows.Cast<DataRow>().Take(1).Select(row => new b_background
                {
                    id = (string)row["id"], name = (string)row["name"], thumbnail = (string)row["thumbnail"], lowres = (string)row["lowres"], highres = (string)row["highres"],
                }).ToArray();
            return backgrounds.Length == 0 ? new BackgroundsNavigationNavElement[0] : new[] { new BackgroundsNavigationNavElement { background = backgrounds } };
        }
    }
}
