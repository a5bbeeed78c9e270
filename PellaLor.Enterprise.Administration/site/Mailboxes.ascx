<%@ Control Language="C#" AutoEventWireup="false" Inherits="PellaLor.Enterprise.Administration.Web.Mailboxes" %>
<h1>Mailboxes</h1>
<p><asp:Label id="lblActiveMailboxCount" runat="server" /> mailboxes are filtered;
<asp:Label id="lblActiveProductKeys" runat="server" /> active product keys cover
<asp:Label id="lblMailboxCount" runat="server" /> mailboxes.</p>
<asp:Panel id="pnlLicError" runat="server" CssClass="error">
<p>Your product keys do not cover all filtered mailboxes: <asp:Label id="lblMissing" runat="server" /> mailboxes are missing.
Add a product key on the <a href="ProductKeys.aspx">Product Keys</a> page.</p>
</asp:Panel>
<asp:DataGrid id="dgUsers" runat="server" AutoGenerateColumns="false" AllowPaging="true" PageSize="20" CssClass="list">
<PagerStyle Mode="NumericPages" />
<Columns>
<asp:TemplateColumn HeaderText="Filter"><ItemTemplate><input type="checkbox" name="chkFilter" value="<%# ((System.Data.DataRow)Container.DataItem)["Username"] %>"<%# Convert.ToBoolean(((System.Data.DataRow)Container.DataItem)["FilterEnabled"]) ? " checked" : "" %> /></ItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn HeaderText="Toolbar"><ItemTemplate><input type="checkbox" name="chkToolbar" value="<%# ((System.Data.DataRow)Container.DataItem)["Username"] %>"<%# Convert.ToBoolean(((System.Data.DataRow)Container.DataItem)["ToolbarEnabled"]) ? " checked" : "" %> /></ItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn HeaderText="User"><ItemTemplate><%# ((System.Data.DataRow)Container.DataItem)["Username"] %></ItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn HeaderText="Name"><ItemTemplate><%# ((System.Data.DataRow)Container.DataItem)["Fullname"] %></ItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn HeaderText="Mailbox"><ItemTemplate><%# ((System.Data.DataRow)Container.DataItem)["MailboxUsername"] %>@<%# ((System.Data.DataRow)Container.DataItem)["MailboxDomainName"] %></ItemTemplate></asp:TemplateColumn>
</Columns>
</asp:DataGrid>
<p><a href="printuserlist.aspx">Printable list</a> <asp:Button id="btnUpdate" runat="server" Text="Save changes" /></p>
