// Stand-in for RhinoCommon's Rhino.UI.Dialogs: Rhino's message boxes. No window opens here; each
// message is written to the console, so nothing blocks.
using System;

namespace Rhino.UI
{
    public enum ShowMessageResult { None, OK }

    public static class Dialogs
    {
        public static ShowMessageResult ShowMessage(string message, string title)
        {
            Console.WriteLine($"[{title}] {message}");
            return ShowMessageResult.OK;
        }

        public static void ShowTextDialog(string message, string title) => Console.WriteLine($"[{title}] {message}");
    }
}
