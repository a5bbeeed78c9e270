<%@ Control Language="C#" AutoEventWireup="false" Inherits="PellaLor.Enterprise.Administration.Web.Statistics" %>
<h1>Statistics</h1>
<table>
<tr><td>Messages processed</td><td><asp:Label id="lblGlobalProcessed" runat="server" /></td></tr>
<tr><td>Messages blocked</td><td><asp:Label id="lblGlobalBlocked" runat="server" /></td></tr>
<tr><td>Estimated time saved</td><td><asp:Label id="lblEts" runat="server" /></td></tr>
</table>
<asp:Repeater id="rep_filters" runat="server"><ItemTemplate>
<h2><%# DataBinder.Eval(Container.DataItem, "ModuleFullName") %></h2>
<%# BuildFilterStats(DataBinder.Eval(Container.DataItem, "ModuleGUID")) %>
</ItemTemplate></asp:Repeater>
