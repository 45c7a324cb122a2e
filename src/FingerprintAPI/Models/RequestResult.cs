/*
 * Result codes; error responses carry their names, such as InvalidToken, as text.
 */
namespace BrataBex.FingerprintAPI.Models
{
    public enum RequestResult
    {
        SUCCESS,
        InvalidToken,
        ERROR_UNKNOWN
    }
}
