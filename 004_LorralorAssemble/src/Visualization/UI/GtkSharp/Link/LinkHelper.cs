using System.IO;
using Lorralor.Assemble.ViewModel.Visualization;

namespace Lorralor.Assemble.Visualization.UI.GtkSharp.Link
{
    /// <summary>
    /// Opens visualization files (visualization.vvs) into a client-side schema, and holds the
    /// layout kinds the controls store.
    /// </summary>
    public static class LinkHelper
    {
        public enum HorizontalAlignment
        {
            Center
        }

        public enum VerticalAlignment
        {
            Center
        }

        public enum PenLineJoin
        {
            Round,
            Bevel,
            Miter
        }

        public static Schema OpenSchema(string path)
        {
            return OpenVisualization(File.ReadAllBytes(path));
        }

        public static Schema OpenVisualization(byte[] data)
        {
            Schema schema = new Schema();
            schema.CreateFromArrayZipped(data);
            return schema;
        }
    }
}
