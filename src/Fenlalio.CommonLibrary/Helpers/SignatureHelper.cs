/*
 * Turns a password into Base64 of its UTF-8 SHA-256, always 44 characters; a null password throws.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Fenlalio.CommonLibrary.Helpers
{
    public static class SignatureHelper
    {
        public static string PasswordHash(string password)
        {
            return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(password)));
        }
    }
}
