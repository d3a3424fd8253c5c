/*
 * Runs one demo sequence of Vtlib calls: clear the screen, show text, draw, show the picture named
 * on the command line, play and stop sound, ask for a rating, poll for it, and reset. Show prints
 * each call's return code with the error text that call left in the shared Vtlib.
 */
using System;
using System.IO;
using System.Threading;
using MeldaVia;

namespace Example
{
    // Calls each public method of Vtlib once against the terminal's service (or its stand-in) at localhost:5018.
    public class Example
    {
        /// <summary>
        /// The single Vtlib instance lets Show read the ErrMessage of the call just made; it is
        /// disposed only after the final reset.
        /// </summary>
        private static Vtlib vt = new Vtlib();

        private static void Show(string name, int rtn)
        {
            // Show's arguments are evaluated first, so ErrMessage is read after the call whose
            // code is printed.
            Console.WriteLine("{0}: {1} {2}", name, rtn, vt.ErrMessage);
        }

        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: Example.exe picture");
                return;
            }
            // A relative argument is resolved against the current directory before being passed to
            // the picture, photo and rating calls.
            string picture = Path.GetFullPath(args[0]);
            // This is the rating request's delay and also the number of one-second polls below.
            int delay = 30;
            Show("VTMCls", vt.VTMCls(0));
            Show("VTMShowFormatText", vt.VTMShowFormatText("姓名=张三,工号=007", 1, 0, 0, 1));
            Show("VTMPrintText", vt.VTMPrintText(1, 3, 12, 255, "欢迎光临"));
            // The literal 0xFF000000 is a uint above int.MaxValue, so unchecked turns it into the
            // negative int with the same bits.
            Show("VTMDrawText", vt.VTMDrawText(40, 40, "Welcome", "DejaVu Sans", 16, unchecked((int)0xFF000000), 1));
            Show("VTMDrawLine", vt.VTMDrawLine(1, unchecked((int)0xFF0000FF), 40, 100, 760, 100));
            CYREVORect region = new CYREVORect { Left = 40, Top = 120, Right = 240, Bottom = 320 };
            Show("VTMShowPicture", vt.VTMShowPicture(0, 0, picture, ref region));
            Show("VTMShowPhoto", vt.VTMShowPhoto(picture));
            Show("CYREVOSoundOut", vt.CYREVOSoundOut("1"));
            Show("CYREVOSpeak", vt.CYREVOSpeak("请您评价"));
            Show("CYREVOSoundStop", vt.CYREVOSoundStop());
            Show("VTMAskforComment", vt.VTMAskforComment("007", picture, "请您评价", delay));
            int comment = -1;
            // A result of -1 means no key yet, and any other value ends the loop at once. With
            // delay 30 this polls at most 31 times, about 31 seconds.
            for (int waited = 0; comment == -1 && waited <= delay; waited++)
            {
                comment = vt.VTMGetComment("007");
                if (comment == -1)
                {
                    Thread.Sleep(1000);
                }
            }
            Show("VTMGetComment", comment);
            Show("VTMReset", vt.VTMReset());
            vt.Dispose();
        }
    }
}
