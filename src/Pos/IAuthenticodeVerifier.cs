/*
 * Tells whether a file carries an Authenticode signature.
 */
namespace Brarovo.Front.Api.LoyaltyPosAssistant.Service.Pos
{
    public interface IAuthenticodeVerifier
    {
        bool HasAuthenticodeSignature(string filePath);
    }
}
