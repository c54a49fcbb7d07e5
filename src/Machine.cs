/*
 * Holds the users a machine accepts; the constructor leaves ValidUsers null until a caller assigns
 * it.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Timers;

namespace VendconnectTestApp
{
    internal class Machine
    {
        public List<User> ValidUsers;

        public Machine()
        {
        }

        
    }
}
