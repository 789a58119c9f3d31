/*
 * Drives a running site end to end over HTTP, with a second local service that hands out push
 * subscriptions, records the pushes each one receives and can expire one. The helpers wrap the
 * calls: a subscription is first made at that service with the site's application key, then posted
 * to the site, and its received messages are read back by its clientHash. Tests share the site's
 * stored subscriptions, so they compare against counts and messages they create themselves.
 */
using System.Buffers.Text;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

// Calls the site and the push-service stand-in that test.sh started.
public class SiteTests
{
    /// <summary>
    /// Cookies are off so calls carry no session between them; the User-Agent text is what the
    /// index test expects printed beside an endpoint.
    /// </summary>
    static readonly HttpClient Site = new(new HttpClientHandler { UseCookies = false }) { BaseAddress = new Uri("http://127.0.0.1:8080/Notifications/"), DefaultRequestHeaders = { { "User-Agent", "SiteTests" } } };
    static readonly HttpClient Stub = new() { BaseAddress = new Uri("http://127.0.0.1:8090/") };

    static async Task<JsonNode> Get(string path) => JsonNode.Parse(await Site.GetStringAsync(path));

    /// <summary>
    /// The body is parsed whatever the status code, so an error answer surfaces as a parse or
    /// assertion failure.
    /// </summary>
    static async Task<JsonNode> Post(HttpClient client, string path, HttpContent body) =>
        JsonNode.Parse(await (await client.PostAsync(path, body)).Content.ReadAsStringAsync());

    // A subscription such as a browser hands to the site, from the stand-in.
    static async Task<JsonNode> NewSubscription() => (await Post(Stub, "subscribe",
        JsonContent.Create(new { userVisibleOnly = "true", applicationServerKey = (string)await Get("GetAppKey") })))["data"];

    /// <summary>
    /// The site's answer is read as a number, which the tests treat as the count of stored
    /// subscriptions.
    /// </summary>
    static async Task<int> Subscribe(JsonNode sub) => (int)await Post(Site, "Subscription",
        new FormUrlEncodedContent(new Dictionary<string, string> { ["sub"] = sub.ToJsonString() }));

    static async Task<string[]> Messages(JsonNode sub) => (await Post(Stub, "get-notifications",
        JsonContent.Create(new { clientHash = (string)sub["clientHash"] })))["data"]["messages"].AsArray().Select(m => (string)m).ToArray();

    [Fact]
    public async Task GenerateKeyAnswersAFreshPair()
    {
        var a = await Get("GenerateKey");
        var b = await Get("GenerateKey");
        Assert.Equal(65, Base64Url.DecodeFromChars((string)a["PublicKey"]).Length);
        Assert.Equal(32, Base64Url.DecodeFromChars((string)a["PrivateKey"]).Length);
        // Two calls must differ, so keys are made per request rather than fixed.
        Assert.NotEqual((string)a["PublicKey"], (string)b["PublicKey"]);
    }

    [Fact]
    public async Task GetAppKeyAnswersTheConfiguredKey()
    {
        // The path climbs four directories from the test's working directory to the site's config;
        // the regex takes the first PublicKey value.
        var config = File.ReadAllText("../../../../src/Web.config");
        Assert.Equal(Regex.Match(config, "PublicKey\" value=\"(.+?)\"").Groups[1].Value, (string)await Get("GetAppKey"));
    }

    [Fact]
    public async Task SubscriptionStoresEachEndpointOnce()
    {
        // Other tests may already have stored subscriptions, so a baseline is taken: with 5
        // stored, a new endpoint gives 6 and subscribing it again still gives 6.
        var count = await Subscribe(await NewSubscription());
        var sub = await NewSubscription();
        Assert.Equal(count + 1, await Subscribe(sub));
        Assert.Equal(count + 1, await Subscribe(sub));
    }

    [Fact]
    public async Task SendPushesToEverySubscriptionAndReportsFailures()
    {
        var live = await NewSubscription();
        var gone = await NewSubscription();
        await Subscribe(live);
        await Subscribe(gone);
        // Expiring this one makes the site's push to it fail.
        await Stub.PostAsync("expire-subscription/" + gone["clientHash"], null);
        var answer = await Get("SendPushNotifications?title=T&message=M");
        Assert.True((bool)answer["Success"]);
        Assert.Equal(["{\"title\":\"T\",\"message\":\"M\"}"], await Messages(live));
        Assert.Contains(answer["Data"].AsArray(), e => ((string)e).Contains(gone["endpoint"] + "[Codigo:Gone]"));

        // An empty title must fail without pushing, so live still holds one message.
        Assert.False((bool)(await Get("SendPushNotifications?title=&message=M"))["Success"]);
        Assert.Single(await Messages(live));

        // Other browsers subscribing while a send runs must not break it.
        var more = await Task.WhenAll(Enumerable.Range(0, 40).Select(_ => NewSubscription()));
        await Task.WhenAll(more.Take(20).Select(Subscribe));
        // The send is started without awaiting, so the second batch of 20 subscribes while it may
        // still be running.
        var send = Get("SendPushNotifications?title=T&message=M");
        await Task.WhenAll(more.Skip(20).Select(Subscribe));
        Assert.True((bool)(await send)["Success"]);
    }

    [Fact]
    public async Task IndexListsTheSubscriptions()
    {
        var sub = await NewSubscription();
        await Subscribe(sub);
        // The leading slash resolves against the host root, not the Notifications base path.
        Assert.Contains("SiteTests: " + sub["endpoint"], await Site.GetStringAsync("/"));
    }
}
