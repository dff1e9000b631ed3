using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.VisualBasic.Devices;

namespace ZenvaVex.Database.My
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    [GeneratedCode("MyTemplate", "8.0.0.0")]
    internal class MyComputer : Computer
    {
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerHidden()]
        public MyComputer()
        {
        }
    }
}
