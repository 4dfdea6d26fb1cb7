// Runs against the site that start.sh starts, with its stand-ins; one class, so that the tests run in turn.
using System.Diagnostics;
using System.Text.Json;
using Xunit;

/// <summary>
/// Each test talks to the site over HTTP and checks files under one data folder that it shares with
/// the site. Registrations use a fresh random name, so tests never find one another's users.
/// </summary>
public class SiteTests
{
    /// <summary>
    /// Root of the shared data: FTP folders sit under ftp/, per-user folders under users/, and
    /// uploaded objects under gcs/. The GARDATRO_DATA variable replaces the default.
    /// </summary>
    static readonly string Data = Environment.GetEnvironmentVariable("GARDATRO_DATA") ?? "/tmp/gardatro";
    /// <summary>
    /// One client serves all tests, and relative paths such as "Home/Index" resolve against this
    /// base address.
    /// </summary>
    static readonly HttpClient Site = new() { BaseAddress = new Uri("http://127.0.0.1:8080/") };

    /// <summary>
    /// These are the input names that the AddUser page must offer; Register fills 11 of these 18.
    /// </summary>
    static readonly string[] Fields =
    {
        "UserID", "FTP_Path", "Date_Of_Subscription", "User_Notification_ID", "Server_Number", "Email", "UserName",
        "User_Password", "Mobile", "Cloud_Storage_Path", "Last_Subscription_Renewal_Date", "First_Name", "Last_Name",
        "FTP_Pass", "FTP_User", "Local_Dir", "Conversion_Path", "Big_Merged_Path"
    };

    /// <summary>
    /// Sends the fields URL-encoded, as a browser posts a form. HttpClient follows redirects, so
    /// the response's RequestMessage holds the address finally reached.
    /// </summary>
    static Task<HttpResponseMessage> Post(string path, Dictionary<string, string> form) => Site.PostAsync(path, new FormUrlEncodedContent(form));

    // Registers a user through the form, with folders of its own, and returns the name and the UserID that login gives.
    static async Task<(string Name, string Id, string Folder)> Register()
    {
        // Eight hex digits of a new GUID make the name unique, e.g. user3f2a9c1b. The folder is
        // where the site is told to keep this user's local, conversion and big files.
        string name = "user" + Guid.NewGuid().ToString("N")[..8], folder = Path.Combine(Data, "users", name);
        // The FTP, conversion and big folders are created beforehand; the local folder is not
        // created here.
        foreach (var dir in new[] { "ftp/" + name, "users/" + name + "/conversion", "users/" + name + "/big" })
            Directory.CreateDirectory(Path.Combine(Data, dir));
        // Conversion_Path and Big_Merged_Path end in a slash and Local_Dir does not;
        // RegisteredUserIsListedAndViewed looks for the conversion path with that slash.
        var response = await Post("Home/Register", new()
        {
            ["UserName"] = name, ["User_Password"] = "secret", ["First_Name"] = "Ann", ["Email"] = name + "@example.com",
            ["Date_Of_Subscription"] = "2026-12-01", ["FTP_Path"] = "ftp://127.0.0.1:2121/" + name, ["FTP_User"] = "ftpuser",
            ["FTP_Pass"] = "ftp", ["Local_Dir"] = folder + "/local", ["Conversion_Path"] = folder + "/conversion/",
            ["Big_Merged_Path"] = folder + "/big/"
        });
        // A stored registration ends, after redirects, on Home/Users, and that listing must
        // already contain the new name.
        Assert.EndsWith("/Home/Users", response.RequestMessage!.RequestUri!.AbsolutePath);
        Assert.Contains(name, await response.Content.ReadAsStringAsync());
        // A login with the right password answers the UserID as the bare response body, which the
        // other tests put into their URLs.
        return (name, await Site.GetStringAsync($"Users/UserLogin/{name}/secret"), folder);
    }

    /// <summary>
    /// Runs a tool such as ffmpeg or ffprobe, fails the test on a nonzero exit code, and returns
    /// what the tool printed.
    /// </summary>
    static string Run(string program, string arguments)
    {
        var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true })!;
        // Standard output is read to its end before waiting, so that a long output cannot fill the
        // pipe and stall the child process.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    /// <summary>
    /// Each row fetches one page and checks that it holds one piece of markup; the empty path is
    /// the site root.
    /// </summary>
    [Theory]
    [InlineData("", "<h1>GardaTro</h1>")]
    [InlineData("Home/Index", "href=\"/Home/AddUser\"")]
    [InlineData("Home/About", "Your application description page.")]
    [InlineData("Home/Contact", "Your contact page.")]
    [InlineData("Users/Index", "<h2>Users</h2>")]
    public async Task PagesShow(string path, string text)
    {
        Assert.Contains(text, await Site.GetStringAsync(path));
    }

    [Fact]
    public async Task AddUserShowsTheFormThatPostsToRegister()
    {
        string page = await Site.GetStringAsync("Home/AddUser");
        Assert.Contains("action=\"/Home/Register\" method=\"post\"", page);
        // Each of the 18 names in Fields must appear as a name attribute on the page.
        Assert.All(Fields, field => Assert.Contains($"name=\"{field}\"", page));
    }

    [Fact]
    public async Task RegisteredUserIsListedAndViewed()
    {
        var user = await Register();
        // The id must be 36 characters of hex digits and hyphens, which is the text form of a
        // GUID.
        Assert.Matches("^[0-9a-f-]{36}$", user.Id);
        // The user list links to each user's details page by that id.
        Assert.Contains($"href=\"/Home/ViewUser/{user.Id}\"", await Site.GetStringAsync("Home/Users"));
        string details = await Site.GetStringAsync("Home/ViewUser/" + user.Id);
        Assert.Contains(user.Name + "@example.com", details);
        // The details page shows the stored fields, so both the email and the conversion path,
        // with its slash, must come back.
        Assert.Contains(user.Folder + "/conversion/", details);
    }

    [Theory]
    [InlineData("FTP_Path")] // User.FTP_Path.ToString() throws
    [InlineData("UserName")] // MariaDB refuses it, and the SQL Server stand-in hands its error on
    public async Task RegistrationThatCannotBeStoredShowsTheFormAgain(string left)
    {
        // Only UserName and FTP_Path are sent, and the theory drops one of them. Both values end
        // in "kept", so whichever one stays, the form shown again must carry it as an attribute
        // value ending in kept".
        var form = new Dictionary<string, string> { ["UserName"] = "kept", ["FTP_Path"] = "ftp://127.0.0.1:2121/kept" };
        form.Remove(left);
        var response = await Post("Home/Register", form);
        string page = await response.Content.ReadAsStringAsync();
        // No redirect happens here: the final address is still Home/Register, which shows the form
        // again.
        Assert.EndsWith("/Home/Register", response.RequestMessage!.RequestUri!.AbsolutePath);
        Assert.Contains("action=\"/Home/Register\"", page);
        Assert.Contains("kept\"", page);
    }

    [Fact]
    public async Task LoginAnswersFalseForAWrongPasswordAndForADisabledUser()
    {
        var user = await Register();
        // A wrong password gives the literal text false instead of an id.
        Assert.Equal("false", await Site.GetStringAsync($"Users/UserLogin/{user.Name}/wrong"));
        // The response of the disable call is not checked, only its effect on the next login.
        await Site.GetAsync("Users/DisableUser/" + user.Id);
        Assert.Equal("false", await Site.GetStringAsync($"Users/UserLogin/{user.Name}/secret"));
    }

    [Fact]
    public async Task TokenIsStoredAsTheNotificationId()
    {
        var user = await Register();
        // The token travels as the last path segment and must appear as the User_Notification_ID
        // entry on the details page.
        await Site.GetAsync($"Users/UpdateUserToken/{user.Id}/token123");
        Assert.Contains("<dt>User_Notification_ID</dt><dd>token123</dd>", await Site.GetStringAsync("Home/ViewUser/" + user.Id));
    }

    [Fact]
    public async Task DownloadVideosJoinsTheClipsUploadsThemAndListsTheLink()
    {
        var user = await Register();
        // A new user starts with no videos, which comes back as an empty JSON array.
        Assert.Equal("[]", await Site.GetStringAsync("Users/GetVideos/" + user.Id));
        // Two test-pattern clips of 1 and 2 seconds, 160x120 at 10 frames a second, go into the
        // user's FTP folder.
        for (int seconds = 1; seconds <= 2; seconds++)
            Run("ffmpeg", $"-nostdin -loglevel error -y -f lavfi -i testsrc=duration={seconds}:size=160x120:rate=10 {Data}/ftp/{user.Name}/clip{seconds}.avi");

        (await Site.GetAsync("Home/DownloadVideos?UserID=" + user.Id)).EnsureSuccessStatusCode();

        // Exactly one joined video is expected; it counts both clips and has a link under
        // video-bucket/POC named by a 36-character id.
        var videos = JsonDocument.Parse(await Site.GetStringAsync("Users/GetVideos/" + user.Id)).RootElement;
        Assert.Equal(1, videos.GetArrayLength());
        Assert.Equal(2, videos[0].GetProperty("Number_Of_Videos").GetInt32());
        string link = videos[0].GetProperty("Final_Vid_Link").GetString()!;
        Assert.Matches("^https://storage.googleapis.com/video-bucket/POC/[0-9a-f-]{36}_Video.mp4$", link);
        string stored = Path.Combine(Data, "gcs", link["https://storage.googleapis.com/".Length..]);
        // ffprobe prints the duration in seconds. The clips of 1 and 2 seconds must give 3.0,
        // compared after rounding to one decimal place.
        Assert.Equal(3.0, double.Parse(Run("ffprobe", $"-v error -show_entries format=duration -of csv=p=0 {stored}")), 1);
        // No file may remain anywhere under the user's folder, so the local, conversion and big
        // copies must all be gone.
        Assert.Empty(Directory.GetFiles(user.Folder, "*", SearchOption.AllDirectories));
    }

    [Theory]
    [InlineData("320x240", "conversion")] // the clips' sizes differ, so they cannot be joined
    [InlineData(null, "local")] // clip2.avi holds no video, so it cannot be converted
    public async Task DownloadVideosThatFailsSaysSoAndKeepsTheVideos(string? size, string kept)
    {
        var user = await Register();
        string ftp = Path.Combine(Data, "ftp", user.Name);
        // clip1 is always a valid one-second 160x120 clip; only clip2 changes between the cases.
        Run("ffmpeg", $"-nostdin -loglevel error -y -f lavfi -i testsrc=duration=1:size=160x120:rate=10 {ftp}/clip1.avi");
        if (size == null)
            File.WriteAllText(ftp + "/clip2.avi", "no video");
        else
            Run("ffmpeg", $"-nostdin -loglevel error -y -f lavfi -i testsrc=duration=1:size={size}:rate=10 {ftp}/clip2.avi");

        // GetAsync does not throw on an error status, so the failure is read off the status code
        // 500.
        Assert.Equal(500, (int)(await Site.GetAsync("Home/DownloadVideos?UserID=" + user.Id)).StatusCode);
        Assert.Equal("[]", await Site.GetStringAsync("Users/GetVideos/" + user.Id));
        // The failed run lists nothing and must leave both files in the folder named by the case.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(user.Folder, kept)).Length);
    }

    [Theory]
    [InlineData("DeleteLocalBigMPVideos", "big.mp4")]
    [InlineData("DeleteLocalMPVideos", "")]
    public async Task DownloadVideosHelpersAreNoActions(string action, string file)
    {
        // The folder is named after the action and kept apart from any user's folder, and it holds
        // one file.
        string folder = Path.Combine(Data, "users", action);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "big.mp4"), "x");
        // The cases pass the file's own path and the bare folder path (an empty name combines to
        // the folder). Both must answer 404 and leave the file in place.
        Assert.Equal(404, (int)(await Site.GetAsync($"Home/{action}?LocalStorage={Path.Combine(folder, file)}")).StatusCode);
        Assert.True(File.Exists(Path.Combine(folder, "big.mp4")));
    }

    [Fact]
    public async Task DownloadVideosUploadsNothingForAnEmptyFolder()
    {
        var user = await Register();
        (await Site.GetAsync("Home/DownloadVideos?UserID=" + user.Id)).EnsureSuccessStatusCode();
        // With an empty FTP folder the call still succeeds but adds no video.
        Assert.Equal("[]", await Site.GetStringAsync("Users/GetVideos/" + user.Id));
    }

    [Fact]
    public async Task DownloadVideosForAnUnknownUserShowsTheErrorPage()
    {
        // An id that matches no user gives status 500 together with the site's error page.
        var response = await Site.GetAsync("Home/DownloadVideos?UserID=nobody");
        Assert.Equal(500, (int)response.StatusCode);
        Assert.Contains("<h2>Error</h2>", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task DeletFilesFromFTPEmptiesTheBaseFolder()
    {
        // Files are made both at the top of the ftp folder and inside a nested folder, so emptying
        // must reach into subfolders.
        string root = Path.Combine(Data, "ftp");
        Directory.CreateDirectory(Path.Combine(root, "a", "b"));
        File.WriteAllText(Path.Combine(root, "a", "clip.avi"), "x");
        File.WriteAllText(Path.Combine(root, "top.avi"), "x");
        (await Site.GetAsync("Home/DeletFilesFromFTP")).EnsureSuccessStatusCode();
        // The ftp folder itself must remain, while every file and subfolder in it is gone.
        Assert.True(Directory.Exists(root));
        Assert.Empty(Directory.EnumerateFileSystemEntries(root));
    }
}
