/*
 * Stand-in for the REST service the library calls: it issues tokens for the credentials and API
 * key in its settings, keeps users in memory, answers errors as ExceptionData JSON, compresses
 * responses and decompresses request bodies (gzip, deflate).
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.AspNetCore.ResponseCompression;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddResponseCompression(options =>
{
    options.Providers.Add<GzipCompressionProvider>();
    options.Providers.Add<DeflateCompressionProvider>();
});
builder.Services.AddRequestDecompression();

var app = builder.Build();
app.UseResponseCompression();
app.UseRequestDecompression();

var settings = app.Configuration;
var tokens = new ConcurrentDictionary<string, bool>();
var users = new ConcurrentDictionary<string, User>();

IResult Error(int status, string message) => Results.Json(new { Status = status, Message = message, ExceptionType = 0 }, statusCode: status);

app.MapPost("/api/token", (Credentials credentials, HttpRequest request) =>
{
    if (credentials.Username != settings["Username"] || credentials.Password != settings["Password"] || request.Headers["APIKey"] != settings["ApiKey"])
        return Error(401, "Invalid credentials or API key");
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    tokens[token] = true;
    return Results.Ok(new { token });
});

// Each users endpoint needs the ApiKey header or a bearer token issued above.
var api = app.MapGroup("/api/users").AddEndpointFilter(async (context, next) =>
{
    var headers = context.HttpContext.Request.Headers;
    var authorization = headers.Authorization.ToString();
    return headers["ApiKey"] == settings["ApiKey"] || authorization.StartsWith("Bearer ") && tokens.ContainsKey(authorization.Substring(7))
        ? await next(context)
        : Error(401, "An ApiKey header or a bearer token is required");
});

api.MapGet("", () => users.Values);
api.MapPost("", (User user) => string.IsNullOrEmpty(user.Name) ? Error(400, "Name is required") : Results.Ok(users[user.Name] = user));
api.MapGet("/{name}", (string name) => users.TryGetValue(name, out var user) ? Results.Ok(user) : Error(404, $"User {name} not found"));
api.MapPut("/{name}", (string name, User user) =>
    string.IsNullOrEmpty(user.Name) ? Error(400, "Name is required") :
    !users.TryRemove(name, out _) ? Error(404, $"User {name} not found") :
    Results.Ok(users[user.Name] = user));
api.MapDelete("/{name}", (string name) => users.TryRemove(name, out _) ? Results.NoContent() : Error(404, $"User {name} not found"));

app.Run();

record User(string Name);

record Credentials(string Username, string Password);

class DeflateCompressionProvider : ICompressionProvider
{
    public string EncodingName => "deflate";
    public bool SupportsFlush => true;
    public Stream CreateStream(Stream outputStream) => new DeflateStream(outputStream, CompressionLevel.Fastest, leaveOpen: true);
}
