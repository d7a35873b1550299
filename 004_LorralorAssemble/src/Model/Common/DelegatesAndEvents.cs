/*
 * Callback signature that takes a configuration stream and returns a bool.
 */
namespace Lorralor.Assemble.Model.Common
{
    public delegate bool ConfigLoadedFunctionDelegate(System.IO.Stream config);
}
