<%@ Page Language="C#" AutoEventWireup="true" Inherits="PbPage" %>
<!DOCTYPE html>
<html>
<head>
    <meta charset="utf-8" />
    <title>报表打印</title>
</head>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
