<%@ Application Inherits="GardaTro.MvcApplication" Language="C#" %>
