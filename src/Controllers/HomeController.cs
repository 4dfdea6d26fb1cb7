/*
 * Serves user administration pages and runs a per-user video pipeline. DownloadVideos reads the
 * user's FTP and folder settings through DataAccess and copies the FTP tree into a local folder.
 * It then calls ConvertVideos, which calls MergeVideos, which calls uploadTotheCloud, each
 * starting only after its own step is done. Files move from the download folder to numbered MP4s,
 * then into one big.mp4, then to Cloud Storage, and each stage deletes its inputs. The count of
 * downloaded files is passed down the chain; when it is zero, merge and upload errors are ignored
 * so the run still finishes.
 */
using GardaTro.Models;
using Google.Api.Gax;
using Google.Cloud.Storage.V1;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Web;
using System.Web.Mvc;
using System.Net;
using System.IO;
using NReco.VideoConverter;
using System.Data;
using System.Threading.Tasks;



namespace GardaTro.Controllers
{
    public class HomeController : Controller
    {
        public ActionResult Index()
        {
            return View();
        }

        public ActionResult About()
        {
            ViewBag.Message = "Your application description page.";

            return View();
        }

        public ActionResult Contact()
        {
            ViewBag.Message = "Your contact page.";

            return View();
        }

        /// <summary>
        /// Root FTP URL from app settings. DeletFilesFromFTP starts here, and DeleteFtpDirectory
        /// compares against it so the root folder itself is kept.
        /// </summary>
        public static string Baseurl = ConfigurationManager.AppSettings["Baseurl"];
        public static string downloadDirectory = @"C:\targetFTPs\directoryMVC";


        /// <summary>
        /// Users Handling
        /// </summary>
        /// <returns></returns>

        public ActionResult Users()
        {
            ViewBag.Message = "Your contact page.";

            try
            {
                DataTable dt = new DataTable();

                DataAccess objDataAccess = new DataAccess();
                // The whole users table is passed to the view as its model.
                dt = objDataAccess.GetAllUsers();
                return View(dt);

            }
            catch (Exception)
            {

                throw;
            }
        }


        public ActionResult AddUser()
        {
            ViewBag.Message = "Your contact page.";


            return View();
        }

        public async Task<ActionResult> Register(UserRegistration model)
        {
            DataAccess objDataAccess = new DataAccess();
            // AddNewUser reports success as a bool. On true the browser goes to the Users list;
            // otherwise the form is shown again with the submitted values.
            bool val = objDataAccess.AddNewUser(model);

            if (val)
            {
                return RedirectToAction("Users", "Home");
            }

            return View(model);
        }

        public ActionResult ViewUser (string UserID)
        {
            try
            {
                DataTable dt = new DataTable();

                DataAccess objDataAccess = new DataAccess();
                // The user's detail table is handed to the view unchanged.
                dt = objDataAccess.GetUserDetails(UserID);
                return View(dt);

            }
            catch (Exception)
            {

                throw;
            }
        }


        /// <summary>
        /// Store and Convert the video
        /// </summary>
        /// <returns></returns>

        public void DownloadVideos(string UserID)
        {
            DataTable dt = new DataTable();

            DataAccess objDataAccess = new DataAccess();
            // These locals shadow the controller's username and password fields, so the download
            // uses the FTP login stored for this user rather than the configured one.
            string username = "";
            string password = "";
            string LocalPath_Dir = "";
            string FTPPath = "";
            string LocalConversionPath = "";
            string LocalBigVideoPath = "";
            string CloudPath = "";

            try
            {
                // Only the first row is read; if the lookup returns no rows, Rows[0] throws before
                // anything is downloaded.
                dt = objDataAccess.GetUserDetails(UserID);
                username = dt.Rows[0]["FTP_Username"].ToString();
                password = dt.Rows[0]["FTP_Password"].ToString();
                LocalPath_Dir = dt.Rows[0]["Local_Dir"].ToString();
                FTPPath = dt.Rows[0]["FTP_Path"].ToString();
                LocalConversionPath = dt.Rows[0]["Conversion_Path"].ToString();
                LocalBigVideoPath = dt.Rows[0]["Big_Merged_Path"].ToString();
                CloudPath = dt.Rows[0]["Cloud_Storage_Path"].ToString();



                NetworkCredential credentials = new NetworkCredential(username, password);
                DownloadFtpDirectory(FTPPath, credentials, LocalPath_Dir);
            }
            catch (Exception)
            {

                throw;
            }

            // Reached only after the whole FTP tree has been copied, because an FTP error rethrows
            // above and skips marking, converting and uploading.
            objDataAccess.UpdateUserVideoHasBeenDownloaded(UserID, 0);


            // Starts the synchronous convert, merge and upload chain, so this request returns only
            // when all of it finishes or throws.
            ConvertVideos(UserID, LocalPath_Dir, LocalConversionPath, LocalBigVideoPath, CloudPath);

        }

        [NonAction]
        public void ConvertVideos(string UserId, string Localfilepath, string LocalvideosConversionPath, string LocalBigVideoPath, string CloudPath)
        {

            // Only files directly in the download folder are converted; subfolders made by the
            // recursive FTP copy are not searched.
            string[] filePaths = Directory.GetFiles(Localfilepath);

            int i = 1;
            foreach (string filePath in filePaths)
            {

                FFMpegConverter ffMpeg = new FFMpegConverter();
                try
                {
                    // Outputs are numbered from 1 in directory order, so three inputs give
                    // vid_1.mp4, vid_2.mp4 and vid_3.mp4. The conversion path is joined without a
                    // separator, so it must end with one.
                    ffMpeg.ConvertMedia(filePath, LocalvideosConversionPath + "vid_" + i.ToString() + ".mp4", "mp4");

                }
                catch (Exception)
                {
                    throw;
                }

                i++;
            }

            // Originals are removed only after every file has converted, since any conversion
            // error rethrows before this point.
            DeleteLocalDavVideos(Localfilepath);

            DataAccess objDataAccess = new DataAccess();
            // filePaths.Length is the number of downloaded files, and the same count is passed on
            // to merging and upload.
            objDataAccess.UpdateUserVideoHasBeenConverted(UserId, filePaths.Length);

            MergeVideos(LocalvideosConversionPath, UserId, LocalBigVideoPath, CloudPath, filePaths.Length);
        }

        [NonAction]
        public void MergeVideos(string LocalConvertedVideos, string UserID, string LocalBigVideoPath, string CloudPath, int NumberOfVideos)
        {
            // Every file in the conversion folder is joined, in the order Directory.GetFiles
            // returns them, so the folder must hold only this run's converted files.
            string[] filePaths = Directory.GetFiles(LocalConvertedVideos);

            try
            {
                var ffMpeg = new FFMpegConverter();
                var settings = new ConcatSettings();
                // Setting ConcatAudioStream to false leaves audio out of the concatenation.
                settings.ConcatAudioStream = false;
                ffMpeg.ConcatMedia(filePaths, LocalBigVideoPath + "big.mp4", "mp4", settings);
            }
            catch (Exception)
            {
                // A merge error is ignored only when there were no videos, so cleanup and the
                // upload attempt still run; with one or more videos it propagates.
                if (NumberOfVideos > 0) throw;
            }

            DeleteLocalMPVideos(LocalConvertedVideos);

            // The same path the concat wrote to.
            string UploadFilePath = LocalBigVideoPath + "big.mp4";
            uploadTotheCloud(UserID, CloudPath, UploadFilePath, NumberOfVideos);

        }

        [NonAction]
        public void uploadTotheCloud(string UserID, string CloudPath, string LocalfileNamePath, int NumberOfVideos)
        {
            string objectName = "";


            try
            {
                // The Google client library reads this variable while building the client, so it
                // has to be set before Build.
                Environment.SetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS", @"C:\Users\devuser\source\repos\Camz\Camz\service-account-key.json");

                // EmulatorOrProduction connects to a Storage emulator when STORAGE_EMULATOR_HOST
                // is set, and to the production service otherwise.
                var storage = new StorageClientBuilder { EmulatorDetection = EmulatorDetection.EmulatorOrProduction }.Build();

                string bucketname = "video-bucket";
                // The whole merged file is loaded into memory and uploaded from a MemoryStream.
                var videoBytes = System.IO.File.ReadAllBytes(LocalfileNamePath);
                string guid = System.Guid.NewGuid().ToString();

                // A new GUID for each upload gives every video a distinct object name under the
                // POC/ prefix, so a rerun never overwrites an earlier object.
                objectName = "POC/" + guid + "_Video.mp4";

                storage.UploadObject(bucketname, objectName, "video/mp4", new MemoryStream(videoBytes));

                // The local merged file is deleted only after the upload call returns without
                // error.
                DeleteLocalBigMPVideos(LocalfileNamePath);

                string videoLink = "https://storage.googleapis.com/video-bucket/" + objectName;

                DataAccess objDataAccess = new DataAccess();
                // The stored link is built from the bucket and object names.
                objDataAccess.UpdateUserFinalVideoLink(UserID, videoLink, NumberOfVideos);
            }
            catch (Exception)
            {

                // With zero videos, a missing big.mp4 or a failed upload is ignored and no link is
                // stored.
                if (NumberOfVideos > 0) throw;
            }
        }


        public void DeletFilesFromFTP()
        {
            // Uses the configured FTP login fields, not a user's stored credentials, and clears
            // everything under Baseurl.
            NetworkCredential credentials = new NetworkCredential(username, password);
            DeleteFtpDirectory(Baseurl, credentials);
        }


        [NonAction]
        public void DownloadFtpDirectory(string url, NetworkCredential credentials, string localPath)
        {
            // Creating the target first lets recursive calls write into new subfolders.
            if (!Directory.Exists(localPath))
            {
                Directory.CreateDirectory(localPath);
            }

            // The whole listing is read into memory and its response closed before any file
            // download request is made.
            FtpWebRequest listRequest = (FtpWebRequest)WebRequest.Create(url);
            listRequest.Method = WebRequestMethods.Ftp.ListDirectoryDetails;
            listRequest.Credentials = credentials; //FTP Credentials            
            List<string> lines = new List<string>();


            using (FtpWebResponse listResponse = (FtpWebResponse)listRequest.GetResponse())

            using (Stream listStream = listResponse.GetResponseStream())
            using (StreamReader listReader = new StreamReader(listStream))
            {
                while (!listReader.EndOfStream)
                {
                    lines.Add(listReader.ReadLine());
                }
            }

            foreach (string line in lines)
            {
                // Expects a DOS-style listing: date, time, a size or <DIR>, then the name. The
                // limit of 4 keeps spaces inside the name, so a line ending in "<DIR>  old clips"
                // gives tokens[2] "<DIR>" and tokens[3] "old clips".
                string[] tokens = line.Split(new[] { ' ' }, 4, StringSplitOptions.RemoveEmptyEntries);
                string name = tokens[3];
                string permissions = tokens[2];

                string localFilePath = localPath + "\\" + name;
                string fileUrl = url + "/" + name;

                if (permissions.ToLower() == "<dir>")
                {
                    // Directories recurse into a matching local subfolder, so the local tree
                    // mirrors the FTP tree.
                    DownloadFtpDirectory(fileUrl + "/", credentials, localFilePath);
                }
                else
                {
                    FtpWebRequest downloadRequest = (FtpWebRequest)WebRequest.Create(fileUrl);
                    downloadRequest.Method = WebRequestMethods.Ftp.DownloadFile;
                    downloadRequest.Credentials = credentials;

                    using (FtpWebResponse downloadResponse = (FtpWebResponse)downloadRequest.GetResponse())
                    using (Stream sourceStream = downloadResponse.GetResponseStream())
                    using (Stream targetStream = System.IO.File.Create(localFilePath))
                    {
                        // Copies in 10240-byte chunks until Read returns 0, so a file is never
                        // held whole in memory.
                        byte[] buffer = new byte[10240];
                        int read;
                        while ((read = sourceStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            targetStream.Write(buffer, 0, read);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Works depth first: files are deleted and subdirectories handled recursively before the
        /// current directory is removed, so each folder is empty when it is removed.
        /// </summary>
        public static void DeleteFtpDirectory(string url, NetworkCredential credentials)
        {
            FtpWebRequest listRequest = (FtpWebRequest)WebRequest.Create(url);
            listRequest.Method = WebRequestMethods.Ftp.ListDirectoryDetails;
            listRequest.Credentials = credentials; // <-- FTP UserName , Password;            
            List<string> lines = new List<string>();

            using (FtpWebResponse listResponse = (FtpWebResponse)listRequest.GetResponse())
            using (Stream listStream = listResponse.GetResponseStream())
            using (StreamReader listReader = new StreamReader(listStream))
            {
                while (!listReader.EndOfStream)
                {
                    lines.Add(listReader.ReadLine());
                }
            }

            foreach (string line in lines)
            {
                // Uses the same listing format and token positions as DownloadFtpDirectory.
                string[] tokens = line.Split(new[] { ' ' }, 4, StringSplitOptions.RemoveEmptyEntries);
                string name = tokens[3];
                string permissions = tokens[2];

                string fileUrl = url + "/" + name;

                if (permissions.ToLower() == "<dir>")
                {
                    DeleteFtpDirectory(fileUrl + "/", credentials);
                }
                else
                {
                    FtpWebRequest deleteRequest = (FtpWebRequest)WebRequest.Create(fileUrl);
                    deleteRequest.Method = WebRequestMethods.Ftp.DeleteFile;
                    deleteRequest.Credentials = credentials;
                    // Closing each response at once frees the connection for the next request.
                    deleteRequest.GetResponse().Close();
                }
            }

            // The root folder is kept; only subdirectories reached by recursion are removed once
            // they are empty.
            if (url != Baseurl)
            {
                FtpWebRequest removeDir = (FtpWebRequest)WebRequest.Create(url);
                removeDir.Method = WebRequestMethods.Ftp.RemoveDirectory;
                removeDir.Credentials = credentials;
                removeDir.GetResponse().Close();
            }

        }

        /// <summary>
        /// Configured FTP login used by DeletFilesFromFTP; DownloadVideos uses per-user credentials
        /// instead.
        /// </summary>
        public string username = ConfigurationManager.AppSettings["FtpUsername"]; // <-- Username for FTP
        public string password = ConfigurationManager.AppSettings["FtpPassword"]; // <-- Password for FTP

        private string localdav = @"C:\targetFTPs\tobeconverted\";
        private string newbigMPF = @"C:\targetFTPs\bigmp\";


        [NonAction]
        public void DeleteLocalBigMPVideos(string LocalStorage)
        {
            // Removes the single merged file by its full path.
            System.IO.File.Delete(LocalStorage);
        }

        [NonAction]
        public void DeleteLocalMPVideos(string LocalStorage)
        {
            // Deletes only top-level files; subfolders and the folder itself remain.
            string[] filePaths = Directory.GetFiles(LocalStorage);

            foreach (string filePath in filePaths)
            {
                System.IO.File.Delete(filePath);
            }
        }

        [NonAction]
        public void DeleteLocalDavVideos(string LocalStorage)
        {
            // Called by ConvertVideos on the download folder; like the other helper, it deletes
            // only top-level files.
            string[] filePaths = Directory.GetFiles(LocalStorage);

            foreach (string filePath in filePaths)
            {
                System.IO.File.Delete(filePath);
            }
        }
    }
}
