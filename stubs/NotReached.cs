// Stand-in helper: the error that a compile-level stand-in member throws.
using System;

internal static class NotReached
{
    public static Exception Error(string what)
    {
        return new NotSupportedException(what + " is a stand-in that no job reaches here.");
    }
}
