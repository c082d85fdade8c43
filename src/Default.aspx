<%@ Page language="c#" Inherits="WebApplication2._Default" AutoEventWireup="false" %>
<html>
	<body>
		<form runat="server">
			<asp:Repeater id="rpt" runat="server">
				<ItemTemplate>
					<div id="dDiv" runat="server"><%# DataBinder.Eval(Container.DataItem, "Column0") %> <%# DataBinder.Eval(Container.DataItem, "Column1") %> <%# DataBinder.Eval(Container.DataItem, "Column2") %> <%# DataBinder.Eval(Container.DataItem, "Column3") %></div>
				</ItemTemplate>
			</asp:Repeater>
			<asp:HyperLink id="hlkFirst" runat="server">First</asp:HyperLink>
			<asp:HyperLink id="hlkPre" runat="server">Previous</asp:HyperLink>
			<asp:HyperLink id="hlkNext" runat="server">Next</asp:HyperLink>
			<asp:HyperLink id="hlkLast" runat="server">Last</asp:HyperLink>
			<asp:DropDownList id="cboPage" runat="server" AutoPostBack="True"></asp:DropDownList>
		</form>
	</body>
</html>
