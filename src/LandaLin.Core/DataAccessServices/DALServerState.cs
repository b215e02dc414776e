/*
 * Fills the caller's ref variables from the first row of GetServerState, so the payment switches
 * and merchant login come back in one call.
 */
using System.Data;

namespace LandaLin.Core.DataAccessServices
{
    /// <summary>
    /// The server's payment switches and the payment gateway's merchant login.
    /// </summary>
    public class DALServerState : DALBaseDataAccessService
    {
        public void GetServerState(ref bool processPayments, ref bool processPaypalPayments, ref string merchantLogin, ref string merchantPassword)
        {
            // With no rows this throws before any ref argument is assigned.
            DataRow row = Execute("GetServerState").Rows[0];
            processPayments = System.Convert.ToBoolean(row["processPayments"]);
            processPaypalPayments = System.Convert.ToBoolean(row["processPaypalPayments"]);
            merchantLogin = (string)row["merchantLogin"];
            merchantPassword = (string)row["merchantPassword"];
        }
    }
}
