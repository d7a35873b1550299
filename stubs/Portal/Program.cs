// Stands in for the portal behind connection type 4: starts PortalService on 127.0.0.1, prints its URL (the app's prfDeviceId),
// then takes its users, plants and values from the lines read from stdin.
using System;
using System.Globalization;
using System.IO;
using Lorralor.Assemble.Mobile.DataService;
using Lorralor.Assemble.Stubs;

static class Program
{
    static int Main()
    {
        using (var portal = new PortalService())
        {
            Console.WriteLine(portal.Url);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] w = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if (w.Length == 0) continue;
                    if (w[0] == "quit") break;
                    // user NAME PASSWORD ROLE; plant CSID NAME VERSION FILE.vvs; value CSID FBGUID ADDRESS CONID VALUE
                    if (w[0] == "user") portal.AddUser(w[1], w[2], int.Parse(w[3]));
                    else if (w[0] == "plant") portal.AddSystem(new RssSystem { SystemID = new Guid(w[1]), Name = w[2], SchemaVersion = int.Parse(w[3]), LastChange = File.GetLastWriteTime(w[4]) }, File.ReadAllBytes(w[4]));
                    else if (w[0] == "value")
                    {
                        string text = string.Join(" ", w, 5, w.Length - 5);
                        bool number = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value);
                        portal.SetValue(new Guid(w[1]), new Guid(w[2]), ushort.Parse(w[3]), byte.Parse(w[4]), 255, number ? value : (double?)null, number ? null : text);
                    }
                    else Console.WriteLine("portal: unknown command " + w[0]);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("portal: " + e.Message);
                }
            }
        }
        return 0;
    }
}
