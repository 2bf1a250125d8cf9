using System.Security.Cryptography;
using System.Threading.Tasks;
using QuaroVex.Core.Models;
using QuaroVex.Core.Services.Interfaces;
using QuaroVex.Core.Utilities;

namespace QuaroVex.Core.Services
{
    public class LoginService : ApiClient, ILoginService
    {
        /// <summary>
        /// On success the user comes back with its password encrypted under the new token, as it
        /// is stored for the next automatic login.
        /// </summary>
        public async Task<ApiResult> LoginAsync(string username, string password, string token)
        {
            var result = await PostAsync<ApiResult>("login", new { username, password, token });
            if (result.Success)
                result.User.Password = Encryption.Encrypt(password, result.User.Token, DataProtectionScope.LocalMachine);
            return result;
        }
    }
}
