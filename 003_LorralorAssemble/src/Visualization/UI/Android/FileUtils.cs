/*
 * Declares FileUtils, a class with only an empty public constructor.
 */
using Android.OS;
using Android.Provider;
using Android.WebKit;
using Android.Content;
using Android.Database;

namespace Lorralor.Assemble.Visualization.UI.Android
{
    public class FileUtils
    {
        public FileUtils() { }
    }
}
