/*
 * Maps each IQuaroVexApi call onto a POST below the service address. The anonymous object's
 * property names become the JSON field names, for example token and hardwareId.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using QuaroVex.Core.Models;
using QuaroVex.Core.Services.Interfaces;

namespace QuaroVex.Core.Services
{
    public class QuaroVexApi : ApiClient, IQuaroVexApi
    {
        /// <summary>
        /// A JSON null answer deserializes to null, which the interface reads as a subscription
        /// that is not active.
        /// </summary>
        public Task<Subscription> GetSubscriptionAsync(string token, string hardwareId) =>
            PostAsync<Subscription>("subscription", new { token, hardwareId });

        public Task<ApiResult> GetUserProgramsAsync(string token, string hardwareId) =>
            PostAsync<ApiResult>("programs/user", new { token, hardwareId });

        /// <summary>
        /// The await is needed because a Task of List can't be returned as a Task of IEnumerable;
        /// the list itself is passed on.
        /// </summary>
        public async Task<IEnumerable<Program>> GetGeneralProgramsAsync(string token) =>
            await PostAsync<List<Program>>("programs", new { token });

        public Task<ApiResult> UpdateProgram(string token, string hardwareId, int programId, bool shouldUpdate) =>
            PostAsync<ApiResult>("programs/update", new { token, hardwareId, programId, shouldUpdate });

        public Task<ApiResult> SoftwareCounter(string token, string hardwareId, IEnumerable<int> ids) =>
            PostAsync<ApiResult>("counter", new { token, hardwareId, ids });

        public async Task<IEnumerable<UpdateInformation>> GetUserUpdateInformationAsync(int userId, string token) =>
            await PostAsync<List<UpdateInformation>>("counter/user", new { userId, token });
    }
}
