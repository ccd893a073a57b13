using System;
using IISExec;

namespace IISExec.Example
{
    /// <summary>
    /// An installer's part: finds the web site on a port and creates a web site under its root.
    /// Usage: IISExec.Example.exe host port webSite physicalFolder
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            IISExecutive executive = new IISExecutive(args[0], args[1]);
            Console.WriteLine("IISDirectoryRoot: " + executive.IISDirectoryRoot);
            Console.WriteLine("WWWRootDirLocation: " + executive.WWWRootDirLocation);
            Console.WriteLine("AllPorts: " + executive.AllPorts);
            Console.WriteLine("CreateWebsite: " + executive.CreateWebsite(args[2], args[3], executive.IISDirectoryRoot));
            Console.WriteLine("WebsiteExist: " + executive.WebsiteExist(args[2], executive.IISDirectoryRoot));
        }
    }
}
