/*
 * Writes console log lines tagged with the type argument's full name and the calling member's
 * name: blue for Info, green for Debug and red for Error.
 */
using System;
using System.Runtime.CompilerServices;

namespace Zenlatro.SiteDeployer.Common
{
    public class DeployLogger<T>
    {
        private readonly Type _inst;
        public DeployLogger()
        {
            _inst = typeof(T);
        }

        /// <summary>
        /// CallerMemberName fills name with the calling method or property when the argument is
        /// left out. The colour is reset after each write so later console output keeps its colour.
        /// </summary>
        public void Info(string msg, [CallerMemberName] string name = "")
        {
            Console.ForegroundColor = ConsoleColor.Blue;
            WriteMessage(msg, name);
            Console.ResetColor();
        }

        public void Debug(string msg, [CallerMemberName] string name = "")
        {
            Console.ForegroundColor = ConsoleColor.Green;
            WriteMessage(msg, name);
            Console.ResetColor();
        }

        public void Error(string msg, [CallerMemberName] string name = "")
        {
            Console.ForegroundColor = ConsoleColor.Red;            
            WriteMessage(msg, name);
            Console.ResetColor();
        }

        private void WriteMessage(string msg, string name)
        {
            Console.WriteLine($"[{_inst.ToString()}] - [{name}] -  {msg}");
        }
    }
}
