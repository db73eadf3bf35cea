/*
 * Stand-in for the game, PelleVia.exe, which this machine does not have. It only records that it
 * was started: one line with the time and its arguments appended to game_started.log in its own
 * folder, so that the updater's Play button and the end of an update leave a visible result.
 */
using System;
using System.IO;

namespace PelleVia
{
    internal static class GameStub
    {
        private static void Main(string[] args)
        {
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game_started.log");
            File.AppendAllText(log, DateTime.Now.ToString("o") + " started " + string.Join(" ", args) + Environment.NewLine);
        }
    }
}
