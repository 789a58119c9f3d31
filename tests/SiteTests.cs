using System.Buffers.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

// Calls the site that test.sh started on http://127.0.0.1:8080.
public class SiteTests
{
    static readonly HttpClient Site = new() { BaseAddress = new Uri("http://127.0.0.1:8080/Notifications/") };

    static async Task<JsonNode> Get(string path) => JsonNode.Parse(await Site.GetStringAsync(path));

    [Fact]
    public async Task GenerateKeyAnswersAFreshPair()
    {
        var a = await Get("GenerateKey");
        var b = await Get("GenerateKey");
        Assert.Equal(65, Base64Url.DecodeFromChars((string)a["PublicKey"]).Length);
        Assert.Equal(32, Base64Url.DecodeFromChars((string)a["PrivateKey"]).Length);
        Assert.NotEqual((string)a["PublicKey"], (string)b["PublicKey"]);
    }

    [Fact]
    public async Task GetAppKeyAnswersTheConfiguredKey()
    {
        var config = File.ReadAllText("../../../../src/Web.config");
        Assert.Equal(Regex.Match(config, "PublicKey\" value=\"(.+?)\"").Groups[1].Value, (string)await Get("GetAppKey"));
    }
}
