/*
 * Creates and checks one-time email validation tokens. CreateUserValidationToken generates a token
 * from the user's UID and id, stores it as an unused UserValidation record, and returns the
 * string. ValidateUsersEmail later looks up that record, rejects missing or used tokens, and marks
 * it used once the user is verified.
 */
using System;
using DataObjects.Model;
using GVSecurity.Tokens;

namespace EvviTia
{
    public class UserTokenApi
    {
        public TokenValidationStatus ValidateUsersEmail(User user, string token)
        {
            var log = new Log($"validate users email ({user}) with a token");
            var tokenMgr = new TokenManager();
            var tokenController = new DataControllers.TokenController();
            var theToken = tokenController.GetOrNull(token);
            new TokenValidation();
            if (theToken == null)
            {
                log.Failed();
                return TokenValidationStatus.RejectedNullToken;
            }

            if (theToken.Used)
            {
                log.Failed();
                return TokenValidationStatus.UserVerifiedUsedToken;
            }
            // This check is reached only for a stored, unused token, and the manager's verdict is
            // returned whatever it is.
            var validationStatus = tokenMgr.ValidateToken(user.UID, user.Id, token, 1, true);
            if (validationStatus == TokenValidationStatus.UserVerified)
            {
                //invalidate the token
                theToken.Used = true;
                tokenController.Expire(theToken);
            }
            return validationStatus;
        }

        public string CreateUserValidationToken(User user)
        {
            var log = new Log("Create user validation token");
            var tokenMgr = new TokenManager();
            var tokenController = new DataControllers.TokenController();
            var theToken = new DataObjects.Model.Token()
            {
                Used = false,
                Type = (int)DataObjects.Model.Token.eType.UserValidation,
                User = user.Id,
                TheToken = tokenMgr.GenerateToken(user.UID, user.Id, true)
            };

            // The string is returned only after its record is stored, so any token sent out can be
            // found by ValidateUsersEmail.
            if (tokenController.Add(theToken) != DataControllers.RequestStatus.OK)
            {
                log.Failed();
                return null;
            }

            log.Finished();
            return theToken.TheToken;
        }
    }
}
