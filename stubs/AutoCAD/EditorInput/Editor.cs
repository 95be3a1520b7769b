// Stand-in for the AutoCAD host (Autodesk.AutoCAD.EditorInput.Editor): the command line, written to
// the console.
using System;

namespace Autodesk.AutoCAD.EditorInput
{
    public sealed class Editor
    {
        internal Editor() { }

        public void WriteMessage(string message, params object[] parameter)
        {
            Console.Write(parameter == null || parameter.Length == 0 ? message : string.Format(message, parameter));
        }
    }
}
