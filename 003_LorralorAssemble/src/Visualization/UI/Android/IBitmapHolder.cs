/*
 * Lets callers pass an Android Bitmap to any implementer through one method.
 */
using Android.Graphics;

namespace Lorralor.Assemble.Visualization.UI.Android
{
    public interface IBitmapHolder
    {

        void SetImageBitmap(Bitmap bmp);
    }
}
