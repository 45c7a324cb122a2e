/*
 * Checks a caller's token against one of three tokens read from configuration at construction,
 * chosen by the TokenKeyUsage scope. A mismatch throws RequestException with InvalidToken and no
 * explicit status, so the controller base answers with the default 400.
 */
using System;
using Microsoft.Extensions.Configuration;
using BrataBex.FingerprintAPI.Models;

namespace BrataBex.FingerprintAPI.Security
{
    public class SimpleTokenKeyValidation : ISimpleTokenKeyValidation
    {
        string m_updatePersonsToken;
        string m_createBookingToken;
        string m_listDoorsToken;

        public SimpleTokenKeyValidation(IConfiguration config)
        {
            m_updatePersonsToken = config.GetValue<string>("webapi:security:tokens:updatepersons", "");
            m_createBookingToken = config.GetValue<string>("webapi:security:tokens:createbooking", "");
            m_listDoorsToken = config.GetValue<string>("webapi:security:tokens:listdoors", "");
        }

        public void VerifyToken(string token, TokenKeyUsage scope)
        {
            // A scope outside the three cases falls through the switch and passes without a check.
            switch (scope)
            {
                case (TokenKeyUsage.UpdatePersons):
                    // An empty or whitespace configured token turns the check off for that scope,
                    // so any token, including null, is accepted.
                    if (String.IsNullOrWhiteSpace(m_updatePersonsToken))
                        break;
                    // This is an exact, case-sensitive comparison, and the null-conditional makes
                    // a null token count as not equal instead of throwing.
                    if (token?.Equals(m_updatePersonsToken) != true)
                        throw new RequestException(RequestResult.InvalidToken, "Invalid token");
                    break;
                case (TokenKeyUsage.CreateBooking):
                    if (String.IsNullOrWhiteSpace(m_createBookingToken))
                        break;
                    if (token?.Equals(m_createBookingToken) != true)
                        throw new RequestException(RequestResult.InvalidToken, "Invalid token");
                    break;
                case (TokenKeyUsage.ListDoors):
                    if (String.IsNullOrWhiteSpace(m_listDoorsToken))
                        break;
                    if (token?.Equals(m_listDoorsToken) != true)
                        throw new RequestException(RequestResult.InvalidToken, "Invalid token");
                    break;
            }
        }
    }
}
