/*
 * Signs a user in to the web service by name, password and token.
 */
using System.Threading.Tasks;
using QuaroVex.Core.Models;

namespace QuaroVex.Core.Services.Interfaces
{
    public interface ILoginService
    {
        Task<ApiResult> LoginAsync(string username, string password, string token);
    }
}
