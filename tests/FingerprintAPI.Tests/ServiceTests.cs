/*
 * Integration tests that start the service's own host through Program.CreateHostBuilder with
 * command-line settings, swap Kestrel for an in-memory TestServer and add TestController, so the
 * controller base helpers, filters and pipeline run over HTTP. Each test starts a fresh host with
 * its own arguments and disposes of it. GetJson asserts the status before it parses the body.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using BrataBex.FingerprintAPI.Models;
using BrataBex.FingerprintAPI.Security;
using DoorOpenerLib;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using Xunit;

// Startup.ConfigurationRoot is static: hosts with other settings must not start side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrataBex.FingerprintAPI.Tests
{
    // An endpoint of the tests' own, as the service's endpoints use WebApiControllerBase.
    [Route("test/[action]")]
    public class TestController : WebApiControllerBase
    {
        readonly ISimpleTokenKeyValidation m_tokenValidation;

        /// <summary>
        /// Comes from the host's container, so the check uses the tokens that each test's
        /// command-line settings configured.
        /// </summary>
        public TestController(ISimpleTokenKeyValidation tokenValidation)
        {
            m_tokenValidation = tokenValidation;
        }

        [HttpGet("{scope}")]
        public Task<ActionResult<bool>> Token(TokenKeyUsage scope)
        {
            // GetTokenQueryParam reads the Token query value; a mismatch thrown inside Process
            // comes back as 400 with result InvalidToken and description "Invalid token".
            return Process(ctx => { m_tokenValidation.VerifyToken(GetTokenQueryParam(), scope); return Task.FromResult(true); });
        }

        [HttpGet]
        public Task<ActionResult<int>> Run(string error)
        {
            // Covers Process's three outcomes: a RequestException sends its own status (403 here),
            // result and text; any other exception gives 500 and ERROR_UNKNOWN; otherwise 42 is
            // the 200 body.
            return Process(ctx => error switch
            {
                "request" => throw new RequestException(RequestResult.InvalidToken, "Denied", 403),
                "other" => throw new InvalidOperationException("Broken"),
                _ => Task.FromResult(42)
            });
        }

        [HttpGet]
        public void Fail()
        {
            // Thrown outside Process, so nothing in the controller catches it; the test expects
            // Error's body back, meaning the pipeline re-runs /error for unhandled exceptions.
            throw new InvalidOperationException("Broken");
        }

        [HttpGet("/error")]
        public ActionResult Error()
        {
            // The distinct text "Handled" lets the test prove that this handler produced the
            // answer.
            return StatusCode(500, "Handled");
        }

        [HttpGet]
        public Task<ActionResult> Accept()
        {
            // An ActionResult from the delegate is passed through, so the client sees 202, not
            // 200.
            return CatchAndReturnErrors(ctx => Task.FromResult<ActionResult>(Accepted()));
        }

        [HttpGet]
        public Task<ActionResult> Nothing()
        {
            // A delegate with no result still gets a 200 answer.
            return CatchAndReturnErrors(ctx => Task.CompletedTask);
        }

        [HttpGet]
        public object Info()
        {
            // Token is the X-Authorization value without "Bearer " ("" when absent); Context comes
            // from request_id and elevate_log; Authorization shows the header the pipeline builds.
            return new { Token = GetTokenHeader(), Context = GetRequestContext(), Authorization = Request.Headers["Authorization"].ToString() };
        }

        /// <summary>
        /// The body is empty; the action exists so the swagger document shows what these filters
        /// and IFormFile add.
        /// </summary>
        [HttpPost, TypeFilter(typeof(AuthFilter)), TypeFilter(typeof(SimpleTokenFilter))]
        public void Upload(IFormFile file)
        {
        }

        /// <summary>
        /// The optional filter documents X-Authorization without marking it required.
        /// </summary>
        [HttpPost, TypeFilter(typeof(AuthFilterOpt))]
        public void Optional()
        {
        }
    }

    public class ServiceTests
    {
        static IHost Start(params string[] args)
        {
            // Arguments take the production path, so "--Section:Key=value" overrides
            // appsettings.json; Start runs Startup at once, so its configuration checks throw from
            // this call.
            return Program.CreateHostBuilder(args)
                .ConfigureWebHost(webBuilder => webBuilder.UseTestServer().ConfigureServices(services =>
                    services.AddControllers().AddApplicationPart(typeof(TestController).Assembly).AddControllersAsServices()))
                .Start();
        }

        static async Task<JToken> GetJson(HttpClient client, string url, HttpStatusCode status = HttpStatusCode.OK)
        {
            var response = await client.GetAsync(url);
            // Checked before parsing, so a wrong status fails here and not as a JSON error.
            Assert.Equal(status, response.StatusCode);
            return JToken.Parse(await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Serves_swagger_document_and_ui()
        {
            using var host = Start("--swagger:path=/fingerprint/");
            var client = host.GetTestClient();
            var doc = await GetJson(client, "/swagger/v1/swagger.json");
            Assert.Equal("Fingerprint REST API", (string)doc["info"]["title"]);
            // The configured "/fingerprint/" comes back as server URL "/fingerprint", without the
            // trailing slash, while the document itself is served at the unprefixed path.
            Assert.Equal("/fingerprint", (string)doc["servers"][0]["url"]);
            Assert.Contains("swagger-ui", await client.GetStringAsync("/swagger/index.html"));
            Assert.Contains("\"/fingerprint/swagger/v1/swagger.json\"", await client.GetStringAsync("/swagger/index.js"));
        }

        [Fact]
        public void Blank_TimeCard10_setting_stops_the_start()
        {
            // An empty value counts as missing: the start throws a plain Exception naming the full
            // key.
            var ex = Assert.Throws<Exception>(() => Start("--WebApi:TimeCard10:Username="));
            Assert.Equal("Missing required parameter WebApi:TimeCard10:Username", ex.Message);
        }

        [Fact]
        public void Door_opener_is_registered_only_when_fully_configured()
        {
            // BaseUrl and Password without Username must leave Interface unregistered; the second
            // host adds Username, so all three are set.
            string[] partly = { "--WebApi:DoorOpener:BaseUrl=http://localhost:8081/", "--WebApi:DoorOpener:Password=secret" };
            using (var host = Start(partly))
                Assert.Null(host.Services.GetService<Interface>());
            using (var host = Start(partly.Append("--WebApi:DoorOpener:Username=door").ToArray()))
                Assert.NotNull(host.Services.GetService<Interface>());
        }

        [Fact]
        public async Task Each_scope_takes_its_own_token_unless_blank()
        {
            using (var host = Start("--WebApi:Security:Tokens:UpdatePersons=u1", "--WebApi:Security:Tokens:CreateBooking=c1", "--WebApi:Security:Tokens:ListDoors=l1"))
            {
                var client = host.GetTestClient();
                // Each scope is tried with its own token and with another scope's token, which
                // must be refused.
                foreach (var (scope, token, other) in new[] { ("UpdatePersons", "u1", "c1"), ("CreateBooking", "c1", "l1"), ("ListDoors", "l1", "u1") })
                {
                    Assert.True((bool)await GetJson(client, $"/test/Token/{scope}?Token={token}"));
                    var error = await GetJson(client, $"/test/Token/{scope}?Token={other}", HttpStatusCode.BadRequest);
                    Assert.Equal("InvalidToken", (string)error["result"]);
                    Assert.Equal("Invalid token", (string)error["description"]);
                }
            }
            // With no tokens configured, any token passes.
            using (var host = Start())
                Assert.True((bool)await GetJson(host.GetTestClient(), "/test/Token/ListDoors?Token=any"));
        }

        [Fact]
        public async Task Process_and_CatchAndReturnErrors_answer_results_and_errors()
        {
            using var host = Start();
            var client = host.GetTestClient();
            Assert.Equal(42, (int)await GetJson(client, "/test/Run"));
            var error = await GetJson(client, "/test/Run?error=request", HttpStatusCode.Forbidden);
            Assert.Equal("InvalidToken", (string)error["result"]);
            Assert.Equal("Denied", (string)error["description"]);
            error = await GetJson(client, "/test/Run?error=other", HttpStatusCode.InternalServerError);
            Assert.Equal("ERROR_UNKNOWN", (string)error["result"]);
            Assert.Equal("Internal server error", (string)error["description"]);
            Assert.Equal(HttpStatusCode.Accepted, (await client.GetAsync("/test/Accept")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/test/Nothing")).StatusCode);
        }

        [Fact]
        public async Task Reads_token_header_and_request_context()
        {
            using var host = Start();
            var client = host.GetTestClient();
            var info = await GetJson(client, "/test/Info");
            Assert.Equal("", (string)info["token"]);
            // Without request_id in the query, a nonzero id is supplied.
            Assert.NotEqual(0u, (uint)info["context"]["requestId"]);
            Assert.False((bool)info["context"]["elevateLog"]);
            client.DefaultRequestHeaders.Add("X-Authorization", "Bearer abc");
            info = await GetJson(client, "/test/Info?request_id=42&elevate_log=true");
            Assert.Equal("abc", (string)info["token"]);
            Assert.Equal(42u, (uint)info["context"]["requestId"]);
            Assert.True((bool)info["context"]["elevateLog"]);
        }

        [Fact]
        public async Task Pipeline_forwards_X_Authorization_and_allows_any_origin()
        {
            using var host = Start();
            var client = host.GetTestClient();
            client.DefaultRequestHeaders.Add("X-Authorization", "abc");
            client.DefaultRequestHeaders.Add("Origin", "http://localhost:3000");
            var response = await client.GetAsync("/test/Info");
            // A request carrying Origin gets "*" back, whatever the origin.
            Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
            // The bare "abc" sent as X-Authorization arrives as Authorization "Bearer abc".
            Assert.Equal("Bearer abc", (string)JToken.Parse(await response.Content.ReadAsStringAsync())["authorization"]);
            response = await client.GetAsync("/test/Fail");
            Assert.Equal("Handled", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Operation_filters_document_headers_and_uploads()
        {
            using var host = Start();
            var paths = (await GetJson(host.GetTestClient(), "/swagger/v1/swagger.json"))["paths"];
            var upload = paths["/test/Upload"]["post"];
            // Upload's X-Authorization is required, X-Token lies in the header, and the IFormFile
            // becomes a binary property of a multipart body.
            Assert.True((bool)upload["parameters"].Single(p => (string)p["name"] == "X-Authorization")["required"]);
            Assert.Equal("header", (string)upload["parameters"].Single(p => (string)p["name"] == "X-Token")["in"]);
            Assert.Equal("binary", (string)upload.SelectToken("requestBody.content['multipart/form-data'].schema.properties.file.format"));
            var optional = paths["/test/Optional"]["post"]["parameters"].Single(p => (string)p["name"] == "X-Authorization");
            // The optional filter may omit "required" or set it false, so the test only rules out
            // true.
            Assert.NotEqual(true, (bool?)optional["required"]);
        }

        [Fact]
        public void RequestContext_merge_and_RequestException_rules()
        {
            // Merging keeps the left RequestId unless it is 0 and ORs ElevateLog: 0|7 gives 7 and
            // true, and 5|7 gives 5 and true.
            var merged = new RequestContext(0, true) | new RequestContext(7);
            Assert.Equal((7u, true), (merged.RequestId, merged.ElevateLog));
            merged = new RequestContext(5) | new RequestContext(7, true);
            Assert.Equal((5u, true), (merged.RequestId, merged.ElevateLog));
            // A RequestException cannot carry SUCCESS.
            Assert.Throws<InvalidOperationException>(() => new RequestException(RequestResult.SUCCESS));
        }
    }
}
