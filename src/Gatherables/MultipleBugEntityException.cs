/*
 * Signals an attempt to spawn a bug where a catchable already exists.
 */
using System;

namespace Dornenor.Gatherables
{
    internal sealed class MultipleBugEntityException : Exception
    {
        public MultipleBugEntityException(string message) : base(message)
        {
        }
    }
}
