/*
 * Result of preparing a Microsoft Graph client: a success flag, the client, and whether the
 * account must sign in again.
 */
using Microsoft.Graph;

namespace GalbeLor.General.Model.Models.Response
{
    public class InitializeGraphClientResponseModel
    {
        public bool IsSuccess { get; set; }
        public GraphServiceClient? GraphServiceClient { get; set; }
        public bool AccountReLoginRequired { get; set; }
    }
}
