<%@ Application Inherits="WebApplication2.Global" %>
