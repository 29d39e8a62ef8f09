/*
 * Static wrapper over BCrypt.Net: Hash salts and hashes at a work factor, and Verify checks a
 * candidate against a stored hash.
 */
using BCrypt.Net;

namespace garbeRex
{
    public class HashWrapper
    {
        public static string Hash(string value, int workFactor = 10)
        {
            return BCrypt.Net.BCrypt.HashPassword(value, workFactor);
        }
        
        public static bool Verify(string candidate, string hashed)
        {
            return BCrypt.Net.BCrypt.Verify(candidate, hashed);
        }
    }
}
