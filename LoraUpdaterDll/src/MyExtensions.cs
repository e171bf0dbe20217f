/*
 * Extension helpers that fill every element of an array with one value, or parse up to two or
 * eight hex characters from an offset into a byte or int.
 */
using System;
using System.Linq;

public static class MyExtensions
{
    public static void PopulateArray<T>(this T[] arr, T value)
    {
        for (int i = 0; i < arr.Length; i++)
        {
            arr[i] = value;
        }
    }

    public static byte ToHexByte (this string s, int offset = 0)
    {
        // Near the string's end fewer characters are taken, so "ABC" at offset 2 parses "C" as
        // 0x0C.
        string hex = s.Substring (offset, Math.Min (2, s.Length - offset)); 
        return System.Convert.ToByte (hex, 16);
    }

    public static int ToHexInt32 (this string s, int offset = 0)
    {
        string hex = s.Substring (offset, Math.Min (8, s.Length - offset));
        return System.Convert.ToInt32 (hex, 16);
    }
}
