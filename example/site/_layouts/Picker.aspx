<%@ Page Language="C#" Inherits="Jaldevex.Example.PickerPage" %>
