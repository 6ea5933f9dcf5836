<%@ Application Language="C#" Inherits="Jaldevex.Example.Global" %>
