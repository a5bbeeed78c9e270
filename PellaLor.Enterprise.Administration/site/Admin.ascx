<%@ Control Language="C#" AutoEventWireup="false" Inherits="PellaLor.Enterprise.Administration.Web.Admin" %>
<h1>Administrator password</h1>
<asp:Panel id="preC" runat="server">
<table>
<tr><td>Current password</td><td><asp:TextBox id="cPW" runat="server" TextMode="Password" /><asp:RequiredFieldValidator id="Requiredfieldvalidator2" runat="server" ControlToValidate="cPW" Display="Dynamic" ErrorMessage="Enter the current password" /></td></tr>
<tr><td>New password</td><td><asp:TextBox id="nPW" runat="server" TextMode="Password" /><asp:RequiredFieldValidator id="Requiredfieldvalidator1" runat="server" ControlToValidate="nPW" Display="Dynamic" ErrorMessage="Enter a new password" /></td></tr>
<tr><td>Repeat new password</td><td><asp:TextBox id="nPWR" runat="server" TextMode="Password" /><asp:RequiredFieldValidator id="Requiredfieldvalidator3" runat="server" ControlToValidate="nPWR" Display="Dynamic" ErrorMessage="Repeat the new password" /><asp:CompareValidator id="CompareValidator1" runat="server" ControlToValidate="nPWR" ControlToCompare="nPW" Display="Dynamic" ErrorMessage="The passwords differ" /></td></tr>
</table>
<asp:Button id="btnChange" runat="server" Text="Change password" />
</asp:Panel>
<asp:Panel id="postC" runat="server">
<p><asp:Literal id="litMessage" runat="server" /></p>
<p><a href="logon.aspx">Log on</a></p>
</asp:Panel>
