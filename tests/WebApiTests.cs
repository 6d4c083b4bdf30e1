/*
 * HTTP tests against the Development host that check the JSON envelope it returns, with code, data
 * and errMsg fields, for metadata, error handling, route binding and Swagger UI. A second class
 * holds plain unit tests for the timestamp JSON converter and for DbTypeParser, which need no
 * host.
 */
using IxvaVel;
using IxvaVel.ComponetModels;
using IxvaVel.DbUtils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MeldeZo.Tests;

[Collection(nameof(DevelopmentHost))]
public class WebApiTests
{
    private readonly DevelopmentHost _host;

    public WebApiTests(DevelopmentHost host)
    {
        _host = host;
    }

    [Fact]
    public async Task Metadata_lists_enum_members_with_description_or_name()
    {
        var stringValues = await _host.SendAsync(HttpMethod.Get, "/api/metadata/enum/string_value/InfraRdsType");
        var numberValues = await _host.SendAsync(HttpMethod.Get, "/api/metadata/enum/number_value/LoginClientType");

        Assert.Equal(200, (int)stringValues["code"]!);
        Assert.Equal("PostgreSql", (string?)stringValues["data"]![0]!["displayText"]);
        // The string_value route is expected to return member values as strings, while
        // number_value below must return JSON integers.
        Assert.Equal("1", (string?)stringValues["data"]![0]!["value"]);
        Assert.Equal("网页", (string?)numberValues["data"]![0]!["displayText"]);
        Assert.Equal(JTokenType.Integer, numberValues["data"]![0]!["value"]!.Type);
    }

    [Fact]
    public async Task Metadata_of_unknown_type_is_an_envelope_with_null_data()
    {
        var envelope = await _host.SendAsync(HttpMethod.Get, "/api/metadata/enum/string_value/NoSuchEnum");

        Assert.Equal(200, (int)envelope["code"]!);
        Assert.Equal(JTokenType.Null, envelope["data"]!.Type);
    }

    [Fact]
    public async Task Route_value_passes_the_anti_xss_binder()
    {
        // Script markup is appended to the enum name, and the test expects two members back, so
        // the binder must strip the markup and still resolve InfraRdsType.
        var envelope = await _host.SendAsync(HttpMethod.Get, "/api/metadata/enum/number_value/" + Uri.EscapeDataString("InfraRdsType<script>alert(1)"));

        Assert.Equal(2, envelope["data"]!.Count());
    }

    [Fact]
    public async Task Action_exception_becomes_an_envelope()
    {
        var envelope = await _host.SendAsync(HttpMethod.Get, "/test/fail");

        // An exception thrown in the action is expected to come back as envelope code 4001
        // carrying the exception's message.
        Assert.Equal(4001, (int)envelope["code"]!);
        Assert.Equal("probe failure", (string?)envelope["errMsg"]);
    }

    [Theory]
    [InlineData("api/swagger", "default")]
    [InlineData("webapi/center/swagger", "webapi-v1")]
    public async Task Swagger_ui_page_opens_and_loads_its_document(string routePrefix, string documentName)
    {
        var (ssid, _) = await _host.CreateSessionAsync(DateTime.Now.AddHours(1));

        var page = await _host.Client.GetStringAsync($"/{routePrefix}/index.html");
        var pageScript = await _host.Client.GetStringAsync($"/{routePrefix}/index.js");
        // Only the document request sends the SSID session cookie; the page and its script are
        // fetched without one.
        var document = await _host.SendAsync(HttpMethod.Get, $"/{routePrefix}/{documentName}/swagger.json", cookie: $"SSID={ssid}");

        Assert.Contains("Swagger UI", page);
        // The UI script must reference the document by its name relative to the route prefix.
        Assert.Contains($"\"{documentName}/swagger.json\"", pageScript);
        Assert.NotNull(document["paths"]!["/api/metadata/enum/string_value/{enumTypeName}"]);
        Assert.NotNull(document["paths"]!["/api/metadata/enum/number_value/{enumTypeName}"]);
    }
}

public class ConverterAndParserTests
{
    private class Stamped
    {
        [JsonConverter(typeof(DateTimeOffsetToTimestampJsonConverter))]
        public DateTimeOffset? At { get; set; }
    }

    [Fact]
    public void Timestamp_converter_writes_epoch_seconds_and_reads_them_back()
    {
        var at = new DateTimeOffset(2024, 1, 2, 3, 4, 5, TimeSpan.Zero);

        var json = JsonConvert.SerializeObject(new Stamped { At = at });
        var read = JsonConvert.DeserializeObject<Stamped>(json)!;

        // The converter is expected to write whole seconds since the Unix epoch for the
        // zero-offset value, and to read them back to an equal DateTimeOffset.
        Assert.Equal("{\"At\":1704164645}", json);
        Assert.Equal(at, read.At);
    }

    [Theory]
    [InlineData("mysql", InfraRdsType.MySql)]
    [InlineData("oracle", InfraRdsType.PostgreSql)]
    public void Db_type_parser_falls_back_to_postgresql(string name, InfraRdsType expected)
    {
        Assert.Equal(expected, DbTypeParser.Parser(name));
    }
}
