/*
 * Shows generated rows in a Repeater ten at a time, with first, previous, next and last links and
 * a page drop-down that all navigate through the PageNum query string. Page_Load binds only on a
 * non-postback request, and the drop-down handler redirects to a fresh GET, so binding always
 * works from the query string.
 */
using System;
using System.Data;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace WebApplication2
{
	/// <summary>
	/// _Default 的摘要说明。
	/// </summary>
	public class _Default : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.Repeater rpt;
		/// <summary>
		/// Toggled for each item that has a dDiv; it starts false, so the first such item is left
		/// unshaded.
		/// </summary>
		private bool bAlternatingStyle=false;
	
		protected System.Web.UI.WebControls.HyperLink hlkFirst;
		protected System.Web.UI.WebControls.HyperLink hlkPre;
		protected System.Web.UI.WebControls.HyperLink hlkNext;
		protected System.Web.UI.WebControls.HyperLink hlkLast;
		protected System.Web.UI.WebControls.DropDownList cboPage;
		private void Page_Load(object sender, System.EventArgs e)
		{
			if (!Page.IsPostBack)
                BindData();
		}

		private void BindData()
		{
			//生成一个DataTable模拟数据源
			DataTable dtbl=new DataTable();
			int iColumnCount=3;
			// The <= bound gives four columns, Column0 through Column3.
			for(int i=0;i<=iColumnCount;i++)
				dtbl.Columns.Add("Column"+i);
			// Rows 0 to 50 give 51 rows, so with a page size of 10 PageCount is 6.
			for(int i=0;i<=50;i++)
			{
				DataRow dr=dtbl.NewRow();
				for(int j=0;j<=iColumnCount;j++)
					dr[j]="RowData"+i;
				dtbl.Rows.Add(dr);
			}

			//使用PagedDataSource实现分页功能，每页10条记录
			PagedDataSource objPds = new PagedDataSource();
			objPds.AllowPaging = true;
			objPds.DataSource = dtbl.DefaultView;
			objPds.PageSize = 10; 
						
			int iTotalPageCount=objPds.PageCount;

			//第一次访问时，初始化下拉列表
			if(!Page.IsPostBack)
			{
				for(int i=1;i<=iTotalPageCount;i++)
					cboPage.Items.Add(i.ToString());
			}
		
			//用Request.QueryString获取当前页数
			int iPageNum=1;
			// A missing PageNum means page 1, and a non-numeric value makes Convert throw.
			if(Request["PageNum"]!=null)
				iPageNum=Convert.ToInt16(Request["PageNum"]);
			// For example, PageNum=6 gives index 5, which shows only row 50.
			objPds.CurrentPageIndex = iPageNum-1; 
		
			//定位选中的页数
			cboPage.SelectedValue=iPageNum.ToString();

			//设定HyperLinkControl
			if(!objPds.IsFirstPage)
				hlkPre.NavigateUrl=Request.CurrentExecutionFilePath+"?PageNum="+(iPageNum-1);
			if(!objPds.IsLastPage)
				hlkNext.NavigateUrl=Request.CurrentExecutionFilePath+"?PageNum="+(iPageNum+1);
			hlkFirst.NavigateUrl=Request.CurrentExecutionFilePath+"?PageNum=1";
			hlkLast.NavigateUrl=Request.CurrentExecutionFilePath+"?PageNum="+objPds.PageCount;

			//将分页结果ＤＡＴＡＢＩＮＤ到repeater中
			rpt.DataSource=objPds;
			rpt.DataBind();
		}

		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: 该调用是 ASP.NET Web 窗体设计器所必需的。
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// 设计器支持所需的方法 - 不要使用代码编辑器修改
		/// 此方法的内容。
		/// </summary>
		private void InitializeComponent()
		{    
			this.rpt.ItemDataBound += new RepeaterItemEventHandler(this.rpt_ItemDataBound);
			this.cboPage.SelectedIndexChanged += new EventHandler(this.cboPage_SelectedIndexChanged);
			this.Load += new System.EventHandler(this.Page_Load);
		}

		private void rpt_ItemDataBound(object sender, RepeaterItemEventArgs e)
		{
            // Items without a dDiv, such as a header or footer, are skipped and do not flip the
            // flag.
            HtmlContainerControl obj=e.Item.FindControl("dDiv") as HtmlContainerControl ;
            if(obj != null) 
            {
                if(bAlternatingStyle)
                {
                    obj.Style.Add("BACKGROUND-COLOR","#FFFFC0");
                    bAlternatingStyle=false;
                }
                else
                {
                    bAlternatingStyle=true;
                }
            }

		}

		private void cboPage_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// Redirecting turns the selection into a GET with PageNum, which Page_Load then binds.
			Response.Redirect(Request.CurrentExecutionFilePath+"?PageNum="+cboPage.SelectedValue);
		}
	}
}
