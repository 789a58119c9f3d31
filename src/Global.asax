<%@ Application Inherits="Push.MvcApplication" %>
