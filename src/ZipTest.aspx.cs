/*
 * Takes two uploaded files, packs them into one in-memory zip archive and stores that archive as a
 * row in tFiles; a second button reads a row back and sends it to the browser as a download.
 * btnUpload_Click builds the archive and a FileEntity, then InsertData writes it, while
 * btnDown_Click gets a FileEntity from GetData and streams its bytes. GetConnection supplies a new
 * connection for each call, and each data method opens, closes and disposes its own connection.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.IO;
using ICSharpCode.SharpZipLib;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Checksum;

namespace WebApplication2
{
	/// <summary>
	/// ZipTest 的摘要说明。
	/// </summary>
	public class ZipTest : System.Web.UI.Page
	{
		protected System.Web.UI.HtmlControls.HtmlInputFile tbxUpload1;
		protected System.Web.UI.HtmlControls.HtmlInputFile tbxUpload2;
		protected System.Web.UI.WebControls.LinkButton btnUpload;
		protected System.Web.UI.WebControls.LinkButton btnDown;
	
		/// <summary>
		/// Fixed prefix for the per-day directory and archive name, so every upload on one day
		/// shares the same name.
		/// </summary>
		private string strCurrentUser="demo";
		private void Page_Load(object sender, System.EventArgs e)
		{
			// 在此处放置用户代码以初始化页面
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
			this.btnUpload.Click += new System.EventHandler(this.btnUpload_Click);
			this.btnDown.Click += new System.EventHandler(this.btnDown_Click);
			this.Load += new System.EventHandler(this.Page_Load);
		}
	
		/// <summary>
		/// Returns an unopened connection; the caller must open it and dispose it.
		/// </summary>
		private System.Data.IDbConnection GetConnection()
		{
			// The connection string is set in Web.config, appSettings key ConnectionString.
			return new SqlConnection( System.Configuration.ConfigurationSettings.AppSettings["ConnectionString"] );
		}
	
		private void InsertData(FileEntity oFile)
		{
			//connection object
			System.Data.IDbConnection oConn=GetConnection();
			System.Data.IDbCommand oCmd=oConn.CreateCommand();
	
			//insert sql
			string strSQLCmd="insert into tFiles(gFile,cFileName,cFileExtName) values(@gFile,@cFileName,@cFileExtName)";
			oCmd.CommandText=strSQLCmd;
			// Values go in as named parameters that match the placeholders in strSQLCmd.
			System.Data.SqlClient.SqlParameter[] Params=new System.Data.SqlClient.SqlParameter[]
			{
				new SqlParameter("@gFile",oFile.gFile),
				new SqlParameter("@cFileName",oFile.strFileName),
				new SqlParameter("@cFileExtName",oFile.strFileExtName)
			};
			foreach(SqlParameter param in Params)
				oCmd.Parameters.Add(param);
			try
			{
				oConn.Open();
				oCmd.ExecuteNonQuery();
			}
			catch(Exception e)
			{
				throw e;
			}
			finally
			{
				// Runs whether the insert succeeded or threw, disposing the command before closing
				// the connection.
				oCmd.Dispose();
				oConn.Close();
				oConn.Dispose();
			}
		}
	
		/// <summary>
		/// Returns null when no row has the given iID, so callers must check before using the
		/// result.
		/// </summary>
		private FileEntity GetData(int iPrimaryID)
		{
	
			//connection object
			System.Data.IDbConnection oConn=GetConnection();
			//select sql
			string strSql="select gFile,cFileName,cFileExtName from tFiles where iID=@iID";
			// The cast requires GetConnection to keep returning a SqlConnection.
			System.Data.IDbDataAdapter oDA=new System.Data.SqlClient.SqlDataAdapter(strSql,(System.Data.SqlClient.SqlConnection)oConn);
			oDA.SelectCommand.Parameters.Add(new SqlParameter("@iID",iPrimaryID));
			DataSet oDs=new DataSet();
			FileEntity oFile=null;
			try
			{
				oConn.Open();
				oDA.Fill(oDs);
				// Only the first matching row is read.
				if(oDs.Tables[0].Rows.Count>0)
				{
					oFile=new FileEntity();
					// A DBNull in gFile would make this cast throw.
					oFile.gFile=(byte[])oDs.Tables[0].Rows[0]["gFile"];
					oFile.strFileExtName=oDs.Tables[0].Rows[0]["cFileExtName"].ToString();
					oFile.strFileName=oDs.Tables[0].Rows[0]["cFileName"].ToString();
				}
			}
			catch(Exception e)
			{
				throw e;
			}
			finally
			{
				oConn.Close();
				oConn.Dispose();
			}			 
			return oFile;
		}
	
		private void btnUpload_Click(object sender, System.EventArgs e)
		{
			string[] strFileName=new string[2];
			//get file
			strFileName[0]=tbxUpload1.PostedFile.FileName;
			strFileName[1]=tbxUpload2.PostedFile.FileName;
			//create dir;
			string strCurrentDir=strCurrentUser+DateTime.Now.ToString("yyyy-MM-dd");
			string strDir=Server.MapPath("/")+strCurrentDir;
			if( !System.IO.Directory.Exists(strDir) )
				System.IO.Directory.CreateDirectory(strDir);
			//comp
			string[] strFileSrcName=new string[strFileName.Length];
			// The archive name is the directory path plus ".zip"; only its file-name part is kept
			// later.
			string strDesZipName= strDir+".zip";
			MemoryStream ms=new System.IO.MemoryStream();
			ZipOutputStream oZipStream=new ZipOutputStream(ms);
			try
			{
				// Index 0 reads tbxUpload1 and index 1 reads tbxUpload2, matching the order of
				// strFileName.
				for( int i=0;i<=strFileName.Length-1;i++ )
				{
					//read sorc
					Stream fs=(i==0?tbxUpload1.PostedFile:tbxUpload2.PostedFile).InputStream;
					byte[] abyteContent;
					// The whole upload is buffered, because the CRC must be computed over the full
					// content before the entry is written.
					abyteContent=new byte[fs.Length];
					fs.Read(abyteContent,0,abyteContent.Length);
					//make srcName
					string strSrcFileName=System.IO.Path.GetFileName(strFileName[i]);
					strFileSrcName[i] = strDir+"/"+strSrcFileName;
					//make ZipEtry
					ZipEntry entry=new ZipEntry(strSrcFileName);
					entry.DateTime = DateTime.Now;
					// Size and CRC are set before PutNextEntry so the entry header carries them.
					entry.Size=fs.Length;
					Crc32 crc32=new Crc32();
					crc32.Reset();
					crc32.Update(abyteContent);
					entry.Crc=crc32.Value;	
					//write entry
					oZipStream.PutNextEntry(entry);
					//write content
					oZipStream.Write(abyteContent,0,(int)entry.Size);
                    
					//close sorc
					fs.Close();
				}
			}
			catch(Exception exc)
			{
				throw exc;
			}
			finally
			{
				// Finish writes the zip central directory, so ms.ToArray must come after this
				// block to get a complete archive.
				oZipStream.Finish();
				oZipStream.Close();
			}		
			FileEntity oFile=new FileEntity();
			// For a path ending in "demo" plus the date and ".zip", this gives that base name, and
			// GetExtension gives ".zip".
			oFile.strFileName=System.IO.Path.GetFileNameWithoutExtension(strDesZipName);
			oFile.strFileExtName=System.IO.Path.GetExtension(strDesZipName);
			oFile.gFile=ms.ToArray();
			InsertData(oFile);
			Response.Write("Success");
		}

		private void btnDown_Click(object sender, System.EventArgs e)
		{
			// Always fetches the row whose iID is 1.
			FileEntity oFile=GetData(1);
			if(oFile==null)
			{
				Response.Write("No file");
				return;
			}
			// Trim removes any whitespace stored around the extension before it is joined to the
			// name.
			string strFileName=oFile.strFileName+oFile.strFileExtName.Trim();
			Response.Clear();
			Response.ContentType = "application/octet-stream";
			// The file name is URL-encoded with the system default encoding so that non-ASCII
			// characters can travel in the header.
			Response.AddHeader("Content-Disposition","attachment; filename= "+HttpUtility.UrlEncode(strFileName,System.Text.Encoding.Default));
			Response.BinaryWrite(oFile.gFile);
			Response.Flush();
			// End stops page processing, so no page markup is appended after the binary content.
			Response.End();
		}
	}
	/// <summary>
	/// Plain holder for the content, base name and extension of one stored file.
	/// </summary>
	public class FileEntity
	{
		private byte[] _gFile;
		
		public byte[] gFile
		{
			get{ return _gFile;}
			set{ _gFile=value;}
		}
		private string _strFileName;
		
		public string strFileName
		{
			get{ return _strFileName;}
			set{ _strFileName=value;}
		}

		private string _strFileExtName;
		
		public string strFileExtName
		{
			get{ return _strFileExtName;}
			set{ _strFileExtName=value;}
		}
	}
}
