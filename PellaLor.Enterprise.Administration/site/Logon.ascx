<%@ Control Language="C#" AutoEventWireup="false" Inherits="PellaLor.Enterprise.Administration.Web.Logon" %>
<h1>Log on</h1>
<p>Enter the administrator password.</p>
<p>Password: <asp:TextBox id="TextBox1" runat="server" TextMode="Password" />
<asp:Button id="btnSubmit" runat="server" Text="Log on" /></p>
