/*
 * Holds the fields of a user registration, which DataAccess.AddNewUser reads to build its
 * procedure parameters.
 */
using System;
using System.Web;

namespace GardaTro.Models
{
    public class Models
    {

    }


    public class UserRegistration
    {
        /// <summary>
        /// AddNewUser never sends this value; it generates its own GUID for the stored id.
        /// </summary>
        public string UserID { get; set; }
        public string FTP_Path { get; set; }
        /// <summary>
        /// AddNewUser sends this date and Last_Subscription_Renewal_Date as day-only strings.
        /// </summary>
        public DateTime Date_Of_Subscription { get; set; }
        public string User_Notification_ID { get; set; }
        public string Server_Number { get; set; }
        public string Email { get; set; }
        public string UserName { get; set; }
        public string User_Password { get; set; }
        public string Mobile { get; set; }
        public string Cloud_Storage_Path { get; set; }
        public DateTime Last_Subscription_Renewal_Date { get; set; }
        public string First_Name { get; set; } 
        public string Last_Name { get; set; } 
        public string FTP_Pass { get; set; }
        public string FTP_User { get; set; }
        public string Local_Dir { get; set; }
        public string Conversion_Path { get; set; }
        public string Big_Merged_Path { get; set; }

    }
}
