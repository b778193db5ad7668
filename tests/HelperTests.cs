/*
 * Response readers, fluent set-up helpers, compressors and credential validation.
 */
namespace RaldaNo.WebApiDataProviderClient.Tests
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.IO;
    using System.IO.Compression;
    using System.Net.Http;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Http;
    using Xunit;

    public class HelperTests
    {
        /// <summary>
        /// Answers /ok with a user, and /{status} with that status and an ExceptionData body.
        /// </summary>
        private static Task<LoopbackServer> StartStatusServer() => LoopbackServer.StartAsync(context =>
        {
            if (context.Request.Path == "/ok")
                return context.Response.WriteAsJsonAsync(new { Name = "ann" });
            // Any path but "/ok" is read as a status, so "/404" gives 404; a path that is not a
            // number makes int.Parse throw and the request fail.
            context.Response.StatusCode = int.Parse(context.Request.Path.Value.Trim('/'));
            // WriteAsJsonAsync writes camelCase names, which is why the 500 case expects
            // {"status":500,"message":"refused"} in its message.
            return context.Response.WriteAsJsonAsync(new { Status = context.Response.StatusCode, Message = "refused" });
        });

        [Fact]
        public async Task ReadAsAsync_ReadsASuccess()
        {
            await using var server = await StartStatusServer();
            var client = new HttpClient();

            // ReadAsAsync extends Task<HttpResponseMessage>, so it chains onto GetAsync without
            // awaiting it first; the Type form answers object and needs the cast.
            Assert.Equal("ann", (await client.GetAsync(server.Url + "ok").ReadAsAsync<BaseUserModel>()).Name);
            Assert.Equal("ann", ((BaseUserModel)await client.GetAsync(server.Url + "ok").ReadAsAsync(typeof(BaseUserModel))).Name);
            // ReadContentAsync hands the content to the given reader; here that gives the raw
            // JSON, which contains "ann".
            Assert.Contains("ann", await client.GetAsync(server.Url + "ok").ReadContentAsync(content => content.ReadAsStringAsync()));
        }

        [Theory]
        [InlineData(400, typeof(BadRequestException), "refused")]
        [InlineData(401, typeof(UnauthorizedException), "refused")]
        [InlineData(404, typeof(NotFoundException), "refused")]
        [InlineData(500, typeof(Exception), "Unexpected exception: {\"status\":500,\"message\":\"refused\"}")]
        public async Task ReadAsAsync_RaisesTheExceptionForTheErrorStatus(int status, Type exceptionType, string message)
        {
            await using var server = await StartStatusServer();

            // ThrowsAnyAsync also accepts derived types, which the plain Exception case needs;
            // IsType then checks the exact type.
            var error = await Assert.ThrowsAnyAsync<Exception>(() => new HttpClient().GetAsync(server.Url + status).ReadAsAsync<BaseUserModel>());

            Assert.IsType(exceptionType, error);
            // 400, 401 and 404 give just the body's message, while 500 gives "Unexpected
            // exception: " followed by the raw body.
            Assert.Equal(message, error.Message);
        }

        [Fact]
        public async Task WithDefaultHeadersAndAddHeaders_ReachTheServer()
        {
            await using var server = await LoopbackServer.StartAsync(async context =>
                await context.Response.WriteAsync($"{context.Request.Headers["X-Client"]}|{context.Request.Headers["X-Request"]}|{await new StreamReader(context.Request.Body).ReadToEndAsync()}"));
            // Url ends with "/", so the relative "echo" resolves under the server's root.
            var client = new HttpClient().WithBaseAddress(server.Url).WithDefaultHeaders(new KeyValuePair<string, string>("X-Client", "c"));
            // AddHeaders and AddPlainTextContent each answer the request, so the calls chain.
            var request = new HttpRequestMessage(HttpMethod.Post, "echo").AddHeaders(new KeyValuePair<string, string>("X-Request", "r")).AddPlainTextContent("text");

            var response = await client.SendAsync(request);

            Assert.Equal("c|r|text", await response.Content.ReadAsStringAsync());
        }

        [Theory]
        [InlineData("gzip")]
        [InlineData("deflate")]
        public async Task Compressor_DecompressGivesBackWhatCompressTook(string encoding)
        {
            Compressor compressor = encoding == "gzip" ? new GZipCompressor() : new DeflateCompressor();
            var original = new byte[1000];
            // Seed 17 gives the same bytes on each run; random bytes barely compress, but must
            // still come back unchanged.
            new Random(17).NextBytes(original);
            var compressed = new MemoryStream();
            var decompressed = new MemoryStream();

            await compressor.Compress(new MemoryStream(original), compressed);
            // Without rewinding, Decompress would start reading at the end and get nothing.
            compressed.Position = 0;
            await compressor.Decompress(compressed, decompressed);

            Assert.Equal(original, decompressed.ToArray());
        }

        [Fact]
        public async Task Compressor_PassesOnAFailedCopy()
        {
            var corrupt = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };

            await Assert.ThrowsAsync<InvalidDataException>(() => new GZipCompressor().Decompress(new MemoryStream(corrupt), new MemoryStream()));
            // Here the failure comes from reading the source: the GZipStream over the same bytes
            // throws as Compress copies from it, and the test expects that exception unchanged.
            await Assert.ThrowsAsync<InvalidDataException>(() => new DeflateCompressor().Compress(new GZipStream(new MemoryStream(corrupt), CompressionMode.Decompress), new MemoryStream()));
        }

        [Fact]
        public void UserCredentialsModel_RefusesAUsernameShorterThanThree()
        {
            // validateAllProperties true makes TryValidateObject check every attribute, such as
            // the minimum length, not just Required.
            bool IsValid(UserCredentialsModel model) => Validator.TryValidateObject(model, new ValidationContext(model), new List<ValidationResult>(), true);

            // "an" has two characters, one short of the three that "ann" meets.
            Assert.False(IsValid(new UserCredentialsModel { Username = "an", Password = "p" }));
            Assert.True(IsValid(new UserCredentialsModel { Username = "ann", Password = "p" }));
        }
    }
}
