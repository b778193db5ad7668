/*
 * The process-wide registry of named providers.
 */
namespace RaldaNo.WebApiDataProviderClient.Tests
{
    using System;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Http;
    using Xunit;

    /// <summary>
    /// These tests share the single ApiClientManager.Instance, so registrations outlive each test;
    /// each test uses its own names, and the last test's UnregisterAll clears every name.
    /// </summary>
    public class ManagerTests
    {
        [Fact]
        public async Task GetOrRegister_ByApiLink_RegistersAProviderThatSendsTheKey_AndUnregisterRemovesIt()
        {
            // The server returns the request's ApiKey header as the name field, so the parsed Name
            // shows which key the provider sent.
            await using var server = await LoopbackServer.StartAsync(context => context.Response.WriteAsJsonAsync(new { name = context.Request.Headers["ApiKey"].ToString() }));
            var manager = ApiClientManager.Instance;

            // Registering from an ApiLink builds a provider aimed at the loopback URL that carries
            // "key1".
            var provider = manager.GetOrRegister("users", new ApiLink { ApiKey = "key1", BaseUrl = server.Url });

            Assert.Same(provider, manager.GetByName("users"));
            Assert.Equal("key1", (await provider.GetDataAsync<BaseUserModel>("api/users/me")).Name);
            // Removal here goes by provider instance, while the churn test removes by name.
            manager.Unregister(provider);
            Assert.False(manager.IsRegistered("users"));
        }

        [Fact]
        public async Task LookUps_WhileAnotherThreadRegistersAndUnregisters_NeitherThrowNorHang()
        {
            var manager = ApiClientManager.Instance;
            // One task adds and removes the same name 20000 times while the other keeps
            // registering, looking up and checking that name until the churn finishes.
            var churn = Task.Run(() =>
            {
                for (var i = 0; i < 20000; i++)
                {
                    manager.GetOrRegister("churn", _ => { });
                    manager.Unregister("churn");
                }
            });
            var lookUps = Task.Run(() =>
            {
                while (!churn.IsCompleted)
                {
                    manager.GetOrRegister("churn", _ => { });
                    manager.GetByName("churn");
                    manager.IsRegistered("churn");
                }
            });

            // WaitAsync turns a deadlock into a TimeoutException after 30 seconds, so a hang fails
            // the test instead of blocking the run.
            await Task.WhenAll(churn, lookUps).WaitAsync(TimeSpan.FromSeconds(30));
        }

        [Fact]
        public void GetOrRegister_ConfiguresAgainOnlyWithForce_RefusesADisabledLinkForAnUnknownName_AndUnregisterAllEmptiesIt()
        {
            var manager = ApiClientManager.Instance;
            var configured = 0;

            // The configure delegate counts its calls: the repeat without force finds the name and
            // skips it (1), and force runs it again (2).
            var provider = manager.GetOrRegister("orders", _ => configured++);
            manager.GetOrRegister("orders", _ => configured++);
            Assert.Equal(1, configured);
            manager.GetOrRegister("orders", _ => configured++, force: true);
            Assert.Equal(2, configured);

            // A disabled link hands back the provider already under that name; for an unknown
            // name, a disabled or null link throws InvalidOperationException.
            Assert.Same(provider, manager.GetOrRegister("orders", new ApiLink { Disabled = true }));
            Assert.Throws<InvalidOperationException>(() => manager.GetOrRegister("unknown", new ApiLink { Disabled = true }));
            Assert.Throws<InvalidOperationException>(() => manager.GetOrRegister("unknown", (ApiLink)null));

            // UnregisterAll is static and is called on the type, not on the instance.
            ApiClientManager.UnregisterAll();
            Assert.False(manager.IsRegistered("orders"));
        }
    }
}
