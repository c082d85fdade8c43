<%@ Page language="c#" Inherits="WebApplication2.ZipTest" AutoEventWireup="false" %>
<html>
	<body>
		<form runat="server" enctype="multipart/form-data">
			<input type="file" id="tbxUpload1" runat="server">
			<input type="file" id="tbxUpload2" runat="server">
			<asp:LinkButton id="btnUpload" runat="server">Upload</asp:LinkButton>
			<asp:LinkButton id="btnDown" runat="server">Download</asp:LinkButton>
		</form>
	</body>
</html>
