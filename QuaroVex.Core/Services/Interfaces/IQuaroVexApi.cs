using System.Collections.Generic;
using System.Threading.Tasks;
using QuaroVex.Core.Models;

namespace QuaroVex.Core.Services.Interfaces
{
    /// <summary>
    /// The vendor's web service.
    /// </summary>
    public interface IQuaroVexApi
    {
        /// <summary>The subscription of this computer, or null when it is not active.</summary>
        Task<Subscription> GetSubscriptionAsync(string token, string hardwareId);

        /// <summary>The user's choices for this computer, or null while none are saved.</summary>
        Task<ApiResult> GetUserProgramsAsync(string token, string hardwareId);

        Task<IEnumerable<Program>> GetGeneralProgramsAsync(string token);

        Task<ApiResult> UpdateProgram(string token, string hardwareId, int programId, bool shouldUpdate);

        Task<ApiResult> SoftwareCounter(string token, string hardwareId, IEnumerable<int> ids);

        Task<IEnumerable<UpdateInformation>> GetUserUpdateInformationAsync(int userId, string token);
    }
}
