// Stand-in for Automate.HttpClients: the members RepositoryAccess calls, handing on to System.Net.Http.HttpClient
// with Newtonsoft.Json for the bodies.
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Automate.HttpClients
{
    public interface IHttpClient
    {
        Task<TResult> SendAsync<TResult>(HttpMethod method, string path, object body = null);
    }

    public class AutomateHttpClient : IHttpClient
    {
        private readonly HttpClient _httpClient;

        public AutomateHttpClient(string baseAddress)
        {
            _httpClient = new HttpClient { BaseAddress = new Uri(baseAddress) };
        }

        public async Task<TResult> SendAsync<TResult>(HttpMethod method, string path, object body = null)
        {
            var request = new HttpRequestMessage(method, path);
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

            using var response = await _httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();

            return JsonConvert.DeserializeObject<TResult>(await response.Content.ReadAsStringAsync());
        }
    }
}
