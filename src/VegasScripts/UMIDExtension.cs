/*
 * Converts a UMID to 32 bytes by removing dashes from its string form and parsing it as hex, so
 * byte i comes from characters 2i and 2i+1.
 */
using System;
using ScriptPortal.MediaSoftware.Tools;

namespace VegasScripts
{
    public static class UMIDExtension
    {
        public const uint UMIDSizeInBytes = 32;

        public static byte[] ToByteArray(this UMID umid)
        {
            byte[] bytes = new byte[UMIDSizeInBytes];
            string hexString = umid.ToString();
            hexString = hexString.Replace("-", "");
            for (uint i = 0; i < UMIDSizeInBytes; i++)
            {
                bytes[i] = Convert.ToByte(hexString.Substring((int)i * 2, 2), 16);
            }
            return bytes;
        }
    }
}
