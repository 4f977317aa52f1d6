<%@ Page Language="C#" %>
<%-- Stand-in for the ERP's own sign-in, which is not part of this project: it signs in the users listed in web.config. --%>
<script runat="server">
    string message = "";

    void Page_Load(object sender, EventArgs e)
    {
        if (Request.HttpMethod != "POST") return;
        if (FormsAuthentication.Authenticate(Request.Form["user"], Request.Form["password"]))
            FormsAuthentication.RedirectFromLoginPage(Request.Form["user"], false);
        else
            message = "用户名或密码错误";
    }
</script>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>登录</title></head>
<body>
    <form method="post">
        <input name="user" placeholder="用户" />
        <input name="password" type="password" placeholder="密码" />
        <button type="submit">登录</button>
        <%= message %>
    </form>
</body>
</html>
