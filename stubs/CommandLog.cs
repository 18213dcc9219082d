// Shared by the device stand-ins: the commands a stand-in has received, in order, so a test can
// wait for them and see exactly what a driver sent.
using System.Collections.Generic;
using System.Threading;

namespace Stubs
{
    public abstract class CommandLog
    {
        private readonly List<string> _commands = new List<string>();

        /// <summary>
        /// Waits up to 5 s for at least count commands and returns all received so far.
        /// </summary>
        public string[] WaitCommands(int count)
        {
            lock (_commands)
            {
                while (_commands.Count < count && Monitor.Wait(_commands, 5000))
                {
                }
                return _commands.ToArray();
            }
        }

        protected void Add(string command)
        {
            lock (_commands)
            {
                _commands.Add(command);
                Monitor.PulseAll(_commands);
            }
        }
    }
}
