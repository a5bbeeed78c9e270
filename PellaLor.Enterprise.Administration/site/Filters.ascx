<%@ Control Language="C#" AutoEventWireup="false" Inherits="PellaLor.Enterprise.Administration.Web.Filters" %>
<h1>Filters</h1>
<table class="list">
<asp:Repeater id="repFilters" runat="server"><ItemTemplate>
<tr><td><b><%# DataBinder.Eval(Container.DataItem, "ModuleFullName") %></b> (<%# DataBinder.Eval(Container.DataItem, "ModuleShortName") %>)<br /><%# DataBinder.Eval(Container.DataItem, "ModuleDescription") %></td>
<td><asp:Button runat="server" Text="Configure" CommandArgument='<%# DataBinder.Eval(Container.DataItem, "ModuleGUID") %>' OnClick="ConfigureFilter" /></td></tr>
</ItemTemplate></asp:Repeater>
</table>
<asp:Panel id="pnlEdit" runat="server" Visible="false" CssClass="edit" />
