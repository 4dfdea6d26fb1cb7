/*
 * Gives a client app plain-string and void actions for login, disabling a user, listing a user's
 * videos as JSON and storing a user token, each passing straight through to DataAccess. Every
 * action catches all exceptions, so callers get a fallback value or nothing at all instead of an
 * error.
 */
using GardaTro.Models;
using System;
using System.Collections.Generic;
using System.Web.Mvc;
using System.Data;
using System.Web.Script.Serialization;

namespace GardaTro.Controllers
{
    public class UsersController : Controller
    {
        // GET: Users
        public ActionResult Index()
        {
            return View();
        }


        public string UserLogin(string Username, string Password)
        {
            // Starts as "false", so a lookup with no match or any exception returns that string
            // instead of a UserID.
            string strReturn = "false";
            try
            {
                DataAccess objDataAccess = new DataAccess();
                DataTable dt = new DataTable();
                dt = objDataAccess.UserLogin(Username, Password);
                if (dt.Rows.Count > 0)
                {
                    // On a match the first row's UserID is returned as text; callers tell success
                    // apart by the value not being "false".
                    strReturn = dt.Rows[0]["UserID"].ToString();
                }
                    
            }
            catch (Exception)
            {

                
            }

            return strReturn;
        }

        public void DisableUser(string UserID)
        {
            try
            {
                DataAccess objDataAccess = new DataAccess();
                // Errors are swallowed, so the caller cannot tell whether the user was disabled.
                objDataAccess.DisableUser(UserID);
            }
            catch (Exception)
            {

                
            }
        }

        public string GetVideos(string UserID)
        {
            DataTable dt = new DataTable();
            try
            {
                DataAccess objDataAccess = new DataAccess();
                dt = objDataAccess.GetUserVideos(UserID,20);


                JavaScriptSerializer serializer = new JavaScriptSerializer();
                List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
                Dictionary<string, object> row;
                // Each row becomes a dictionary keyed by column name, so two rows with columns A
                // and B serialize as [{"A":…,"B":…},{"A":…,"B":…}].
                foreach (DataRow dr in dt.Rows)
                {
                    row = new Dictionary<string, object>();
                    foreach (DataColumn col in dt.Columns)
                    {
                        row.Add(col.ColumnName, dr[col]);
                    }
                    rows.Add(row);
                }
                return serializer.Serialize(rows);
            }
            catch (Exception)
            {

            }


            // Reached only when loading or serializing throws; a query with no rows returns "[]"
            // instead.
            return "";
        }


        public void UpdateUserToken(string UserID, string UserToken)
        {
            try
            {
                DataAccess objDataAccess = new DataAccess();
                // As with DisableUser, a failure here is silent to the caller.
                objDataAccess.UpdateUserToken(UserID, UserToken);
            }
            catch (Exception)
            {

            }
        }
    }
}
