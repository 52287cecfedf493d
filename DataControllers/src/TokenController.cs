/*
 * Stores one-time tokens in the server database, identified by their TheToken string. Add refuses
 * a string that is already present, and Expire marks a token used and writes it back. GetOrNull
 * returns a token only when exactly one row has the string. HasBeenUsed reports true unless
 * exactly one matching row exists and is unused. Errors are logged and mapped to DatabaseBusy,
 * null or true.
 */
using System;
using System.Linq;
using DataObjects;
using DataObjects.Model;
using Utils;

namespace DataControllers
{
    public class TokenController
    {
        public RequestStatus Add(Token token)
        {
            try
            {
                var status = RequestStatus.OK;

                using (var connection = ServerDatabase.Instance.Connection)
                {
                    // Duplicate check on TheToken, so a second Add of the same string returns
                    // AssetAlreadyExists and inserts nothing.
                    if (connection.Table<Token>().Where(v => v.TheToken == token.TheToken).Count() == 0)
                    {
                        connection.Insert(token);
                    }
                    else
                    {
                        status = RequestStatus.AssetAlreadyExists;
                    }
                }

                return status;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                return RequestStatus.DatabaseBusy;
            }
        }

        public RequestStatus Expire(Token token)
        {
            try
            {
                // Used is set on the caller's object before the write. It stays true in memory
                // even when the update throws and DatabaseBusy is returned.
                token.Used = true;

                using (
                    var connection =
                        ServerDatabase.Instance.Connection)
                {
                    connection.Update(token);
                }

                return RequestStatus.OK;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                return RequestStatus.DatabaseBusy;
            }
        }

        public Token GetOrNull(string token)
        {
            try
            {
                using (
                    var connection =
                        ServerDatabase.Instance.Connection)
                {
                    var tokenQuery = connection.Table<Token>().Where(v => v.TheToken == token);
                    // Two rows with the same string count as no match and return null.
                    if (tokenQuery.Count() == 1)
                    {
                        return tokenQuery.FirstOrDefault();
                    }

                    return null;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                return null;
            }
        }

        public bool HasBeenUsed(Token token)
        {
            try
            {
                using (
                    var connection =
                        ServerDatabase.Instance.Connection)
                {
                    var tokenQuery = connection.Table<Token>().Where(v => v.TheToken == token.TheToken);
                    if (tokenQuery.Count() == 1)
                    {
                        return tokenQuery.FirstOrDefault().Used;
                    }

                    // A missing token, or one stored twice, is reported as used, and so is any
                    // database error in the catch below.
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex);
                return true;
            }
        }
    }
}
