/*
 * Supplies the cacheable test entity and a collection fixture that runs the repository server with
 * npm. The constructor blocks until a GET on TestEntity succeeds, so no test starts before the
 * server answers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using Automate.HttpClients;
using Xunit;

namespace EvvaLin.RepositoryAccess.Tests
{
    public class TestEntity : ICacheableEntity<TestEntity>
    {
        public string Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Builds a new instance from src and ignores this one, so the cache and its callers never
        /// share an object.
        /// </summary>
        public TestEntity Copy(TestEntity src)
        {
            return new TestEntity { Id = RepositoryAccessHelper.StringCopy(src.Id), Name = RepositoryAccessHelper.StringCopy(src.Name) };
        }

        public string GetId(TestEntity entity)
        {
            return entity.Id;
        }
    }

    // Starts the stand-in repositories server for the tests, on the port of REPOSITORY_SERVER_PORT, and stops it after them.
    [CollectionDefinition("Repository server")]
    public class RepositoryServer : ICollectionFixture<RepositoryServer>, IDisposable
    {
        private readonly Process _server;

        public RepositoryServer()
        {
            // Falls back to port 3000 when the variable is unset.
            var port = Environment.GetEnvironmentVariable("REPOSITORY_SERVER_PORT") ?? "3000";
            // The working directory is four levels up from the test output folder, then into
            // stubs/repository-server.
            _server = Process.Start(new ProcessStartInfo("npm", "start")
            {
                WorkingDirectory = Path.Combine(AppContext.BaseDirectory, "../../../../stubs/repository-server")
            });
            Client = new AutomateHttpClient($"http://127.0.0.1:{port}/");

            // Polls every 200 ms. The filter catches only while tries < 100, so after 101 failed
            // tries (about 20 seconds) the last exception escapes and the fixture fails.
            for (var tries = 0; ; tries++)
            {
                try
                {
                    Client.SendAsync<object>(HttpMethod.Get, "TestEntity").Wait();
                    return;
                }
                catch (Exception) when (tries < 100)
                {
                    Thread.Sleep(200);
                }
            }
        }

        public IHttpClient Client { get; }

        public void Dispose()
        {
            // Passing true kills the whole process tree, so the server process started by npm
            // stops as well.
            _server.Kill(true);
        }
    }
}
