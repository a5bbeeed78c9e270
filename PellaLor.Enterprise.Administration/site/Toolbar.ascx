<%@ Control Language="C#" AutoEventWireup="false" Inherits="PellaLor.Enterprise.Administration.Web.Toolbar" %>
<h1>Toolbar</h1>
<p>Current link: <asp:Label id="lblToolbarURI" runat="server" /><br />
<asp:Image id="imgToolbarImage" runat="server" AlternateText="Toolbar image" /></p>
<p>Link: <asp:TextBox id="txtToolbarURI" runat="server" Columns="60" /><br />
Image (shown 80 x 20): <input type="file" id="fileToolbarImage" runat="server" /><br />
<asp:Button id="btnUpdate" runat="server" Text="Save changes" /></p>
