// Stand-in for a pension company's BES web service, so that SelraBex and its tests can send files and fetch answers
// on this machine. Protocol: POST login, POST bulk-customer-info, GET bulk-customer-info/{requestId}.
// The company's records (accounts, participants) are read from besservice.json; tokens and sent files are kept in memory.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

var records = JsonSerializer.Deserialize<Records>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "besservice.json")),
    new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
var tokens = new ConcurrentDictionary<string, Account>();
var sentFiles = new ConcurrentDictionary<string, SentFile>();

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();

app.MapPost("/login", (LoginRequest login) =>
{
    var account = records.Accounts.FirstOrDefault(a =>
        a.UserName == login.UserName && a.Password == login.Password && a.TaxNumber == login.TaxNumber);
    if (account == null)
        return Error(401, "Kullanıcı adı, şifre veya vergi numarası hatalı.");

    var token = Guid.NewGuid().ToString("N");
    tokens[token] = account;
    return Results.Json(new { Token = token });
});

app.MapPost("/bulk-customer-info", async (HttpRequest request) =>
{
    if (AccountOf(request) is not { } account)
        return Error(401, "Oturum geçersiz. Önce giriş yapınız.");

    JsonNode? document;
    try
    {
        document = await JsonNode.ParseAsync(request.Body);
    }
    catch (JsonException)
    {
        return Error(400, "Gönderilen dosya okunamadı.");
    }

    if (document?["CustomerInfo"] is not JsonArray customers)
        return Error(400, "Gönderilen dosyada katılımcı listesi yok.");

    var identityNumbers = customers.Select(c => (string?)c?["IdentityNumber"] ?? string.Empty).ToList();
    var requestId = Guid.NewGuid().ToString("N");
    sentFiles[requestId] = new SentFile(account, identityNumbers, DateTime.Now);
    return Results.Json(new { RequestId = requestId });
});

app.MapGet("/bulk-customer-info/{requestId}", (string requestId, HttpRequest request) =>
{
    if (AccountOf(request) is not { } account)
        return Error(401, "Oturum geçersiz. Önce giriş yapınız.");
    if (!sentFiles.TryGetValue(requestId, out var sent) || sent.Account != account)
        return Error(404, $"{requestId} numaralı talep bulunamadı.");

    var customers = new List<Participant>();
    var validations = new List<string>();
    foreach (var identityNumber in sent.IdentityNumbers)
    {
        var participant = records.Participants.FirstOrDefault(p => p.IdentityNumber == identityNumber);
        if (identityNumber.Length != 11 || !identityNumber.All(char.IsAsciiDigit))
            validations.Add($"{identityNumber}: kimlik numarası 11 haneli olmalıdır.");
        else if (participant == null)
            validations.Add($"{identityNumber}: kimlik numarasına ait katılımcı bulunamadı.");
        else
            customers.Add(participant);
    }

    return Results.Json(new { sent.CreateDateTime, Customers = customers, Validations = validations });
});

app.Run();

Account? AccountOf(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && tokens.TryGetValue(header["Bearer ".Length..], out var account) ? account : null;
}

IResult Error(int statusCode, string message) => Results.Json(new { Error = message }, statusCode: statusCode);

record Records(List<Account> Accounts, List<Participant> Participants);

record Account(string UserName, string Password, string TaxNumber);

record Participant(string IdentityNumber, int PolicyStatus, int FundChoice, string? QuitDate);

record LoginRequest(string UserName, string Password, string TaxNumber);

record SentFile(Account Account, List<string> IdentityNumbers, DateTime CreateDateTime);
