using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using LandaLin.Core.DataAccessServices;
using LandaLin.Core.Helpers;

namespace LandaLin.Core.Objects
{
    /// <summary>
    /// A project in an account's shopping cart (the store site puts it there), with its quantity.
    /// </summary>
    public class ShoppingCartItem : DALBaseDataAccessService
    {
        public long PK { get; private set; }
        public string UserProjectClientID { get; private set; }
        public int Quantity { get; private set; }

        /// <summary>
        /// The account's cart items (in a cart of the type, or all), added between the dates (either may be null).
        /// </summary>
        public ArrayList GetShoppingCart(string accountID, DateTime? from, DateTime? to, byte? shoppingCartTypeID)
        {
            var items = new ArrayList();
            foreach (DataRow row in Execute("GetShoppingCart", new SqlParameter("@accountID", accountID), DBHelper.NewParameter("@fromDate", from, true),
                DBHelper.NewParameter("@toDate", to, true), DBHelper.NewParameter("@shoppingCartTypeID", shoppingCartTypeID, true)).Rows)
            {
                items.Add(new ShoppingCartItem { PK = (long)row["pk"], UserProjectClientID = (string)row["userProjectClientID"], Quantity = (int)row["quantity"] });
            }
            return items;
        }

        /// <summary>
        /// Removes the account's cart item, or with allProjectItems every item of its project; false when none was removed.
        /// </summary>
        public bool RemoveShoppingCartItemByPK(string accountID, long pk, bool allProjectItems, byte? shoppingCartTypeID)
        {
            DataTable rows = Execute("RemoveShoppingCartItem", new SqlParameter("@accountID", accountID), new SqlParameter("@pk", pk),
                new SqlParameter("@allProjectItems", allProjectItems), DBHelper.NewParameter("@shoppingCartTypeID", shoppingCartTypeID, true));
            return Convert.ToInt32(rows.Rows[0]["removed"]) > 0;
        }
    }
}
