<%@ Application Inherits="Galnelor.ValneLix.Global" %>
