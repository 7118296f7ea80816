/*
 * Finds the ascp.exe executable and holds process-wide transfer settings in static fields. The
 * discovered path is computed once, when the class is first used, by searching PATH and then the
 * folders around the running executable. A path given to setFaspScpPath takes precedence over the
 * discovered one. getPortFilePath builds a port file path from the ascp location and caches it, so
 * any later change to the ascp path leaves it as it was.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace Norbenor.Transfer
{
    public class Environment
    {
        /// <summary>
        /// Holds an empty string when no search finds ascp.exe.
        /// </summary>
        private static String faspScpPathDiscovered = findAscp();
        private static String faspScpPathProvided = "";
        private static String portFilePath = "";
        private static int mgmt_port = 0;

        /// <summary>
        /// Returns the absolute path of ascp
        /// </summary>
        public static String getFaspScpPath()
        {
            // An empty provided path falls back to the discovered one.
            if (faspScpPathProvided.Length > 0)
            {
                return faspScpPathProvided;
            }
            return faspScpPathDiscovered;
        }

        private static String findAscp()
        {
            String ascpName = "ascp.exe";
            Process curProcess = Process.GetCurrentProcess();
            String sExeDir = Path.GetDirectoryName(curProcess.MainModule.FileName);
            // PATH entries are checked in order, and the first folder that holds the file wins.
            String fullpath = searchSysPath(ascpName);
            if (fullpath != null && fullpath.Length > 0)
            {
                return fullpath;
            }
            else
            {
                //Try different directories
                fullpath = searchAround(sExeDir, ascpName);
                if (fullpath != null && fullpath.Length > 0)
                {
                    return fullpath;
                }
                else
                {
                    return "";
                }
            }
        }

        private static String searchSysPath(string ascpName)
        {
            String syspath = System.Environment.GetEnvironmentVariable("PATH");
            String[] paths = syspath.Split(Path.PathSeparator);

            foreach (String sDir in paths)
            {
                String fullpath = Path.Combine(sDir, ascpName);
                if (File.Exists(fullpath))
                {
                    return fullpath;
                }
            }
            return null;
        }

        /// <summary>
        /// The search goes to sDir, its immediate subfolders, its parent, and the parent's
        /// immediate subfolders, in that order, and never deeper than one level.
        /// </summary>
        private static String searchAround(String sDir, String ascpName)
        {
            String fullpath = Path.Combine(sDir, ascpName);
            if (File.Exists(fullpath))
            {
                return fullpath;
            }
            String[] paths = Directory.GetDirectories(sDir);
            foreach (String searchdir in paths)
            {
                fullpath = Path.Combine(searchdir, ascpName);
                if (File.Exists(fullpath))
                {
                    return fullpath;
                }
            }

            //Try parent directory
            DirectoryInfo parentDir = Directory.GetParent(sDir);
            // A drive root has no parent, and then there is nothing more to search.
            if (parentDir == null) return null;
            fullpath = Path.Combine(parentDir.ToString(), ascpName);
            if (File.Exists(fullpath))
            {
                return fullpath;
            }

            //Search sub directories in Parent
            paths = Directory.GetDirectories(parentDir.ToString());
            foreach (String searchdir in paths)
            {
                fullpath = Path.Combine(searchdir, ascpName);
                if (File.Exists(fullpath))
                {
                    return fullpath;
                }
            }
            return null;
        }

        public static String getPortFilePath()
        {
            // Once a path has been built, the cached value is returned.
            if (portFilePath.Length > 0) return portFilePath;

            Process curProcess = Process.GetCurrentProcess();
            
            // For example, a process named host, run by user svc with id 42, gives
            // host.svc.42.optport.
            String cmdPortFile = "" + curProcess.ProcessName +
                 "." + System.Environment.UserName +
                 "." + curProcess.Id + ".optport"
               ; //Assemble the port file name

            // The first ".." cancels the ascp file name and the second climbs to its folder's
            // parent, so C:\X\bin\ascp.exe leads to C:\X\var\run\norbenor. If no ascp path is
            // known, the result is resolved against the current directory.
            String cmdPortFileDir = Path.Combine(getFaspScpPath(), "..\\..\\var\\run\\norbenor");
            cmdPortFileDir = Path.Combine(cmdPortFileDir, cmdPortFile);
            //This converts to WIndows backslashes
            cmdPortFileDir = Path.GetFullPath(cmdPortFileDir);
            //Always return absolute path with Windows backslash
            portFilePath = cmdPortFileDir;            
            return portFilePath;
        }

        public static void setFaspScpPath(String faspScpPath) 
        {
            faspScpPathProvided = faspScpPath;
        }

        public static void setManagementPort(int mgmtPort)
        {
            // The value is stored as given, and 0 is returned until it is set.
            mgmt_port = mgmtPort;
        }

        public static int getManagementPort()
        {
            return mgmt_port;
        }
    }
}
