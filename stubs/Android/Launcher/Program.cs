// Stands in for Android starting the app: boots Lorralor.Assemble.dll under Android.App.Host, then hands it the command lines read from stdin.
using System;
using System.IO;
using System.Reflection;
using Android.App;

static class Program
{
    static int Main(string[] args)
    {
        string app = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Lorralor.Assemble.dll");
        Host.Start(Assembly.LoadFrom(app));
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            try
            {
                if (!Host.Execute(line)) break;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("host: " + e.Message);
            }
        }
        Host.Stop();
        Environment.Exit(0); // the process ends as Android ends it, with the runtime's threads still running
        return 0;
    }
}
