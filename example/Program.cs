/*
 * The library's example: posts and lists users through a registered provider, shows the error
 * for a missing user, then lists the users again through a client that authorizes with a token.
 * Run: dotnet run --project example -- http://127.0.0.1:5000/ <user> <password> <apiKey> <name>
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using log4net.Config;
using RaldaNo.WebApiDataProviderClient;
using RaldaNo.WebApiDataProviderClient.Pipelines;

BasicConfigurator.Configure();
var (url, user, password, apiKey, name) = (args[0], args[1], args[2], args[3], args[4]);

var users = ApiClientManager.Instance.GetOrRegister("users", new ApiLink { ApiKey = apiKey, BaseUrl = url });
var posted = await users.PostDataAndReadAsync<BaseUserModel, BaseUserModel>("api/users", new BaseUserModel { Name = name });
Console.WriteLine($"Posted: {posted.Name}");
Console.WriteLine("Users: " + string.Join(", ", (await users.GetDataAsync<List<BaseUserModel>>("api/users")).ConvertAll(u => u.Name)));

try
{
    await users.GetDataAsync<BaseUserModel>("api/users/no-such-user");
}
catch (Exception ex)
{
    Console.WriteLine($"Missing user: {ex.GetType().Name}: {ex.Message}");
}

WebAPISettings.Init(url + "api/token", apiKey);
var tokenClient = HttpClientFactory.Create(
        new AuthorizationHandler(WebAPISettings.Instance, new UserCredentialsModel { Username = user, Password = password }),
        new ResponseDecompressionHandler())
    .WithBaseAddress(url);
try
{
    var list = await tokenClient.GetAsync("api/users").ReadAsAsync<List<BaseUserModel>>();
    Console.WriteLine("Users through the token client: " + string.Join(", ", list.ConvertAll(u => u.Name)));
}
catch (Exception ex)
{
    Console.WriteLine($"Token client: {ex.GetBaseException().GetType().Name}: {ex.GetBaseException().Message}");
}

ApiClientManager.UnregisterAll();
