/*
 * Maps request paths to Home and Users controller actions, carrying ids, credentials and tokens as
 * path segments. Routes are tried in registration order, and the first match wins.
 */
using System.Web.Mvc;
using System.Web.Routing;

namespace GardaTro
{
    public class RouteConfig
    {
        public static void RegisterRoutes(RouteCollection routes)
        {
            // Requests for .axd handler resources bypass MVC routing.
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");

            // Matches any path of up to two segments, so Home/ViewUser without an id is served
            // here. Three- and four-segment paths fall through to the routes below.
            routes.MapRoute(
               name: "Default",
               url: "{controller}/{action}",
               defaults: new { controller = "Home", action = "Index" }
           );

            routes.MapRoute(
               name: "ViewUsers",
               url: "Home/ViewUser/{UserID}",
               defaults: new { controller = "Home", action = "ViewUser", UserID = UrlParameter.Optional }
           );

            // For example, Users/UserLogin/a/b binds Username to a and Password to b.
            routes.MapRoute(
            name: "UsersLogin",
            url: "Users/UserLogin/{Username}/{Password}",
            defaults: new { controller = "Users", action = "UserLogin", Username = UrlParameter.Optional, Password = UrlParameter.Optional }
            );

            routes.MapRoute(
            name: "DisableUser",
            url: "Users/DisableUser/{UserID}",
            defaults: new { controller = "Users", action = "DisableUser", UserID = UrlParameter.Optional }
            );

            routes.MapRoute(
            name: "GetVideos",
            url: "Users/GetVideos/{UserID}",
            defaults: new { controller = "Users", action = "GetVideos", UserID = UrlParameter.Optional }
            );

            routes.MapRoute(
            name: "SetUserToken",
            url: "Users/UpdateUserToken/{UserID}/{UserToken}",
            defaults: new { controller = "Users", action = "UpdateUserToken", UserID = UrlParameter.Optional, UserToken = UrlParameter.Optional }
            );

        }
    }
}
