using System.Data.SQLite;
using System.Net;
using System.Text;
using Xunit;
using static Web.Tests.WebFixture;

namespace Web.Tests;

/// <summary>Upload: POST api/control/Manage; #dbPublish replaces the database.</summary>
public class DatabaseUploadTests(WebFixture fx) : IClassFixture<WebFixture>
{
	private static MultipartFormDataContent Package(byte[] file, string param) => new()
	{
		{ new ByteArrayContent(file), "File", "upload.bin" },
		{ new StringContent(B64(param)), "Param" },
	};

	[Fact]
	public async Task Manage_Upload_DbPublishReplacesTheDatabase()
	{
		var editor = fx.Client("editor");
		byte[] notes = Encoding.UTF8.GetBytes("release notes");
		var upload = await editor.PostAsync("api/control/Manage", Package(notes, "old/notes.txt"));
		Assert.Equal(HttpStatusCode.OK, upload.StatusCode);
		string stored = Path.Combine(fx.DbDir, "uploads", "notes.txt");
		Assert.Equal(stored, (string?)(await Json(upload))["path"]);
		Assert.Equal(notes, File.ReadAllBytes(stored));

		string before = (string)(await Json(await editor.GetAsync("api/Info")))["dbHousekeeping"]!["lastSaveTimeDate"]!;
		byte[] firstDb = File.ReadAllBytes(fx.DbFile);
		string applications = Path.Combine(fx.ReportsDir, "reports", "_outline", "Applications.csv");
		Assert.True((bool)(await Json(await editor.GetAsync("api/control/CreateReports?idx=1")))["status"]!);
		Assert.Contains(",Billing,", File.ReadAllText(applications));
		while (DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss") == before) await Task.Delay(100);
		// the published database names Billing "Accounts"
		string next = Path.Combine(fx.Root, "next", "next.db");
		MakeDatabase(next);
		using (var db = new SQLiteConnection("Data Source=" + next))
		{
			db.Open();
			var rename = new SQLiteCommand("UPDATE Application SET name = @name WHERE name = @old", db);
			rename.Parameters.AddWithValue("@name", "Accounts");
			rename.Parameters.AddWithValue("@old", "Billing");
			Assert.Equal(1, rename.ExecuteNonQuery());
		}
		SQLiteConnection.ClearAllPools();
		byte[] nextDb = File.ReadAllBytes(next);

		var publish = await editor.PostAsync("api/control/Manage", Package(nextDb, "#dbPublish"));
		Assert.Equal(HttpStatusCode.OK, publish.StatusCode);
		Assert.Equal(fx.DbFile, (string?)(await Json(publish))["path"]);
		Assert.Equal(nextDb, File.ReadAllBytes(fx.DbFile));
		Assert.False(File.Exists(fx.DbFile + ".tmp"));

		var info = await Json(await editor.GetAsync("api/Info"));
		Assert.True((bool)info["status"]!, info.ToJsonString());
		Assert.NotEqual(before, (string?)info["dbHousekeeping"]!["lastSaveTimeDate"]);
		Assert.Equal(nextDb, await editor.GetByteArrayAsync("api/Info?idx=10"));
		Assert.True((bool)(await Json(await editor.GetAsync("api/control/CreateReports?idx=1")))["status"]!);
		string report = File.ReadAllText(applications);
		Assert.Contains(",Accounts,", report);
		Assert.DoesNotContain(",Billing,", report);
		// SelroRel's model is static: the other tests' reports expect the first database's names
		Assert.Equal(HttpStatusCode.OK, (await editor.PostAsync("api/control/Manage", Package(firstDb, "#dbPublish"))).StatusCode);
	}
}
