/*
 * Extension helpers that zero a MemoryStream's backing buffer and copy a slice of an array.
 */
using System;
using System.IO;

namespace LanveNo.Utils
{
    internal static class Utils
    {
        /// <summary>
        /// Clears the whole backing array, capacity included, without changing Length or Position.
        /// </summary>
        public static void Clear(this MemoryStream s) {
            var data = s.GetBuffer();
            Array.Clear(data, 0, data.Length);
        }

        /// <summary>
        /// ConstrainedCopy throws on an out-of-range slice.
        /// </summary>
        public static T[] SubArray<T>(this T[] source, int copyOffset, int copyLength) {
            T[] buffer = new T[copyLength];
            Array.ConstrainedCopy(source, copyOffset, buffer, 0, copyLength);
            return buffer;
        }

    }
}
