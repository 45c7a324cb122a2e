/*
 * Token scopes, each with its own configured token, and the check of a token against one scope.
 */
namespace BrataBex.FingerprintAPI.Security
{
    public enum TokenKeyUsage
    {
        UpdatePersons,
        CreateBooking,
        ListDoors
    }

    public interface ISimpleTokenKeyValidation
    {
        void VerifyToken(string token, TokenKeyUsage scope);
    }
}
