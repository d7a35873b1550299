/*
 * Event callback signatures taking only the sender; one returns a list of objects.
 */
namespace Lorralor.Assemble.Model.Common
{
    public delegate void RssEventHandler(object sender);
    public delegate System.Collections.Generic.List<object> RssResultEventHandler(object sender);
}
