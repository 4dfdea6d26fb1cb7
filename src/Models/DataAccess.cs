/*
 * Wraps calls to SQL Server stored procedures for user records and their video processing stages.
 * Every method opens its own connection from the stored connection string, runs one procedure
 * through a SqlDataAdapter, and disposes the connection when its using block ends. Readers return
 * the filled DataTable. Update methods fill a DataSet only so that the procedure runs, and then
 * discard it. Errors are rethrown unchanged, except in AddNewUser, which reports any failure as
 * false. The methods share only the connection string, so they need no particular call order.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.UI;

namespace GardaTro.Models
{
    public class DataAccess
    {
       /// <summary>
       /// Read from the GardaTroDB configuration entry when a DataAccess is constructed; every
       /// method builds a fresh connection from it.
       /// </summary>
       string strconn = ConfigurationManager.ConnectionStrings["GardaTroDB"].ConnectionString;
        
        /// <summary>
        /// Runs GETAllUsers with no parameters and returns its first result set. When the procedure
        /// yields no rows, the table still has its columns but no rows.
        /// </summary>
        internal DataTable GetAllUsers()
        {
            SqlDataAdapter da = new SqlDataAdapter();
            DataTable dt = new DataTable();

            try
            {
                using (SqlConnection conn = new SqlConnection(strconn))
                {

                    // The connection is opened here, so Fill leaves it open and the using block is
                    // what closes it.
                    conn.Open();
                    SqlCommand cmd = new SqlCommand("GETAllUsers", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    da.SelectCommand = cmd;
                    da.Fill(dt);
                }            
            }
            catch (Exception ex)
            {
                // A bare throw rethrows the caught exception with its original stack trace, so
                // callers receive SqlException and other failures unchanged.
                throw;
            }
            return dt;

        }

        /// <summary>
        /// Looks up one user through GetUserDetails. A null UserId throws NullReferenceException at
        /// the ToString call before any query runs, and that exception is rethrown.
        /// </summary>
        internal DataTable GetUserDetails(string UserId)
        {
            SqlDataAdapter da = new SqlDataAdapter();
            DataTable dt = new DataTable();
             
            try
            {
                using (SqlConnection conn = new SqlConnection(strconn))
                {

                    conn.Open();
                    SqlCommand cmd = new SqlCommand("GetUserDetails", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@UserID", UserId.ToString()));
                    da.SelectCommand = cmd;
                    da.Fill(dt);
                }

            }
            catch (Exception ex)
            {
                throw;
            }
            return dt;

        }



        /// <summary>
        /// Inserts a user and reports the outcome as a boolean. Any exception, whether from opening
        /// the connection, building a parameter or running the procedure, makes it return false,
        /// and the exception itself is discarded.
        /// </summary>
        public Boolean AddNewUser(UserRegistration User)
        {
            SqlDataAdapter da = new SqlDataAdapter();
            DataSet ds = new DataSet();
            try
            {
                using (SqlConnection conn = new SqlConnection(strconn))
                {
                    conn.Open();
                    // The stored id is always a freshly generated GUID string, so any UserID
                    // already set on the model is ignored and not written back to it.
                    Guid newGuid = System.Guid.NewGuid();
                    SqlCommand cmd = new SqlCommand("AddNewUser", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@UserID", newGuid.ToString()));
                    // FTP_Path is the only string property converted with ToString, so a null
                    // FTP_Path throws here and the method returns false.
                    cmd.Parameters.Add(new SqlParameter("@FTP_Path", User.FTP_Path.ToString()));
                    // Dates are sent as yyyy-MM-dd strings, so the time of day is dropped; a
                    // subscription taken at 14:30 is sent as its calendar day only.
                    cmd.Parameters.Add(new SqlParameter("@Date_Of_Subscription", User.Date_Of_Subscription.ToString("yyyy-MM-dd")));
                    cmd.Parameters.Add(new SqlParameter("@User_Notification_ID", User.User_Notification_ID));
                    cmd.Parameters.Add(new SqlParameter("@Server_Number", User.Server_Number));
                    cmd.Parameters.Add(new SqlParameter("@Username", User.UserName));
                    cmd.Parameters.Add(new SqlParameter("@Email", User.Email));
                    cmd.Parameters.Add(new SqlParameter("@Password", User.User_Password));
                    cmd.Parameters.Add(new SqlParameter("@Mobile", User.Mobile));
                    cmd.Parameters.Add(new SqlParameter("@Cloud_Storage_Path", User.Cloud_Storage_Path));
                    cmd.Parameters.Add(new SqlParameter("@Last_Subscription_Renewal_Date", User.Last_Subscription_Renewal_Date.ToString("yyyy-MM-dd")));
                    cmd.Parameters.Add(new SqlParameter("@First_Name", User.First_Name));
                    cmd.Parameters.Add(new SqlParameter("@Last_Name", User.Last_Name));
                    // Parameter names must match the procedure's, not the model's: FTP_User goes
                    // to @FtpUse and FTP_Pass goes to @FtpPass.
                    cmd.Parameters.Add(new SqlParameter("@FtpUse", User.FTP_User));
                    cmd.Parameters.Add(new SqlParameter("@FtpPass", User.FTP_Pass));
                    cmd.Parameters.Add(new SqlParameter("@LocalDir", User.Local_Dir));
                    cmd.Parameters.Add(new SqlParameter("@ConversionPath", User.Conversion_Path));
                    cmd.Parameters.Add(new SqlParameter("@BigMergedPath", User.Big_Merged_Path));
                    da.SelectCommand = cmd;
                    // Fill executes the insert, and any rows the procedure returns land in the
                    // local DataSet and are discarded.
                    da.Fill(ds);
                }
            }
            catch (Exception ex)
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Records through MarkVideoAsCopied how many of the user's videos have been copied.
        /// Nothing is returned, and failures are rethrown.
        /// </summary>
        public void UpdateUserVideoHasBeenDownloaded(string UserId, int NumberOfVideos) {

            try
            {
                SqlDataAdapter da = new SqlDataAdapter();
                DataSet ds = new DataSet();
                using (SqlConnection conn = new SqlConnection(strconn))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand("MarkVideoAsCopied", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@UserID", UserId.ToString()));
                    cmd.Parameters.Add(new SqlParameter("@Number_Of_Videos", NumberOfVideos));
                    da.SelectCommand = cmd;
                    da.Fill(ds);
                }
            }
            catch (Exception ex)
            {

                throw;
            }
           
        }

        /// <summary>
        /// Counterpart for the conversion stage, which calls MarkVideoAsConverted with the same two
        /// parameters.
        /// </summary>
        public void UpdateUserVideoHasBeenConverted(string UserId, int NumberOfVideos)
        {

            try
            {
                SqlDataAdapter da = new SqlDataAdapter();
                DataSet ds = new DataSet();
                using (SqlConnection conn = new SqlConnection(strconn))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand("MarkVideoAsConverted", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@UserID", UserId.ToString()));
                    cmd.Parameters.Add(new SqlParameter("@Number_Of_Videos", NumberOfVideos));
                    da.SelectCommand = cmd;
                    da.Fill(ds);
                }
            }
            catch (Exception ex)
            {

                throw;
            }

        }

        /// <summary>
        /// Stores the user's final video link, together with the video count, through
        /// SetVideoFinalLink.
        /// </summary>
        public void UpdateUserFinalVideoLink(string UserId, string VideoLink, int NumberOfVideos)
        {

            try
            {
                SqlDataAdapter da = new SqlDataAdapter();
                DataSet ds = new DataSet();
                using (SqlConnection conn = new SqlConnection(strconn))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand("SetVideoFinalLink", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@UserID", UserId.ToString()));
                    cmd.Parameters.Add(new SqlParameter("@Final_Vid_Link", VideoLink));
                    cmd.Parameters.Add(new SqlParameter("@Number_Of_Videos", NumberOfVideos));
                    da.SelectCommand = cmd;
                    da.Fill(ds);
                }
            }
            catch (Exception ex)
            {

                throw;
            }

        }

        /// <summary>
        /// Passes the username and password as given to the UserLogin procedure and returns
        /// whatever rows it selects. When nothing matches, the caller gets an empty table.
        /// </summary>
        public DataTable UserLogin(string Username, string Password)
        {
            SqlDataAdapter da = new SqlDataAdapter();
            DataTable dt = new DataTable();
           
            try
            {
                using (SqlConnection conn = new SqlConnection(strconn))
                {

                    conn.Open();
                    SqlCommand cmd = new SqlCommand("UserLogin", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@Username", Username));
                    cmd.Parameters.Add(new SqlParameter("@Password", Password));
                    da.SelectCommand = cmd;
                    da.Fill(dt);
                }

            }
            catch (Exception ex)
            {
                throw;
            }
            return dt;

        }


        /// <summary>
        /// Calls DisableUserAccount. UserId is passed without ToString, so a null id is not
        /// rejected here.
        /// </summary>
        public void DisableUser(string UserId)
        {
            
            SqlDataAdapter da = new SqlDataAdapter();
            DataSet ds = new DataSet();

            try
            {
                using (SqlConnection conn = new SqlConnection(strconn))
                {

                    conn.Open();
                    SqlCommand cmd = new SqlCommand("DisableUserAccount", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@UserID", UserId));                    
                    da.SelectCommand = cmd;
                    da.Fill(ds);
                }

            }
            catch (Exception ex)
            {
                throw;
            }
            
        }

        internal DataTable GetUserVideos(string UserId, int NumberOfVideos)
        {
            SqlDataAdapter da = new SqlDataAdapter();
            DataTable dt = new DataTable();
             
            try
            {
                using (SqlConnection conn = new SqlConnection(strconn))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand("GetUserVideos", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@UserID", UserId.ToString()));
                    cmd.Parameters.Add(new SqlParameter("@NumberOfVideos", NumberOfVideos));
                    da.SelectCommand = cmd;
                    da.Fill(dt);
                }
            }
            catch (Exception ex)
            {
                throw;
            }
            return dt;

        }

        public void UpdateUserToken(string UserId, string UserToken)
        {

            SqlDataAdapter da = new SqlDataAdapter();
            DataSet ds = new DataSet();
             
            try
            {
                using (SqlConnection conn = new SqlConnection(strconn))
                {

                    conn.Open();
                    SqlCommand cmd = new SqlCommand("UpdateUserToken", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@UserID", UserId));
                    cmd.Parameters.Add(new SqlParameter("@NotificationId", UserToken));
                    da.SelectCommand = cmd;
                    da.Fill(ds);
                }
            }
            catch (Exception ex)
            {
                throw;
            }

        }


    }
}
