/*
 * Reads the "LanveNo.CryptoHashProvider" configuration section into a Hashtable, exposes its
 * AES_SHA_SECRET entry as UTF-8 bytes, and supplies hex-decoding and byte-comparison helpers.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Text;

namespace LanveNo.CryptoHashProvider {
    internal static class Config {
        /// <summary>
        /// Each output byte comes from two hex characters, so "0aff" gives {0x0A, 0xFF}, and an odd
        /// trailing character is dropped.
        /// </summary>
        public static Byte[] FromHexString(String hexString) {
            int NumberChars = hexString.Length >> 1;
            Byte[] bytes = new byte[NumberChars];
            for (int i = 0; i < NumberChars; i++) {
                bytes[i] = Convert.ToByte(hexString.Substring(i << 1, 2), 16);
            }

            return bytes;
        }

        /// <summary>
        /// The loop reads every byte whatever the mismatches, and any differing pair leaves diff
        /// nonzero.
        /// </summary>
        public static bool CompareTo(this byte[] a, byte[] b) {
            if (a.Length != b.Length)
                return false;

            int diff = 0;
            for (int i = 0; i < a.Length; i++) {
                diff |= a[i] ^ b[i];
            }

            return diff == 0;
        }

        public static Hashtable Data = ((Hashtable)ConfigurationManager.GetSection("LanveNo.CryptoHashProvider")) ?? new Hashtable();


        public static Byte[] CryptoSHASecret {
            get {
                String rawValue = Data["AES_SHA_SECRET"] as String;
                return Encoding.UTF8.GetBytes(rawValue);
            }
        }

    }
}
