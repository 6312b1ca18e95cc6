/*
 * Names the value 1 as the main client's parameter id.
 */
namespace GalbeLor.EmailServiceProviders.Model.Enums
{
    public enum GmailParamIdEnum
    {
        MainClientParamId = 1
    }
}
