/*
 * Decodes base64 text to bytes; text that is not valid base64 makes Convert.FromBase64String throw
 * FormatException.
 */
using System;

namespace Galbemex.Services.MGOPGCommon.Shared.Utilities
{
    public static class StringByteArrayConverter
    {
        public static byte[] Base64StringToByteArray(string base64)
        {
            return Convert.FromBase64String(base64);
        }
    }
}
