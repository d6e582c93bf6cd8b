using System;
using System.Windows.Forms;

namespace SkyDrive
{
    static class Program
    {
        private static Regist regist = new Regist();

        [STAThread]
        static void Main()
        {
            regist.RegistFormMessage();
            Application.Run();
        }
    }
}
