<%@ Control Language="C#" %>
<h1>Not logged on</h1>
<p>Another administrator is logged on. Only one administrator can work on PellaLor at a time;
try again in a few minutes.</p>
<p><a href="logon.aspx">Log on</a></p>
