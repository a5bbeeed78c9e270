<%@ Control Language="C#" AutoEventWireup="false" Inherits="PellaLor.Enterprise.Administration.Web.ProductKeys" %>
<h1>Product keys</h1>
<p><asp:Label id="lblActiveKeys" runat="server" /> active keys cover <asp:Label id="lblForMailboxes" runat="server" /> mailboxes;
<asp:Label id="lblActiveMailboxes" runat="server" /> mailboxes are filtered.</p>
<asp:Panel id="licError" runat="server" CssClass="error">
<p><asp:Label id="lblMissing" runat="server" /> filtered mailboxes are not covered by a product key.
Add a key for at least <asp:Label id="lblMissing2" runat="server" /> mailboxes.</p>
</asp:Panel>
<table class="list">
<tr><th>Product key</th><th>Name</th><th>Start</th><th>End</th><th>Mailboxes</th></tr>
<asp:Repeater id="repProductKeys" runat="server"><ItemTemplate>
<tr><td><%# ((System.Data.DataRow)Container.DataItem)["ProductKey"] %></td><td><%# ((System.Data.DataRow)Container.DataItem)["Name"] %></td><td><%# ((System.Data.DataRow)Container.DataItem)["Start"] %></td><td><%# ((System.Data.DataRow)Container.DataItem)["End"] %></td><td><%# ((System.Data.DataRow)Container.DataItem)["Clients"] %></td></tr>
</ItemTemplate></asp:Repeater>
</table>
<h2>Add a product key</h2>
<p><asp:TextBox id="npk1" runat="server" MaxLength="5" Columns="5" />-<asp:TextBox id="npk2" runat="server" MaxLength="5" Columns="5" />-<asp:TextBox id="npk3" runat="server" MaxLength="5" Columns="5" />-<asp:TextBox id="npk4" runat="server" MaxLength="5" Columns="5" />-<asp:TextBox id="npk5" runat="server" MaxLength="5" Columns="5" />
<asp:Button id="btnAddNpk" runat="server" Text="Add" /><br />
<asp:CustomValidator id="cvNpk1" runat="server" ControlToValidate="npk1" Display="Dynamic" ErrorMessage="Block 1 is not valid. " />
<asp:CustomValidator id="cvNpk2" runat="server" ControlToValidate="npk2" Display="Dynamic" ErrorMessage="Block 2 is not valid. " />
<asp:CustomValidator id="cvNpk3" runat="server" ControlToValidate="npk3" Display="Dynamic" ErrorMessage="Block 3 is not valid. " />
<asp:CustomValidator id="cvNpk4" runat="server" ControlToValidate="npk4" Display="Dynamic" ErrorMessage="Block 4 is not valid. " />
<asp:CustomValidator id="cvNpk5" runat="server" ControlToValidate="npk5" Display="Dynamic" ErrorMessage="Block 5 is not valid. " />
<asp:CustomValidator id="cv" runat="server" Display="Dynamic" /></p>
