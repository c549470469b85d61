/*
 * Hashes a password with PBKDF2 using a fixed salt and 100,000 iterations, so the same password
 * always yields the same 28-character Base64 string from 20 derived bytes.
 */
using System;
using System.Text;
using System.Security.Cryptography;
namespace BRATEVEL.BTD.Common
{
    class PasswordHash
    {
        public static String GenerateHash(String typedPass)
        {
            byte[] salt = System.Text.Encoding.ASCII.GetBytes("Bratevel BTD Server");
            var subHash = new Rfc2898DeriveBytes(typedPass, salt, iterations: 100000);
            return Convert.ToBase64String(subHash.GetBytes(20));
        }
    }
}
