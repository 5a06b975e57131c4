/*
 * An InvalidOperationException subtype carrying only a message, so callers can catch it
 * separately.
 */
using System;

namespace DalteNor.Launcher
{
    internal sealed class WorldDatabaseException : InvalidOperationException
    {
        public WorldDatabaseException(string message) : base(message)
        {
        }
    }
}
