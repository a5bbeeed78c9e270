<%@ Control Language="C#" AutoEventWireup="false" Inherits="PellaLor.Enterprise.Administration.Web.Overview" %>
<h1>Overview</h1>
<h2>Installation</h2>
<table>
<tr><td>Company</td><td><asp:Label id="lblCompany" runat="server" /></td></tr>
<tr><td>Contact</td><td><asp:Label id="lblContact" runat="server" /></td></tr>
<tr><td>E-mail</td><td><asp:Label id="lblEmail" runat="server" /></td></tr>
<tr><td>Customer ID</td><td><asp:Label id="lblCustomerID" runat="server" /></td></tr>
<tr><td>Installation ID</td><td><asp:Label id="lblInstallationID" runat="server" /></td></tr>
<tr><td>Windows</td><td><asp:Label id="lblWindows" runat="server" /> <asp:Label id="lblWindowsVer" runat="server" /></td></tr>
<tr><td>Mail server</td><td><asp:Label id="lblMailserver" runat="server" /> <asp:Label id="lblMailserverVersion" runat="server" /></td></tr>
</table>
<h2>Modules</h2>
<table>
<tr><td>PellaLor Engine</td><td></td><td><asp:Label id="lblEngineVersion" runat="server" /></td></tr>
<tr><td><asp:Label id="lblMp" runat="server" /></td><td><asp:Label id="lblMpDesc" runat="server" /></td><td><asp:Label id="lblMpVer" runat="server" /></td></tr>
<tr><td><asp:Label id="lblUd" runat="server" /></td><td><asp:Label id="lblUdDesc" runat="server" /></td><td><asp:Label id="lblUdVer" runat="server" /></td></tr>
<asp:Repeater id="repFilters" runat="server"><ItemTemplate>
<tr><td><%# DataBinder.Eval(Container.DataItem, "ModuleName") %></td><td><%# DataBinder.Eval(Container.DataItem, "ModuleDescription") %></td><td><%# DataBinder.Eval(Container.DataItem, "ModuleVersion") %></td></tr>
</ItemTemplate></asp:Repeater>
</table>
