/*
 * Loads the logo project folder given as the first argument and prints its load code and logo
 * counts; with a second argument it also saves the project there. Exit code is 2 without
 * arguments, 0 when every attempted step returned 0, otherwise 1.
 */
using System;

namespace StartupLogoTool
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: StartupLogoTool PROJECT_DIR [SAVE_DIR]");
                return 2;
            }
            LogoProject project = new LogoProject();
            int nLoad = project.loadLogoProject(args[0]);
            Console.WriteLine("load: " + nLoad + ", main logo size: " + project.m_mainLogoItem.sSize
                + ", append logos: " + project.m_listAppendLogo.Count);
            // Without a save folder only the load code decides the exit code.
            if (args.Length < 2)
                return 0 == nLoad ? 0 : 1;
            int nSave = project.saveLogoProject(args[1]);
            Console.WriteLine("save: " + nSave);
            return 0 == nLoad && 0 == nSave ? 0 : 1;
        }
    }
}
