/*
 * Each static method throws a new exception of the type it is named after, with no message, so a
 * caller can throw with a one-line call.
 */
using System;
using System.Collections.Generic;

namespace Dornenor.Collections
{
    class ThrowHelper
    {
        public static void KeyNotFoundException()
        {
            throw new KeyNotFoundException();
        }

        public static void ArgumentOutOfRangeException()
        {
            throw new ArgumentOutOfRangeException();
        }

        public static void InvalidOperationException()
        {
            throw new InvalidOperationException();
        }
        
        public static void ArgumentException()
        {
            throw new ArgumentException();
        }
    }
}
