/*
 * Database.Run throws this, keeping the provider's error as the inner exception.
 */
using System;

namespace ALBELOR.Data
{
    public class DatabaseException : Exception
    {
        public DatabaseException(string message) : base(message)
        {
        }

        public DatabaseException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
