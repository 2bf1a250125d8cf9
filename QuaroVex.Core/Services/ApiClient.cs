using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace QuaroVex.Core.Services
{
    /// <summary>
    /// Posts a JSON body to the web service at Constants.ApiAddress and reads the JSON answer.
    /// </summary>
    public abstract class ApiClient
    {
        private static readonly HttpClient Client = new HttpClient();

        protected static async Task<T> PostAsync<T>(string path, object body)
        {
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            using (var response = await Client.PostAsync(new Uri(new Uri(Constants.ApiAddress), path), content))
            {
                response.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
            }
        }
    }
}
