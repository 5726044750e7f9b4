using System;
using System.Windows.Forms;

namespace CRUtil
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new FormCRUtil());
        }
    }
}
