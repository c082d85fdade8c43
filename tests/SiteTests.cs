// Talks HTTP to the site that run.sh starts at http://127.0.0.1:8080/.
using System.IO.Compression;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

public class SiteTests
{
	static readonly HttpClient client = new(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri("http://127.0.0.1:8080/") };

	[Fact]
	public async Task PagingShowsTenRowsAPageWithLinksToTheNeighbours()
	{
		string first = await client.GetStringAsync("");
		Assert.Equal(Enumerable.Range(0, 10), Rows(first));
		Assert.Matches("dDiv_0\">RowData0 RowData0 RowData0 RowData0</div>\\s*<div id=\"\\w+\" style=\"BACKGROUND-COLOR:#FFFFC0;\">RowData1 ", first);
		// On page 1 the Previous anchor has no href, so it renders but cannot be followed.
		Assert.Contains("<a id=\"hlkPre\">", first);
		Assert.Contains("href=\"/Default.aspx?PageNum=1\">First", first);
		Assert.Contains("href=\"/Default.aspx?PageNum=2\">Next", first);
		// A last page of 6, holding only row 50, implies 51 rows (RowData0 to RowData50): ten per
		// page over five pages plus one.
		Assert.Contains("href=\"/Default.aspx?PageNum=6\">Last", first);
		Assert.Contains("selected=\"selected\" value=\"1\"", first);

		string third = await client.GetStringAsync("Default.aspx?PageNum=3");
		Assert.Equal(Enumerable.Range(20, 10), Rows(third));
		Assert.Contains("href=\"/Default.aspx?PageNum=2\">Previous", third);
		Assert.Contains("href=\"/Default.aspx?PageNum=4\">Next", third);
		Assert.Contains("selected=\"selected\" value=\"3\"", third);

		string last = await client.GetStringAsync("Default.aspx?PageNum=6");
		Assert.Equal(new[] { 50 }, Rows(last));
		Assert.Contains("<a id=\"hlkNext\">", last);
	}

	[Fact]
	public async Task ChoosingAPageInTheListGoesToThatPage()
	{
		// HiddenFields drops __EVENTTARGET, so the value added next is the only one sent and is
		// not duplicated.
		var fields = await HiddenFields("Default.aspx");
		fields.Add(new("__EVENTTARGET", "cboPage"));
		fields.Add(new("cboPage", "5"));
		var response = await client.PostAsync("Default.aspx", new FormUrlEncodedContent(fields));
		Assert.Equal(HttpStatusCode.Found, response.StatusCode);
		// The raw Location header is compared, so the site must redirect with a root-relative path
		// rather than an absolute URL.
		Assert.Equal("/Default.aspx?PageNum=5", response.Headers.Location.OriginalString);
	}

	[Fact]
	public async Task UploadedFilesComeBackAsOneZip()
	{
		// Before any upload the table is empty and Download must not fail.
		Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("ZipTest.aspx", await Form("btnDown"))).StatusCode);

		// 300000 bytes is far more than one TDS packet holds, so both storing and reading the file
		// span many packets. The fixed seed makes the content the same on every run.
		byte[] text = "hello"u8.ToArray(), binary = new byte[300000];
		new Random(1).NextBytes(binary);
		var upload = await Form("btnUpload");
		upload.Add(new ByteArrayContent(text), "tbxUpload1", "a.txt");
		upload.Add(new ByteArrayContent(binary), "tbxUpload2", "b.bin");
		Assert.StartsWith("Success", await (await client.PostAsync("ZipTest.aspx", upload)).Content.ReadAsStringAsync());

		var response = await client.PostAsync("ZipTest.aspx", await Form("btnDown"));
		Assert.Equal($"demo{DateTime.Now:yyyy-MM-dd}.zip", response.Content.Headers.ContentDisposition.FileName);
		using var zip = new ZipArchive(await response.Content.ReadAsStreamAsync());
		// Entries must come back in upload order, named by the client file names rather than the
		// form field names.
		Assert.Equal(new[] { "a.txt", "b.bin" }, zip.Entries.Select(e => e.FullName));
		Assert.Equal(text, Read(zip.Entries[0]));
		Assert.Equal(binary, Read(zip.Entries[1]));
	}

	/// <summary>
	/// Takes the number after RowData in each dDiv_ element, in page order; for example,
	/// dDiv_3"&gt;RowData23 yields 23.
	/// </summary>
	static IEnumerable<int> Rows(string page) =>
		Regex.Matches(page, "dDiv_\\d+\"[^>]*>RowData(\\d+)").Select(m => int.Parse(m.Groups[1].Value));

	/// <summary>
	/// Relies on the rendered attribute order being type, name, id, value; a hidden input written
	/// in any other order is skipped.
	/// </summary>
	static async Task<List<KeyValuePair<string, string>>> HiddenFields(string page) =>
		Regex.Matches(await client.GetStringAsync(page), "type=\"hidden\" name=\"(\\w+)\" id=\"\\w+\" value=\"([^\"]*)\"")
			.Select(m => KeyValuePair.Create(m.Groups[1].Value, m.Groups[2].Value)).Where(f => f.Key != "__EVENTTARGET").ToList();

	/// <summary>
	/// Fetches the page afresh for each form so the posted view state is current.
	/// </summary>
	static async Task<MultipartFormDataContent> Form(string target)
	{
		var form = new MultipartFormDataContent();
		foreach (var field in await HiddenFields("ZipTest.aspx"))
			form.Add(new StringContent(field.Value), field.Key);
		form.Add(new StringContent(target), "__EVENTTARGET");
		return form;
	}

	static byte[] Read(ZipArchiveEntry entry)
	{
		using var stream = entry.Open();
		var bytes = new MemoryStream();
		stream.CopyTo(bytes);
		return bytes.ToArray();
	}
}
