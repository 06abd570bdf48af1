/*
 * Array helpers that build a new array and leave the source unchanged: a slice of a given length,
 * or every element plus one appended value.
 */
using System;

namespace ValtaRo.Extensions
{
    public static class CommonExtensions
    {
        public static T[] SubArray<T>(this T[] data, int index, int length)
        {
            var result = new T[length];
            // Throws if index plus length runs past the end of data; a length of zero gives an
            // empty array.
            Array.Copy(data, index, result, 0, length);
            return result;
        }

        public static T[] Add<T>(this T[] array, T newValue)
        {
            var count = array.Length + 1;
            var sum = new T[count];

            Array.Copy(array, 0, sum, 0, array.Length);
            sum[count - 1] = newValue;
            return sum;
        }
    }
}
